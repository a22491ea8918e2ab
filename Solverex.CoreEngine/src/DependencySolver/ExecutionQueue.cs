/*
 * Builds a flat run order for the target nodes by walking their inputs depth-first and placing
 * every dependency ahead of the node that reads it. _queue holds the order and _visiting the nodes
 * on the current walk. Initialize must run before Nodes is read.
 */
using Solverex.CoreEngine.Document.AbstractStandard;

namespace Solverex.CoreEngine.DependencySolver;

public class ExecutionQueue
{
    private readonly List<SolverexAbstractStandardNode> _queue = [];

    private readonly HashSet<SolverexAbstractStandardNode> _visiting = [];

    public Dictionary<string, SolverexAbstractStandardNode> NameLookUp { get; }

    public ExecutionQueue(Dictionary<string, SolverexAbstractStandardNode> lookup)
    {
        NameLookUp = lookup;
    }

    public void Initialize(IEnumerable<SolverexAbstractStandardNode> targetNodes)
    {
        foreach (var node in targetNodes)
        {
            UpdateNodePosition(null, node);
        }
    }

    public IEnumerable<SolverexAbstractStandardNode> Nodes() => _queue;

    private void UpdateNodePosition(SolverexAbstractStandardNode last, SolverexAbstractStandardNode node)
    {
        // A node with no '@' references moves to the very front, so a source shared by several
        // targets still runs first.
        if (!node.HasInputs())
        {
            _queue.Remove(node);
            _queue.Insert(0, node);
            return;
        }

        // Stops on a node already on the current walk, so a cycle ends the recursion.
        if (!_visiting.Add(node)) return;

        if (!_queue.Contains(node))
        {
            // Example: C reads B and B reads A. Initialize(C) gives [C], then B is inserted before
            // C for [B, C], then A moves to the front for [A, B, C].
            if (last == null) _queue.Add(node);
            else _queue.Insert(_queue.IndexOf(last), node);
        }
        else
        {
            if (last != null && _queue.IndexOf(last) < _queue.IndexOf(node))
            {
                _queue.Remove(node);
                _queue.Insert(_queue.IndexOf(last), node);
            }
        }

        foreach (var input in node.GetInputNodes(NameLookUp))
        {
            var n = input;
            // A knot is followed through its single attribute to the node it refers to; Single
            // throws unless the knot has exactly one attribute.
            while (n.Target == "Solverex.Construct.Node.Knot")
            {
                n = NameLookUp[n.Attributes.Single().Value.TrimStart('@')];
            }

            if (n.IsProcessorNode()) UpdateNodePosition(node, n);
        }

        _visiting.Remove(node);
    }
}
