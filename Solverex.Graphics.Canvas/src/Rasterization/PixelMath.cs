/*
 * Per-pixel and per-span arithmetic for packed premultiplied RGBA colours in 8-bit fixed point,
 * where 255 stands for 1.0. The scalar helpers MultiplyAlpha, ScalePremultiplied and SourceOver
 * define each result. Each span method works over the shortest of its inputs. When Vector128
 * reports hardware acceleration, it handles four pixels (sixteen bytes in MultiplyAlphaSpan) per
 * iteration, then finishes the remainder with the scalar helpers. The vector helpers treat each
 * pixel as four bytes with alpha in byte 3, the layout Pack produces on a little-endian machine.
 */
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Rasterization;

/// <summary>
/// Integer operations on packed premultiplied RGBA pixels, with Vector128 fast paths.
/// </summary>
public static class PixelMath
{
    internal const int PixelsPerVector = 4; // Four 32-bit pixels per Vector128<byte>.

    /// <summary>Exact rounded byte multiplication, avoiding division by 255.</summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte MultiplyAlpha(byte a, byte b)
    {
        // Computes round(a * b / 255) with shifts. For 255 * 255, x = 65153 and x >> 8 = 254, and
        // (65153 + 254) >> 8 = 255; for 128 * 128, x = 16512 gives 64, matching 16384 / 255 =
        // 64.25.
        var x = a * b + 128;
        return (byte)((x + (x >> 8)) >> 8);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte Scale(int value, int scale)
    {
        // Same rounding as MultiplyAlpha on int inputs; values outside 0..255 are not clamped, and
        // the byte cast keeps only the low eight bits.
        var x = value * scale + 128;
        return (byte)((x + (x >> 8)) >> 8);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte Lerp(byte a, byte b, byte t)
    {
        var difference = b - a;
        // Rounds half away from zero, because integer division truncates toward zero. With a =
        // 200, b = 100 and t = 255, the difference -100 gives (-25500 - 127) / 255 = -100, so the
        // result is exactly b, while t = 0 returns a.
        var rounded = (difference * t + (difference >= 0 ? 127 : -127)) / 255;
        return (byte)(a + rounded);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ColorElement Premultiply(ColorElement color)
    {
        // The alpha 255 and alpha 0 shortcuts give the same result as scaling each channel with
        // MultiplyAlpha.
        var alpha = color.Alpha;
        if (alpha == byte.MaxValue)
            return color;
        if (alpha == 0)
            return default;

        return new ColorElement(
            MultiplyAlpha(color.Red, alpha),
            MultiplyAlpha(color.Green, alpha),
            MultiplyAlpha(color.Blue, alpha),
            alpha);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ColorElement Unpremultiply(ColorElement color)
    {
        var alpha = color.Alpha;
        if (alpha == byte.MaxValue)
            return color;
        // Alpha 0 carries no colour, so the result is all zero and the original channels cannot be
        // recovered.
        if (alpha == 0)
            return default;

        // Precomputes round(255 * 255 / alpha) once, so each channel needs one multiply and one
        // division by 255. For alpha 128 the reciprocal is 508, and a channel of 64 becomes (64 *
        // 508 + 127) / 255 = 127.
        var reciprocal = (255 * 255 + alpha / 2) / alpha;
        return new ColorElement(
            Divide(color.Red, reciprocal),
            Divide(color.Green, reciprocal),
            Divide(color.Blue, reciprocal),
            alpha);

        static byte Divide(byte value, int reciprocal)
        {
            var result = (value * reciprocal + 127) / 255;
            // A channel above alpha would come out over 255, so the result is clamped.
            return (byte)Math.Min(255, result);
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ColorElement ScalePremultiplied(ColorElement color, byte coverage)
    {
        if (coverage == byte.MaxValue)
            return color;
        if (coverage == 0)
            return default;

        return new ColorElement(
            MultiplyAlpha(color.Red, coverage),
            MultiplyAlpha(color.Green, coverage),
            MultiplyAlpha(color.Blue, coverage),
            MultiplyAlpha(color.Alpha, coverage));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ColorElement SourceOver(ColorElement source, ColorElement destination)
    {
        var alpha = source.Alpha;
        // These shortcuts match the general formula, because MultiplyAlpha by 255 returns its
        // input exactly and MultiplyAlpha by 0 returns 0.
        if (alpha == byte.MaxValue)
            return source;
        if (alpha == 0)
            return destination;

        // Premultiplied source-over: each channel is source + destination * (255 - source alpha) /
        // 255. When every colour channel is at most its alpha, the second term is at most 255 -
        // alpha, so the byte sums stay within 255.
        var inverse = (byte)(byte.MaxValue - alpha);
        return new ColorElement(
            (byte)(source.Red + MultiplyAlpha(destination.Red, inverse)),
            (byte)(source.Green + MultiplyAlpha(destination.Green, inverse)),
            (byte)(source.Blue + MultiplyAlpha(destination.Blue, inverse)),
            (byte)(source.Alpha + MultiplyAlpha(destination.Alpha, inverse)));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ColorElement SourceOverCoverage(ColorElement source, ColorElement destination, byte coverage)
    {
        if (coverage == 0)
            return destination;
        return SourceOver(ScalePremultiplied(source, coverage), destination);
    }

    public static void SourceOverSpan(ReadOnlySpan<ColorElement> source, Span<ColorElement> destination)
    {
        var count = Math.Min(source.Length, destination.Length);
        var index = 0;

        if (Vector128.IsHardwareAccelerated && count >= PixelsPerVector)
        {
            ref var sourceBytes = ref AsBytes(source);
            ref var destinationBytes = ref AsBytes(destination);
            // The bound index <= count - 4 keeps every 16-byte LoadUnsafe and StoreUnsafe inside
            // the spans, which those calls do not check. With count 10, the vector loop covers
            // pixels 0 to 7 and the scalar loop covers 8 and 9.
            for (; index <= count - PixelsPerVector; index += PixelsPerVector)
            {
                var byteOffset = (nuint)index * 4;
                var sourcePixels = Vector128.LoadUnsafe(ref sourceBytes, byteOffset);
                var destinationPixels = Vector128.LoadUnsafe(ref destinationBytes, byteOffset);
                SourceOverVector(sourcePixels, destinationPixels).StoreUnsafe(ref destinationBytes, byteOffset);
            }
        }

        for (; index < count; index++)
            destination[index] = SourceOver(source[index], destination[index]);
    }

    public static void SourceOverSpan(
        ReadOnlySpan<ColorElement> source,
        ReadOnlySpan<byte> coverage,
        Span<ColorElement> destination)
    {
        // Coverage scales the source before blending, as in SourceOverCoverage, without its
        // coverage-0 shortcut; the result is the same, since coverage 0 gives a transparent source
        // that leaves the destination unchanged.
        var count = Math.Min(Math.Min(source.Length, coverage.Length), destination.Length);
        var index = 0;

        if (Vector128.IsHardwareAccelerated && count >= PixelsPerVector)
        {
            ref var sourceBytes = ref AsBytes(source);
            ref var coverageBytes = ref MemoryMarshal.GetReference(coverage);
            ref var destinationBytes = ref AsBytes(destination);
            for (; index <= count - PixelsPerVector; index += PixelsPerVector)
            {
                var byteOffset = (nuint)index * 4;
                var pixels = Vector128.LoadUnsafe(ref sourceBytes, byteOffset);
                // Uses coverage bytes index to index + 3, one for each pixel in this group.
                var coverages = SpreadCoverage(ref coverageBytes, (nuint)index);
                var destinations = Vector128.LoadUnsafe(ref destinationBytes, byteOffset);
                SourceOverVector(ScaleVector(pixels, coverages), destinations)
                    .StoreUnsafe(ref destinationBytes, byteOffset);
            }
        }

        for (; index < count; index++)
            destination[index] = SourceOver(ScalePremultiplied(source[index], coverage[index]), destination[index]);
    }

    public static void SourceOverSpan(
        ColorElement source,
        ReadOnlySpan<byte> coverage,
        Span<ColorElement> destination)
    {
        var count = Math.Min(coverage.Length, destination.Length);
        var index = 0;

        if (Vector128.IsHardwareAccelerated && count >= PixelsPerVector)
        {
            ref var coverageBytes = ref MemoryMarshal.GetReference(coverage);
            ref var destinationBytes = ref AsBytes(destination);
            // The single source colour is packed once and repeated in all four 32-bit lanes.
            var sourcePixels = Vector128.Create(Pack(source)).AsByte();
            for (; index <= count - PixelsPerVector; index += PixelsPerVector)
            {
                var byteOffset = (nuint)index * 4;
                var coverages = SpreadCoverage(ref coverageBytes, (nuint)index);
                var destinations = Vector128.LoadUnsafe(ref destinationBytes, byteOffset);
                SourceOverVector(ScaleVector(sourcePixels, coverages), destinations)
                    .StoreUnsafe(ref destinationBytes, byteOffset);
            }
        }

        for (; index < count; index++)
        {
            var pixelCoverage = coverage[index];
            // Coverage 0 leaves the pixel alone and 255 uses the source unscaled, both matching
            // what the general path would give.
            if (pixelCoverage != 0)
                destination[index] = SourceOver(
                    pixelCoverage == byte.MaxValue ? source : ScalePremultiplied(source, pixelCoverage),
                    destination[index]);
        }
    }

    public static void SourceOverSpan(ColorElement source, Span<ColorElement> destination)
    {
        // An opaque source replaces every destination pixel and a transparent one changes none, so
        // both skip blending.
        if (source.Alpha == byte.MaxValue)
        {
            destination.Fill(source);
            return;
        }
        if (source.Alpha == 0)
            return;

        var index = 0;
        if (Vector128.IsHardwareAccelerated && destination.Length >= PixelsPerVector)
        {
            ref var destinationBytes = ref AsBytes(destination);
            var sourcePixels = Vector128.Create(Pack(source)).AsByte();
            for (; index <= destination.Length - PixelsPerVector; index += PixelsPerVector)
            {
                var byteOffset = (nuint)index * 4;
                var destinations = Vector128.LoadUnsafe(ref destinationBytes, byteOffset);
                SourceOverVector(sourcePixels, destinations).StoreUnsafe(ref destinationBytes, byteOffset);
            }
        }

        for (; index < destination.Length; index++)
            destination[index] = SourceOver(source, destination[index]);
    }

    /// <summary>
    /// Applies a tint color using the source alpha channel as coverage: <c>tint * sourceAlpha</c>.
    /// </summary>
    public static void TintByAlphaSpan(
        ColorElement tint,
        ReadOnlySpan<ColorElement> source,
        Span<ColorElement> destination)
    {
        var index = 0;
        var pixelCount = Math.Min(source.Length, destination.Length);

        if (Vector128.IsHardwareAccelerated && pixelCount >= PixelsPerVector)
        {
            ref var sourceBytes = ref AsBytes(source);
            ref var destinationBytes = ref AsBytes(destination);
            var tintPixels = Vector128.Create(Pack(tint)).AsByte();
            for (; index <= pixelCount - PixelsPerVector; index += PixelsPerVector)
            {
                var byteOffset = (nuint)index * 4;
                // Shuffling with AlphaSelector copies each source pixel's alpha into all four of
                // its bytes, so every tint channel is scaled by that alpha; the source's colour
                // channels and the old destination contents are not used.
                var alpha = Vector128.Shuffle(Vector128.LoadUnsafe(ref sourceBytes, byteOffset), AlphaSelector);
                ScaleVector(tintPixels, alpha).StoreUnsafe(ref destinationBytes, byteOffset);
            }
        }

        for (; index < pixelCount; index++)
            destination[index] = ScalePremultiplied(tint, source[index].Alpha);
    }

    public static void ScalePremultipliedSpan(Span<ColorElement> pixels, byte coverage)
    {
        // Coverage 255 leaves the pixels as they are and 0 clears them, the same results
        // ScalePremultiplied gives per pixel.
        if (coverage == byte.MaxValue)
            return;
        if (coverage == 0)
        {
            pixels.Clear();
            return;
        }

        var index = 0;
        if (Vector128.IsHardwareAccelerated && pixels.Length >= PixelsPerVector)
        {
            ref var byteReference = ref AsBytes(pixels);
            var coverages = Vector128.Create(coverage);
            for (; index <= pixels.Length - PixelsPerVector; index += PixelsPerVector)
            {
                var byteOffset = (nuint)index * 4;
                var source = Vector128.LoadUnsafe(ref byteReference, byteOffset);
                ScaleVector(source, coverages).StoreUnsafe(ref byteReference, byteOffset);
            }
        }

        for (; index < pixels.Length; index++)
            pixels[index] = ScalePremultiplied(pixels[index], coverage);
    }

    public static void ScalePremultipliedSpan(Span<ColorElement> pixels, ReadOnlySpan<byte> coverage)
    {
        var count = Math.Min(pixels.Length, coverage.Length);
        var index = 0;
        if (Vector128.IsHardwareAccelerated && count >= PixelsPerVector)
        {
            ref var byteReference = ref AsBytes(pixels);
            ref var coverageBytes = ref MemoryMarshal.GetReference(coverage);
            for (; index <= count - PixelsPerVector; index += PixelsPerVector)
            {
                var byteOffset = (nuint)index * 4;
                var source = Vector128.LoadUnsafe(ref byteReference, byteOffset);
                ScaleVector(source, SpreadCoverage(ref coverageBytes, (nuint)index))
                    .StoreUnsafe(ref byteReference, byteOffset);
            }
        }

        for (; index < count; index++)
            pixels[index] = ScalePremultiplied(pixels[index], coverage[index]);
    }

    public static void MultiplyAlphaSpan(
        ReadOnlySpan<byte> first,
        ReadOnlySpan<byte> second,
        Span<byte> destination)
    {
        var count = Math.Min(Math.Min(first.Length, second.Length), destination.Length);
        var index = 0;
        // This loop handles sixteen single-byte values per iteration rather than four pixels,
        // widening each half into eight 16-bit lanes.
        if (Vector128.IsHardwareAccelerated && count >= Vector128<byte>.Count)
        {
            ref var firstReference = ref MemoryMarshal.GetReference(first);
            ref var secondReference = ref MemoryMarshal.GetReference(second);
            ref var destinationReference = ref MemoryMarshal.GetReference(destination);
            for (; index <= count - Vector128<byte>.Count; index += Vector128<byte>.Count)
            {
                var (firstLow, firstHigh) = Vector128.Widen(Vector128.LoadUnsafe(ref firstReference, (nuint)index));
                var (secondLow, secondHigh) = Vector128.Widen(Vector128.LoadUnsafe(ref secondReference, (nuint)index));
                var low = MultiplyAlphaVector(firstLow, secondLow);
                var high = MultiplyAlphaVector(firstHigh, secondHigh);
                Vector128.Narrow(low, high).StoreUnsafe(ref destinationReference, (nuint)index);
            }
        }

        for (; index < count; index++)
            destination[index] = MultiplyAlpha(first[index], second[index]);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static ref byte AsBytes(ReadOnlySpan<ColorElement> pixels)
        => ref Unsafe.As<ColorElement, byte>(ref MemoryMarshal.GetReference(pixels));

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static ref byte AsBytes(Span<ColorElement> pixels)
        => ref Unsafe.As<ColorElement, byte>(ref MemoryMarshal.GetReference(pixels));

    /// <summary>
    /// Loads four coverage bytes as one unaligned uint into lane 0 and shuffles so that coverage i
    /// fills bytes 4i to 4i + 3: coverages 10, 20, 30 and 40 become four 10s, four 20s, four 30s
    /// and four 40s.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> SpreadCoverage(ref byte coverage, nuint index)
        => Vector128.Shuffle(
            Vector128.CreateScalar(Unsafe.ReadUnaligned<uint>(ref Unsafe.Add(ref coverage, index))).AsByte(),
            CoverageSelector);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<ushort> MultiplyAlphaVector(Vector128<ushort> a, Vector128<ushort> b)
    {
        // Vector form of MultiplyAlpha in 16-bit lanes; the largest intermediate, 65025 + 128 +
        // 254 = 65407, still fits in a ushort, so nothing wraps.
        var x = a * b + Vector128.Create(ushort.CreateTruncating(128));
        return Vector128.ShiftRightLogical(x + Vector128.ShiftRightLogical(x, 8), 8);
    }

    /// <summary>
    /// Selects byte 3 of each 4-byte pixel, its alpha, into all four bytes of that pixel.
    /// </summary>
    internal static readonly Vector128<byte> AlphaSelector = Vector128.Create(
        (byte)3, 3, 3, 3, 7, 7, 7, 7, 11, 11, 11, 11, 15, 15, 15, 15);

    private static readonly Vector128<byte> CoverageSelector = Vector128.Create(
        (byte)0, 0, 0, 0, 1, 1, 1, 1, 2, 2, 2, 2, 3, 3, 3, 3);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal static Vector128<byte> ScaleVector(Vector128<byte> pixels, Vector128<byte> scale)
    {
        // Widening splits sixteen bytes into two vectors of eight 16-bit lanes; each product is at
        // most 255, so narrowing back to bytes loses nothing.
        var (low, high) = Vector128.Widen(pixels);
        var (scaleLow, scaleHigh) = Vector128.Widen(scale);
        return Vector128.Narrow(MultiplyAlphaVector(low, scaleLow), MultiplyAlphaVector(high, scaleHigh));
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> SourceOverVector(Vector128<byte> source, Vector128<byte> destination)
    {
        // Builds 255 minus each pixel's alpha in all four of its bytes, then adds the rounded
        // destination * inverse to the source with byte-wise addition, matching the scalar
        // SourceOver.
        var inverse = Vector128<byte>.AllBitsSet - Vector128.Shuffle(source, AlphaSelector);
        var (destinationLow, destinationHigh) = Vector128.Widen(destination);
        var (inverseLow, inverseHigh) = Vector128.Widen(inverse);
        var product = Vector128.Narrow(
            MultiplyAlphaVector(destinationLow, inverseLow),
            MultiplyAlphaVector(destinationHigh, inverseHigh));
        return source + product;
    }

    /// <summary>
    /// Red goes in the low byte and alpha in the high byte, which on a little-endian machine are
    /// byte offsets 0 and 3, where AlphaSelector expects alpha.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static uint Pack(ColorElement color)
        => (uint)color.Red
            | ((uint)color.Green << 8)
            | ((uint)color.Blue << 16)
            | ((uint)color.Alpha << 24);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static ColorElement Unpack(uint value)
        => new((byte)value, (byte)(value >> 8), (byte)(value >> 16), (byte)(value >> 24));

    /// <summary>
    /// The !(value &gt; 0) test sends NaN, zero and negatives to 0; values of 1 or more give 255,
    /// and 0.5 becomes 127.5 + 0.5, truncated to 128.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static byte ToByte(float value)
        => !(value > 0) ? (byte)0 : value >= 1 ? byte.MaxValue : (byte)(value * 255 + 0.5f);
}
