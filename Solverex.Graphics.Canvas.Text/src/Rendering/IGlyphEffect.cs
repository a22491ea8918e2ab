using Solverex.Graphics.Canvas.Text.Layout;

namespace Solverex.Graphics.Canvas.Text.Rendering;

/// <summary>
/// A per-glyph rendering effect, asked once per glyph with its index and the glyph count.
/// </summary>
public interface IGlyphEffect
{
    GlyphAdjustment GetAdjustment(in PlacedGlyph glyph, int glyphIndex, int glyphCount);
}
