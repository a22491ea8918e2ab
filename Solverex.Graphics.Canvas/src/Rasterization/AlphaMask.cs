/*
 * Stores one byte of coverage per pixel of a canvas rectangle, row by row, and combines masks the
 * way clips combine: intersect multiplies coverage, union is 255 minus the product of the
 * inverses, xor removes the doubled overlap, and subtract multiplies by the inverse of the other
 * mask. Every lookup takes canvas coordinates and turns them into local offsets against Bounds,
 * with reads outside the bounds giving zero. Intersect, Union, Xor, Crop and Subtract build a new
 * mask and leave both inputs alone. Translated is the exception: it shares the same byte array
 * with the mask it came from.
 */
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Rasterization;

/// <summary>
/// An 8-bit coverage mask for clips and rasterized coverage. Alpha-only
/// storage keeps rectangular or antialiased clip masks cheap and avoids
/// pretending that color lives in a coverage surface.
/// </summary>
public sealed class AlphaMask
{
    /// <summary>
    /// Length is Bounds.Area, and row y starts at (y - Bounds.Top) * Bounds.Width.
    /// </summary>
    private readonly byte[] _alpha;

    /// <summary>Creates an empty alpha mask at <paramref name="bounds"/>.</summary>
    public AlphaMask(RectI bounds)
    {
        Bounds = bounds;
        // An empty rectangle gets a zero-length array, so every loop over _alpha does nothing and
        // GetRow returns empty for any y.
        _alpha = bounds.IsEmpty ? Array.Empty<byte>() : new byte[bounds.Area];
    }

    /// <summary>
    /// Takes the array as given without copying it, so the caller decides whether the new mask
    /// shares storage with another one.
    /// </summary>
    private AlphaMask(RectI bounds, byte[] alpha)
    {
        Bounds = bounds;
        _alpha = alpha;
    }

    /// <summary>Fully opaque coverage.</summary>
    public static AlphaMask Opaque(RectI bounds)
    {
        var mask = new AlphaMask(bounds);
        mask._alpha.AsSpan().Fill(255);
        return mask;
    }

    /// <summary>
    /// Fully opaque coverage with <paramref name="hole"/> removed.
    /// </summary>
    public static AlphaMask OpaqueExcept(RectI bounds, AlphaMask hole)
    {
        if (hole is null)
        {
            throw new ArgumentNullException(nameof(hole));
        }

        var mask = Opaque(bounds);
        // RemoveInPlace only touches the overlap of the two bounds, so any part of the hole
        // outside bounds is ignored.
        mask.RemoveInPlace(hole);
        return mask;
    }

    /// <summary>Coverage bounds.</summary>
    public RectI Bounds { get; }

    /// <summary>Row-major coverage storage.</summary>
    public Span<byte> Alpha => _alpha;

    /// <summary>Returns a row span, or an empty span outside the mask.</summary>
    public Span<byte> GetRow(int y)
    {
        var localY = y - Bounds.Top;
        // The uint cast turns a y above Top into a huge value, so one comparison rejects rows on
        // both sides.
        return (uint)localY >= (uint)Bounds.Height
            ? Span<byte>.Empty
            : _alpha.AsSpan(localY * Bounds.Width, Bounds.Width);
    }

    /// <summary>Coverage at a canvas coordinate; zero outside the mask.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public byte GetAlpha(int x, int y)
    {
        var localX = x - Bounds.Left;
        var localY = y - Bounds.Top;
        // Like GetRow, a negative local offset wraps to a large unsigned value and fails the same
        // test as an offset past the right or bottom edge.
        return (uint)localX >= (uint)Bounds.Width || (uint)localY >= (uint)Bounds.Height
            ? (byte)0
            : _alpha[localY * Bounds.Width + localX];
    }

