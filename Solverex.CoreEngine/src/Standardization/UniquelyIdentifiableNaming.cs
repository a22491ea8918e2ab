/*
 * Maps nodes by name while keeping repeated names distinct: the first node with a name keeps it,
 * and later ones get @ and their index within that group.
 */
using Solverex.CoreEngine.Document.AbstractStandard;

namespace Solverex.CoreEngine.Standardization;

public static class UniquelyIdentifiableNaming
{
    public static Dictionary<string, SolverexAbstractStandardNode> TagUniqueNamesInSelfContainedNodes(
        IEnumerable<SolverexAbstractStandardNode> nodeSet)
    {
        var uniqueNodeSet = new Dictionary<string, SolverexAbstractStandardNode>();

        foreach (var group in nodeSet.GroupBy(n => n.Name))
        {
            var baseName = group.Key;

            // GroupBy keeps input order, so three nodes named A become A, A@1 and A@2.
            foreach (var (node, index) in group.Select((n, i) => (n, i)))
            {
                // Keep the name unchanged for the first instance
                // Append an index for subsequent instances
                var uniqueName = $"{baseName}@{index}";
                if (index == 0)
                    uniqueName = baseName;

                // Assigning through the indexer lets a colliding key replace the earlier entry
                // instead of throwing.
                uniqueNodeSet[uniqueName] = node;
            }
        }

        return uniqueNodeSet;
    }
}
