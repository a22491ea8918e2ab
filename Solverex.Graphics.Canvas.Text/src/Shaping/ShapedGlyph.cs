namespace Solverex.Graphics.Canvas.Text.Shaping;

/// <summary>
/// One shaped glyph in pixels: its advance and offsets, and the source chars it came from.
/// <see cref="GlyphIndex"/> is -1 for invisible glyphs.
/// </summary>
public readonly record struct ShapedGlyph(
    Typeface Typeface,
    int GlyphIndex,
    float Advance,
    float OffsetX,
    float OffsetY,
    int ClusterStart,
    int ClusterLength);
