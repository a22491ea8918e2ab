/*
 * Implements whole-layer image filters over PremultipliedLayer, a row-major premultiplied pixel
 * buffer addressed in device coordinates. Each filter computes its output bounds from the input
 * bounds with ComputeOutputBounds. Apply then builds a layer over those bounds, copying or
 * sampling the source through GetRow, GetPixel and Retarget, which give empty spans or transparent
 * pixels outside a layer. Blur and drop shadow take their margin and blurring from BoxBlur.
 * ComposeImageFilter chains stages so that the inner filter's output layer is the outer filter's
 * input, and the ImageFilter factories wrap each stage around an optional input filter this way.
 */
using System.Buffers;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Filters;

/// <summary>
/// A pixel layer whose color channels are premultiplied by alpha, the intermediate format every
/// image filter consumes and produces.
/// </summary>
public sealed class PremultipliedLayer
{
    /// <summary>
    /// Holds Bounds.Area pixels; pixel (x, y) sits at index (y - Top) * Width + (x - Left). Empty
    /// bounds get an empty array.
    /// </summary>
    private readonly ColorElement[] _pixels;

    /// <summary>Creates a fully transparent layer over <paramref name="bounds"/>.</summary>
    public PremultipliedLayer(RectI bounds)
    {
        Bounds = bounds;
        _pixels = bounds.IsEmpty ? Array.Empty<ColorElement>() : new ColorElement[bounds.Area];
    }

    /// <summary>Gets the device bounds of the layer.</summary>
    public RectI Bounds { get; }

    /// <summary>Gets the row-major premultiplied pixels.</summary>
    public Span<ColorElement> Pixels => _pixels;

    /// <summary>Gets one full row, or an empty span outside the layer.</summary>
    public Span<ColorElement> GetRow(int y)
    {
        // Casting to uint turns a negative index into a large value, so one comparison rejects
        // rows both above and below the layer.
        int rowIndex = y - Bounds.Top;
        if ((uint)rowIndex >= (uint)Bounds.Height)
        {
            return Span<ColorElement>.Empty;
        }

        return _pixels.AsSpan(rowIndex * Bounds.Width, Bounds.Width);
    }

    /// <summary>Gets one pixel, returning transparent outside the layer.</summary>
    public ColorElement GetPixel(int x, int y)
    {
        int column = x - Bounds.Left;
        int row = y - Bounds.Top;
        if ((uint)column >= (uint)Bounds.Width || (uint)row >= (uint)Bounds.Height)
        {
            return default;
        }

        return _pixels[row * Bounds.Width + column];
    }

    /// <summary>Returns the pixels covering the intersection of this layer and the new bounds.</summary>
    public PremultipliedLayer Retarget(RectI bounds)
    {
        // The new layer starts transparent and only the overlap is copied, so growing the bounds
        // pads and shrinking them crops. For example, a layer over x 0..10 retargeted to 5..20
        // copies columns 5..10 into new row offsets 0..5.
        PremultipliedLayer layer = new(bounds);
        RectI overlap = Bounds.Intersect(bounds);
        if (overlap.IsEmpty)
        {
            return layer;
        }

        // Each row slice is shifted by its own layer's left edge, because the two layers index
        // columns from different origins.
        for (int y = overlap.Top; y < overlap.Bottom; y++)
        {
            GetRow(y).Slice(overlap.Left - Bounds.Left, overlap.Width)
                .CopyTo(layer.GetRow(y).Slice(overlap.Left - bounds.Left, overlap.Width));
        }

        return layer;
    }
}

/// <summary>A whole-layer image processing stage.</summary>
public abstract class ImageFilter
{
    /// <summary>Computes the device bounds required to filter content of the given bounds.</summary>
    public abstract RectI ComputeOutputBounds(RectI inputBounds);

    /// <summary>Filters a premultiplied intermediate layer.</summary>
    public abstract PremultipliedLayer Apply(PremultipliedLayer source);

