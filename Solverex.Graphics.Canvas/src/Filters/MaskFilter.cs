using Solverex.Graphics.Canvas.Rasterization;

namespace Solverex.Graphics.Canvas.Filters;

/// <summary>
/// Transforms an alpha mask; blur filters need a margin around the target bounds.
/// </summary>
public abstract class MaskFilter
{
    /// <summary>Gets the number of extra device pixels the filtered mask extends past its input.</summary>
    public abstract int GetMargin();

    /// <summary>Filters an alpha mask.</summary>
    public abstract AlphaMask Filter(AlphaMask source);

    /// <summary>Creates a blur with <paramref name="sigma"/> being the blur sigma.</summary>
    public static MaskFilter CreateBlur(BlurStyle style, float sigma) => new BlurMaskFilter(style, sigma);

    /// <summary>Converts a blur radius to the Gaussian sigma.</summary>
    public static float ConvertRadiusToSigma(float radius) => radius > 0
        ? 0.57735f * radius + 0.5f
        : 0f;
}

/// <summary>A separable three-pass mask blur with normal, solid, outer, and inner styles.</summary>
public sealed class BlurMaskFilter : MaskFilter
{
    private readonly BlurStyle _style;
    private readonly float _sigma;

    /// <summary>Creates a blur mask filter.</summary>
    public BlurMaskFilter(BlurStyle style, float sigma)
    {
        _style = style;
        _sigma = MathF.Max(0, sigma);
    }

    /// <inheritdoc />
    public override int GetMargin() => _sigma <= 0 ? 0 : BoxBlur.ComputeMargin(_sigma);

    /// <inheritdoc />
    public override AlphaMask Filter(AlphaMask source)
    {
        if (_sigma <= 0)
        {
            return source;
        }

        // The blurred mask has bounds larger than the source, so GetAlpha below must handle pixels
        // outside the source.
        AlphaMask blurred = BoxBlur.Blur(source, _sigma, _sigma);
        if (_style == BlurStyle.Normal)
        {
            return blurred;
        }

        AlphaMask output = new(blurred.Bounds);
        for (int y = blurred.Bounds.Top; y < blurred.Bounds.Bottom; y++)
        {
            Span<byte> row = output.GetRow(y);
            Span<byte> sourceRow = blurred.GetRow(y);
            for (int index = 0; index < row.Length; index++)
            {
                int x = blurred.Bounds.Left + index;
                // This is the original coverage at the same device pixel.
                byte unblurred = source.GetAlpha(x, y);
                byte value = sourceRow[index];
                // Solid keeps the original coverage plus blur where the shape is absent. Outer
                // keeps blur only outside the shape, and Inner keeps blur only inside it.
                row[index] = _style switch
                {
                    BlurStyle.Solid => (byte)(unblurred + PixelMath.MultiplyAlpha(value, (byte)(255 - unblurred))),
                    BlurStyle.Outer => PixelMath.MultiplyAlpha(value, (byte)(255 - unblurred)),
                    BlurStyle.Inner => PixelMath.MultiplyAlpha(value, unblurred),
                    _ => value,
                };
            }
        }

        return output;
    }
}
