/*
 * Combines a source pixel with a destination pixel under a BlendMode, either one pixel at a time
 * through Blend or in place over spans through BlendSpan. BlendSpan first tries a SrcOver span
 * routine, then copy, clear and byte-vector Porter-Duff kernels, then per-mode float-vector
 * functions when Vector128 is hardware accelerated, and otherwise falls back to calling Blend per
 * pixel. Blend does Porter-Duff modes in byte arithmetic and hands separable and non-separable
 * modes to a float path that divides out alpha, applies a per-channel or hue/saturation/luminosity
 * formula and recomposites. The scalar helpers and the vector structs implement the same formulas,
 * so a change to one needs the matching change to the other.
 */
using System.Runtime.Intrinsics;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Rasterization;

public static partial class Blender
{
    /// <summary>
    /// Returns false for the modes whose Blend formula can give an opaque destination a lower
    /// alpha: SrcIn, for example, yields source alpha times destination alpha, and Xor over an
    /// opaque destination leaves 255 minus source alpha. For the others the result alpha stays
    /// full, for example SrcATop keeps destination alpha and the separable path uses source-over
    /// alpha.
    /// </summary>
    public static bool PreservesOpaqueDestination(BlendMode mode)
    {
        return mode switch
        {
            BlendMode.Clear or BlendMode.Src or BlendMode.SrcIn or BlendMode.DstIn or BlendMode.SrcOut or BlendMode.DstOut or BlendMode.DstATop or BlendMode.Xor or BlendMode.Modulate => false,
            _ => true,
        };
    }

    /// <summary>
    /// Returns false for the modes that change the destination when the source is all zeros: Clear,
    /// Src, SrcIn, SrcOut and Modulate all give zero, DstIn scales the destination by alpha 0, and
    /// DstATop scales it by source alpha 0. DstOut and Xor stay true because with source alpha 0
    /// they scale the destination by 255 and add nothing from the source.
    /// </summary>
    public static bool IsTransparentSourceIdentity(BlendMode mode)
    {
        return mode switch
        {
            BlendMode.Clear or BlendMode.Src or BlendMode.SrcIn or BlendMode.DstIn or BlendMode.SrcOut or BlendMode.DstATop or BlendMode.Modulate => false,
            _ => true,
        };
    }

