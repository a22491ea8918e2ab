/*
 * Turns image-space sample points into premultiplied colors from a SampledImage, using nearest,
 * bilinear, mipmapped bilinear or Catmull-Rom bicubic filtering. Each sampler splits the point
 * into an integer texel and a fraction. It then reads texels straight from the image's Pixels span
 * when they are all in bounds, or through Fetch and FetchMip, which map each axis with
 * TileCoordinate and give transparent when it refuses. Bilerp blends four texels with Vector128
 * when hardware acceleration is present and with the scalar Mix otherwise; both round to nearest
 * and clamp to 0..255. The mipmap sampler gets level sizes and texels from the image's lazily
 * built mip chain.
 */
using System.Runtime.Intrinsics;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>
/// Tile modes and filters for image shaders. Coordinates are mapped into
/// <c>[0, extent)</c> before any image read; <see cref="ShaderTileMode.Decal"/>
/// yields transparent instead.
/// </summary>
public static class PixelSampling
{
    /// <summary>
    /// Maps one coordinate, returning false for decal (out-of-range reads are
    /// transparent regardless of axis). Repeat and mirror use floored
    /// arithmetic so negative texels tile the same way as positive ones.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public static bool TileCoordinate(ShaderTileMode mode, int extent, ref int coordinate)
    {
        // An empty axis has nothing to read, so every mode, including Clamp and Repeat, reports no
        // texel and the caller returns transparent.
        if (extent <= 0)
        {
            return false;
        }
        // The unsigned compare rejects negative values as well as values at or past extent, so
        // in-range coordinates skip the tile math in every mode.
        if ((uint)coordinate < (uint)extent)
        {
            return true;
        }
        switch (mode)
        {
            case ShaderTileMode.Clamp:
                // Example with extent 4: -3 becomes 0 and 7 becomes 3.
                coordinate = coordinate < 0 ? 0 : extent - 1;
                return true;
            case ShaderTileMode.Repeat:
                // The C# remainder keeps the sign of the dividend, so -1 % 4 is -1; adding extent
                // turns it into 3, and the sequence runs 2, 3, 0, 1 across zero.
                coordinate %= extent;
                if (coordinate < 0)
                {
                    coordinate += extent;
                }
                return true;
            case ShaderTileMode.Mirror:
                // One period is a forward copy followed by a reversed copy. With extent 4, 5 folds
                // to 5 and maps to 8 - 1 - 5 = 2, and -1 folds to 7 and maps to 0, so the edge
                // texel repeats across the seam.
                var period = extent * 2;
                var folded = coordinate % period;
                if (folded < 0)
                {
                    folded += period;
                }
                coordinate = folded < extent ? folded : period - 1 - folded;
                return true;
            // Decal and any other mode value leave the coordinate unchanged and report no texel.
            default:
                return false;
        }
    }

    /// <summary>Nearest texel. <paramref name="u"/>/<paramref name="v"/> are in
    /// image space; the pixel whose cell contains the point is the texel.</summary>
    public static ColorElement SampleNearest(SampledImage image, float u, float v,
        ShaderTileMode tileX, ShaderTileMode tileY)
    {
        // Outside the image the tile mode (or decal) takes over.
        var x = (int)MathF.Floor(u);
        // Flooring rather than casting sends v = -0.3 to row -1 instead of 0, so the tile mode
        // sees the point as outside the image.
        var y = (int)MathF.Floor(v);
        // In-bounds points read the scratch directly and skip both tile calls.
        if ((uint)x < (uint)image.Width && (uint)y < (uint)image.Height)
        {
            return image.Pixels[y * image.Width + x];
        }
        // Each axis is tiled on its own; if either one refuses, the result is transparent.
        if (!TileCoordinate(tileX, image.Width, ref x) || !TileCoordinate(tileY, image.Height, ref y))
        {
            return default;
        }
        return image.GetTexel(x, y);
    }

