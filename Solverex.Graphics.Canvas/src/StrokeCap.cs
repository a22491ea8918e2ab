/*
 * There are three cap choices, and Butt is zero, so it is the default.
 */
namespace Solverex.Graphics.Canvas;

public enum StrokeCap
{
    Butt,
    Round,
    Square,
}
