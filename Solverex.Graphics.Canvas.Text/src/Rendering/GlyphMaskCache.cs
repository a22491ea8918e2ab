/*
 * Caches grayscale coverage masks so that drawing the same glyph again skips flattening and
 * rasterizing it. GetMask splits a device position into an integer pixel origin plus one of four
 * horizontal subpixel phases. It builds a key from the typeface, the glyph and fixed-point font
 * style values, and looks the key up under a lock. On a miss it rasterizes outside the lock and
 * then stores the mask. Rasterize places the outline with the glyph transform and the phase shift,
 * and adds a round stroke when emboldening.
 */
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Graphics.Canvas.Painting;

namespace Solverex.Graphics.Canvas.Text.Rendering;

/// <summary>
/// Cache for grayscale glyph coverage masks.
/// </summary>
/// <remarks>
/// A conventional repeated string creates repeated glyph identifiers. The
/// cache recognizes the repeated <c>Key</c> and returns the already-rasterized
/// mask instead of flattening and rasterizing the same outline again. Keys
/// include normalized style coefficients so distinct synthetic transformations
/// remain distinct cache entries.
/// </remarks>

public sealed class GlyphMaskCache
{
    public const int SubpixelPhases = 4;

    public static GlyphMaskCache Shared { get; } = new();

    private readonly Dictionary<Key, AlphaMask> _entries = new();
    private readonly object _gate = new();
    /// <summary>
    /// Once this many entries exist, the next insert clears the whole dictionary instead of
    /// trimming it.
    /// </summary>
    private const int MaximumEntries = 8192;

    /// <summary>
    /// Per-thread scratch objects, so concurrent rasterization on several threads never shares
    /// them.
    /// </summary>
    [ThreadStatic] private static ScanlineRasterizer? _rasterizer;
    [ThreadStatic] private static FlattenedPath? _flattened;
    public int Count { get { lock (_gate) return _entries.Count; } }
    public AlphaMask GetMask(
        Font font,
        Typeface typeface,
        int glyphIndex,
        float deviceX,
        float deviceY,
        out int offsetX,
        out int offsetY)
    {
        offsetX = 0;
        offsetY = 0;
        if (glyphIndex < 0) return null;

        int x = (int)MathF.Floor(deviceX);
        int y = (int)MathF.Round(deviceY);
        // Example: deviceX 10.6 gives x = 10 and subpixelUnits 2.4, so phase 2 and a 0.5 pixel
        // shift inside the mask.
        float subpixelUnits = (deviceX - x) * SubpixelPhases;
        // The modulo keeps the phase within 0..3. The key then stores size in 1/64 px, skew and
        // horizontal scale in 1/256, and embolden in 1/1024, so values closer than half a step
        // share an entry.
        int phase = font.SubpixelPositioning ? ((int)subpixelUnits) % SubpixelPhases : 0;

        // Emboldening is baked into the coverage mask, so repeated draws reuse it
        // without re-stroking the original outline.
        var key = new Key(
            typeface,
            glyphIndex,
            (int)MathF.Round(font.Size * 64f),
            phase,
            (int)MathF.Round(font.SkewX * 256f),
            (int)MathF.Round(font.ScaleX * 256f),
            (int)MathF.Round(font.Embolden * 1024f));

        AlphaMask mask;
        lock (_gate) _entries.TryGetValue(key, out mask);

        if (mask is null)
        {
            // Two threads that miss the same key may both rasterize it, and the later store
            // replaces the earlier mask.
            mask = Rasterize(font, typeface, glyphIndex, phase / (float)SubpixelPhases);
            lock (_gate)
            {
                if (_entries.Count >= MaximumEntries) _entries.Clear();
                _entries[key] = mask;
            }
        }

        // Empty masks are cached too, so blank glyphs are not rasterized again; for them callers
        // get null, with both offsets left at 0.
        if (mask.Bounds.IsEmpty) return null;
        offsetX = x;
        offsetY = y;
        return mask;
    }

    private static AlphaMask Rasterize(Font font, Typeface typeface, int glyphIndex, float subpixelOffset)
    {
        var outline = typeface.GetUnscaledGlyphPath(glyphIndex);
        if (outline.IsEmpty) return new AlphaMask(RectI.Empty);

        var scaled = font.WithTypeface(typeface);
        Matrix3x3 placement = scaled.GetGlyphTransform()
            .PostConcat(Matrix3x3.CreateTranslation(subpixelOffset, 0f));

        float embolden = scaled.EmboldenWidth;
        var transformedBounds = placement.MapRect(outline.Bounds);
        if (embolden > 0f) transformedBounds = transformedBounds.Inflate(embolden, embolden);
        // Mask bounds cover the placed outline grown by the embolden width, rounded outward to
        // whole pixels and padded by one pixel on every side.
        var maskBounds = transformedBounds.RoundOut().Inflate(1, 1);

        if (maskBounds.IsEmpty) return new AlphaMask(RectI.Empty);

        _flattened ??= new FlattenedPath();
        _rasterizer ??= new ScanlineRasterizer();

        PathFlattener.Flatten(outline, _flattened, 0.2f, placement);
        AlphaMask fill = _rasterizer.RasterizeToMask(_flattened, outline.FillType, maskBounds);

        if (embolden <= 0f) return fill;

        // The stroke is built around the already placed outline, so it is flattened below without
        // a matrix; it uses round caps and joins and miter limit 4.
        VectorPath expanded = PathStroker.CreateStrokeOutline(
            outline.Transformed(placement),
            embolden,
            StrokeCap.Round,
            StrokeJoin.Round,
            4f,
            0.2f);

        PathFlattener.Flatten(expanded, _flattened, 0.2f);
        AlphaMask stroke = _rasterizer.RasterizeToMask(_flattened, expanded.FillType, maskBounds);
        return Union(fill, stroke, maskBounds);
    }

    /// <summary>
    /// Both masks were rasterized into the same bounds, so pixels line up by index, and the
    /// per-pixel maximum gives the combined coverage.
    /// </summary>
    private static AlphaMask Union(AlphaMask first, AlphaMask second, RectI bounds)
    {
        var result = new AlphaMask(bounds);
        var target = result.Alpha;
        var a = first.Alpha;
        var b = second.Alpha;
        int count = Math.Min(target.Length, Math.Min(a.Length, b.Length));
        for (int index = 0; index < count; index++)
            target[index] = Math.Max(a[index], b[index]);
        return result;
    }

    public void Clear() { lock (_gate) _entries.Clear(); }

    private readonly record struct Key(
        Typeface Typeface,
        int GlyphIndex,
        int SizeKey,
        int Phase,
        int SkewKey,
        int ScaleXKey,
        int EmboldenKey);
}