    /// <summary>
    /// Bilinear filtering between the four texels whose centers bracket the
    /// point. Interpolation happens in the sampled image's premultiplied
    /// scratch.
    /// </summary>
    public static ColorElement SampleLinear(SampledImage image, float u, float v,
        ShaderTileMode tileX, ShaderTileMode tileY)
    {
        // Texel centers sit at half-integers, so subtracting 0.5 makes the floor the left or top
        // texel of the bracketing pair and the remainder its weight. Example: u = 3.75 gives fx =
        // 3.25, x0 = 3 and tx = 0.25, so texel 3 weighs 0.75 and texel 4 weighs 0.25; u = 3.5 hits
        // texel 3 exactly.
        var fx = u - 0.5f;
        var fy = v - 0.5f;
        var x0 = (int)MathF.Floor(fx);
        var y0 = (int)MathF.Floor(fy);
        var tx = fx - x0;
        var ty = fy - y0;
        // Fast path reads the texels straight from the scratch.
        if ((uint)x0 < (uint)(image.Width - 1) && (uint)y0 < (uint)(image.Height - 1))
        {
            // x0 + 1 and the next row are in bounds here because the guard compares against Width
            // - 1 and Height - 1. An image one texel wide or tall therefore always goes through
            // Fetch.
            var pixels = image.Pixels;
            var offset = y0 * image.Width + x0;
            var next = offset + image.Width;
            return Bilerp(pixels[offset], pixels[offset + 1], pixels[next], pixels[next + 1], tx, ty);
        }
        // Near or past an edge, each corner is tiled separately. With Repeat the pair can span the
        // last and first texel, and with Decal only the out-of-range corners turn transparent.
        var c00 = Fetch(image, x0, y0, tileX, tileY);
        var c10 = Fetch(image, x0 + 1, y0, tileX, tileY);
        var c01 = Fetch(image, x0, y0 + 1, tileX, tileY);
        var c11 = Fetch(image, x0 + 1, y0 + 1, tileX, tileY);
        return Bilerp(c00, c10, c01, c11, tx, ty);
    }

    /// <summary>
    /// Mipmap sampling: picks the level log2(<paramref name="scale"/>), then
    /// bilinear filters within the level. Falls back to
    /// <see cref="SampleLinear"/> when <paramref name="scale"/> is at most 1.
    /// </summary>
    public static ColorElement SampleMipmap(SampledImage image, float u, float v, float scale,
        ShaderTileMode tileX, ShaderTileMode tileY)
    {
        // A scale at or below one means no minification, so the base image's bilinear filter is
        // used.
        if (scale <= 1f)
        {
            return SampleLinear(image, u, v, tileX, tileY);
        }
        // The log is truncated, so scale 3 picks level 1 and scale 4 picks level 2. A scale
        // between 1 and 2 picks level 0, which reads the base image through the mip path. Levels
        // past the top of the chain are clamped by GetMipSize and GetMipTexel.
        var level = (int)MathF.Log2(scale);
        var (mipWidth, mipHeight) = image.GetMipSize(level);
        // The half-pixel offset is relative to the mip's own grid; scale by
        // each level's own dimensions.
        var relativeWidth = (float)mipWidth / image.Width;
        var relativeHeight = (float)mipHeight / image.Height;
        // u and v stay in base-image space and are scaled to the level's grid before the
        // half-texel shift. Example: a 256-wide base with a 64-wide level gives a ratio of 0.25,
        // so u = 100 maps to 24.5, x0 = 24 and tx = 0.5. Sizes round down at each level, so a
        // 5-wide base with a 2-wide level uses 0.4, not 0.5.
        var mx = u * relativeWidth - 0.5f;
        var my = v * relativeHeight - 0.5f;
        var x0 = (int)MathF.Floor(mx);
        var y0 = (int)MathF.Floor(my);
        var tx = mx - x0;
        var ty = my - y0;
        // Every corner goes through FetchMip and tiles against the level's own size; this sampler
        // has no direct-read path.
        var c00 = FetchMip(image, level, mipWidth, mipHeight, x0, y0, tileX, tileY);
        var c10 = FetchMip(image, level, mipWidth, mipHeight, x0 + 1, y0, tileX, tileY);
        var c01 = FetchMip(image, level, mipWidth, mipHeight, x0, y0 + 1, tileX, tileY);
        var c11 = FetchMip(image, level, mipWidth, mipHeight, x0 + 1, y0 + 1, tileX, tileY);
        return Bilerp(c00, c10, c01, c11, tx, ty);
    }