    /// <summary>Creates a separable three-pass Gaussian blur.</summary>
    public static ImageFilter CreateBlur(float sigmaX, float sigmaY, ImageFilter? input = null) =>
        Wrap(new BlurImageFilter(sigmaX, sigmaY), input);

    /// <summary>Creates a translation.</summary>
    public static ImageFilter CreateOffset(float dx, float dy, ImageFilter? input = null) =>
        Wrap(new OffsetImageFilter(dx, dy), input);

    /// <summary>Creates a per-pixel color filter stage.</summary>
    public static ImageFilter CreateColorFilter(ColorFilter colorFilter, ImageFilter? input = null) =>
        Wrap(new ColorFilterImageFilter(colorFilter), input);

    /// <summary>Creates a Gaussian shadow behind the source.</summary>
    public static ImageFilter CreateDropShadow(float dx, float dy, float sigmaX, float sigmaY, ColorElement color, ImageFilter? input = null) =>
        Wrap(new DropShadowImageFilter(dx, dy, sigmaX, sigmaY, color, shadowOnly: false), input);

    /// <summary>Creates only the shadow, without the source.</summary>
    public static ImageFilter CreateDropShadowOnly(float dx, float dy, float sigmaX, float sigmaY, ColorElement color, ImageFilter? input = null) =>
        Wrap(new DropShadowImageFilter(dx, dy, sigmaX, sigmaY, color, shadowOnly: true), input);

    /// <summary>Creates a filter equal to applying <paramref name="inner"/> first and then <paramref name="outer"/>.</summary>
    public static ImageFilter CreateCompose(ImageFilter outer, ImageFilter inner) => new ComposeImageFilter(outer, inner);

    /// <summary>Creates a weighted kernel convolution stage.</summary>
    public static ImageFilter CreateMatrixConvolution(
        int kernelWidth, int kernelHeight, ReadOnlySpan<float> kernel, float gain, float bias,
        int kernelOffsetX, int kernelOffsetY,
        ShaderTileMode tileMode = ShaderTileMode.Clamp, bool convolveAlpha = false, ImageFilter? input = null) =>
        Wrap(new MatrixConvolutionImageFilter(kernelWidth, kernelHeight, kernel, gain, bias, kernelOffsetX, kernelOffsetY, tileMode, convolveAlpha), input);

    /// <summary>
    /// The input filter runs first and its output feeds the new stage, since ComposeImageFilter
    /// applies inner before outer.
    /// </summary>
    private static ImageFilter Wrap(ImageFilter filter, ImageFilter? input) =>
        input is null ? filter : new ComposeImageFilter(filter, input);
}

/// <summary>Separable three-pass box blur with a rolling sum.</summary>
public sealed class BlurImageFilter : ImageFilter
{
    private readonly float _sigmaX;
    private readonly float _sigmaY;

    /// <summary>Creates a blur; a non-positive sigma on an axis leaves it unchanged.</summary>
    public BlurImageFilter(float sigmaX, float sigmaY)
    {
        // Negative sigmas clamp to zero, so the later checks only need to test for a positive
        // value.
        _sigmaX = MathF.Max(0, sigmaX);
        _sigmaY = MathF.Max(0, sigmaY);
    }

    /// <inheritdoc />
    public override RectI ComputeOutputBounds(RectI inputBounds)
    {
        // Grows each blurred axis by BoxBlur's margin so the spread pixels fit; an axis that is
        // not blurred keeps its extent.
        return inputBounds.Inflate(
            _sigmaX > 0 ? BoxBlur.ComputeMargin(_sigmaX) : 0,
            _sigmaY > 0 ? BoxBlur.ComputeMargin(_sigmaY) : 0);
    }

