/*
 * Pairs a node with a keyed data dictionary and uses an empty dictionary when none is given.
 */
namespace Solverex.CoreEngine.Document.AbstractStandard;

public sealed class SolverexAbstractStandardNodePayload
{
    public SolverexAbstractStandardNode Node;
    public SolverexAbstractStandardNodePayload(SolverexAbstractStandardNode node, Dictionary<string, object> data)
    {
        Node = node;
        PayloadData = data ?? new Dictionary<string, object>();
    }

    public Dictionary<string, object> PayloadData { get; set; }
}
