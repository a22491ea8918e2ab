/*
 * Splits a set of nodes into execution layers with a level-by-level topological sort. Each layer
 * holds nodes whose inputs were all placed in earlier layers, so nodes within one layer don't
 * depend on each other. NodeExecutionQueueSolver has no members and ExecutionLayer does the work.
 * Layers stays null until Initialize runs.
 */
using Solverex.CoreEngine.Document.AbstractStandard;

namespace Solverex.CoreEngine.DependencySolver;

public class NodeExecutionQueueSolver
{
}

public class ExecutionLayer
{
    public List<SolverexAbstractStandardNode[]> Layers { get; private set; }

    public Dictionary<string, SolverexAbstractStandardNode> NameLookUp { get; }

    public ExecutionLayer(Dictionary<string, SolverexAbstractStandardNode> lookup)
    {
        NameLookUp = lookup;
    }

    public void Initialize(IEnumerable<SolverexAbstractStandardNode> targetNodes)
    {
        var nodeArray = targetNodes.ToArray();
        Layers = SortDependencyGraph(nodeArray, NameLookUp).Select(l => l.ToArray()).ToList();
    }

    /// <summary>
    /// Example: A has no inputs, B reads A, and C reads A and B. The indegrees are 0, 1 and 2,
    /// which gives the layers [A], [B], [C].
    /// </summary>
    private static List<List<SolverexAbstractStandardNode>> SortDependencyGraph(SolverexAbstractStandardNode[] nodes, Dictionary<string, SolverexAbstractStandardNode> nameLookUp)
    {
        var indegree = new Dictionary<SolverexAbstractStandardNode, int>();
        var adjacencyList = new Dictionary<SolverexAbstractStandardNode, List<SolverexAbstractStandardNode>>();

        // Initialize indegree and adjacency list
        foreach (var node in nodes)
        {
            if (!indegree.ContainsKey(node))
                indegree[node] = 0;
            foreach (var dependency in node.GetInputNodes(nameLookUp))
            {
                if (!indegree.ContainsKey(dependency))
                    indegree[dependency] = 0;

                // A dependency referenced twice is counted twice here and listed twice below, so
                // its two decrements still balance.
                indegree[node]++;

                if (!adjacencyList.ContainsKey(dependency))
                    adjacencyList[dependency] = [];
                adjacencyList[dependency].Add(node);
            }
        }

        // Start with nodes having indegree 0
        var queue = new Queue<SolverexAbstractStandardNode>();
        // Only nodes passed in can start a layer. Nodes on a cycle, or nodes waiting on a
        // dependency outside the set, never reach zero and appear in no layer.
        foreach (var node in nodes)
        {
            if (indegree[node] == 0)
                queue.Enqueue(node);
        }

        // Perform level order traversal
        var levels = new List<List<SolverexAbstractStandardNode>>();
        while (queue.Count > 0)
        {
            // Fixing the count before dequeuing keeps nodes enqueued during this pass for the next
            // layer.
            var levelSize = queue.Count;
            var currentLevel = new List<SolverexAbstractStandardNode>();

            for (var i = 0; i < levelSize; i++)
            {
                var node = queue.Dequeue();
                currentLevel.Add(node);

                if (adjacencyList.TryGetValue(node, out var dependents))
                {
                    foreach (var dependent in dependents)
                    {
                        if (--indegree[dependent] == 0)
                            queue.Enqueue(dependent);
                    }
                }
            }

            levels.Add(currentLevel);
        }

        return levels;
    }
}