    /// <inheritdoc />
    public override PremultipliedLayer Apply(PremultipliedLayer source)
    {
        // Returns the same layer instance, not a copy.
        if (_sigmaX <= 0 && _sigmaY <= 0)
        {
            return source;
        }

        RectI bounds = ComputeOutputBounds(source.Bounds);
        // Retarget pads the source with transparent pixels out to the enlarged bounds before the
        // blur spreads into them.
        PremultipliedLayer input = source.Retarget(bounds);
        if (bounds.IsEmpty)
        {
            return input;
        }

        // Scratch buffer of the same size as the layer. Input is what gets returned after the
        // call, so its pixels carry the result.
        ColorElement[] temporary = new ColorElement[bounds.Area];
        BoxBlur.BlurPremultiplied(input.Pixels, temporary, bounds.Width, bounds.Height, _sigmaX, _sigmaY);
        return input;
    }
}

/// <summary>Translates the layer, distributing fractional offsets across neighboring pixels.</summary>
public sealed class OffsetImageFilter : ImageFilter
{
    private readonly float _dx;
    private readonly float _dy;

    /// <summary>Creates a translation by the given device amounts.</summary>
    public OffsetImageFilter(float dx, float dy)
    {
        // Rejects non-finite offsets and magnitudes above one million, which keeps the int casts
        // of Floor and Ceiling within range.
        if (!float.IsFinite(dx) || MathF.Abs(dx) > 1_000_000f) { throw new ArgumentOutOfRangeException(nameof(dx)); }
        if (!float.IsFinite(dy) || MathF.Abs(dy) > 1_000_000f) { throw new ArgumentOutOfRangeException(nameof(dy)); }
        _dx = dx;
        _dy = dy;
    }

    /// <inheritdoc />
    public override RectI ComputeOutputBounds(RectI inputBounds)
    {
        if (inputBounds.IsEmpty)
        {
            return inputBounds;
        }

        // A fractional offset spreads content over one extra pixel: dx = 2.5 moves Left by 2 and
        // Right by 3, widening the bounds by one. dx = 2 moves both edges by 2.
        return new RectI(
            inputBounds.Left + (int)MathF.Floor(_dx),
            inputBounds.Top + (int)MathF.Floor(_dy),
            inputBounds.Right + (int)MathF.Ceiling(_dx),
            inputBounds.Bottom + (int)MathF.Ceiling(_dy));
    }

    /// <inheritdoc />
    public override PremultipliedLayer Apply(PremultipliedLayer source)
    {
        RectI outputBounds = ComputeOutputBounds(source.Bounds);
        PremultipliedLayer output = new(outputBounds);
        if (outputBounds.IsEmpty)
        {
            return output;
        }

        // Splits each offset into a whole shift and a fraction in [0, 1): dx = -1.25 gives shiftX
        // -2 and fractionX 0.75.
        int shiftX = (int)MathF.Floor(_dx);
        int shiftY = (int)MathF.Floor(_dy);
        float fractionX = _dx - shiftX;
        float fractionY = _dy - shiftY;
        // In the whole-pixel case the output has the source width and its Left already includes
        // shiftX, so each row is copied unchanged to y + shiftY.
        if (fractionX == 0 && fractionY == 0)
        {
            for (int y = source.Bounds.Top; y < source.Bounds.Bottom; y++)
            {
                source.GetRow(y).CopyTo(output.GetRow(y + shiftY));
            }

            return output;
        }

        // Each output pixel blends the four source pixels straddling its fractional position,
        // the bilinear shader specialized to a constant translation.
        float weight00 = (1 - fractionX) * (1 - fractionY);
        float weight10 = fractionX * (1 - fractionY);
        float weight01 = (1 - fractionX) * fractionY;
        float weight11 = fractionX * fractionY;

        // Rounds the weighted sum and clamps it to a byte. The four weights add to one, so the sum
        // stays within 0..255 apart from float error.
        byte Mix(byte a, byte b, byte c, byte d) =>
            (byte)Math.Clamp((int)MathF.Round(a * weight00 + b * weight10 + c * weight01 + d * weight11), 0, 255);

        for (int y = outputBounds.Top; y < outputBounds.Bottom; y++)
        {
            Span<ColorElement> row = output.GetRow(y);
            for (int x = outputBounds.Left; x < outputBounds.Right; x++)
            {
                // Output pixel x takes source pixel x - shiftX with weight 1 - fractionX and its
                // left neighbour with weight fractionX. For dx = 0.25, output x gets 0.75 of
                // source x and 0.25 of source x - 1. GetPixel returns transparent beyond the
                // source, so edge pixels fade.
                int sourceX = x - shiftX;
                int sourceY = y - shiftY;
                ColorElement p00 = source.GetPixel(sourceX, sourceY);
                ColorElement p10 = source.GetPixel(sourceX - 1, sourceY);
                ColorElement p01 = source.GetPixel(sourceX, sourceY - 1);
                ColorElement p11 = source.GetPixel(sourceX - 1, sourceY - 1);
                row[x - outputBounds.Left] = new ColorElement(
                    Mix(p00.Red, p10.Red, p01.Red, p11.Red),
                    Mix(p00.Green, p10.Green, p01.Green, p11.Green),
                    Mix(p00.Blue, p10.Blue, p01.Blue, p11.Blue),
                    Mix(p00.Alpha, p10.Alpha, p01.Alpha, p11.Alpha));
            }
        }

        return output;
    }
}

