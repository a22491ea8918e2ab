using System;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.Rendering;

namespace Solverex.Graphics.Canvas.Text;

/// <summary>
/// Adds text rendering to a <see cref="DrawingCanvas"/>.
/// </summary>
/// <remarks>
/// Text layouts are handed to the canvas's own text renderer; every other member
/// forwards to the canvas through the base class.
/// </remarks>
public sealed class CanvasTextSink : TextSink
{
    /// <summary>
    /// The canvas is also passed to the base, so every member that is not overridden forwards to
    /// the same canvas.
    /// </summary>
    public CanvasTextSink(DrawingCanvas canvas) : base(canvas)
        => Canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));

    public DrawingCanvas Canvas { get; }

    /// <inheritdoc />
    public override void DrawTextLayout(TextLayoutResult layout, float x, float y, TextRenderOptions? options = null)
        => CanvasTextExtensions.DrawTextLayout(Canvas, layout, x, y, options);
}
