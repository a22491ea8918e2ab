/*
 * There are three alignments, and Left is zero, so it is the default.
 */
namespace Solverex.Graphics.Canvas;

public enum TextAlign
{
    Left,
    Center,
    Right,
}
