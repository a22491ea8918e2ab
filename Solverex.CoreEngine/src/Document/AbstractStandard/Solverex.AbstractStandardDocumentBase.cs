using Solverex.Core.Helpers;

namespace Solverex.CoreEngine.Document.AbstractStandard;

/// <summary>
/// The graphs and nodes of an abstract-standard document, and the ids handed out to its nodes.
/// </summary>
[Obsolete]
public abstract class SolverexAbstractStandardDocumentBase
{
    public List<SolverexAbstractStandardGraph> Graphs { get; } = [];

    public List<SolverexAbstractStandardNode> Nodes { get; } = [];

    /// <summary>
    /// The id the next added node receives.
    /// </summary>
    public long DocumentGUIDCounter { get; set; }

    public TwoWayDictionaryRobust<SolverexAbstractStandardNode, long> NodeGUIDs { get; } = new();
}
