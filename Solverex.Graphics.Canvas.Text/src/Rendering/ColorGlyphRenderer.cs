/*
 * Draws a color glyph either as a stack of outline layers, each filled with its own color, or,
 * only when the typeface has no layers for it, as an embedded bitmap scaled into place. Both come
 * from the typeface's color-glyph tables, and IsColorGlyph runs the same two lookups without
 * drawing.
 */
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text.OpenType;

namespace Solverex.Graphics.Canvas.Text.Rendering;

/// <summary>
/// Draws OpenType color glyphs from layered outlines or embedded bitmaps.
/// </summary>
public static class ColorGlyphRenderer
{
    /// <summary>
    /// Per-thread scratch list that receives layer entries; IsColorGlyph and TryDrawLayers reuse
    /// it, so calls on different threads never share it.
    /// </summary>
    [ThreadStatic] private static List<ColorGlyphLayer>? _layers;
    public static bool TryDraw(
        DrawingCanvas canvas,
        Font font,
        int glyphIndex,
        float x,
        float y,
        Paint paint)
    {
        if (canvas is null) throw new ArgumentNullException(nameof(canvas));
        if (font is null) throw new ArgumentNullException(nameof(font));
        if (glyphIndex < 0) return false;

        var colors = font.Typeface.ColorGlyphs;
        if (colors is null) return false;

        // Short-circuit order means the bitmap lookup runs only when the layer lookup fails, and
        // false means neither form was drawn.
        return TryDrawLayers(canvas, font, colors, glyphIndex, x, y, paint) || TryDrawBitmap(canvas, font, colors, glyphIndex, x, y, paint);
    }

    public static bool IsColorGlyph(Typeface typeface, int glyphIndex, float pixelSize)
    {
        if (typeface is null || glyphIndex < 0) return false;
        var colors = typeface.ColorGlyphs;
        if (colors is null) return false;
        var scratch = _layers ??= [];
        return colors.TryGetLayers(glyphIndex, scratch, 0) || colors.TryGetBitmap(glyphIndex, pixelSize, out _);
    }

    private static bool TryDrawLayers(
        DrawingCanvas canvas,
        Font font,
        OpenType.ColorGlyphs colors,
        int glyphIndex,
        float x,
        float y,
        Paint paint)
    {
        var layers = _layers ??= [];
        if (!colors.TryGetLayers(glyphIndex, layers, 0)) return false;

        // A copy leaves the caller's paint untouched; fill style with no shader turns each layer
        // into a flat color fill.
        var layerPaint = paint.Clone();
        layerPaint.Style = PaintStyle.Fill;
        layerPaint.Shader = null;

        byte baseAlpha = paint.Alpha;
        foreach (var layer in layers)
        {
            VectorPath path = font.GetGlyphPath(layer.GlyphIndex, x, y);
            if (path.IsEmpty) continue;

            if (layer.Color is { } layerColor)
            {
                layerPaint.Color = layerColor;
                // Layer alpha is multiplied by the caller's alpha with integer math: layer alpha
                // 128 and paint alpha 128 give 128 * 128 / 255 = 64.
                layerPaint.Alpha = (byte)(layerColor.Alpha * baseAlpha / 255);
            }
            else
            {
                // A layer with no color of its own uses the caller's color and alpha unchanged.
                layerPaint.Color = paint.Color;
                layerPaint.Alpha = baseAlpha;
            }

            canvas.DrawPath(path, layerPaint);
        }

        return true;
    }

    private static bool TryDrawBitmap(
        DrawingCanvas canvas,
        Font font,
        OpenType.ColorGlyphs colors,
        int glyphIndex,
        float x,
        float y,
        Paint paint)
    {
        // Bitmap strike selection uses the font size in pixels per em.
        float pixelSize = font.Size;
        if (!colors.TryGetBitmap(glyphIndex, pixelSize, out var bitmap)) return false;

        float scale = font.Scale;
        RectF unscaled = bitmap.UnscaledBounds;

        // Bitmap bounds are in font units relative to the glyph origin; with Left = -2, scale 0.5
        // and x = 10, the left edge lands at 9.
        RectF destination = new(
            x + unscaled.Left * scale,
            y + unscaled.Top * scale,
            x + unscaled.Right * scale,
            y + unscaled.Bottom * scale);

        if (destination.IsEmpty) return false;

        // Only alpha, blend mode and color filter carry over from the caller's paint; bicubic
        // sampling smooths the bitmap strike as it is scaled.
        var imagePaint = new Paint
        {
            Alpha = paint.Alpha,
            BlendMode = paint.BlendMode,
            Sampling = SamplingMode.Bicubic,
            ColorFilter = paint.ColorFilter
        };
        canvas.DrawImage(bitmap.Image, destination, imagePaint);
        return true;
    }
}