/// <summary>Applies a per-pixel color filter to a layer.</summary>
public sealed class ColorFilterImageFilter : ImageFilter
{
    private readonly ColorFilter _colorFilter;

    /// <summary>Creates a stage applying <paramref name="colorFilter"/>.</summary>
    public ColorFilterImageFilter(ColorFilter colorFilter)
    {
        _colorFilter = colorFilter ?? throw new ArgumentNullException(nameof(colorFilter));
    }

    /// <inheritdoc />
    public override RectI ComputeOutputBounds(RectI inputBounds) => inputBounds;

    /// <inheritdoc />
    public override PremultipliedLayer Apply(PremultipliedLayer source)
    {
        // Retargeting to the same bounds yields a copy, so the color filter edits new pixels and
        // the source layer stays unchanged.
        PremultipliedLayer output = source.Retarget(source.Bounds);
        _colorFilter.FilterPremultipliedSpan(output.Pixels);
        return output;
    }
}

/// <summary>A Gaussian shadow behind, and optionally the source.</summary>
public sealed class DropShadowImageFilter : ImageFilter
{
    /// <summary>
    /// Offsets are rounded to whole pixels in the constructor, so the shadow is placed with row and
    /// column copies and never resampled.
    /// </summary>
    private readonly int _dx;
    private readonly int _dy;
    private readonly float _sigmaX;
    private readonly float _sigmaY;
    private readonly ColorElement _color;
    private readonly bool _shadowOnly;

    /// <summary>Creates a drop shadow.</summary>
    public DropShadowImageFilter(float dx, float dy, float sigmaX, float sigmaY, ColorElement color, bool shadowOnly)
    {
        _dx = (int)MathF.Round(dx);
        _dy = (int)MathF.Round(dy);
        _sigmaX = MathF.Max(0, sigmaX);
        _sigmaY = MathF.Max(0, sigmaY);
        _color = color;
        _shadowOnly = shadowOnly;
    }

    /// <inheritdoc />
    public override RectI ComputeOutputBounds(RectI inputBounds)
    {
        // The shadow is the source moved by the offset and grown by the blur margin. Unless only
        // the shadow is drawn, the output must also cover the source itself.
        RectI shadowBounds = inputBounds.Offset(_dx, _dy).Inflate(
            _sigmaX > 0 ? BoxBlur.ComputeMargin(_sigmaX) : 0,
            _sigmaY > 0 ? BoxBlur.ComputeMargin(_sigmaY) : 0);
        return _shadowOnly ? shadowBounds : shadowBounds.Union(inputBounds);
    }

