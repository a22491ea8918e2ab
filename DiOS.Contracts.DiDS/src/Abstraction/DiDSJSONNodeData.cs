using System;
using System.Collections.Generic;
using DiOS.Contracts.DiDS.Structures;
using System.Reflection;
using System.Text.Json.Serialization;
using DiOS.Contracts.DiDS.Polymorphism;

namespace DiOS.Contracts.DiDS.Abstraction
{
    #region public abstract class DiDSJSONNodeData

    /// <summary>
    /// Base data model of a node. The polymorphic discriminator is `ImplementationType`, which
    /// `DiDSPolymorphismResolver` maps to each concrete model's `NodeDiscriminatorAttribute` value
    /// at runtime.
    /// </summary>
    [JsonPolymorphic(TypeDiscriminatorPropertyName = TypeInformation3Name)]
    [JsonDerivedType(typeof(DiDSJSONBaseNode), nameof(DiDSJSONBaseNode))]
    [JsonDerivedType(typeof(DiDSJSONUnreadableNode), UnreadableNodeDiscriminator)]
    public abstract class DiDSJSONNodeData
    {
        /// <summary>
        /// ArchetypeId is the same name as the Id property below, which ties it to the archetype
        /// field.
        /// </summary>
        public const string TypeInformation1Name = "ArchetypeId";
        public const string TypeInformation2Name = "CustomTypeName";
        public const string TypeInformation3Name = "ImplementationType";

        /// <summary>
        /// Name of the JSON discriminator property, the same value as <see cref="TypeInformation3Name"/>;
        /// it keeps the two discriminator spellings together so they are not chased as string literals.
        /// </summary>
        public const string ParcelNExTTypeDescriptorPropertyName = "ImplementationType";

        /// <summary>
        /// Discriminator for a node record written by a plugin that is not installed. A document still
        /// deserializes when such record is encountered — possibly with diagnostics attached, but not
        /// being aborted wholly.
        /// </summary>
        public const string UnreadableNodeDiscriminator = "Cylerex.Solverex.ParcelNExT.UnreadableNode";

        public int Id { get; set; }
        public int ArchetypeId { get; set; }
        public Dictionary<string, DiDSJSONStructuredData>? Attributes { get; set; }
        /// <summary>
        /// Editor metadata of the node, keyed by the names that <see cref="DiDSEditorAttributeNames"/>
        /// standardizes.
        /// </summary>
        public Dictionary<string, DiDSJSONEditorValue>? EditorAttributes { get; set; }

        /// <summary>
        /// This property is JsonIgnore'd so it does not write a second ImplementationType property
        /// beside the discriminator.
        /// </summary>
        [JsonIgnore]
        public string ParcelNExTNodeImplementationType => GetDiscriminator(GetType());

        /// <summary>
        /// Discriminator a node model is stored under: its <see cref="NodeDiscriminatorAttribute"/>
        /// value, falling back to the type name — the same fallback the serializer resolver uses,
        /// so writing and reading cannot disagree. Hand-written JSON keys the exact attribute value.
        /// </summary>
        public static string GetDiscriminator(Type t) =>
            t.GetCustomAttribute<NodeDiscriminatorAttribute>()?.Value ?? t.Name;
    }

    #endregion
}
