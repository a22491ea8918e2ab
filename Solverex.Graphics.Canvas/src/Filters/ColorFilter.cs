using System;
using System.Linq;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Multimedia.Image;
using System.Numerics;

namespace Solverex.Graphics.Canvas.Filters;


/// <summary>
/// Filters take straight-alpha colours. The premultiplied entry points convert around Filter.
/// </summary>
public abstract class ColorFilter
{
    /// <summary>Filters one straight-alpha 8-bit (sRGB) colour.</summary>
    public abstract ColorElement Filter(ColorElement color);

    /// <summary>
    /// Filters a premultiplied 8-bit colour.
    /// 
    /// Data shape:   premultiplied (sRGB)
    /// (O)rder:      per pixel
    /// (O)fficiency: unpremultiplies, filters and premultiplies again
    /// </summary>
    public ColorElement FilterPremultiplied(ColorElement premultiplied)
    {
        // A round trip through straight alpha can lose precision for low alpha values.
        return PixelMath.Premultiply(Filter(PixelMath.Unpremultiply(premultiplied)));
    }

    /// <summary>
    /// In place over premultiplied pixels.
    /// 
    /// Data shape:   premultiplied, 8-bit, contiguous
    /// (O)rder:      per pixel
    /// (O)fficiency: one call per pixel; derived filters may override the loop
    /// </summary>
    public virtual void FilterPremultipliedSpan(Span<ColorElement> colors)
    {
        for (int index = 0; index < colors.Length; index++)
        {
            colors[index] = FilterPremultiplied(colors[index]);
        }
    }

    /// <summary>
    /// Composition: <c>this.Then(outer)</c> applies <c>this</c> first.
    /// </summary>
    public ColorFilter Then(ColorFilter outer)
    {
        // The constructor receives the outer filter first and this filter second; this filter is
        // applied first.
        return new ComposeColorFilter(outer, this);
    }

    public static ColorFilter CreateMatrix(ReadOnlySpan<float> matrix)
    {
        return new MatrixColorFilter(matrix);
    }

    public static ColorFilter CreateBlendMode(ColorElement color, BlendMode mode)
    {
        return new BlendModeColorFilter(color, mode);
    }

    public static ColorFilter CreateLighting(ColorElement multiply, ColorElement add)
    {
        return new LightingColorFilter(multiply, add);
    }

    public static ColorFilter CreateTable(byte[] alpha, byte[] red, byte[] green, byte[] blue)
    {
        return new TableColorFilter(alpha, red, green, blue);
    }

    public static ColorFilter CreateLuminanceToAlpha()
    {
        return new LuminanceToAlphaColorFilter();
    }
}

/// <summary>
/// A 4x5 colour matrix applied to straight-alpha (un-premultiplied) RGBA in the 0..1 range.
///
/// Data shape:     straight-alpha 8-bit
/// (O)rder:        per pixel
/// </summary>
public sealed class MatrixColorFilter : ColorFilter
{
    private readonly float[] _matrix;

    /// <summary>Row-major, entries 4, 9, 14 and 19 form the constant column.</summary>
    public MatrixColorFilter(ReadOnlySpan<float> matrix)
    {
        if (matrix.Length != 20)
        {
            throw new ArgumentException("A colour matrix has 20 entries: four rows of five.", nameof(matrix));
        }

        // Copies the matrix, so later changes to the caller's span do not affect the filter.
        _matrix = matrix.ToArray();
    }

    public override ColorElement Filter(ColorElement color)
    {
        float red = color.Red / 255f;
        float green = color.Green / 255f;
        float blue = color.Blue / 255f;
        float alpha = color.Alpha / 255f;

        // Each output channel is a dot product of its row with (r, g, b, a, 1). The result is
        // unclamped before PixelMath.ToByte, which converts the 0..1 value.
        return new ColorElement(
            PixelMath.ToByte(_matrix[0] * red + _matrix[1] * green + _matrix[2] * blue + _matrix[3] * alpha + _matrix[4]),
            PixelMath.ToByte(_matrix[5] * red + _matrix[6] * green + _matrix[7] * blue + _matrix[8] * alpha + _matrix[9]),
            PixelMath.ToByte(_matrix[10] * red + _matrix[11] * green + _matrix[12] * blue + _matrix[13] * alpha + _matrix[14]),
            PixelMath.ToByte(_matrix[15] * red + _matrix[16] * green + _matrix[17] * blue + _matrix[18] * alpha + _matrix[19]));
    }
}
