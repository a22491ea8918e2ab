namespace DiOS.Contracts.DiDS.Abstraction;

/// <summary>
/// One graph of a document. Nodes must stay named Nodes, because the serializer's wrapping and
/// unwrapping look the array up by this name.
/// </summary>
public sealed class DiDSJSONGraphData
{
    public int Id { get; set; }
    public DiDSJSONNodeData[]? Nodes { get; set; }
    public DiDSJSONConnectionData[]? Connections { get; set; }
}
