/*
 * Stores a document's graphs and nodes and hands out sequential IDs. AddNode puts the node into
 * its graph's main layout and the document's node list, then records the node's graph and ID.
 */
using System.Linq;
using System.Numerics;
using Solverex.CoreEngine.Document.AbstractStandard.NodeDecorators;

namespace Solverex.CoreEngine.Document.AbstractStandard;

[Obsolete("The format itself can be text-based but only make sense during (de)serialization time, and once everything is in the memory, it should be converted to strongly typed counterparts before any useful work is done on them. Trying to directly manipulate on such a file format is not wise.")]
public sealed class SolverexAbstractStandardDocument : SolverexAbstractStandardDocumentBase
{
    public Dictionary<SolverexAbstractStandardNode, SolverexAbstractStandardGraph> NodeGraphLookup { get; } = [];

    /// <summary>
    /// Rebuilt on every read by grouping NodeGraphLookup by graph, so a graph with no nodes gets no
    /// entry.
    /// </summary>
    public Dictionary<SolverexAbstractStandardGraph, SolverexAbstractStandardNode[]> GraphNodesMapping 
        => NodeGraphLookup.GroupBy(p => p.Value).ToDictionary(g => g.Key, g => g.Select(a => a.Key).ToArray());

    public SolverexAbstractStandardGraph AddGraph(string name)
    {
        var graph = new SolverexAbstractStandardGraph(name);
        Graphs.Add(graph);
        return graph;
    }

    public long AddNode(SolverexAbstractStandardGraph graph, SolverexAbstractStandardNode node, Vector2? position = null, Vector2? size = null)
    {
        var c = new CanvasLayoutPosition(node);
        if (position.HasValue) c.Position = position.Value;
        if (size.HasValue) c.CanonicalSize = size.Value;
        graph.MainLayout.Placements.Add(c);

        Nodes.Add(node);
        // The counter is read before it is incremented, so the first node gets the counter's
        // starting value.
        var id = DocumentGUIDCounter;
        DocumentGUIDCounter++;
        // Dictionary.Add throws if this node was already added.
        NodeGraphLookup.Add(node, graph);
        NodeGUIDs.Add(node, id);
        return id;
    }
}
