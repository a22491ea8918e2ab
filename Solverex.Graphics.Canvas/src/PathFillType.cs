namespace Solverex.Graphics.Canvas;

/// <summary>
/// Matches Skia <c>SkPathFillType</c> and PDF path-fill semantics.
/// </summary>
public enum PathFillType
{
    Winding,
    EvenOdd,
    InverseWinding,
    InverseEvenOdd,
}
