namespace DiOS.Contracts.DiDS.Abstraction;

/// <summary>
/// A connection between two nodes of the same graph, by node id.
/// </summary>
public sealed class DiDSJSONConnectionData
{
    public int SourceNodeId { get; set; }
    public int DestinationNodeId { get; set; }
}