    /// <summary>
    /// Porter-Duff and arithmetic modes are handled here in byte arithmetic; every other mode goes
    /// to the float path at the default case.
    /// </summary>
    public static ColorElement Blend(BlendMode mode, ColorElement source, ColorElement destination)
    {
        switch (mode)
        {
            case BlendMode.SrcOver:
                return PixelMath.SourceOver(source, destination);
            case BlendMode.Clear:
                return default;
            case BlendMode.Src:
                return source;
            case BlendMode.Dst:
                return destination;
            case BlendMode.DstOver:
                // Swapping the arguments puts the destination over the source.
                return PixelMath.SourceOver(destination, source);
            case BlendMode.SrcIn:
                return PixelMath.ScalePremultiplied(source, destination.Alpha);
            case BlendMode.DstIn:
                return PixelMath.ScalePremultiplied(destination, source.Alpha);
            case BlendMode.SrcOut:
                // Alpha is a byte, so 255 minus it always lies in 0..255 and the cast keeps the
                // value; the same holds for every inverse alpha below.
                return PixelMath.ScalePremultiplied(source, unchecked((byte)(255 - destination.Alpha)));
            case BlendMode.DstOut:
                return PixelMath.ScalePremultiplied(destination, unchecked((byte)(255 - source.Alpha)));
            case BlendMode.SrcATop:
                // Worked case: an opaque source over a destination with alpha 128 keeps the source
                // scaled by 128 and adds the destination scaled by 0, giving alpha 128.
                return Add(
                    PixelMath.ScalePremultiplied(source, destination.Alpha),
                    PixelMath.ScalePremultiplied(destination, unchecked((byte)(255 - source.Alpha))));
            case BlendMode.DstATop:
                return Add(
                    PixelMath.ScalePremultiplied(destination, source.Alpha),
                    PixelMath.ScalePremultiplied(source, unchecked((byte)(255 - destination.Alpha))));
            case BlendMode.Xor:
                return Add(
                    PixelMath.ScalePremultiplied(source, unchecked((byte)(255 - destination.Alpha))),
                    PixelMath.ScalePremultiplied(destination, unchecked((byte)(255 - source.Alpha))));
            // Add clamps each channel at 255, so 200 plus 100 becomes 255 and the sum cannot wrap.
            case BlendMode.Plus:
                return Add(source, destination);
            // Each channel, alpha included, is the product of the two channels as computed by
            // PixelMath.MultiplyAlpha.
            case BlendMode.Modulate:
                return new ColorElement(
                    PixelMath.MultiplyAlpha(source.Red, destination.Red),
                    PixelMath.MultiplyAlpha(source.Green, destination.Green),
                    PixelMath.MultiplyAlpha(source.Blue, destination.Blue),
                    PixelMath.MultiplyAlpha(source.Alpha, destination.Alpha));
            default:
                return BlendSeparableOrNonSeparable(mode, source, destination);
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static ColorElement Add(ColorElement a, ColorElement b) =>
        new((byte)Math.Min(255, a.Red + b.Red), (byte)Math.Min(255, a.Green + b.Green), (byte)Math.Min(255, a.Blue + b.Blue), (byte)Math.Min(255, a.Alpha + b.Alpha));

    /// <summary>
    /// Blends in place into destination; spans of unequal length only blend their common prefix,
    /// and empty spans return at once.
    /// </summary>
    public static void BlendSpan(BlendMode mode, ReadOnlySpan<ColorElement> source, Span<ColorElement> destination)
    {
        var length = Math.Min(source.Length, destination.Length);
        if (length <= 0) return;
        if (mode == BlendMode.SrcOver)
        {
            PixelMath.SourceOverSpan(source[..length], destination[..length]);
            return;
        }

        // Src, Dst and Clear are handled here on every machine; the other Porter-Duff modes only
        // when Vector128 is accelerated, otherwise this returns false and the per-pixel loop at
        // the end takes them.
        if (TryBlendPorterDuffSpan(mode, source, destination, length))
            return;

        // Without hardware acceleration, and for any mode not listed in this switch, control falls
        // through to the per-pixel Blend loop.
        if (Vector128.IsHardwareAccelerated)
        {
            switch (mode)
            {
                case BlendMode.Screen:
                    Run<ScreenFunction>(source, destination, length);
                    return;
                case BlendMode.Overlay:
                    Run<OverlayFunction>(source, destination, length);
                    return;
                case BlendMode.Darken:
                    Run<DarkenFunction>(source, destination, length);
                    return;
                case BlendMode.Lighten:
                    Run<LightenFunction>(source, destination, length);
                    return;
                case BlendMode.ColorDodge:
                    Run<ColorDodgeFunction>(source, destination, length);
                    return;
                case BlendMode.ColorBurn:
                    Run<ColorBurnFunction>(source, destination, length);
                    return;
                case BlendMode.HardLight:
                    Run<HardLightFunction>(source, destination, length);
                    return;
                case BlendMode.SoftLight:
                    Run<SoftLightFunction>(source, destination, length);
                    return;
                case BlendMode.Difference:
                    Run<DifferenceFunction>(source, destination, length);
                    return;
                case BlendMode.Exclusion:
                    Run<ExclusionFunction>(source, destination, length);
                    return;
                case BlendMode.Multiply:
                    Run<MultiplyFunction>(source, destination, length);
                    return;
                case BlendMode.Hue:
                    Run<HueFunction>(source, destination, length);
                    return;
                case BlendMode.Saturation:
                    Run<SaturationFunction>(source, destination, length);
                    return;
                case BlendMode.Color:
                    Run<ColorFunction>(source, destination, length);
                    return;
                case BlendMode.Luminosity:
                    Run<LuminosityFunction>(source, destination, length);
                    return;
            }
        }

        // Each destination element is read before it is overwritten, so every pixel is blended
        // with its own original value.
        for (var index = 0; index < length; ++index)
            destination[index] = Blend(mode, source[index], destination[index]);
    }

    /// <summary>
    /// Generic over a struct that implements IBlendFunction, so each mode has its own instantiation
    /// of this loop and calls its static Apply without an instance.
    /// </summary>
    private static void Run<TFunction>(ReadOnlySpan<ColorElement> source, Span<ColorElement> destination, int length)
        where TFunction : struct, IBlendFunction
    {
        for (var index = 0; index < length; ++index)
            destination[index] = BlendOne<TFunction>(source[index], destination[index]);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> ToVector(ColorElement color)
    {
        // Packs the pixel into a uint in the lowest lane, then widens its four bytes twice, to
        // ushort and then to int, and converts them to four floats with the same byte order, each
        // in 0..255.
        var bytes = Vector128.CreateScalar(PixelMath.Pack(color)).AsByte();
        var integers = Vector128.WidenLower(Vector128.WidenLower(bytes)).AsInt32();
        return Vector128.ConvertToSingle(integers);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static ColorElement ToColor(Vector128<float> value)
    {
        // Scales by 255 and adds 0.5 before truncation so values in 0..1 round to nearest: 0.5
        // becomes 128.0 and then 128.
        var converted = Vector128.ConvertToInt32(value * Vector128.Create(255f) + Vector128.Create(0.5f));
        // Lanes at or above 1 are forced to 255 and lanes not above 0, NaN included, to 0, which
        // replaces whatever the int conversion produced for out-of-range values.
        var isAboveOne = Vector128.AsInt32<float>(Vector128.GreaterThanOrEqual(value, Vector128<float>.One));
        var saturated = Vector128.ConditionalSelect(isAboveOne, Vector128.Create(255), converted);
        var isPositive = Vector128.AsInt32<float>(Vector128.GreaterThan(value, Vector128<float>.Zero));
        var clamped = Vector128.ConditionalSelect(isPositive, saturated, Vector128<int>.Zero);
        // The lanes are already clamped to 0..255, so both narrowing steps keep their values and
        // the four results land in the low four bytes, which form the first uint.
        var packed = Vector128.Narrow(Vector128.Narrow(clamped.AsUInt32(), clamped.AsUInt32()), Vector128<ushort>.Zero);
        return PixelMath.Unpack(Vector128.AsUInt32(packed).GetElement(0));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> ScreenOf(Vector128<float> source, Vector128<float> destination) =>
        source + destination - source * destination;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Vector128<float> HardLightOf(Vector128<float> source, Vector128<float> destination)
    {
        // Per lane, source at or below 0.5 takes the multiply branch 2sd, and above it takes
        // screen of 2s minus 1 with d; both branches are computed and a mask picks one.
        var two = Vector128.Create(2f);
        var low = two * source * destination;
        var high = ScreenOf(two * source - Vector128<float>.One, destination);
        return Vector128.ConditionalSelect(Vector128.LessThanOrEqual(source, Vector128.Create(0.5f)), low, high);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static float LuminosityOf(Vector128<float> color) =>
        0.3f * color.GetElement(0) + 0.59f * color.GetElement(1) + 0.11f * color.GetElement(2);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static float SaturationOf(Vector128<float> color)
    {
        var red = color.GetElement(0);
        var green = color.GetElement(1);
        var blue = color.GetElement(2);
        return MathF.Max(red, MathF.Max(green, blue)) - MathF.Min(red, MathF.Min(green, blue));
    }

    /// <summary>
    /// Shifts every lane by the gap between the target and the current luminosity, then pulls
    /// channels toward the new luminosity if any fell below 0 or rose above 1. Worked case: (1, 0,
    /// 0) with target 0.9 becomes (1.6, 0.6, 0.6), the maximum 1.6 gives scale 0.1 / 0.7, and the
    /// result is about (1.0, 0.857, 0.857).
    /// </summary>
    private static Vector128<float> SetLuminosityOf(Vector128<float> color, float luminosity)
    {
        var delta = luminosity - LuminosityOf(color);
        var result = color + Vector128.Create(delta);
        var resultLuminosity = LuminosityOf(result);
        var red = result.GetElement(0);
        var green = result.GetElement(1);
        var blue = result.GetElement(2);
        var minimum = MathF.Min(red, MathF.Min(green, blue));
        var maximum = MathF.Max(red, MathF.Max(green, blue));

        // Both clip tests use the minimum and maximum measured before either adjustment, and the
        // scale keeps resultLuminosity fixed while shrinking each channel's distance from it.
        if (minimum < 0f)
        {
            var scale = resultLuminosity / (resultLuminosity - minimum);
            result = Vector128.Create(resultLuminosity) + (result - Vector128.Create(resultLuminosity)) * Vector128.Create(scale);
        }

        if (maximum > 1f)
        {
            var scale = (1f - resultLuminosity) / (maximum - resultLuminosity);
            result = Vector128.Create(resultLuminosity) + (result - Vector128.Create(resultLuminosity)) * Vector128.Create(scale);
        }

        return result;
    }

    /// <summary>
    /// Moves the smallest channel to 0 and scales the others so the largest equals the requested
    /// saturation: (0.2, 0.5, 0.8) with saturation 0.3 gives scale 0.5 and (0, 0.15, 0.3).
    /// </summary>
    private static Vector128<float> SetSaturationOf(Vector128<float> color, float saturation)
    {
        var red = color.GetElement(0);
        var green = color.GetElement(1);
        var blue = color.GetElement(2);
        var minimum = MathF.Min(red, MathF.Min(green, blue));
        var maximum = MathF.Max(red, MathF.Max(green, blue));
        // A gray input has no spread to scale and returns all zeros, every lane included, which
        // also avoids dividing by zero.
        if (maximum <= minimum) return Vector128<float>.Zero;
        var scale = saturation / (maximum - minimum);
        return (color - Vector128.Create(minimum)) * Vector128.Create(scale);
    }

    /// <summary>
    /// Handles every mode not done in byte arithmetic by Blend, and any mode not listed in the
    /// switch below gets source-over.
    /// </summary>
    private static ColorElement BlendSeparableOrNonSeparable(BlendMode mode, ColorElement source, ColorElement destination)
    {
        var sourceAlpha = source.Alpha / 255f;
        var destinationAlpha = destination.Alpha / 255f;
        // Divides each channel by its alpha to undo premultiplication: source (64, 0, 0, 128)
        // gives alpha 0.502 and red 0.5. A zero alpha yields zero channels instead of dividing by
        // zero.
        var sourceRed = sourceAlpha > 0f ? source.Red / 255f / sourceAlpha : 0f;
        var sourceGreen = sourceAlpha > 0f ? source.Green / 255f / sourceAlpha : 0f;
        var sourceBlue = sourceAlpha > 0f ? source.Blue / 255f / sourceAlpha : 0f;
        var destinationRed = destinationAlpha > 0f ? destination.Red / 255f / destinationAlpha : 0f;
        var destinationGreen = destinationAlpha > 0f ? destination.Green / 255f / destinationAlpha : 0f;
        var destinationBlue = destinationAlpha > 0f ? destination.Blue / 255f / destinationAlpha : 0f;

        float red;
        float green;
        float blue;
        switch (mode)
        {
            case BlendMode.Screen:
                red = Screen(sourceRed, destinationRed);
                green = Screen(sourceGreen, destinationGreen);
                blue = Screen(sourceBlue, destinationBlue);
                break;
            case BlendMode.Overlay:
                // Overlay is hard light with source and destination swapped.
                red = HardLight(destinationRed, sourceRed);
                green = HardLight(destinationGreen, sourceGreen);
                blue = HardLight(destinationBlue, sourceBlue);
                break;
            case BlendMode.Darken:
                red = MathF.Min(sourceRed, destinationRed);
                green = MathF.Min(sourceGreen, destinationGreen);
                blue = MathF.Min(sourceBlue, destinationBlue);
                break;
            case BlendMode.Lighten:
                red = MathF.Max(sourceRed, destinationRed);
                green = MathF.Max(sourceGreen, destinationGreen);
                blue = MathF.Max(sourceBlue, destinationBlue);
                break;
            case BlendMode.ColorDodge:
                red = ColorDodge(sourceRed, destinationRed);
                green = ColorDodge(sourceGreen, destinationGreen);
                blue = ColorDodge(sourceBlue, destinationBlue);
                break;
            case BlendMode.ColorBurn:
                red = ColorBurn(sourceRed, destinationRed);
                green = ColorBurn(sourceGreen, destinationGreen);
                blue = ColorBurn(sourceBlue, destinationBlue);
                break;
            case BlendMode.HardLight:
                red = HardLight(sourceRed, destinationRed);
                green = HardLight(sourceGreen, destinationGreen);
                blue = HardLight(sourceBlue, destinationBlue);
                break;
            case BlendMode.SoftLight:
                red = SoftLight(sourceRed, destinationRed);
                green = SoftLight(sourceGreen, destinationGreen);
                blue = SoftLight(sourceBlue, destinationBlue);
                break;
            case BlendMode.Difference:
                red = MathF.Abs(sourceRed - destinationRed);
                green = MathF.Abs(sourceGreen - destinationGreen);
                blue = MathF.Abs(sourceBlue - destinationBlue);
                break;
            case BlendMode.Exclusion:
                red = sourceRed + destinationRed - 2f * sourceRed * destinationRed;
                green = sourceGreen + destinationGreen - 2f * sourceGreen * destinationGreen;
                blue = sourceBlue + destinationBlue - 2f * sourceBlue * destinationBlue;
                break;
            case BlendMode.Multiply:
                red = sourceRed * destinationRed;
                green = sourceGreen * destinationGreen;
                blue = sourceBlue * destinationBlue;
                break;
            case BlendMode.Hue:
                (red, green, blue) = SetLuminosity(
                    SetSaturation(sourceRed, sourceGreen, sourceBlue, Saturation(destinationRed, destinationGreen, destinationBlue)),
                    Luminosity(destinationRed, destinationGreen, destinationBlue));
                break;
            case BlendMode.Saturation:
                (red, green, blue) = SetLuminosity(
                    SetSaturation(destinationRed, destinationGreen, destinationBlue, Saturation(sourceRed, sourceGreen, sourceBlue)),
                    Luminosity(destinationRed, destinationGreen, destinationBlue));
                break;
            case BlendMode.Color:
                (red, green, blue) = SetLuminosity((sourceRed, sourceGreen, sourceBlue), Luminosity(destinationRed, destinationGreen, destinationBlue));
                break;
            case BlendMode.Luminosity:
                (red, green, blue) = SetLuminosity((destinationRed, destinationGreen, destinationBlue), Luminosity(sourceRed, sourceGreen, sourceBlue));
                break;
            default:
                // Returns before the compositing below, so unlisted modes never use the
                // coefficients.
                return PixelMath.SourceOver(source, destination);
        }

        // Output alpha is the source-over alpha. The three coefficients split coverage into
        // source-only, overlap and destination-only regions; with both alphas 1 they are 0, 1 and
        // 0, so only the blended colour remains.
        var outputAlpha = sourceAlpha + destinationAlpha * (1f - sourceAlpha);
        var sourceCoefficient = sourceAlpha * (1f - destinationAlpha);
        var blendedCoefficient = sourceAlpha * destinationAlpha;
        var destinationCoefficient = (1f - sourceAlpha) * destinationAlpha;

        // Each channel sum is colour weighted by coverage, so the result is premultiplied again
        // before ToByte converts it.
        return new ColorElement(
            PixelMath.ToByte(sourceCoefficient * sourceRed + blendedCoefficient * red + destinationCoefficient * destinationRed),
            PixelMath.ToByte(sourceCoefficient * sourceGreen + blendedCoefficient * green + destinationCoefficient * destinationGreen),
            PixelMath.ToByte(sourceCoefficient * sourceBlue + blendedCoefficient * blue + destinationCoefficient * destinationBlue),
            PixelMath.ToByte(outputAlpha));
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static float Screen(float source, float destination) => source + destination - source * destination;

    /// <summary>
    /// At source 0.25 and destination 0.8 this gives 0.4; at source 0.75 it gives screen of 0.5 and
    /// 0.8, which is 0.9.
    /// </summary>
    private static float HardLight(float source, float destination) =>
        source <= 0.5f ? 2f * source * destination : Screen(2f * source - 1f, destination);

    private static float ColorDodge(float source, float destination)
    {
        // The destination check comes first, so a black destination stays 0 even under a white
        // source. Worked case: source 0.5 and destination 0.3 give 0.3 / 0.5, which is 0.6.
        if (destination <= 0f) return 0f;
        if (source >= 1f) return 1f;
        return MathF.Min(1f, destination / (1f - source));
    }

    private static float ColorBurn(float source, float destination)
    {
        // A white destination stays 1 before the zero-source check. Worked case: source 0.5 and
        // destination 0.6 give 1 minus 0.4 / 0.5, which is 0.2.
        if (destination >= 1f) return 1f;
        if (source <= 0f) return 0f;
        return 1f - MathF.Min(1f, (1f - destination) / source);
    }

    private static float SoftLight(float source, float destination)
    {
        // Below source 0.5 the destination is darkened by a term that is zero when the destination
        // is 0 or 1.
        if (source <= 0.5f)
            return destination - (1f - 2f * source) * destination * (1f - destination);
        // The destination term is a polynomial up to 0.25 and a square root above it. Worked case:
        // source 0.75 and destination 0.25 give polynomial 0.5 and result 0.25 + 0.5 × 0.25, which
        // is 0.375.
        var average = destination <= 0.25f
            ? ((16f * destination - 12f) * destination + 4f) * destination
            : MathF.Sqrt(destination);
        return destination + (2f * source - 1f) * (average - destination);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static float Luminosity(float r, float g, float b) =>
        0.3f * r + 0.59f * g + 0.11f * b;

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static float Saturation(float r, float g, float b) =>
        MathF.Max(r, MathF.Max(g, b)) - MathF.Min(r, MathF.Min(g, b));

    /// <summary>
    /// Scalar twin of SetLuminosityOf; both clips compare against the minimum and maximum taken
    /// before either one runs.
    /// </summary>
    private static (float, float, float) SetLuminosity((float Red, float Green, float Blue) color, float luminosity)
    {
        var delta = luminosity - Luminosity(color.Red, color.Green, color.Blue);
        var red = color.Red + delta;
        var green = color.Green + delta;
        var blue = color.Blue + delta;
        var resultLuminosity = Luminosity(red, green, blue);
        var minimum = MathF.Min(red, MathF.Min(green, blue));
        var maximum = MathF.Max(red, MathF.Max(green, blue));
        if (minimum < 0f)
        {
            var ratio = resultLuminosity / (resultLuminosity - minimum);
            red = resultLuminosity + (red - resultLuminosity) * ratio;
            green = resultLuminosity + (green - resultLuminosity) * ratio;
            blue = resultLuminosity + (blue - resultLuminosity) * ratio;
        }
        if (maximum > 1f)
        {
            var ratio = (1f - resultLuminosity) / (maximum - resultLuminosity);
            red = resultLuminosity + (red - resultLuminosity) * ratio;
            green = resultLuminosity + (green - resultLuminosity) * ratio;
            blue = resultLuminosity + (blue - resultLuminosity) * ratio;
        }
        return (red, green, blue);
    }

    private static (float, float, float) SetSaturation(float r, float g, float b, float saturation)
    {
        var minimum = MathF.Min(r, MathF.Min(g, b));
        var maximum = MathF.Max(r, MathF.Max(g, b));
        // Equal channels have no spread, so this returns black rather than dividing by zero.
        if (maximum <= minimum) return (0f, 0f, 0f);
        var scale = saturation / (maximum - minimum);
        return ((r - minimum) * scale, (g - minimum) * scale, (b - minimum) * scale);
    }

    /// <summary>
    /// Static abstract member so the generic Run can call the formula through a type argument
    /// alone; inputs and outputs are four float lanes.
    /// </summary>
    private interface IBlendFunction
    {
        static abstract Vector128<float> Apply(Vector128<float> source, Vector128<float> destination);
    }

    /// <summary>
    /// Each struct below carries only a static Apply and mirrors the matching scalar case in
    /// BlendSeparableOrNonSeparable.
    /// </summary>
    private readonly struct MultiplyFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) => source * destination;
    }

    private readonly struct ScreenFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) => ScreenOf(source, destination);
    }

    private readonly struct DarkenFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) => Vector128.Min(source, destination);
    }

    private readonly struct LightenFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) => Vector128.Max(source, destination);
    }

