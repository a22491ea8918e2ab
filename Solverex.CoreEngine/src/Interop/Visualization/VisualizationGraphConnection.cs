namespace Solverex.CoreEngine.Interop.Visualization;

/// <summary>One line of a <see cref="VisualizationGraph"/>, drawn from one box to another.</summary>
public sealed class VisualizationGraphConnection
{
    /// <summary>The box the line leaves, or null when it is missing.</summary>
    public VisualizationGraphNode? From { get; set; }

    /// <summary>The box the line enters, or null when it is missing.</summary>
    public VisualizationGraphNode? To { get; set; }
}
