namespace Solverex.Graphics.Canvas.Primitives;

/// <summary>
/// Mirrors Skia <c>RRect::Type</c>, classifying a rounded rectangle by its
/// radius configuration so backends can use their most efficient paths.
/// </summary>
public enum RoundRectKind
{
    /// <summary>
    /// Empty comes first, so the default value classifies an empty rectangle.
    /// </summary>
    Empty,
    Rect,
    Oval,
    Simple,
    Complex,
}
