using System.Text.Json.Serialization;
using DiOS.Contracts.DiDS.Structures;

namespace DiOS.Contracts.DiDS.Abstraction;

/// <summary>
/// Base of the values a node keeps in <see cref="DiDSJSONNodeData.Attributes"/>; the concrete
/// shape is written by name so an attribute reads back as the class it was saved from.
/// </summary>
[JsonPolymorphic]
[JsonDerivedType(typeof(DiDSJSONCustomData), nameof(DiDSJSONCustomData))]
[JsonDerivedType(typeof(DiDSJSONNumericalData), nameof(DiDSJSONNumericalData))]
public abstract class DiDSJSONStructuredData
{
}