    /// <inheritdoc />
    public override PremultipliedLayer Apply(PremultipliedLayer source)
    {
        RectI outputBounds = ComputeOutputBounds(source.Bounds);
        PremultipliedLayer output = new(outputBounds);
        if (outputBounds.IsEmpty)
        {
            return output;
        }

        // The shadow color is premultiplied once and reused for every row.
        ColorElement shadowColor = PixelMath.Premultiply(_color);
        for (int y = source.Bounds.Top; y < source.Bounds.Bottom; y++)
        {
            Span<ColorElement> row = source.GetRow(y);
            // Rows whose shifted position falls outside the output come back as empty spans and
            // are skipped.
            Span<ColorElement> destinationRow = output.GetRow(y + _dy);
            if (destinationRow.IsEmpty)
            {
                continue;
            }

            // Column at which the first pixel of the source row lands inside the output row, after
            // the horizontal shift.
            int sourceOffset = source.Bounds.Left + _dx - outputBounds.Left;
            if (TryOverlap(row.Length, destinationRow.Length, sourceOffset, out int sourceStart, out int destinationStart, out int span))
            {
                PixelMath.TintByAlphaSpan(shadowColor, row.Slice(sourceStart, span), destinationRow.Slice(destinationStart, span));
            }
        }

        // The blur runs over the whole output, spreading the tinted shape into the margin. The
        // pooled buffer may be longer than requested, so only its first pixelCount entries are
        // passed.
        if (_sigmaX > 0 || _sigmaY > 0)
        {
            int pixelCount = outputBounds.Width * outputBounds.Height;
            ColorElement[] temporary = ArrayPool<ColorElement>.Shared.Rent(pixelCount);
            try
            {
                BoxBlur.BlurPremultiplied(output.Pixels, temporary.AsSpan(0, pixelCount), outputBounds.Width, outputBounds.Height, _sigmaX, _sigmaY);
            }
            finally
            {
                // The return sits in finally, so the rented buffer goes back to the pool even when
                // the blur throws.
                ArrayPool<ColorElement>.Shared.Return(temporary);
            }
        }

        if (_shadowOnly)
        {
            return output;
        }

        // The source is drawn over the blurred shadow at its own position, without the offset.
        for (int y = source.Bounds.Top; y < source.Bounds.Bottom; y++)
        {
            Span<ColorElement> row = source.GetRow(y);
            Span<ColorElement> destinationRow = output.GetRow(y);
            if (destinationRow.IsEmpty)
            {
                continue;
            }

            int sourceOffset = source.Bounds.Left - outputBounds.Left;
            if (TryOverlap(row.Length, destinationRow.Length, sourceOffset, out int sourceStart, out int destinationStart, out int span))
            {
                PixelMath.SourceOverSpan(row.Slice(sourceStart, span), destinationRow.Slice(destinationStart, span));
            }
        }

        return output;
    }

    /// <summary>
    /// Clips a row copy in which the source begins offset pixels into the destination, with
    /// negative offsets allowed. For lengths 10 and 14, offset 3 gives sourceStart 0,
    /// destinationStart 3 and length 10; offset -2 gives sourceStart 2, destinationStart 0 and
    /// length 8.
    /// </summary>
    private static bool TryOverlap(int sourceLength, int destinationLength, int offset, out int sourceStart, out int destinationStart, out int length)
    {
        sourceStart = Math.Max(0, -offset);
        destinationStart = Math.Max(0, offset);
        length = Math.Min(sourceLength - sourceStart, destinationLength - destinationStart);
        return length > 0;
    }
}

/// <summary>Runs two image filters in sequence.</summary>
public sealed class ComposeImageFilter : ImageFilter
{
    private readonly ImageFilter _outer;
    private readonly ImageFilter _inner;

