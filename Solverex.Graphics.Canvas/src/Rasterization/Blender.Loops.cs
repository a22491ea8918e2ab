using System.Runtime.Intrinsics;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Rasterization;

public static partial class Blender
{
    /// <summary>
    /// Vector twin of BlendSeparableOrNonSeparable for one pixel: un-premultiplies both pixels,
    /// applies the function to the straight colours, then composites with the same coefficients.
    /// A pixel with zero alpha gets colour 0 rather than dividing by zero.
    /// </summary>
    private static ColorElement BlendOne<TFunction>(ColorElement source, ColorElement destination)
        where TFunction : struct, IBlendFunction
    {
        var sourceAlpha = source.Alpha / 255f;
        var destinationAlpha = destination.Alpha / 255f;
        var sourceColor = sourceAlpha > 0f
            ? ToVector(source) / Vector128.Create(255f * sourceAlpha)
            : Vector128<float>.Zero;
        var destinationColor = destinationAlpha > 0f
            ? ToVector(destination) / Vector128.Create(255f * destinationAlpha)
            : Vector128<float>.Zero;

        var blended = TFunction.Apply(sourceColor, destinationColor);
        var outputAlpha = sourceAlpha + destinationAlpha * (1f - sourceAlpha);
        var result = Vector128.Create(sourceAlpha * (1f - destinationAlpha)) * sourceColor
                     + Vector128.Create(sourceAlpha * destinationAlpha) * blended
                     + Vector128.Create((1f - sourceAlpha) * destinationAlpha) * destinationColor;
        // Lane 3 carries alpha, which is composited on its own rather than blended.
        return ToColor(result.WithElement(3, outputAlpha));
    }

    /// <summary>
    /// Four pixels at a time through the kernel; the remaining 0 to 3 pixels go through Blend,
    /// which gives the same rounding.
    /// </summary>
    private static void RunPorterDuff<TKernel>(
        BlendMode mode,
        ReadOnlySpan<ColorElement> source,
        Span<ColorElement> destination,
        int length)
        where TKernel : struct, IPorterDuffKernel
    {
        var index = 0;
        if (length >= PixelMath.PixelsPerVector)
        {
            ref var sourceBytes = ref PixelMath.AsBytes(source);
            ref var destinationBytes = ref PixelMath.AsBytes(destination);
            for (; index <= length - PixelMath.PixelsPerVector; index += PixelMath.PixelsPerVector)
            {
                var byteOffset = (nuint)index * 4;
                TKernel.Apply(
                        Vector128.LoadUnsafe(ref sourceBytes, byteOffset),
                        Vector128.LoadUnsafe(ref destinationBytes, byteOffset))
                    .StoreUnsafe(ref destinationBytes, byteOffset);
            }
        }

        for (; index < length; index++)
            destination[index] = Blend(mode, source[index], destination[index]);
    }
}
