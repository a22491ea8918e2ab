namespace Solverex.DvkView.Rendering;

/// <summary>
/// The way a graph runs across the page: where inputs and outputs sit on a node, and which way
/// wires leave them.
/// </summary>
public enum GraphFlow
{
    /// <summary>Inputs on the left edge, outputs on the right.</summary>
    LeftToRight,
    /// <summary>Inputs on the right edge, outputs on the left.</summary>
    RightToLeft,
    /// <summary>Inputs along the top edge, outputs along the bottom.</summary>
    TopToBottom,
}
