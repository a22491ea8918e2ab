/*
 * There are three paint styles, and Fill, being zero, is the default value.
 */
namespace Solverex.Graphics.Canvas;

public enum PaintStyle
{
    Fill,
    Stroke,
    StrokeAndFill,
}
