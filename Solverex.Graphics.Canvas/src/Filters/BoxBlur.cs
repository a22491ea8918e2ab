using System;
using System.Buffers;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Filters;

/// <summary>
/// Separable box blur over 8-bit samples.
///
/// Data shape:     interleaved 8-bit samples
/// (O)rder:        linear in pixels
/// (O)fficiency:   the work per pixel is independent of the radius
///
/// A blur is three box passes each for the horizontal (x) and vertical (y) directions;
/// together they approximate a Gaussian. Horizontal passes take differences of per-row
/// prefix sums, vertical passes keep running column sums. Averages are rounded; for box
/// sizes up to 255 the division is replaced by a fixed-point multiply (see BoxDivider).
/// </summary>
public static class BoxBlur
{

    /// <summary>
    /// The three box widths whose repeated averaging approximates a Gaussian of the
    /// given sigma.
    /// </summary>
    public static (int Box1, int Box2, int Box3) ComputeBoxSizes(float sigma)
    {
        if (sigma <= 0)
        {
            return (0, 0, 0);
        }

        // Box width ≈ sigma · 3·√(2π)/4, rounded. For example, sigma = 2 gives 3.76, which rounds
        // to 4.
        int boxSize = (int)float.Floor(sigma * 3 * float.Sqrt(float.Tau) / 4 + 0.5f);
        if (boxSize < 1)
        {
            return (1, 1, 1);
        }
        else if ((boxSize % 2) != 1)
        {
            // An even box centres with a half-pixel bias (left = size/2), so an even width is
            // taken as the odd widths around it, which centre exactly and spread about as far.
            return (boxSize - 1, boxSize + 1, boxSize + 1);
        }
        else
        {
            return (boxSize, boxSize, boxSize);
        }
    }

    /// <summary>
    /// Number of pixels the blur can spread beyond the source on each side of this axis.
    /// </summary>
    public static int ComputeMargin(float sigma)
    {
        (int Box1, int Box2, int Box3) = ComputeBoxSizes(sigma);
        (int box1, int box2, int box3) = (Box1, Box2, Box3);
        // Half the combined reach of the three passes, plus one. For example, boxes of 3, 5 and 5
        // give a margin of 7.
        return (box1 + box2 + box3) / 2 + 1;
    }

    /// <summary>
    /// Returns a new mask covering <c>source.Bounds</c> expanded by the blur margin on each
    /// axis. Source data outside the original bounds reads as transparent.
    /// </summary>
    public static AlphaMask Blur(AlphaMask source, float sigmaX, float sigmaY)
    {
        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        // With no blur on either axis, the source instance itself is returned, not a copy.
        if (sigmaX <= 0 && sigmaY <= 0)
        {
            return source;
        }

        int marginX = sigmaX > 0 ? ComputeMargin(sigmaX) : 0;
        int marginY = sigmaY > 0 ? ComputeMargin(sigmaY) : 0;
        var bounds = source.Bounds.Inflate(marginX, marginY);
        var result = new AlphaMask(bounds);
        if (bounds.IsEmpty)
        {
            return result;
        }

        // The source is copied into the inflated mask at its offset; the margin starts as zero,
        // which is transparent.
        for (int y = source.Bounds.Top; y < source.Bounds.Bottom; y++)
        {
            var from = source.GetRow(y);
            var to = result.GetRow(y);
            from.CopyTo(to.Slice(source.Bounds.Left - bounds.Left, source.Bounds.Width));
        }

        int width = bounds.Width;
        int height = bounds.Height;
        // Rented arrays may be longer than requested, so only the first width·height bytes are
        // passed on.
        var scratch = ArrayPool<byte>.Shared.Rent(width * height);
        try
        {
            Run(result.Alpha, scratch.AsSpan(0, width * height), width, height, 1, sigmaX, sigmaY);
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(scratch);
        }

        return result;
    }

