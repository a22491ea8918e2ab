using System;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Surfaces;

/// <summary>
/// A freely-owned, CPU-memory premultiplied pixel buffer, addressed row by row as spans.
/// </summary>
public sealed class OwnedSurfaceBuffer : SurfaceBuffer
{
    private readonly ColorElement[] _pixels;

    /// <summary>Allocates a transparent buffer of <paramref name="width"/> by <paramref name="height"/>.</summary>
    public OwnedSurfaceBuffer(int width, int height)
    {
        // A zero width or height is allowed and gives an empty buffer whose rows are all empty
        // spans.
        if (width < 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height < 0) throw new ArgumentOutOfRangeException(nameof(height));
        // The product is taken in long so that, for example, 50000 by 50000 (2.5 billion) is
        // rejected here instead of wrapping around as an int.
        long total = (long)width * height;
        if (total > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(width), "Surface is too large to allocate as a single buffer.");
        Width = width;
        Height = height;
        // Array.Empty avoids allocating for zero-area surfaces, and every other size gets one
        // array laid out row after row.
        _pixels = total == 0 ? Array.Empty<ColorElement>() : new ColorElement[(int)total];
    }

    /// <summary>Width in pixels.</summary>
    public override int Width { get; }

    /// <summary>Height in pixels.</summary>
    public override int Height { get; }

    /// <summary>The whole buffer as one span - useful for an O(width x height) fill once.</summary>
    public Span<ColorElement> Pixels => _pixels;

    /// <summary>Row <paramref name="y"/> as a writable span; empty for any y outside &#91;0,&#160;Height).</summary>
    public override Span<ColorElement> GetRow(int y)
    {
        // This bound check keeps the row offset below the array length, so an out-of-range row
        // gives an empty span instead of throwing.
        if ((uint)y >= (uint)Height) return Span<ColorElement>.Empty;
        // Rows are packed with no padding, so row y starts at y times the width; at a width of
        // 100, row 3 starts at 300.
        return _pixels.AsSpan(y * Width, Width);
    }

    /// <summary>
    /// Sets every pixel to <paramref name="premultiplied"/> in one call over the whole storage.
    /// </summary>
    public override void FillAll(ColorElement premultiplied) => _pixels.AsSpan().Fill(premultiplied);
}
