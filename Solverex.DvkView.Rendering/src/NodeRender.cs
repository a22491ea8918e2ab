using Solverex.Multimedia.Types;

namespace Solverex.DvkView.Rendering;

/// <summary>
/// One pin — input or output — on a node.
/// </summary>
public sealed record PinRender
{
    /// <summary>
    /// The short, human-readable name. Displayed in the UI text renderer.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// The type of values this pin carries (<c>Float</c>, <c>Number</c>, <c>Any</c>).
    /// </summary>
    public string TypeName { get; init; }

    /// <summary>
    /// The inline literal value shown next to the pin, when no wire is connected.
    /// </summary>
    public string Literal { get; init; }

    /// <summary>
    /// <see langword="true"/> when at least one wire connects to this pin.
    /// </summary>
    public bool IsConnected { get; init; }
}

/// <summary>
/// One node in a graph.
/// </summary>
public sealed record NodeRender
{
    /// <summary>
    /// The index of this node in the parent <see cref="GraphRenderModel.Nodes"/> list.
    /// </summary>
    public required int Id { get; init; }

    /// <summary>
    /// The human-readable title shown in the node chip header.
    /// </summary>
    public required string Title { get; init; }

    /// <summary>
    /// A secondary line below the title (e.g. inline parameters).
    /// </summary>
    public string Subtitle { get; init; }

    /// <summary>
    /// The position of the node's top-left corner in graph space.
    /// </summary>
    public required Vector2D Position { get; init; }

    /// <summary>
    /// The width and height of the node in graph space.
    /// </summary>
    public required Vector2D Size { get; init; }

    /// <summary>
    /// The input pins from top (index 0) to bottom (last index).
    /// </summary>
    public IReadOnlyList<PinRender> Inputs { get; init; } = Array.Empty<PinRender>();

    /// <summary>
    /// The output pins from top (index 0) to bottom (last index).
    /// </summary>
    public IReadOnlyList<PinRender> Outputs { get; init; } = Array.Empty<PinRender>();

    /// <summary>
    /// An annotation band drawn inside the node header (pipe name, etc.).
    /// <see langword="null"/> when there is no annotation.
    /// </summary>
    public string? Annotation { get; init; }

    /// <summary>
    /// The authored condition of this node. Drives chip colour and fill.
    /// </summary>
    public NodeCondition Condition { get; init; }

    /// <summary>
    /// An optional note shown as a body line in the chip.
    /// Used for passthrough notes, unresolved kind, etc.
    /// </summary>
    public string? Note { get; init; }

    /// <summary>
    /// Set <see langword="true"/> when the node's <see cref="Position"/> came
    /// from a CoreEngine fallback (e.g. no authored position key in the DvkGraph)
    /// rather than from reading the graph file.
    /// </summary>
    public bool PositionMissing { get; init; }
}

/// <summary>
/// One wire — a connection between two pins on two nodes.
/// </summary>
/// <param name="FromNode">The source node index.</param>
/// <param name="FromPin">The source pin index.</param>
/// <param name="ToNode">The target node index.</param>
/// <param name="ToPin">The target pin index.</param>
public sealed record WireRender(int FromNode, int FromPin, int ToNode, int ToPin)
{
    /// <summary>
    /// <see langword="true"/> when either end refers to a node index <c>-1</c>,
    /// meaning the wire was declared but one end is not present in <c>Nodes</c>.
    /// </summary>
    public bool IsDangling => FromNode < 0 || ToNode < 0;

    /// <summary>
    /// The id of the source node. Used when rendering edges.
    /// </summary>
    public int FromNodeId { get; init; }

    /// <summary>
    /// The id of the target node. Used when rendering edges.
    /// </summary>
    public int ToNodeId { get; init; }
}
