namespace DiOS.Contracts.DiDS.Abstraction;

/// <summary>
/// Document metadata: the identity counters <c>EnsureIdentity</c> hands ids out from.
/// </summary>
public sealed class DiDSJSONDocumentData
{
    public int NextNodeId { get; set; }
    public int NextGraphId { get; set; }
}