    /// <summary>
    /// Blurs premultiplied pixels in place. The blur is linear in the premultiplied
    /// R, G, B and A channels, so blurring them independently is exact.
    /// </summary>
    public static void BlurPremultiplied(
        Span<ColorElement> pixels,
        Span<ColorElement> scratch,
        int width,
        int height,
        float sigmaX,
        float sigmaY)
    {
        Run(
            MemoryMarshal.Cast<ColorElement, byte>(pixels),
            MemoryMarshal.Cast<ColorElement, byte>(scratch),
            width,
            height,
            4,
            sigmaX,
            sigmaY);
    }

    /// <summary>
    /// Blurs <paramref name="channels"/>-interleaved bytes in place.
    ///
    /// Data shape:     interleaved 8-bit samples, <paramref name="channels"/> per pixel
    /// (O)rder:        linear in pixels
    /// (O)fficiency:   constant work per pixel per pass, independent of the radius
    /// </summary>
    private static void Run(
        Span<byte> pixels,
        Span<byte> scratch,
        int width,
        int height,
        int channels,
        float sigmaX,
        float sigmaY)
    {
        if (width <= 0 || height <= 0)
        {
            return;
        }

        // Tracks which buffer holds the latest result after the ping-pong passes.
        bool inScratch = false;

        if (sigmaX > 0)
        {
            (int horizontal1, int horizontal2, int horizontal3) = ComputeBoxSizes(sigmaX);
            Horizontal(pixels, scratch, width, height, channels, horizontal1);
            Horizontal(scratch, pixels, width, height, channels, horizontal2);
            // Three passes alternate buffers, so the result ends in scratch.
            Horizontal(pixels, scratch, width, height, channels, horizontal3);
            inScratch = true;
        }

        if (sigmaY > 0)
        {
            Span<byte> source = inScratch ? scratch : pixels;
            Span<byte> target = inScratch ? pixels : scratch;

            (int vertical1, int vertical2, int vertical3) = ComputeBoxSizes(sigmaY);
            int rowBytes = width * channels;
            Vertical(source, target, rowBytes, height, vertical1);
            Vertical(target, source, rowBytes, height, vertical2);
            Vertical(source, target, rowBytes, height, vertical3);
            // The vertical passes also run three times, which moves the result to the other
            // buffer.
            inScratch = !inScratch;
        }

        if (inScratch)
        {
            // Callers always get the result back in pixels.
            scratch.Slice(0, width * height * channels).CopyTo(pixels);
        }
    }

    /// <summary>
    /// Rounded division of a window sum by the box size.
    ///
    /// Up to <c>LargestExactBox</c> the division is replaced by a multiply with a 24-bit
    /// fixed-point reciprocal, which also vectorizes; larger boxes divide.
    /// </summary>
    private readonly struct BoxDivider
    {
        internal const int Shift = 24;

        // The reciprocal is only exact while Multiplier · 255 and the rounding bias stay
        // inside 32 bits; beyond this box size the passes fall back to the division.
        private const int LargestExactBox = 255;

        private readonly uint _divisor;
        private readonly uint _multiplier;
        private readonly uint _half;

        internal BoxDivider(int boxSize)
        {
            _divisor = (uint)boxSize;
            _half = (uint)(boxSize / 2);
            _multiplier = boxSize <= LargestExactBox
                ? ((1u << Shift) / (uint)boxSize) + 1
                : 0u;
        }

        internal bool IsReciprocal => _multiplier != 0;

        internal uint Multiplier => _multiplier;

        internal uint Half => _half;

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        internal byte Divide(uint sum)
        {
            return _multiplier != 0
                ? (byte)((sum + _half) * _multiplier >> Shift)
                : (byte)((sum + _half) / _divisor);
        }
    }

