/*
 * There are two directions, and Clockwise is zero, so it is the default value.
 */
namespace Solverex.Graphics.Canvas;

public enum PathDirection
{
    Clockwise,
    CounterClockwise,
}
