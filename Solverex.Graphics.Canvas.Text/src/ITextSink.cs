using Solverex.Graphics.Canvas.Text.Layout;

namespace Solverex.Graphics.Canvas.Text;

/// <summary>
/// A geometry sink capable of receiving complete text layout results.
/// </summary>
public interface ITextSink : IGeometrySink
{
    /// <summary>
    /// Appends all glyphs, underlines, strikethrough, overline, background
    /// rectangles, and inline placeholders from the given layout into this sink.
    /// </summary>
    void DrawTextLayout(
        TextLayoutResult layout,
        float x,
        float y,
        Rendering.TextRenderOptions? options = null);
}
