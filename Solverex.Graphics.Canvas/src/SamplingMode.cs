/*
 * There are four sampling choices, and Nearest is zero, so it is the default.
 */
namespace Solverex.Graphics.Canvas;

public enum SamplingMode
{
    Nearest,
    Linear,
    Mipmap,
    Bicubic,
}