    private readonly struct DifferenceFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) => Vector128.Abs(source - destination);
    }

    private readonly struct ExclusionFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) =>
            source + destination - Vector128.Create(2f) * source * destination;
    }

    private readonly struct HardLightFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) => HardLightOf(source, destination);
    }

    private readonly struct OverlayFunction : IBlendFunction
    {
        /// <summary>
        /// Overlay swaps the operands of hard light, as the scalar path does.
        /// </summary>
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) => HardLightOf(destination, source);
    }

    private readonly struct ColorDodgeFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination)
        {
            var one = Vector128<float>.One;
            // Division by zero where source is 1 gives infinity or NaN in that lane, but the
            // selects below overwrite it. The destination test runs last, so it wins, matching the
            // order in the scalar ColorDodge.
            var value = Vector128.Min(one, destination / (one - source));
            value = Vector128.ConditionalSelect(Vector128.GreaterThanOrEqual(source, one), one, value);
            return Vector128.ConditionalSelect(Vector128.LessThanOrEqual(destination, Vector128<float>.Zero), Vector128<float>.Zero, value);
        }
    }

    private readonly struct ColorBurnFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination)
        {
            var one = Vector128<float>.One;
            // Lanes with source 0 divide by zero; the selects replace them, and the destination
            // test applied last takes priority as in the scalar ColorBurn.
            var value = one - Vector128.Min(one, (one - destination) / source);
            value = Vector128.ConditionalSelect(Vector128.LessThanOrEqual(source, Vector128<float>.Zero), Vector128<float>.Zero, value);
            return Vector128.ConditionalSelect(Vector128.GreaterThanOrEqual(destination, one), one, value);
        }
    }

    private readonly struct SoftLightFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination)
        {
            var one = Vector128<float>.One;
            var two = Vector128.Create(2f);
            var low = destination - (one - two * source) * destination * (one - destination);
            var poly = ((Vector128.Create(16f) * destination - Vector128.Create(12f)) * destination + Vector128.Create(4f)) * destination;
            // Both branches and both destination terms are computed for all lanes and masks choose
            // per lane; the square root of a negative lane is discarded when that lane takes the
            // polynomial.
            var firstTerm = Vector128.ConditionalSelect(Vector128.LessThanOrEqual(destination, Vector128.Create(0.25f)), poly, Vector128.Sqrt(destination));
            var high = destination + (two * source - one) * (firstTerm - destination);
            return Vector128.ConditionalSelect(Vector128.LessThanOrEqual(source, Vector128.Create(0.5f)), low, high);
        }
    }

    private readonly struct HueFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination)
        {
            // Same order as the scalar Hue case: take the destination's saturation first, then its
            // luminosity.
            var colored = SetSaturationOf(source, SaturationOf(destination));
            return SetLuminosityOf(colored, LuminosityOf(destination));
        }
    }

    private readonly struct SaturationFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination)
        {
            var colored = SetSaturationOf(destination, SaturationOf(source));
            return SetLuminosityOf(colored, LuminosityOf(destination));
        }
    }

    private readonly struct ColorFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) =>
            SetLuminosityOf(source, LuminosityOf(destination));
    }

    private readonly struct LuminosityFunction : IBlendFunction
    {
        public static Vector128<float> Apply(Vector128<float> source, Vector128<float> destination) =>
            SetLuminosityOf(destination, LuminosityOf(source));
    }

    /// <summary>
    /// Works on raw bytes of packed pixels, so each Apply handles several pixels per vector as one
    /// unit.
    /// </summary>
    private interface IPorterDuffKernel
    {
        static abstract Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination);
    }

    /// <summary>
    /// Returns true once the span is handled. Src copies, Dst leaves the destination as is and
    /// Clear zeros it, each on the common prefix, without needing vector hardware.
    /// </summary>
    private static bool TryBlendPorterDuffSpan(
        BlendMode mode,
        ReadOnlySpan<ColorElement> source,
        Span<ColorElement> destination,
        int length)
    {
        switch (mode)
        {
            case BlendMode.Src:
                source[..length].CopyTo(destination[..length]);
                return true;
            case BlendMode.Dst:
                return true;
            case BlendMode.Clear:
                destination[..length].Clear();
                return true;
            default:
                if (!Vector128.IsHardwareAccelerated)
                    return false;
                switch (mode)
                {
                    case BlendMode.Plus:
                        RunPorterDuff<PlusKernel>(mode, source, destination, length);
                        return true;
                    case BlendMode.SrcIn:
                        RunPorterDuff<SrcInKernel>(mode, source, destination, length);
                        return true;
                    case BlendMode.DstIn:
                        RunPorterDuff<DstInKernel>(mode, source, destination, length);
                        return true;
                    case BlendMode.SrcOut:
                        RunPorterDuff<SrcOutKernel>(mode, source, destination, length);
                        return true;
                    case BlendMode.DstOut:
                        RunPorterDuff<DstOutKernel>(mode, source, destination, length);
                        return true;
                    case BlendMode.SrcATop:
                        RunPorterDuff<SrcATopKernel>(mode, source, destination, length);
                        return true;
                    case BlendMode.DstATop:
                        RunPorterDuff<DstATopKernel>(mode, source, destination, length);
                        return true;
                    case BlendMode.Xor:
                        RunPorterDuff<XorKernel>(mode, source, destination, length);
                        return true;
                    case BlendMode.Modulate:
                        RunPorterDuff<ModulateKernel>(mode, source, destination, length);
                        return true;
                    default:
                        return false;
                }
        }
    }

    private readonly struct PlusKernel : IPorterDuffKernel
    {
        /// <summary>
        /// AddSaturate clamps each byte at 255, the same clamp Add uses.
        /// </summary>
        public static Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination) =>
            Vector128.AddSaturate(source, destination);
    }

    private readonly struct SrcInKernel : IPorterDuffKernel
    {
        /// <summary>
        /// SpreadAlpha copies bytes chosen by PixelMath.AlphaSelector, so each pixel's channels can
        /// be scaled by the other pixel's alpha in one call.
        /// </summary>
        public static Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination) =>
            PixelMath.ScaleVector(source, SpreadAlpha(destination));
    }

    private readonly struct DstInKernel : IPorterDuffKernel
    {
        public static Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination) =>
            PixelMath.ScaleVector(destination, SpreadAlpha(source));
    }

    private readonly struct SrcOutKernel : IPorterDuffKernel
    {
        public static Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination) =>
            PixelMath.ScaleVector(source, SpreadInverseAlpha(destination));
    }

    private readonly struct DstOutKernel : IPorterDuffKernel
    {
        public static Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination) =>
            PixelMath.ScaleVector(destination, SpreadInverseAlpha(source));
    }

    private readonly struct SrcATopKernel : IPorterDuffKernel
    {
        /// <summary>
        /// Byte forms of the SrcATop, DstATop and Xor cases in Blend, with AddSaturate in place of
        /// Add.
        /// </summary>
        public static Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination) =>
            Vector128.AddSaturate(
                PixelMath.ScaleVector(source, SpreadAlpha(destination)),
                PixelMath.ScaleVector(destination, SpreadInverseAlpha(source)));
    }

    private readonly struct DstATopKernel : IPorterDuffKernel
    {
        public static Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination) =>
            Vector128.AddSaturate(
                PixelMath.ScaleVector(destination, SpreadAlpha(source)),
                PixelMath.ScaleVector(source, SpreadInverseAlpha(destination)));
    }

    private readonly struct XorKernel : IPorterDuffKernel
    {
        public static Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination) =>
            Vector128.AddSaturate(
                PixelMath.ScaleVector(source, SpreadInverseAlpha(destination)),
                PixelMath.ScaleVector(destination, SpreadInverseAlpha(source)));
    }

    private readonly struct ModulateKernel : IPorterDuffKernel
    {
        /// <summary>
        /// Scales source bytes by the matching destination bytes channel by channel, the vector
        /// form of the scalar Modulate.
        /// </summary>
        public static Vector128<byte> Apply(Vector128<byte> source, Vector128<byte> destination) =>
            PixelMath.ScaleVector(source, destination);
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> SpreadAlpha(Vector128<byte> pixels) =>
        Vector128.Shuffle(pixels, PixelMath.AlphaSelector);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private static Vector128<byte> SpreadInverseAlpha(Vector128<byte> pixels) =>
        Vector128<byte>.AllBitsSet - SpreadAlpha(pixels);
}
