/*
 * Builds a lookup of nodes keyed by Name; ToDictionary throws if two nodes share a Name.
 */
using Solverex.CoreEngine.Document.AbstractStandard;

namespace Solverex.CoreEngine.Document.Extensions;

public static class SolverexStandardNodeHelpers
{
    public static Dictionary<string, SolverexAbstractStandardNode> ToLookup(this IEnumerable<SolverexAbstractStandardNode> nodes)
    {
        return nodes.ToDictionary(n => n.Name, n => n);
    }
}