    private static void Horizontal(
        ReadOnlySpan<byte> source,
        Span<byte> destination,
        int width,
        int height,
        int channels,
        int boxSize)
    {
        int rowBytes = width * channels;
        if (boxSize <= 1)
        {
            source.Slice(0, rowBytes * height).CopyTo(destination);
            return;
        }

        int left = boxSize / 2;
        int right = boxSize - left - 1;
        var divider = new BoxDivider(boxSize);

        // One extra channel-sized slot holds the leading zeros of the prefix sums.
        uint[] history = ArrayPool<uint>.Shared.Rent(rowBytes + channels);
        Span<uint> prefix = history.AsSpan(0, rowBytes + channels);

        // Pixels whose window lies inside the row take the difference of two prefix
        // sums in one pass; pixels whose window is clipped by the row edge are written
        // one at a time.
        int firstInterior = Math.Min(left, width);
        int lastInterior = width - right - 1;
        for (int y = 0; y < height; y++)
        {
            ReadOnlySpan<byte> readRow = source.Slice(y * rowBytes, rowBytes);
            Span<byte> writeRow = destination.Slice(y * rowBytes, rowBytes);
            BuildPrefix(readRow, prefix, channels);

            if (lastInterior >= firstInterior)
            {
                int from = firstInterior * channels;
                int count = (lastInterior - firstInterior + 1) * channels;
                // The window for x spans [x-left, x+right]. In prefix terms this is
                // prefix[x+right+1] − prefix[x−left], offset by channel.
                DivideDifference(writeRow.Slice(from, count), prefix.Slice(from + (right + 1) * channels, count), prefix.Slice(from - left * channels, count), in divider);
            }

            for (int x = 0; x < firstInterior; x++)
            {
                WriteClipped(writeRow, prefix, x, width, channels, left, right, in divider);
            }

            // Starting at firstInterior or later avoids writing a pixel twice when the interior
            // range is empty.
            for (int x = Math.Max(lastInterior + 1, firstInterior); x < width; x++)
            {
                WriteClipped(writeRow, prefix, x, width, channels, left, right, in divider);
            }
        }

        ArrayPool<uint>.Shared.Return(history);
    }

    // Per-channel prefix sums of a row, with a leading zero entry per channel. For four
    // channels each pixel is widened into a 128-bit vector and added to the running sums.
    private static void BuildPrefix(ReadOnlySpan<byte> row, Span<uint> prefix, int channels)
    {
        // Assumes row.Length is a multiple of four and that prefix holds row.Length + 4 entries;
        // each store writes four sums.
        if (channels == 4)
        {
            ref byte from = ref MemoryMarshal.GetReference(row);
            ref uint into = ref MemoryMarshal.GetReference(prefix);

            var sums = Vector128<uint>.Zero;
            Vector128.StoreUnsafe(sums, ref into);
            int stepCount = row.Length / 4;
            for (int step = 0; step < stepCount; step++)
            {
                var pixel = Unsafe.ReadUnaligned<uint>(ref Unsafe.Add(ref from, step * 4));

                var pixelSums = Vector128.WidenLower(
                    Vector128.WidenLower(Vector128.AsByte(Vector128.CreateScalar(pixel))));
                sums += pixelSums;
                Vector128.StoreUnsafe(sums, ref into, (nuint)((step + 1) * 4));
            }

            return;
        }

        if (channels == 1)
        {
            uint sum = 0;
            prefix[0] = 0;
            for (int index = 0; index < row.Length; index++)
            {
                sum += row[index];
                prefix[index + 1] = sum;
            }

            return;
        }

        for (int channel = 0; channel < channels; channel++)
        {
            prefix[channel] = 0;
        }

        for (int index = 0; index < row.Length; index++)
        {
            prefix[index + channels] = prefix[index] + row[index];
        }
    }

