/*
 * Fills spans of device pixels with colours sampled from an image. ImageShader holds the image, a
 * tile mode per axis, a sampling mode and a local matrix. CreateContext folds the inverted local
 * matrix into the device-to-local mapping and builds a per-draw Context. Context.Shade maps pixel
 * centres into image space and samples them. For affine mappings with no vertical step it first
 * tries row paths for nearest and linear sampling, which fetch the source row once and, on an
 * exact power-of-two grid, copy or replicate texels in bulk. A path that declines returns false,
 * the general per-pixel sampler runs instead, and the paint alpha is applied last.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>Image pattern shader with tile/sampling modes and local matrix.</summary>
public sealed class ImageShader : Shader
{
    private readonly SampledImage _image;
    private readonly ShaderTileMode _tileX;
    private readonly ShaderTileMode _tileY;
    private readonly SamplingMode _sampling;
    private readonly Matrix3x3 _localMatrix;

    /// <summary>
    /// Wraps the PixelImage in a SampledImage and defers to the main constructor.
    /// </summary>
    public ImageShader(
        PixelImage image,
        ShaderTileMode tileX = ShaderTileMode.Clamp,
        ShaderTileMode tileY = ShaderTileMode.Clamp,
        SamplingMode sampling = SamplingMode.Linear,
        Matrix3x3? localMatrix = null)
        : this(new SampledImage(image), tileX, tileY, sampling, localMatrix) { }

    public ImageShader(
        SampledImage image,
        ShaderTileMode tileX = ShaderTileMode.Clamp,
        ShaderTileMode tileY = ShaderTileMode.Clamp,
        SamplingMode sampling = SamplingMode.Linear,
        Matrix3x3? localMatrix = null)
    {
        _image = image ?? throw new ArgumentNullException(nameof(image));
        _tileX = tileX;
        _tileY = tileY;
        _sampling = sampling;
        // A null local matrix becomes identity, which CreateContext then skips inverting.
        _localMatrix = localMatrix ?? Matrix3x3.Identity;
    }

    public SampledImage Image => _image;
    public ShaderTileMode TileX => _tileX;
    public ShaderTileMode TileY => _tileY;
    public SamplingMode Sampling => _sampling;
    public Matrix3x3 LocalMatrix => _localMatrix;
    public override bool IsOpaque => _image.IsOpaque && _tileX != ShaderTileMode.Decal && _tileY != ShaderTileMode.Decal;

    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha)
    {
        var mapping = deviceToLocal;
        if (!_localMatrix.IsIdentity)
        {
            // A singular local matrix has no inverse, so no context is built and the caller
            // receives null.
            var inverse = _localMatrix.Invert();
            if (inverse is null) return null;
            mapping = Matrix3x3.Concat(inverse.Value, deviceToLocal);
        }

        // The largest scale of the mapping selects the mipmap level.
        var scale = MathF.Max(1E-6F, mapping.GetMaxScale());
        // The scale above is kept at least 1e-6 so it is never zero. The context is opaque only
        // when the shader is opaque and the paint alpha is full, because Shade scales the output
        // by any lower alpha.
        return new Context(_image, mapping, _tileX, _tileY, _sampling, scale, paintAlpha, IsOpaque && paintAlpha == byte.MaxValue);
    }

    /// <summary>
    /// Per-draw state: the combined device-to-image mapping fixed at creation, plus the tiling and
    /// sampling settings copied from the shader.
    /// </summary>
    private sealed class Context : ShaderContext
    {
        private readonly SampledImage _image;
        private readonly Matrix3x3 _mapping;
        private readonly ShaderTileMode _tileX;
        private readonly ShaderTileMode _tileY;
        private readonly SamplingMode _sampling;
        private readonly float _scale;
        private readonly byte _paintAlpha;

        internal Context(
            SampledImage image,
            Matrix3x3 mapping,
            ShaderTileMode tileX,
            ShaderTileMode tileY,
            SamplingMode sampling,
            float scale,
            byte paintAlpha,
            bool isOpaque)
        {
            _image = image;
            _mapping = mapping;
            _tileX = tileX;
            _tileY = tileY;
            _sampling = sampling;
            _scale = scale;
            _paintAlpha = paintAlpha;
            IsOpaque = isOpaque;
        }

        public override bool IsOpaque { get; }

        /// <summary>
        /// Writes colours for pixels x to x + output.Length - 1 on row y, sampling at pixel centres
        /// (x + 0.5, y + 0.5).
        /// </summary>
        public override void Shade(int x, int y, Span<ColorElement> output)
        {
            if (output.IsEmpty) return;

            // Without an affine mapping positions are not linear along the row, so each pixel
            // centre is mapped on its own.
            if (!_mapping.IsAffine)
            {
                for (var index = 0; index < output.Length; index++)
                {
                    var point = _mapping.MapPoint(x + index + 0.5F, y + 0.5F);
                    output[index] = Sample(point.X, point.Y);
                }
            }
            else
            {
                // Under an affine mapping each step one pixel to the right moves by this same
                // vector, so positions are found by adding it instead of remapping.
                var step = _mapping.MapVector(Vector2.UnitX);
                var start = _mapping.MapPoint(x + 0.5F, y + 0.5F);
                // The row paths assume the source row stays fixed across the span, so a nonzero
                // vertical step such as rotation or skew goes straight to the per-pixel loop, as
                // does any case ShadeRow declines.
                if (step.Y != 0F || !ShadeRow(start, step.X, output))
                {
                    for (var index = 0; index < output.Length; index++)
                    {
                        output[index] = Sample(start.X, start.Y);
                        start += step;
                    }
                }
            }

            // Output is premultiplied, so scaling all channels by the paint alpha fades the span;
            // full alpha skips this pass.
            if (_paintAlpha != byte.MaxValue) PixelMath.ScalePremultipliedSpan(output, _paintAlpha);
        }

        /// <summary>
        /// Any sampling value not listed falls back to linear sampling.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ColorElement Sample(float u, float v) => _sampling switch
        {
            SamplingMode.Nearest => PixelSampling.SampleNearest(_image, u, v, _tileX, _tileY),
            SamplingMode.Mipmap => PixelSampling.SampleMipmap(_image, u, v, _scale, _tileX, _tileY),
            SamplingMode.Bicubic => PixelSampling.SampleBicubic(_image, u, v, _tileX, _tileY),
            _ => PixelSampling.SampleLinear(_image, u, v, _tileX, _tileY),
        };

        /// <summary>
        /// Only nearest and linear have row paths; mipmap, bicubic and any other mode return false
        /// and take the per-pixel loop.
        /// </summary>
        private bool ShadeRow(Vector2 position, float stepX, Span<ColorElement> output) => _sampling switch
        {
            SamplingMode.Nearest => ShadeNearestRow(position, stepX, output),
            SamplingMode.Linear => ShadeLinearRow(position, stepX, output),
            _ => false,
        };

        // Identical arithmetic to per-pixel Sample, with two source rows common to the span.
        private bool ShadeLinearRow(Vector2 position, float stepX, Span<ColorElement> output)
        {
            // An empty image cannot be indexed, so the per-pixel path is left to handle it.
            var width = _image.Width;
            if (width <= 0 || _image.Height <= 0) return false;
            // Texel centres sit at half-integers, hence the 0.5 offset: position.Y 3.75 gives v
            // 3.25, rows 3 and 4, and wy 0.25 as the weight of the lower row.
            var v = position.Y - 0.5F;
            var rawRow = (int)MathF.Floor(v);
            var wy = v - rawRow;
            var nextRow = rawRow + 1;
            if (!PixelSampling.TileCoordinate(_tileY, _image.Height, ref rawRow)) return false;
            // When wy is zero the lower row has no weight, so it is neither tiled nor allowed to
            // make the path decline.
            if (wy != 0F && !PixelSampling.TileCoordinate(_tileY, _image.Height, ref nextRow)) return false;

            var pixels = _image.Pixels;
            var top = pixels.Slice(rawRow * width, width);
            var bottom = wy == 0F ? top : pixels.Slice(nextRow * width, width);
            var firstU = position.X - 0.5F;
            // A unit step, no vertical blend and a whole-number column put every pixel exactly on
            // a texel centre, so a run lying fully inside the row is copied directly.
            if (wy == 0F && stepX == 1F && firstU == MathF.Floor(firstU))
            {
                var start = (int)firstU;
                if (start >= 0 && start + output.Length <= width)
                {
                    top.Slice(start, output.Length).CopyTo(output);
                    return true;
                }
            }

            for (var index = 0; index < output.Length; index++)
            {
                var u = position.X - 0.5F;
                var rawColumn = (int)MathF.Floor(u);
                var wx = u - rawColumn;
                // The unsigned comparison also rejects negative columns; inside this range both
                // rawColumn and rawColumn + 1 are in the row, so no tiling is needed.
                if ((uint)rawColumn < (uint)(width - 1))
                {
                    output[index] = PixelSampling.Bilerp(
                        top[rawColumn], top[rawColumn + 1],
                        bottom[rawColumn], bottom[rawColumn + 1],
                        wx, wy);
                }
                else
                {
                    // At an edge each neighbour is tiled separately; one that tiling cannot place
                    // contributes a transparent default, so the result blends toward transparency.
                    var right = rawColumn + 1;
                    var hasLeft = PixelSampling.TileCoordinate(_tileX, width, ref rawColumn);
                    var hasRight = PixelSampling.TileCoordinate(_tileX, width, ref right);
                    output[index] = PixelSampling.Bilerp(
                        hasLeft ? top[rawColumn] : default,
                        hasRight ? top[right] : default,
                        hasLeft ? bottom[rawColumn] : default,
                        hasRight ? bottom[right] : default,
                        wx, wy);
                }

                // Positions advance by repeated addition, the same accumulation the per-pixel
                // fallback uses.
                position.X += stepX;
            }

            return true;
        }

        // Exact nearest-neighbour replication without changing the mapped grid. Once a
        // horizontal power-of-two scale walks to the unit grid, later chunks are bulk-copied.
        private bool ShadeNearestRow(Vector2 position, float stepX, Span<ColorElement> output)
        {
            // Nearest sampling floors the coordinate with no half-texel offset; an in-range row
            // skips tiling, and a row that tiling cannot place declines the whole path.
            var width = _image.Width;
            var height = _image.Height;
            if (width <= 0 || height <= 0) return false;

            var row = (int)MathF.Floor(position.Y);
            if ((uint)row >= (uint)height && !PixelSampling.TileCoordinate(_tileY, height, ref row)) return false;

            var texels = _image.Pixels.Slice(row * width, width);
            // If replication declines, each pixel is floored, tiled when outside the row, and left
            // transparent when tiling fails.
            if (TryReplicateRow(texels, position.X, stepX, output)) return true;
            var x = position.X;
            for (var index = 0; index < output.Length; index++)
            {
                var column = (int)MathF.Floor(x);
                if ((uint)column < (uint)width)
                    output[index] = texels[column];
                else if (PixelSampling.TileCoordinate(_tileX, width, ref column))
                    output[index] = texels[column];
                else
                    output[index] = default;

                x += stepX;
            }

            return true;
        }

        // Replays the source mapping exactly on a dyadic grid and fills the runs of
        // repeated texels; fails when the mapping is not exact or leaves the row.
        private static bool TryReplicateRow(
            ReadOnlySpan<ColorElement> texels,
            float firstU,
            float stepX,
            Span<ColorElement> output)
        {
            // With a zero step every pixel maps to one column, so the span is a single fill,
            // provided that column lies in the row.
            var width = texels.Length;
            var length = output.Length;

            if (stepX == 0F)
            {
                var column = (int)MathF.Floor(firstU);
                if ((uint)column >= (uint)width) return false;
                output.Fill(texels[column]);
                return true;
            }

            // start, step and unit express firstU and stepX as integers over a shared power of
            // two, so texel indices come from exact integer arithmetic.
            if (!TryExactGrid(firstU, stepX, length, out var start, out var step, out var unit))
                return false;

            var stride = Math.Abs(step);
            // A stride above the unit means more than one texel per pixel, which this path does
            // not replicate.
            if (stride > unit) return false;
            var firstTexel = FloorDivide(start, unit);
            var lastTexel = FloorDivide(start + step * (length - 1), unit);
            // Positions move monotonically, so checking the first and last texels covers every
            // texel in between.
            if (firstTexel < 0 || firstTexel >= width || lastTexel < 0 || lastTexel >= width)
                return false;

            // One texel per pixel gives a contiguous slice. For example, firstU 5.5 and stepX -1
            // give start 11, step -2 and unit 2; three pixels need texels 5, 4 and 3, copied from
            // 3 and then reversed.
            if (stride == unit)
            {
                if (step > 0L)
                    texels.Slice((int)firstTexel, length).CopyTo(output);
                else
                {
                    texels.Slice((int)lastTexel, length).CopyTo(output);
                    output.Reverse();
                }

                return true;
            }

            // Each source texel covers a whole number of destination pixels.
            var count = unit / stride;
            // count is destination pixels per texel; stepX 0.25 gives unit 4, stride 1 and count
            // 4.
            if (count * stride != unit) return false;

            // The first run can be shorter because of the start offset. With firstU 2.5 and stepX
            // 0.25 (start 10, step 1, unit 4, firstTexel 2) it is ceil((12 - 10) / 1) = 2 pixels
            // at u 2.5 and 2.75. With stepX -0.25 it is (10 - 8) / 1 + 1 = 3 pixels at u 2.5, 2.25
            // and 2.0.
            var remaining = step > 0L
                ? CeilDivide((firstTexel + 1L) * unit - start, stride)
                : (start - firstTexel * unit) / stride + 1L;
            var destination = 0;
            var sourceIndex = (int)firstTexel;
            var sourceStep = step > 0L ? 1 : -1;
            var currentCount = (int)Math.Min(length, remaining);
            // Each pass fills one texel's run and moves one texel in the step's direction; later
            // runs are count pixels long, and the last is clipped at the span end.
            while (true)
            {
                var texel = texels[sourceIndex];
                var target = output.Slice(destination, currentCount);
                if (target.Length < 8)
                    for (var index = 0; index < target.Length; index++) target[index] = texel;
                else
                    target.Fill(texel);

                destination += currentCount;
                if (destination >= length) break;
                sourceIndex += sourceStep;
                currentCount = (int)Math.Min(length - destination, count);
            }

            return true;
        }

        /// <summary>
        /// Doubles firstU and stepX together, up to 24 times, until both are integers, giving
        /// firstU = start / unit and stepX = step / unit with unit = 2^scale; 2.5 and 0.25 become
        /// 10 and 1 over 4. It fails when no such power is reached, as with NaN, or when the
        /// largest reachable magnitude exceeds 16777215, beyond which single-precision floats no
        /// longer hold every integer.
        /// </summary>
        private static bool TryExactGrid(
            float firstU,
            float stepX,
            int length,
            out long start,
            out long step,
            out long unit)
        {
            start = step = unit = 0L;
            var a = firstU;
            var b = stepX;
            var scale = 0;
            while (scale < 24 && (a != MathF.Floor(a) || b != MathF.Floor(b)))
            {
                a *= 2F;
                b *= 2F;
                scale++;
            }

            if (a != MathF.Floor(a) || b != MathF.Floor(b)) return false;
            if (Math.Abs((double)a) + Math.Abs((double)b) * (length - 1) > 16777215D) return false;
            start = (long)a;
            step = (long)b;
            unit = 1L << scale;
            return true;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static long FloorDivide(long value, long divisor)
        {
            // C# division truncates toward zero, so a negative value with a remainder is lowered
            // by one: -3 / 2 gives -1, corrected to -2.
            var quotient = value / divisor;
            return value % divisor == 0L || value >= 0L ? quotient : quotient - 1L;
        }

        /// <summary>
        /// Rounds up for a non-negative value and positive divisor: 3 over 2 gives (3 + 1) / 2 = 2.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static long CeilDivide(long value, long divisor)
            => (value + divisor - 1L) / divisor;
    }
}
