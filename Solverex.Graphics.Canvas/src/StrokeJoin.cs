/*
 * There are three join choices, and Miter is zero, so it is the default.
 */
namespace Solverex.Graphics.Canvas;

public enum StrokeJoin
{
    Miter,
    Round,
    Bevel,
}
