using DiOS.Contracts.DiDS.Polymorphism;

namespace DiOS.Contracts.DiDS.Abstraction;

/// <summary>
/// Placeholder for a node record whose model is not available; the serializer fills it on load
/// and writes <see cref="PreservedJson"/> back in its place on save.
/// </summary>
[NodeDiscriminator(UnreadableNodeDiscriminator)]
public sealed class DiDSJSONUnreadableNode : DiDSJSONNodeData
{
    public string? Message { get; set; }
    public string? OriginalImplementationType { get; set; }
    public string? PreservedJson { get; set; }
}
