using Solverex.Multimedia.Types;

namespace Solverex.CoreEngine.Interop.Visualization;

/// <summary>
/// One box of a <see cref="VisualizationGraph"/>. A class, not a record: connections name their
/// ends by reference, so two boxes that read alike are still two boxes.
/// </summary>
public sealed class VisualizationGraphNode
{
    /// <summary>The words in the box's header, or null for none.</summary>
    public string? Title { get; set; }

    /// <summary>The words in the box's body, one line per row, or null for none.</summary>
    public string? Content { get; set; }

    /// <summary>The box's top-left corner on the plane.</summary>
    public Vector2D Position { get; set; }

    /// <summary>The box's width and height.</summary>
    public Vector2D Size { get; set; }

    /// <summary>Whether the box groups others rather than standing for a step of its own.</summary>
    public bool GroupingNode { get; set; }
}