    /// <summary>Creates a filter chain: inner first, then outer.</summary>
    public ComposeImageFilter(ImageFilter outer, ImageFilter inner)
    {
        _outer = outer ?? throw new ArgumentNullException(nameof(outer));
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <inheritdoc />
    public override RectI ComputeOutputBounds(RectI inputBounds) => _outer.ComputeOutputBounds(_inner.ComputeOutputBounds(inputBounds));

    /// <inheritdoc />
    public override PremultipliedLayer Apply(PremultipliedLayer source) => _outer.Apply(_inner.Apply(source));
}

/// <summary>Convolution with an arbitrary kernel, gain, bias, and tiling.</summary>
public sealed class MatrixConvolutionImageFilter : ImageFilter
{
    private readonly int _kernelWidth;
    private readonly int _kernelHeight;
    /// <summary>
    /// A copy of the caller's weights, row-major, with width times height entries.
    /// </summary>
    private readonly float[] _kernel;
    private readonly float _gain;
    private readonly float _bias;
    private readonly int _offsetX;
    private readonly int _offsetY;
    private readonly ShaderTileMode _tileMode;
    private readonly bool _convolveAlpha;

    /// <summary>Creates a convolution; the array is row-major with index zero top-left.</summary>
    public MatrixConvolutionImageFilter(
        int kernelWidth, int kernelHeight, ReadOnlySpan<float> kernel, float gain, float bias,
        int kernelOffsetX, int kernelOffsetY,
        ShaderTileMode tileMode = ShaderTileMode.Clamp, bool convolveAlpha = false)
    {
        if (kernelWidth <= 0 || kernelHeight <= 0) { throw new ArgumentOutOfRangeException(nameof(kernelWidth), "A kernel needs at least one row and one column."); }
        if (kernel.Length != kernelWidth * kernelHeight) { throw new ArgumentException($"A {kernelWidth}x{kernelHeight} kernel has {kernelWidth * kernelHeight} weights, not {kernel.Length}.", nameof(kernel)); }
        // The uint cast rejects negative offsets in the same comparison as offsets past the last
        // column or row.
        if ((uint)kernelOffsetX >= (uint)kernelWidth || (uint)kernelOffsetY >= (uint)kernelHeight) { throw new ArgumentOutOfRangeException(nameof(kernelOffsetX), "The kernel offset must name a cell inside the kernel."); }
        _kernelWidth = kernelWidth;
        _kernelHeight = kernelHeight;
        _kernel = kernel.ToArray();
        _gain = gain;
        _bias = bias;
        _offsetX = kernelOffsetX;
        _offsetY = kernelOffsetY;
        _tileMode = tileMode;
        _convolveAlpha = convolveAlpha;
    }

    /// <inheritdoc />
    public override RectI ComputeOutputBounds(RectI inputBounds) => inputBounds;