    private static void WriteClipped(
        Span<byte> destinationRow,
        ReadOnlySpan<uint> prefix,
        int x,
        int width,
        int channels,
        int left,
        int right,
        in BoxDivider divider)
    {
        // Clipped windows are divided by the full box size, not the clipped count, so edges fade
        // toward zero as if the pixels outside the row were transparent.
        int windowStart = Math.Max(x - left, 0) * channels;
        int windowEnd = Math.Min(x + right + 1, width) * channels;
        for (int channel = 0; channel < channels; channel++)
        {
            destinationRow[x * channels + channel] = divider.Divide(prefix[windowEnd + channel] - prefix[windowStart + channel]);
        }
    }

    /// <summary>
    /// Keeps one running sum per byte of a row. A row leaves the window only after it
    /// entered it, so the unsigned sums never underflow.
    /// </summary>
    private static void Vertical(
        ReadOnlySpan<byte> source,
        Span<byte> destination,
        int rowBytes,
        int height,
        int boxSize)
    {
        if (boxSize <= 1)
        {
            source.Slice(0, rowBytes * height).CopyTo(destination);
            return;
        }

        int top = boxSize / 2;
        int bottom = boxSize - top - 1;
        var divider = new BoxDivider(boxSize);

        uint[] sumsBuffer = ArrayPool<uint>.Shared.Rent(rowBytes);
        Span<uint> sums = sumsBuffer.AsSpan(0, rowBytes);
        sums.Clear();

        // Primes the window for y = 0 with rows −top through bottom, skipping rows outside the
        // image, which count as zero.
        for (int y = -top; y <= bottom; y++)
        {
            if ((uint)y < (uint)height)
            {
                AccumulateRow(sums, source.Slice(y * rowBytes, rowBytes), add: true);
            }
        }

        for (int y = 0; y < height; y++)
        {
            Divide(destination.Slice(y * rowBytes, rowBytes), sums, in divider);

            // The sums are updated after the write, so they match the window of the next row.
            int leaving = y - top;
            int entering = y + bottom + 1;
            if ((uint)leaving < (uint)height)
            {
                AccumulateRow(sums, source.Slice(leaving * rowBytes, rowBytes), add: false);
            }

            if ((uint)entering < (uint)height)
            {
                AccumulateRow(sums, source.Slice(entering * rowBytes, rowBytes), add: true);
            }
        }

        ArrayPool<uint>.Shared.Return(sumsBuffer);
    }