    /// <summary>
    /// Bicubic filter (Catmull-Rom), computed in working space.
    /// </summary>
    public static ColorElement SampleBicubic(SampledImage image, float u, float v,
        ShaderTileMode tileX, ShaderTileMode tileY)
    {
        // This uses the same half-texel split as the bilinear sampler; the 4×4 neighbourhood spans
        // x0 - 1 to x0 + 2 and y0 - 1 to y0 + 2.
        var fx = u - 0.5f;
        var fy = v - 0.5f;
        var x0 = (int)MathF.Floor(fx);
        var y0 = (int)MathF.Floor(fy);
        var tx = fx - x0;
        var ty = fy - y0;
        Span<float> weightsX = stackalloc float[4];
        Span<float> weightsY = stackalloc float[4];
        // The four weights sum to 1 for any t. At t = 0 they are 0, 1, 0, 0; at t = 0.5 the outer
        // two are -0.0625, so a result can fall below or rise above its neighbours.
        CatmullRomWeights(tx, weightsX);
        CatmullRomWeights(ty, weightsY);
        var r = 0f;
        var g = 0f;
        var b = 0f;
        var a = 0f;
        for (var j = 0; j < 4; j++)
        {
            var wy = weightsY[j];
            // Zero weights are skipped, so a point on a texel center (t = 0 on both axes) costs
            // one fetch instead of sixteen.
            if (wy == 0f)
            {
                continue;
            }
            for (var i = 0; i < 4; i++)
            {
                var w = weightsX[i] * wy;
                if (w == 0f)
                {
                    continue;
                }
                var texel = Fetch(image, x0 - 1 + i, y0 - 1 + j, tileX, tileY);
                r += texel.Red * w;
                g += texel.Green * w;
                b += texel.Blue * w;
                a += texel.Alpha * w;
            }
        }
        // Color channels are clamped to alpha to keep the premultiplied
        // invariant despite overshoot.
        var alpha = ClampByte(a);
        return new ColorElement(Math.Min(alpha, ClampByte(r)), Math.Min(alpha, ClampByte(g)),
            Math.Min(alpha, ClampByte(b)), alpha);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static ColorElement Fetch(SampledImage image, int x, int y, ShaderTileMode tileX, ShaderTileMode tileY)
    {
        // After TileCoordinate succeeds, x and y lie inside the image, so GetTexel's own bounds
        // test passes. Decal or an empty axis gives transparent.
        if (!TileCoordinate(tileX, image.Width, ref x) || !TileCoordinate(tileY, image.Height, ref y))
        {
            return default;
        }
        return image.GetTexel(x, y);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static ColorElement FetchMip(SampledImage image, int level, int width, int height,
        int x, int y, ShaderTileMode tileX, ShaderTileMode tileY)
    {
        // Tiles against the level size passed in by the caller, not the base size.
        if (!TileCoordinate(tileX, width, ref x) || !TileCoordinate(tileY, height, ref y))
        {
            return default;
        }
        return image.GetMipTexel(level, x, y);
    }

    /// <summary>
    /// Lerps four premultiplied texels. Rounding happens once at the end.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    internal static ColorElement Bilerp(ColorElement c00, ColorElement c10, ColorElement c01, ColorElement c11,
        float tx, float ty)
    {
        // The four weights sum to 1. Example: tx = 0.25 and ty = 0.5 give 0.375, 0.125, 0.375 and
        // 0.125.
        var w00 = (1f - tx) * (1f - ty);
        var w10 = tx * (1f - ty);
        var w01 = (1f - tx) * ty;
        var w11 = tx * ty;
        // Both branches round to nearest and clamp to 0..255 the same way; the vector branch
        // blends all four channels at once.
        if (System.Runtime.Intrinsics.Vector128.IsHardwareAccelerated)
        {
            return ToColor(
                ToVector(c00) * System.Runtime.Intrinsics.Vector128.Create(w00) +
                ToVector(c10) * System.Runtime.Intrinsics.Vector128.Create(w10) +
                ToVector(c01) * System.Runtime.Intrinsics.Vector128.Create(w01) +
                ToVector(c11) * System.Runtime.Intrinsics.Vector128.Create(w11));
        }
        return new ColorElement(
            Mix(c00.Red, c10.Red, c01.Red, c11.Red, w00, w10, w01, w11),
            Mix(c00.Green, c10.Green, c01.Green, c11.Green, w00, w10, w01, w11),
            Mix(c00.Blue, c10.Blue, c01.Blue, c11.Blue, w00, w10, w01, w11),
            Mix(c00.Alpha, c10.Alpha, c01.Alpha, c11.Alpha, w00, w10, w01, w11));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static System.Runtime.Intrinsics.Vector128<float> ToVector(ColorElement color)
    {
        // Reinterprets the four channel bytes as one uint, widens byte to ushort and then to uint,
        // and converts to float. Lane k holds the k-th byte of the ColorElement in memory order,
        // and ToColor packs that same order back.
        return System.Runtime.Intrinsics.Vector128.ConvertToSingle(
            System.Runtime.Intrinsics.Vector128.AsInt32(
                System.Runtime.Intrinsics.Vector128.WidenLower(
                    System.Runtime.Intrinsics.Vector128.WidenLower(
                        System.Runtime.Intrinsics.Vector128.AsByte(
                            System.Runtime.Intrinsics.Vector128.CreateScalar(
                                System.Runtime.CompilerServices.Unsafe.BitCast<ColorElement, uint>(color)))))));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static ColorElement ToColor(System.Runtime.Intrinsics.Vector128<float> value)
    {
        // Adding 0.5 before the integer conversion rounds halves upward, matching ClampByte.
        var rounded = System.Runtime.Intrinsics.Vector128.ConvertToInt32(
            value + System.Runtime.Intrinsics.Vector128.Create(0.5f));
        // Values at or above 255 become 255 and non-positive ones 0, so the
        // narrowing below never wraps.
        var clamped = System.Runtime.Intrinsics.Vector128.ConditionalSelect(
            System.Runtime.Intrinsics.Vector128.AsInt32(
                System.Runtime.Intrinsics.Vector128.GreaterThanOrEqual(
                    value, System.Runtime.Intrinsics.Vector128.Create(255f))),
            System.Runtime.Intrinsics.Vector128.Create(255), rounded);
        // Lanes at or below zero, negative ones included, become 0.
        clamped = System.Runtime.Intrinsics.Vector128.ConditionalSelect(
            System.Runtime.Intrinsics.Vector128.AsInt32(
                System.Runtime.Intrinsics.Vector128.GreaterThan(
                    value, System.Runtime.Intrinsics.Vector128<float>.Zero)),
            clamped, System.Runtime.Intrinsics.Vector128<int>.Zero);
        // Two narrows take uint to ushort and then to byte. Element 0 of the uint view holds the
        // four channels in the order ToVector read them.
        return System.Runtime.CompilerServices.Unsafe.BitCast<uint, ColorElement>(
            System.Runtime.Intrinsics.Vector128.AsUInt32(
                System.Runtime.Intrinsics.Vector128.Narrow(
                    System.Runtime.Intrinsics.Vector128.Narrow(
                        System.Runtime.Intrinsics.Vector128.AsUInt32(clamped),
                        System.Runtime.Intrinsics.Vector128.AsUInt32(clamped)),
                    System.Runtime.Intrinsics.Vector128<ushort>.Zero)).GetElement(0));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static byte Mix(byte a, byte b, byte c, byte d, float w00, float w10, float w01, float w11)
    {
        // Because the weights sum to 1, the sum stays within the range of the four inputs.
        // Example: 100 and 200 at 0.5 each give 150.
        var mixed = a * w00 + b * w10 + c * w01 + d * w11;
        return ClampByte(mixed);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static byte ClampByte(float value)
    {
        // Rounds halves up, so 127.5 gives 128 and 127.49 gives 127. Anything at or below 0, or at
        // or above 255, is pinned to that bound.
        return value <= 0f ? (byte)0 : value >= 255f ? (byte)255 : (byte)(value + 0.5f);
    }

    private static void CatmullRomWeights(float t, Span<float> weights)
    {
        // These are the cubic weights for the texels at offsets -1, 0, +1 and +2 from x0;
        // weights[1] and weights[2] belong to the bracketing pair.
        var t2 = t * t;
        var t3 = t2 * t;
        weights[0] = 0.5f * (-t3 + 2f * t2 - t);
        weights[1] = 0.5f * (3f * t3 - 5f * t2 + 2f);
        weights[2] = 0.5f * (-3f * t3 + 4f * t2 + t);
        weights[3] = 0.5f * (t3 - t2);
    }
}