    /// <summary>True when every coverage byte is fully opaque.</summary>
    public bool IsFullyOpaque()
    {
        // A mask with empty bounds has no bytes and so counts as fully opaque.
        foreach (var value in _alpha)
        {
            if (value != 255)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>True when no byte has coverage.</summary>
    public bool IsEmpty()
    {
        if (Bounds.IsEmpty)
        {
            return true;
        }

        foreach (var value in _alpha)
        {
            if (value != 0)
            {
                return false;
            }
        }

        return true;
    }

    /// <summary>Intersects two alpha masks, multiplying their coverage.</summary>
    public AlphaMask Intersect(AlphaMask other)
    {
        if (other is null)
        {
            throw new ArgumentNullException(nameof(other));
        }

        // Coverage outside either mask counts as zero, so the result only needs the overlap of the
        // two bounds.
        var bounds = Bounds.Intersect(other.Bounds);
        var result = new AlphaMask(bounds);
        if (bounds.IsEmpty)
        {
            return result;
        }

        for (var y = bounds.Top; y < bounds.Bottom; y++)
        {
            var destination = result.GetRow(y);
            var left = GetRow(y);
            var right = other.GetRow(y);
            // Both offsets are zero or more because the overlap lies inside each mask, and both
            // row spans are non-empty because y is inside both.
            var leftOffset = bounds.Left - Bounds.Left;
            var rightOffset = bounds.Left - other.Bounds.Left;
            for (var x = 0; x < bounds.Width; x++)
            {
                destination[x] = MultiplyAlpha(
                    left[leftOffset + x],
                    right[rightOffset + x]);
            }
        }

        return result;
    }

    /// <summary>Removes <paramref name="other"/> coverage from this alpha mask.</summary>
    public AlphaMask Subtract(AlphaMask other)
    {
        if (other is null)
        {
            throw new ArgumentNullException(nameof(other));
        }

        // Subtract clones the bytes first, so RemoveInPlace changes the copy and this mask stays
        // as it was.
        var result = new AlphaMask(Bounds, (byte[])_alpha.Clone());
        result.RemoveInPlace(other);
        return result;
    }

    /// <summary>Keeps whichever alpha mask provides coverage.</summary>
    public AlphaMask Union(AlphaMask other)
    {
        if (other is null)
        {
            throw new ArgumentNullException(nameof(other));
        }

        // The result covers both rectangles, so a pixel can lie inside one mask and outside the
        // other. ValueAt supplies zero for the side that has no data there.
        var bounds = Bounds.Union(other.Bounds);
        var result = new AlphaMask(bounds);
        if (bounds.IsEmpty)
        {
            return result;
        }

        for (var y = bounds.Top; y < bounds.Bottom; y++)
        {
            var destination = result.GetRow(y);
            var left = GetRow(y);
            var right = other.GetRow(y);
            for (var x = 0; x < bounds.Width; x++)
            {
                int canvasX = bounds.Left + x, canvasY = y;
                var leftValue = ValueAt(left, Bounds, canvasX, canvasY);
                var rightValue = ValueAt(right, other.Bounds, canvasX, canvasY);
                // Inclusive-or on coverage. For 128 and 128: the inverses are 127 and 127,
                // MultiplyAlpha(127, 127) is 63, and the result is 192. Zero on one side gives
                // back the other value unchanged.
                destination[x] = (byte)(255 - MultiplyAlpha(
                    (byte)(255 - leftValue),
                    (byte)(255 - rightValue)));
            }
        }

        return result;
    }

    /// <summary>Uses coverage from exactly one of the two masks.</summary>
    public AlphaMask Xor(AlphaMask other)
    {
        if (other is null)
        {
            throw new ArgumentNullException(nameof(other));
        }

        var bounds = Bounds.Union(other.Bounds);
        var result = new AlphaMask(bounds);
        if (bounds.IsEmpty)
        {
            return result;
        }

        for (var y = bounds.Top; y < bounds.Bottom; y++)
        {
            var destination = result.GetRow(y);
            var left = GetRow(y);
            var right = other.GetRow(y);
            for (var x = 0; x < bounds.Width; x++)
            {
                int canvasX = bounds.Left + x, canvasY = y;
                var leftValue = ValueAt(left, Bounds, canvasX, canvasY);
                var rightValue = ValueAt(right, other.Bounds, canvasX, canvasY);
                // a + b - 2ab gives 0 where both masks are opaque (255 + 255 - 510) and the plain
                // value where only one mask has coverage. The clamp keeps the result in byte range
                // after rounding.
                var overlap = MultiplyAlpha(leftValue, rightValue);
                destination[x] = (byte)Math.Clamp(
                    leftValue + rightValue - 2 * overlap,
                    0,
                    255);
            }
        }

        return result;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static byte ValueAt(Span<byte> row, RectI bounds, int x, int y)
    {
        // GetRow returns an empty span when y is outside a mask's rows, so that whole row reads as
        // zero.
        if (row.IsEmpty)
        {
            return 0;
        }

        var localX = x - bounds.Left;
        return (uint)localX >= (uint)bounds.Width ? (byte)0 : row[localX];
    }

    private void RemoveInPlace(AlphaMask other)
    {
        // Pixels of this mask outside the overlap are left as they are. Each pixel inside it is
        // scaled by the other mask's inverse coverage, so full coverage there clears the pixel and
        // zero coverage leaves it unchanged.
        var bounds = Bounds.Intersect(other.Bounds);
        if (bounds.IsEmpty)
        {
            return;
        }

        for (var y = bounds.Top; y < bounds.Bottom; y++)
        {
            var destination = GetRow(y)
                .Slice(bounds.Left - Bounds.Left, bounds.Width);
            var source = other.GetRow(y)
                .Slice(bounds.Left - other.Bounds.Left, bounds.Width);
            for (var x = 0; x < destination.Length; x++)
            {
                destination[x] = MultiplyAlpha(
                    destination[x],
                    (byte)(255 - source[x]));
            }
        }
    }

    /// <summary>Returns this mask with bounds translated in canvas space.</summary>
    public AlphaMask Translated(int dx, int dy) =>
        dx == 0 && dy == 0 ? this : new AlphaMask(Bounds.Offset(dx, dy), _alpha);

    /// <summary>Crops this mask to <paramref name="bounds"/>; empty when disjoint.</summary>
    public AlphaMask Crop(RectI bounds)
    {
        // Rows are copied, not shared, so changing the crop does not affect this mask.
        var cropped = Bounds.Intersect(bounds);
        var result = new AlphaMask(cropped);
        if (cropped.IsEmpty)
        {
            return result;
        }

        for (var y = cropped.Top; y < cropped.Bottom; y++)
        {
            var source = GetRow(y);
            source.Slice(cropped.Left - Bounds.Left, cropped.Width)
                .CopyTo(result.GetRow(y));
        }

        return result;
    }

    /// <summary>Exact 8-bit coverage product.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte MultiplyAlpha(byte a, byte b)
    {
        // Rounded division by 255 using shifts only. For 255 × 255: 65025 + 128 = 65153, and 65153
        // >> 8 = 254. Then (65153 + 254) >> 8 = 255. For 128 × 255 the result is 128, and a zero
        // on either side gives 0.
        var multiplied = a * b + 128;
        return (byte)((multiplied + (multiplied >> 8)) >> 8);
    }
}