    // Thirty-two bytes widen to four 256-bit vectors per step; the remainder is handled
    // by the scalar loop.
    private static void AccumulateRow(Span<uint> sums, ReadOnlySpan<byte> row, bool add)
    {
        int index = 0;
        if (Vector256.IsHardwareAccelerated && row.Length >= Vector256<byte>.Count)
        {
            ref byte from = ref MemoryMarshal.GetReference(row);
            ref uint into = ref MemoryMarshal.GetReference(sums);

            int limit = row.Length - Vector256<byte>.Count;
            for (; index <= limit; index += Vector256<byte>.Count)
            {
                var (first, second) = Vector256.Widen(Vector256.LoadUnsafe(ref from, (nuint)index));
                var (firstA, firstB) = Vector256.Widen(first);
                var (secondA, secondB) = Vector256.Widen(second);

                Accumulate(ref into, (nuint)index, firstA, add);
                Accumulate(ref into, (nuint)(index + Vector256<uint>.Count), firstB, add);
                Accumulate(ref into, (nuint)(index + Vector256<uint>.Count * 2), secondA, add);
                Accumulate(ref into, (nuint)(index + Vector256<uint>.Count * 3), secondB, add);
            }
        }

        if (add)
        {
            for (; index < row.Length; index++)
            {
                sums[index] += row[index];
            }
        }
        else
        {
            for (; index < row.Length; index++)
            {
                sums[index] -= row[index];
            }
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Accumulate(ref uint sums, nuint offset, Vector256<uint> delta, bool add)
    {
        var current = Vector256.LoadUnsafe(ref sums, offset);
        (add ? current + delta : current - delta).StoreUnsafe(ref sums, offset);
    }

    // Thirty-two sums per step are divided as four 256-bit vectors and narrowed back to
    // bytes; the remainder and large boxes use the scalar divider.
    private static void Divide(Span<byte> destination, ReadOnlySpan<uint> sums, in BoxDivider divider)
    {
        int index = 0;
        // The vector path requires the reciprocal. Boxes over 255 use the scalar division.
        if (Vector256.IsHardwareAccelerated && divider.IsReciprocal && destination.Length >= Vector256<byte>.Count)
        {
            ref uint fromRef = ref MemoryMarshal.GetReference(sums);
            ref byte into = ref MemoryMarshal.GetReference(destination);
            var half = Vector256.Create(divider.Half);
            var multiplier = Vector256.Create(divider.Multiplier);

            int limit = destination.Length - Vector256<byte>.Count;
            for (; index <= limit; index += Vector256<byte>.Count)
            {
                var first = Quotient(ref fromRef, (nuint)index, half, multiplier);
                var second = Quotient(ref fromRef, (nuint)(index + Vector256<uint>.Count), half, multiplier);
                var third = Quotient(ref fromRef, (nuint)(index + Vector256<uint>.Count * 2), half, multiplier);
                var fourth = Quotient(ref fromRef, (nuint)(index + Vector256<uint>.Count * 3), half, multiplier);

                Vector256.Narrow(
                    Vector256.Narrow(first, second),
                    Vector256.Narrow(third, fourth)).StoreUnsafe(ref into, (nuint)index);
            }
        }

        for (; index < destination.Length; index++)
        {
            destination[index] = divider.Divide(sums[index]);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<uint> Quotient(
        ref uint sums,
        nuint offset,
        Vector256<uint> half,
        Vector256<uint> multiplier)
    {
        var biased = Vector256.LoadUnsafe(ref sums, offset) + half;
        return Vector256.ShiftRightLogical(biased * multiplier, BoxDivider.Shift);
    }

    private static void DivideDifference(
        Span<byte> destination,
        ReadOnlySpan<uint> high,
        ReadOnlySpan<uint> low,
        in BoxDivider divider)
    {
        int index = 0;
        if (Vector256.IsHardwareAccelerated && divider.IsReciprocal && destination.Length >= Vector256<byte>.Count)
        {
            ref uint overRef = ref MemoryMarshal.GetReference(high);
            ref uint underRef = ref MemoryMarshal.GetReference(low);
            ref byte into = ref MemoryMarshal.GetReference(destination);
            var half = Vector256.Create(divider.Half);
            var multiplier = Vector256.Create(divider.Multiplier);

            int limit = destination.Length - Vector256<byte>.Count;
            for (; index <= limit; index += Vector256<byte>.Count)
            {
                var first = QuotientOfDifference(ref overRef, ref underRef, (nuint)index, half, multiplier);
                var second = QuotientOfDifference(ref overRef, ref underRef, (nuint)(index + Vector256<uint>.Count), half, multiplier);
                var third = QuotientOfDifference(ref overRef, ref underRef, (nuint)(index + Vector256<uint>.Count * 2), half, multiplier);
                var fourth = QuotientOfDifference(ref overRef, ref underRef, (nuint)(index + Vector256<uint>.Count * 3), half, multiplier);

                Vector256.Narrow(
                    Vector256.Narrow(first, second),
                    Vector256.Narrow(third, fourth)).StoreUnsafe(ref into, (nuint)index);
            }
        }

        for (; index < destination.Length; index++)
        {
            destination[index] = divider.Divide(high[index] - low[index]);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector256<uint> QuotientOfDifference(
        ref uint high,
        ref uint low,
        nuint offset,
        Vector256<uint> half,
        Vector256<uint> multiplier)
    {
        var sums = Vector256.LoadUnsafe(ref high, offset) - Vector256.LoadUnsafe(ref low, offset);
        return Vector256.ShiftRightLogical((sums + half) * multiplier, BoxDivider.Shift);
    }
}
