/*
 * Builds per-glyph effects by wrapping a callback in a private IGlyphEffect that forwards the
 * glyph, its index and the glyph count. Wave, Shake and FadeIn return an offset, fixed 0f and 1f
 * arguments and an alpha byte.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.OpenType;
using Solverex.Multimedia.Image;
namespace Solverex.Graphics.Canvas.Text.Rendering;

/// <summary>
/// Built-in glyph effects and lightweight composition helpers.
/// </summary>
public static class GlyphEffects
{
    public delegate GlyphAdjustment GlyphAdjustmentCallback(in PlacedGlyph glyph, int glyphIndex, int glyphCount);

    public static IGlyphEffect Wave(float amplitude, float wavelength, float phase)
        => new DelegateGlyphEffect((in PlacedGlyph _, int index, int _) =>
            new GlyphAdjustment(new Vector2(0f, MathF.Sin(index / MathF.Max(0.001f, wavelength) * MathF.PI * 2f + phase) * amplitude), 0f, 1f, 255));

    public static IGlyphEffect Shake(float amplitude, int seed) => new DelegateGlyphEffect((in PlacedGlyph _, int index, int _) =>
    {
        // HashCode is seeded per process, so the jitter repeats only within one run. The low byte
        // drives x and the next byte drives y, each mapped to ±amplitude.
        int h = HashCode.Combine(index, seed);
        float x = (((h & 255) / 255f) - .5f) * 2f * amplitude;
        float y = ((((h >> 8) & 255) / 255f) - .5f) * 2f * amplitude;
        return new GlyphAdjustment(new Vector2(x, y), 0f, 1f, 255);
    });

    public static IGlyphEffect FadeIn(float progress, float stagger, float rise) => new DelegateGlyphEffect((in PlacedGlyph _, int index, int count) =>
    {
        // With count 4 and stagger .5, glyph 2 starts at .25; at progress .5, local is .5, giving
        // alpha 127 and half the rise.
        float start = count <= 1 ? 0f : (float)index / count * stagger;
        float local = Math.Clamp((progress - start) / MathF.Max(.001f, 1f - stagger), 0f, 1f);
        byte alpha = (byte)(local * 255f);
        return new GlyphAdjustment(new Vector2(0f, (1f - local) * rise), 0f, 1f, alpha);
    });

    public static IGlyphEffect FromDelegate(GlyphAdjustmentCallback callback) => new DelegateGlyphEffect(callback);

    private sealed class DelegateGlyphEffect(GlyphAdjustmentCallback callback) : IGlyphEffect
    {
        public GlyphAdjustment GetAdjustment(in PlacedGlyph glyph, int glyphIndex, int glyphCount)
            => callback(glyph, glyphIndex, glyphCount);
    }
}
