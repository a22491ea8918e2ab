namespace Solverex.CoreEngine.Interop.Visualization;

/// <summary>
/// A graph as it is shown rather than as it runs: boxes placed on a plane, and the lines drawn
/// between them.
/// </summary>
public sealed class VisualizationGraph
{
    /// <summary>The boxes, in the order they are drawn.</summary>
    public IReadOnlyList<VisualizationGraphNode> Nodes { get; init; } = [];

    /// <summary>The lines between boxes; an end with no box is null.</summary>
    public IReadOnlyList<VisualizationGraphConnection> Connections { get; init; } = [];
}
