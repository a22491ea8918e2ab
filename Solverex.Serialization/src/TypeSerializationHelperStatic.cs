using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;

namespace Solverex.Serialization
{
    /// <summary>
    /// Static type-identity mapping.
    ///
    /// Types are recorded by name rather than by index because an index is only meaningful
    /// for the build that wrote it and breaks as soon as a type is added or removed, whereas a
    /// fully qualified name keeps its meaning. Short aliases exist so the common primitives
    /// stay readable inside fragment records.
    /// </summary>
    public static class TypeSerializationHelperStatic
    {
        // Lookups cache what they resolve, so both maps take writes from any thread.
        private static readonly ConcurrentDictionary<Type, string> s_typeToIdentifier;
        private static readonly ConcurrentDictionary<string, Type> s_identifierToType;

        // Types that have moved or been renamed since a container was written. A saved document
        // records the old name, so it is mapped to the current one. The mapping is keyed on full
        // names because those are what the container records.
        private static readonly Dictionary<string, string> s_renamedTypeIdentifiers = new Dictionary<string, string>(StringComparer.Ordinal)
        {
            ["Solverex.CoreEngine.Types.ProceduralContextBaseTypeApplication"] = "Solverex.CoreEngine.Types.BasicApplication",
        };

        static TypeSerializationHelperStatic()
        {
            // The aliases are wire constants: changing one invalidates every fragment written with it.
            s_typeToIdentifier = new ConcurrentDictionary<Type, string>(new Dictionary<Type, string>
            {
                { typeof(int), "int" },
                { typeof(string), "string" },
                { typeof(bool), "bool" },
                { typeof(double), "double" },
                { typeof(float), "float" },
                { typeof(long), "long" },
                { typeof(short), "short" },
                { typeof(byte), "byte" },
                { typeof(char), "char" },
                { typeof(decimal), "decimal" },
                { typeof(DateTime), "datetime" }
            });

            s_identifierToType = new ConcurrentDictionary<string, Type>(StringComparer.Ordinal);

            foreach (var kv in s_typeToIdentifier)
                s_identifierToType[kv.Value] = kv.Key;

            // Indexes the types of every loaded assembly by full name, so a name written here
            // resolves here without assembly qualification. Aliases registered above take precedence.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type?[]? types;
                try { types = assembly.GetTypes(); }
                catch (ReflectionTypeLoadException ex) { types = ex.Types; }
                if (types == null) continue;

                foreach (var type in types)
                {
                    if (type == null) continue;
                    var name = type.FullName;
                    if (string.IsNullOrEmpty(name)) continue;

                    // An alias or a type that was indexed earlier is kept; a later assembly's type
                    // with the same full name never overwrites it.
                    if (!s_typeToIdentifier.ContainsKey(type))
                        s_typeToIdentifier[type] = name;

                    // When two loaded assemblies define the same full name, the first assembly
                    // enumerated wins for lookups by name.
                    if (!s_identifierToType.ContainsKey(name))
                        s_identifierToType[name] = type;
                }
            }
        }

        public static string GetTypeIdentifier(Type type)
        {
            if (type == null) throw new ArgumentNullException(nameof(type));

            if (s_typeToIdentifier.TryGetValue(type, out var id))
                return id;

            // Fall back to the assembly-qualified name.
            return type.AssemblyQualifiedName ?? throw new InvalidOperationException("Type has no AssemblyQualifiedName.");
        }

        public static Type? GetTypeFromIdentifier(string typeId)
        {
            if (string.IsNullOrWhiteSpace(typeId)) return null;

            // Resolve a renamed type to its current name before anything else.
            if (s_renamedTypeIdentifiers.TryGetValue(typeId, out var currentId))
                typeId = currentId;

            if (s_identifierToType.TryGetValue(typeId, out var type))
                return type;

            // An identifier ending in `[]` names an array of the element type it prefixes.
            if (typeId.EndsWith("[]", StringComparison.Ordinal))
            {
                // Recursion handles jagged arrays: "int[][]" resolves "int[]" first and then wraps
                // it again.
                var elementType = GetTypeFromIdentifier(typeId.Substring(0, typeId.Length - 2));
                if (elementType != null)
                    return elementType.MakeArrayType();
            }

            // An assembly-qualified name resolves directly.
            type = Type.GetType(typeId, throwOnError: false, ignoreCase: false);
            if (type != null)
            {
                // Cache so the next lookup by the same identifier is a dictionary hit rather than a
                // reflection-based parse.
                s_identifierToType[typeId] = type;
                if (!s_typeToIdentifier.ContainsKey(type))
                {
                    s_typeToIdentifier[type] = typeId;
                }
                return type;
            }

            // The earlier call already passed ignoreCase false with the same name, so this second
            // attempt resolves the same way.
            type = Type.GetType(typeId, throwOnError: false);
            if (type != null)
            {
                s_identifierToType[typeId] = type;
                if (!s_typeToIdentifier.ContainsKey(type))
                    s_typeToIdentifier[type] = typeId;
                return type;
            }

            // Search the assemblies loaded now, which may include ones loaded after the index was
            // built. Missing names are not cached, since the type might only be loaded later.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType(typeId, throwOnError: false, ignoreCase: false);
                if (type != null)
                {
                    s_identifierToType[typeId] = type;
                    if (!s_typeToIdentifier.ContainsKey(type))
                        s_typeToIdentifier[type] = typeId;
                    return type;
                }
            }

            return null;
        }
    }
}
