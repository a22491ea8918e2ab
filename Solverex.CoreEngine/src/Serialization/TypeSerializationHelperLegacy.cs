using System.Reflection;
using System.Linq;
using Solverex.CoreEngine.Helpers;

namespace Solverex.CoreEngine.Serialization;

/// <summary>
/// Provides helper methods for converting between .NET types and their semantic type identifiers
/// used in Solverex YAML documents.
/// </summary>
public static class TypeSerializationHelperLegacy
{
    /// <summary>
    /// Maps a .NET type to its semantic type identifier string.
    /// Returns short names for builtin/well-known types and full type names for custom types.
    /// </summary>
    public static string GetTypeIdentifier(Type type)
    {
        // Looks up exact types only, so int? or int[] falls through to its full name.
        if (TypeToShortName.TryGetValue(type, out var shortName))
        {
            return shortName;
        }

        // Custom type - return full type name
        return type.FullName ?? throw new InvalidOperationException("Type has no FullName?");
    }

    /// <summary>
    /// Resolves a semantic type identifier string back to a .NET Type.
    /// Handles both short names for builtin/well-known types and full type names.
    /// </summary>
    public static Type? GetTypeFromIdentifier(string typeId)
    {
        // Short names are checked first and match case-sensitively, so "datetime" resolves but
        // "DateTime" is searched for as a full name.
        if (ShortNameToType.TryGetValue(typeId, out var type))
        {
            return type;
        }

        // Try to resolve as full type name
        foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            // Takes a namespace-qualified name. An assembly-qualified one finds nothing here. The
            // first loaded assembly containing the name wins.
            var resolvedType = assembly.GetType(typeId);
            if (resolvedType != null)
                return resolvedType;
        }

        return null;
    }

    /// <summary>
    /// Attempts to resolve <paramref name="typeName"/> from the current assembly, supporting legacy
    /// naming conventions like simple names without namespaces.
    /// </summary>
    private static Type? ResolveTypeFromCurrentAssembly(string? typeName)
    {
        if (string.IsNullOrWhiteSpace(typeName))
            return null;

        // First, try any registered runtime aliases
        if (TypeHelper.BuiltinTypeAliases.TryGetValue(typeName, out var namedType))
            return namedType;

        var currentCandidates = System.Reflection.Assembly.GetExecutingAssembly().GetTypes();

        var exactMatch = currentCandidates.FirstOrDefault(t => string.Equals(t.FullName, typeName, StringComparison.Ordinal));
        if (exactMatch is not null)
            return exactMatch;

        // Tried only after no full name matched. If several types share a simple name in different
        // namespaces, the first one listed is returned.
        var simpleNameMatch = currentCandidates.FirstOrDefault(t => string.Equals(t.Name, typeName, StringComparison.Ordinal));
        if (simpleNameMatch is not null)
            return simpleNameMatch;



        return null;
    }

    /// <summary>
    /// Maps .NET builtin and well-known types to their short names.
    /// </summary>
    public static readonly Dictionary<Type, string> TypeToShortName = new()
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
    };

    /// <summary>
    /// Maps short type names back to .NET types.
    /// </summary>
    public static readonly Dictionary<string, Type> ShortNameToType = TypeToShortName.ToDictionary(kv => kv.Value, kv => kv.Key);
}
