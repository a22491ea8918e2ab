using Solverex.CoreEngine.Interop.Visualization;

namespace Solverex.DvkView.Rendering;

/// <summary>
/// Everything the graph view needs to draw one graph: nodes, wires, and the
/// flow style that determines lane colour and chip shape.
/// </summary>
public sealed record GraphRenderModel
{
    /// <summary>
    /// The behaviour style of this graph. Determines lane colour and chip shape.
    /// </summary>
    public GraphFlow Flow { get; init; }

    /// <summary>
    /// Human-readable graph name displayed in the header band.
    /// </summary>
    public required string Name { get; init; }

    /// <summary>
    /// Lines of secondary text shown below the graph name (mode, direction, version).
    /// </summary>
    public string Subtitle { get; init; } = string.Empty;

    /// <summary>
    /// The nodes (chips) that make up this graph. Index 0 is the first node.
    /// </summary>
    public required IReadOnlyList<NodeRender> Nodes { get; init; }

    /// <summary>
    /// The wires between nodes.
    /// </summary>
    public required IReadOnlyList<WireRender> Wires { get; init; }

    /// <summary>
    /// Bare note lines — comments with no wire of their own, rendered as
    /// annotations along the relevant flow.
    /// </summary>
    public IReadOnlyList<string> Notes { get; init; } = Array.Empty<string>();

    /// <summary>
    /// Set <see langword="true"/> when a CoreEngine <c>DvkGraphRelayouter</c>
    /// was applied to this graph instead of a raw file read.
    /// Surfaces a badge in the UI so the user knows the positions are
    /// synthesised, not from the authored graph file.
    /// </summary>
    public bool WasRelaidOut { get; init; }

    /// <summary>
    /// The number of nodes with <see cref="NodeCondition.Unresolved"/>.
    /// Non-zero means part of this graph was not understood by the reader.
    /// Surfaces a badge in the UI.
    /// </summary>
    public int UnresolvedCount => Nodes.Count(node => node.Condition == NodeCondition.Unresolved);

    /// <summary>
    /// The number of wires with at least one dangling end.
    /// Surfaces a badge in the UI so the user knows the graph has unresolved
    /// references.
    /// </summary>
    public int DanglingWireCount => Wires.Count(wire => wire.IsDangling);

    /// <summary>
    /// Builds a render model whose node ids equal their index in graph.Nodes. Grouping nodes become
    /// unresolved chips with their content as the annotation and no pins; other nodes get one input
    /// pin per line of content, e.g. "a\nb" gives pins "a" and "b". Flow, notes and relayout state
    /// keep their defaults.
    /// </summary>
    public static GraphRenderModel FromVisualization(
        VisualizationGraph graph,
        string name,
        string subtitle = "")
    {
        // Maps each engine node to its list position so wire ends can be turned into indices. If
        // the same node instance appears twice, the later index wins.
        var indices = new Dictionary<VisualizationGraphNode, int>();
        for (int i = 0; i < graph.Nodes.Count; i++)
            indices[graph.Nodes[i]] = i;

        // Wire ends are looked up here only after null ends are filtered out, so a connection
        // whose endpoint node is absent from graph.Nodes throws rather than producing a dangling
        // wire. Every wire built here uses pin 0 at both ends.
        return new GraphRenderModel
        {
            Name = name,
            Subtitle = subtitle,
            Nodes = [.. graph.Nodes.Select((node, index) => new NodeRender
            {
                Id = index,
                Title = node.Title ?? string.Empty,
                Position = node.Position,
                Size = node.Size,
                Annotation = node.GroupingNode ? node.Content : null,
                Condition = node.GroupingNode ? NodeCondition.Unresolved : NodeCondition.Understood,
                Inputs = !string.IsNullOrEmpty(node.Content) && !node.GroupingNode
                    ? [.. node.Content.Split('\n').Select(line => new PinRender { Title = line })]
                    : []
            })],
            Wires = [.. graph.Connections
                .Where(connection => connection.From != null && connection.To != null)
                .Select(connection => new WireRender(
                    indices[connection.From!], 0,
                    indices[connection.To!], 0))]
        };
    }
}
