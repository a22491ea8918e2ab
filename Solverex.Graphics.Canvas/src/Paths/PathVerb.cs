namespace Solverex.Graphics.Canvas.Paths;

/// <summary>
/// Path command verbs matching the cross-backend vocabulary (SVG / PDF /
/// Skia / Blend2D). Multi-control-point verbs (cubic, conic, quad) are kept
/// because Skia and Blend2D preserve them; lossless cross-backend output to
/// other backends is handled in their respective sinks.
/// </summary>
public enum PathVerb : byte
{
    /// <summary>Begin a new contour.</summary>
    Move = 0,

    /// <summary>Straight segment terminating at <c>p = points[k]</c>.</summary>
    Line = 1,

    /// <summary>Quadratic Bezier: control = <c>points[k]</c>, end = <c>points[k+1]</c>.</summary>
    Quad = 2,

    /// <summary>Rational quadratic: control = <c>points[k]</c>, end = <c>points[k+1]</c>.</summary>
    Conic = 3,

    /// <summary>Cubic Bezier: c1 = <c>points[k]</c>, c2 = <c>points[k+1]</c>, end = <c>points[k+2]</c>.</summary>
    Cubic = 4,

    /// <summary>Close contour back to the most recent Move vertex.</summary>
    Close = 5,
}