    /// <inheritdoc />
    public override PremultipliedLayer Apply(PremultipliedLayer source)
    {
        // The output keeps the source bounds. Samples falling outside the layer are resolved by
        // the tile mode instead of being taken from beyond it.
        RectI bounds = source.Bounds;
        PremultipliedLayer output = new(bounds);
        if (bounds.IsEmpty)
        {
            return output;
        }

        int width = bounds.Width;
        int height = bounds.Height;
        for (int y = 0; y < height; y++)
        {
            Span<ColorElement> row = output.GetRow(bounds.Top + y);
            for (int x = 0; x < width; x++)
            {
                float red = 0, green = 0, blue = 0, alpha = 0;
                for (int kernelY = 0; kernelY < _kernelHeight; kernelY++)
                {
                    for (int kernelX = 0; kernelX < _kernelWidth; kernelX++)
                    {
                        // Reads the kernel rotated by 180 degrees: in a 3x3 kernel, cell (0, 0)
                        // uses weight index 8 and cell (2, 2) uses index 0.
                        float weight = _kernel[_kernelWidth * _kernelHeight - 1 - (kernelY * _kernelWidth + kernelX)];
                        if (weight == 0)
                        {
                            continue;
                        }

                        // Kernel cell (offsetX, offsetY) lines up with the output pixel, and the
                        // other cells sample neighbours relative to it. Out-of-range coordinates
                        // are mapped by Resolve.
                        int sampleX = Resolve(x + kernelX - _offsetX, width, _tileMode);
                        int sampleY = Resolve(y + kernelY - _offsetY, height, _tileMode);
                        // Resolve returns -1 for a tile mode it does not handle, so that sample
                        // adds nothing to the sums.
                        if (sampleX < 0 || sampleY < 0)
                        {
                            continue;
                        }

                        ColorElement pixel = source.GetPixel(bounds.Left + sampleX, bounds.Top + sampleY);
                        // Without alpha convolution, colors are convolved unpremultiplied and
                        // alpha is not accumulated.
                        if (!_convolveAlpha)
                        {
                            pixel = PixelMath.Unpremultiply(pixel);
                        }

                        red += pixel.Red * weight;
                        green += pixel.Green * weight;
                        blue += pixel.Blue * weight;
                        if (_convolveAlpha)
                        {
                            alpha += pixel.Alpha * weight;
                        }
                    }
                }

                // Bias is given in unit range and scaled to channel units, and each result is
                // divided back by 255 before ToByte. Example: a red sum of 510 with gain 0.5 and
                // bias 0.1 gives (255 + 25.5) / 255 = 1.1.
                float biasValue = _bias * 255f;
                byte outputRed = PixelMath.ToByte((red * _gain + biasValue) / 255f);
                byte outputGreen = PixelMath.ToByte((green * _gain + biasValue) / 255f);
                byte outputBlue = PixelMath.ToByte((blue * _gain + biasValue) / 255f);
                if (_convolveAlpha)
                {
                    byte outputAlpha = PixelMath.ToByte((alpha * _gain + biasValue) / 255f);
                    // Capping each color at the convolved alpha keeps the result a valid
                    // premultiplied pixel.
                    row[x] = new ColorElement(Math.Min(outputRed, outputAlpha), Math.Min(outputGreen, outputAlpha), Math.Min(outputBlue, outputAlpha), outputAlpha);
                }
                else
                {
                    // Alpha is copied from the same source pixel, and the convolved color is then
                    // premultiplied by it.
                    byte outputAlpha = source.GetPixel(bounds.Left + x, bounds.Top + y).Alpha;
                    row[x] = PixelMath.Premultiply(new ColorElement(outputRed, outputGreen, outputBlue, outputAlpha));
                }
            }
        }

        return output;
    }

    private static int Resolve(int coordinate, int extent, ShaderTileMode tileMode)
    {
        // In-range coordinates pass through unchanged; the uint cast also sends negative values to
        // the tile modes.
        if ((uint)coordinate < (uint)extent)
        {
            return coordinate;
        }

        switch (tileMode)
        {
            case ShaderTileMode.Clamp:
                // Clamp maps -1 to 0 and extent to extent - 1.
                return Math.Clamp(coordinate, 0, extent - 1);
            case ShaderTileMode.Repeat:
                // C# % keeps the sign of the dividend, hence the correction: with extent 4, -1 % 4
                // = -1, which becomes 3.
                int repeated = coordinate % extent;
                return repeated < 0 ? repeated + extent : repeated;
            case ShaderTileMode.Mirror:
            {
                // Mirror reflects every other copy of the layer. With extent 4 the period is 8:
                // coordinate 5 maps to 8 - 1 - 5 = 2, and -1 becomes 7 and then 0.
                int period = extent * 2;
                int mirrored = coordinate % period;
                if (mirrored < 0)
                {
                    mirrored += period;
                }

                return mirrored < extent ? mirrored : period - 1 - mirrored;
            }
            default:
                return -1;
        }
    }
}
