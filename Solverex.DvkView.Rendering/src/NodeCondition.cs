namespace Solverex.DvkView.Rendering;

/// <summary>How well the reader understood a node, which decides how its chip is drawn.</summary>
public enum NodeCondition
{
    /// <summary>Read and understood: an ordinary chip.</summary>
    Understood,
    /// <summary>Read but not understood: a chip marked as broken.</summary>
    Unresolved,
    /// <summary>A comment: a translucent box behind the graph, holding its text.</summary>
    Annotation,
}
