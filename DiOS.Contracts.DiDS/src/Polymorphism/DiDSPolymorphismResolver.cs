using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.Json.Serialization;
using System.Text.Json.Serialization.Metadata;
using DiOS.Contracts.DiDS.Abstraction;

namespace DiOS.Contracts.DiDS.Polymorphism
{
    /// <summary>
    /// Marks a DiDS node data class with the value written into `ImplementationType`.
    /// Plugin models and core models are discovered at runtime instead of being listed by hand.
    /// </summary>
    #region public sealed class NodeDiscriminatorAttribute

    [AttributeUsage(AttributeTargets.Class, Inherited = false)]
    public sealed class NodeDiscriminatorAttribute : Attribute
    {
        public string Value { get; }

        public NodeDiscriminatorAttribute(string value) => Value = value;
    }

    #endregion

    /// <summary>
    /// Registers every concrete `DiDSJSONNodeData`-derived type visible in the supplied assemblies
    /// as a JSON derived type, keyed by `<see cref="NodeDiscriminatorAttribute"/>` or, failing that,
    /// the class name. That is the same contract `DiDSJSONNodeData.GetDiscriminator` uses, so a
    /// graph cannot show one model and save as another.
    /// </summary>
    #region public sealed class DiDSPolymorphismResolver

    public sealed class DiDSPolymorphismResolver : DefaultJsonTypeInfoResolver
    {
        private readonly IReadOnlyDictionary<string, Type> _map;

        /// <summary>
        /// Models stored under the same discriminator by more than one assembly. The JSON serializer
        /// needs one deterministic answer per discriminator, so the first model keeps the plain
        /// discriminator, every other assembly's twin is registered under a qualified one and
        /// recorded here instead of silently shadowed.
        /// </summary>
        public IReadOnlyList<(string Discriminator, Type Kept, Type Discarded)> AmbiguousModels { get; }

        public DiDSPolymorphismResolver(IEnumerable<Assembly> assemblies)
        {
            // Distinct stops an assembly passed twice from registering each of its types against
            // itself as a duplicate.
            Type[] types = assemblies
                .Distinct()
                .SelectMany(SafeGetTypes)
                .Where(t => t != null && !t.IsAbstract && typeof(DiDSJSONNodeData).IsAssignableFrom(t))
                .ToArray()!;

            var map = new Dictionary<string, Type>();
            var ambiguous = new List<(string, Type, Type)>();

            // Registration order follows the order of the assemblies and of their types, so the
            // first model seen keeps the plain discriminator.
            foreach (Type type in types)
            {
                string discriminator = Describe(type);
                if (map.TryAdd(discriminator, type))
                    continue;

                // The same model file can be loaded twice — as when a test project references its own
                // sources and a host reference as built siblings. Qualifying the name by assembly
                // lets the document still serialize instead of failing outright when the writer and
                // the reader see two assemblies that both declare the type.
                string qualified = $"{type.Assembly.GetName().Name}:{discriminator}";
                if (!map.TryAdd(qualified, type))
                {
                    qualified = $"{type.Assembly.GetName().Name}:{type.FullName}";
                    // A type that clashes even under its full qualified name is not registered and
                    // is not recorded as ambiguous.
                    if (!map.TryAdd(qualified, type))
                        continue;
                }

                ambiguous.Add((discriminator, map[discriminator], type));
            }

            _map = map;
            AmbiguousModels = ambiguous;
        }

        /// <summary>
        /// Discriminator a node model is stored under.
        /// Identical to `DiDSJSONNodeData.GetDiscriminator`.
        /// </summary>
        public static string Describe(Type type) =>
            type.GetCustomAttribute<NodeDiscriminatorAttribute>()?.Value ?? type.Name;

        /// <summary>
        /// An assembly whose types cannot all be loaded contributes the types that did load rather
        /// than aborting the registration.
        /// </summary>
        private static IEnumerable<Type> SafeGetTypes(Assembly assembly)
        {
            try
            {
                return assembly.GetTypes();
            }
            catch (ReflectionTypeLoadException ex)
            {
                // Types that failed to load appear as null entries in this array; the null filter
                // in the constructor drops them.
                return ex.Types ?? [];
            }
        }

        /// <summary>
        /// Every discriminator this resolver can answer, plus the root's own `DiDSJSONBaseNode`. Used
        /// to find records that no model answers before the document reaches the polymorphic deserializer.
        /// </summary>
        public static HashSet<string> KnownDiscriminators(IEnumerable<Assembly> assemblies)
        {
            var result = new HashSet<string>();
            // DiDSJSONBaseNode is declared on the base class by attribute rather than found by the
            // scan, so it is added by hand.
            result.Add(nameof(DiDSJSONBaseNode));
            foreach (string key in new DiDSPolymorphismResolver(assemblies)._map.Keys)
                result.Add(key);
            return result;
        }

        public override JsonTypeInfo GetTypeInfo(Type type, System.Text.Json.JsonSerializerOptions options)
        {
            JsonTypeInfo info = base.GetTypeInfo(type, options);

            if (type != typeof(DiDSJSONNodeData))
                return info;

            // The ??= keeps the options already built from the JsonPolymorphic attribute, and only
            // the derived types are added to them.
            info.PolymorphismOptions ??= new JsonPolymorphismOptions
            {
                TypeDiscriminatorPropertyName = DiDSJSONNodeData.TypeInformation3Name,
                IgnoreUnrecognizedTypeDiscriminators = false,
                UnknownDerivedTypeHandling = JsonUnknownDerivedTypeHandling.FailSerialization
            };

            // A concrete type registered under a qualified key is added as a derived type more
            // than once; on write it uses whichever registration the serializer picks.
            foreach ((string discriminator, Type derived) in _map)
                info.PolymorphismOptions.DerivedTypes.Add(
                    new JsonDerivedType(derived, discriminator));

            return info;
        }
    }

    #endregion
}
