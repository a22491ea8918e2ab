/*
 * There are four tile modes, and Clamp holds zero, so it is the default.
 */
namespace Solverex.Graphics.Canvas;

public enum ShaderTileMode
{
    Clamp,
    Repeat,
    Mirror,
    Decal,
}
