using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>
/// A program that generates a color for every covered destination pixel, as a function of that
/// pixel's coordinates — the Porter-Duff "source" of a draw, generalized from a single solid
/// color to anything shade-able (gradients, images, noise, meshes, compositions).
/// 
/// Shaders are stateless and immutable; all per-draw mutable state lives in the
/// <see cref="ShaderContext"/> returned by <see cref="CreateContext"/>.
/// </summary>
public abstract class Shader
{
    /// <summary>
    /// Creates the per-draw context. <paramref name="deviceToLocal"/> transforms the evaluated
    /// pixel coordinate (pixel-center convention: column <c>+ 0.5</c>) into the shader's local
    /// coordinate space. <paramref name="paintAlpha"/> is the paint's alpha, folded into
    /// whatever the shader emits.
    /// Returns <see langword="null"/> when the shader cannot produce anything for this draw
    /// (degenerate geometry, a non-invertible local matrix).
    /// </summary>
    public abstract ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha);

    /// <summary>
    /// Whether output is statically known to be fully opaque. Conservative: <see langword="false"/>
    /// is always correct.
    /// </summary>
    public virtual bool IsOpaque => false;

    /// <summary>
    /// Wraps the shader so that its local space is additionally transformed by
    /// <paramref name="localMatrix"/>; an identity matrix returns the shader itself.
    /// </summary>
    public Shader WithLocalMatrix(Matrix3x3 localMatrix) =>
        localMatrix.IsIdentity ? this : new LocalMatrixShader(this, localMatrix);

    public static Shader CreateLinearGradient(
        Vector2 start, Vector2 end, ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions = default,
        ShaderTileMode tileMode = ShaderTileMode.Clamp, Matrix3x3? localMatrix = null) =>
        new LinearGradientShader(start, end, colors, positions, tileMode, localMatrix);

    public static Shader CreateRadialGradient(
        Vector2 center, float radius, ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions = default,
        ShaderTileMode tileMode = ShaderTileMode.Clamp, Matrix3x3? localMatrix = null) =>
        new RadialGradientShader(center, radius, colors, positions, tileMode, localMatrix);

    /// <summary>Sweeps a gradient around <paramref name="center"/> over
    /// <paramref name="startAngleDegrees"/>..<paramref name="endAngleDegrees"/> (degrees,
    /// 0..360 by default).</summary>
    public static Shader CreateSweepGradient(
        Vector2 center, ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions = default,
        ShaderTileMode tileMode = ShaderTileMode.Clamp, float startAngleDegrees = 0f, float endAngleDegrees = 360f,
        Matrix3x3? localMatrix = null) =>
        new SweepGradientShader(center, colors, positions, tileMode, startAngleDegrees, endAngleDegrees, localMatrix);

    public static Shader CreateTwoPointConicalGradient(
        Vector2 startCenter, float startRadius, Vector2 endCenter, float endRadius, ReadOnlySpan<ColorElement> colors,
        ReadOnlySpan<float> positions = default, ShaderTileMode tileMode = ShaderTileMode.Clamp, Matrix3x3? localMatrix = null) =>
        new TwoPointConicalGradientShader(startCenter, startRadius, endCenter, endRadius, colors, positions, tileMode, localMatrix);

    public static Shader CreateImage(
        PixelImage image, ShaderTileMode tileX = ShaderTileMode.Clamp, ShaderTileMode tileY = ShaderTileMode.Clamp,
        SamplingMode sampling = SamplingMode.Linear, Matrix3x3? localMatrix = null) =>
        new ImageShader(image, tileX, tileY, sampling, localMatrix);

    public static Shader CreateColor(ColorElement color) => new SolidColorShader(color);

    /// <summary>Blends <paramref name="source"/> over <paramref name="destination"/> with
    /// <paramref name="mode"/>. A blend has no alpha parameter of its own — opacity comes from
    /// the paint alpha applied to the composed result.</summary>
    public static Shader CreateCompose(Shader destination, Shader source, BlendMode mode) => new ComposeShader(destination, source, mode);

    public static Shader CreatePerlinNoiseFractalNoise(
        float baseFrequencyX, float baseFrequencyY, int numOctaves, float seed, SizeF tileSize = default) =>
        new PerlinNoiseShader(PerlinNoiseType.FractalNoise, baseFrequencyX, baseFrequencyY, numOctaves, seed, tileSize);

    public static Shader CreatePerlinNoiseTurbulence(
        float baseFrequencyX, float baseFrequencyY, int numOctaves, float seed, SizeF tileSize = default) =>
        new PerlinNoiseShader(PerlinNoiseType.Turbulence, baseFrequencyX, baseFrequencyY, numOctaves, seed, tileSize);

    /// <summary>Per-vertex shading over a (possibly multi-triangle) <paramref name="geometry"/>.
    /// <paramref name="deviceBoundsHint"/> bounds the mesh in device pixels up front.</summary>
    public static Shader CreateMesh(MeshGeometry geometry, RectI deviceBoundsHint) =>
        new MeshShader(geometry, deviceBoundsHint);
}

/// <summary>
/// Per-draw shading state, returned by <see cref="Shader.CreateContext"/>. Contexts may carry
/// reusable per-draw scratch (e.g. the compose context's source row), and so are not thread-safe.
/// </summary>
public abstract class ShaderContext
{
    /// <summary>
    /// Shades a contiguous run of <paramref name="output"/>.Length pixels starting at column
    /// <paramref name="x"/> on row <paramref name="y"/>, premultiplied, with the paint alpha
    /// given to <see cref="Shader.CreateContext"/> folded in.
    /// </summary>
    public abstract void Shade(int x, int y, Span<ColorElement> output);

    /// <summary>Whether output, as emitted by this context for the draw it was created for, is
    /// fully opaque. Conservative: <see langword="false"/> is always correct.</summary>
    public virtual bool IsOpaque => false;

}

/// <summary>
/// The solid-paint path as a shader: every pixel is the same constant color, no per-pixel math
/// at all — kept as a real shader so that it composes (e.g. as an operand of
/// <see cref="Shader.CreateCompose"/>).
/// </summary>
public sealed class SolidColorShader : Shader
{
    /// <summary>
    /// Stored unpremultiplied; premultiplication and the paint alpha are applied only when a
    /// context is created.
    /// </summary>
    private readonly ColorElement _color;

    public SolidColorShader(ColorElement color) => _color = color;

    public ColorElement Color => _color;

    /// <summary>
    /// Only the colour's own alpha is tested here, because the paint alpha is not known until a
    /// context is created; the context repeats the test after the paint alpha has been folded in.
    /// </summary>
    public override bool IsOpaque => _color.Alpha == 255;

    /// <summary>
    /// Premultiply first, then scale by the paint alpha, so every channel stays at or below alpha.
    /// A colour with alpha 255 drawn with paint alpha 128 comes out with alpha of about 128 and its
    /// channels scaled by the same factor.
    /// </summary>
    public override ShaderContext CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha) =>
        new Context(PixelMath.ScalePremultiplied(PixelMath.Premultiply(_color), paintAlpha));

    private sealed class Context : ShaderContext
    {
        private readonly ColorElement _premultiplied;

        internal Context(ColorElement premultiplied) => _premultiplied = premultiplied;

        public override bool IsOpaque => _premultiplied.Alpha == 255;

        /// <summary>
        /// Position is ignored, so any run length at any coordinate gets the same value.
        /// </summary>
        public override void Shade(int x, int y, Span<ColorElement> output) => output.Fill(_premultiplied);
    }
}

/// <summary>
/// Transforms a shader's local space, created by <see cref="Shader.WithLocalMatrix"/>. Context
/// creation concatenates the inverse of the local matrix with the incoming
/// <c>deviceToLocal</c> and hands the result to the inner shader, so no per-pixel work is added.
/// </summary>
public sealed class LocalMatrixShader : Shader
{
    private readonly Shader _inner;
    private readonly Matrix3x3 _localMatrix;

    public LocalMatrixShader(Shader inner, Matrix3x3 localMatrix)
    {
        // A null inner shader is rejected here, so CreateContext can forward to it without
        // checking.
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
        _localMatrix = localMatrix;
    }

    public Shader Inner => _inner;

    public Matrix3x3 LocalMatrix => _localMatrix;

    /// <summary>Opacity is that of the inner shader.</summary>
    public override bool IsOpaque => _inner.IsOpaque;

    /// <summary>
    /// The local matrix maps shader space outward, while pixel coordinates have to travel inward,
    /// so its inverse is what gets combined with deviceToLocal. A singular local matrix yields
    /// null, and the draw then produces nothing.
    /// </summary>
    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha) =>
        _localMatrix.Invert() is { } inverse
            ? _inner.CreateContext(Matrix3x3.Concat(inverse, deviceToLocal), paintAlpha)
            : null;
}

/// <summary>
/// Composes two shaders: each produces its own run, the two are blended per pixel with the
/// blend mode, and the result gets the paint alpha folded in.
/// </summary>
public sealed class ComposeShader : Shader
{
    private readonly Shader _destination;
    private readonly Shader _source;
    private readonly BlendMode _mode;

    public ComposeShader(Shader destination, Shader source, BlendMode mode)
    {
        _destination = destination ?? throw new ArgumentNullException(nameof(destination));
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _mode = mode;
    }

    public Shader Destination => _destination;
    public Shader Source => _source;
    public BlendMode Mode => _mode;

    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha)
    {
        // Each operand is shaded at full alpha, because the blend mode — not the paint —
        // decides how the two combine; only the composed result gets `paintAlpha` folded in.
        var destination = _destination.CreateContext(deviceToLocal, paintAlpha: 255);
        var source = _source.CreateContext(deviceToLocal, paintAlpha: 255);
        // If either operand cannot shade this draw, the whole compose produces nothing rather than
        // blending against a missing side.
        if (destination is null || source is null)
        {
            return null;
        }

        return new Context(destination, source, _mode, paintAlpha);
    }

    private sealed class Context : ShaderContext
    {
        private readonly ShaderContext _destination;
        private readonly ShaderContext _source;
        private readonly BlendMode _mode;
        private readonly byte _paintAlpha;
        // Grown on demand; a context is not shared between threads, so a single reusable
        // buffer suffices.
        private ColorElement[] _scratch = [];

        internal Context(ShaderContext destination, ShaderContext source, BlendMode mode, byte paintAlpha)
        {
            _destination = destination;
            _source = source;
            _mode = mode;
            _paintAlpha = paintAlpha;
        }

        public override void Shade(int x, int y, Span<ColorElement> output)
        {
            // The buffer only ever grows, so after the widest run has been seen no further
            // allocation happens.
            if (_scratch.Length < output.Length)
            {
                _scratch = new ColorElement[output.Length];
            }

            // The buffer may be longer than this run from an earlier call, so it is sliced to the
            // exact length, keeping both operands index-aligned.
            var sourceScratch = _scratch.AsSpan(0, output.Length);
            // The destination operand is shaded straight into output, which saves a second buffer;
            // the loop below then overwrites each slot with the blended value.
            _destination.Shade(x, y, output);
            _source.Shade(x, y, sourceScratch);

            for (var index = 0; index < output.Length; index++)
            {
                // Blend takes the source pixel first and the destination pixel second, matching
                // the roles given to CreateCompose.
                var composed = Solverex.Graphics.Canvas.Rasterization.Blender.Blend(_mode, sourceScratch[index], output[index]);
                // With a paint alpha of 255 the scale leaves the composed pixel as it is.
                output[index] = PixelMath.ScalePremultiplied(composed, _paintAlpha);
            }
        }
    }
}

/// <summary>
/// A triangle's three vertex colors: barycentric weights computed from the three vertices,
/// each color premultiplied and the three interpolated by those weights.
/// </summary>
/// <remarks>
/// When an image and per-vertex texture coordinates are given, the interpolated color
/// modulates the sampled image channel by channel — red with red, green with green, blue with
/// blue, alpha with alpha.
/// </remarks>
public sealed class TriangleShader : Shader
{
    private readonly System.Numerics.Vector2 _a, _b, _c;
    private readonly ColorElement _colorA, _colorB, _colorC;
    /// <summary>
    /// These stay null when the untextured constructor is used, and that null is what selects the
    /// untextured path in Shade.
    /// </summary>
    private readonly Vector2? _texA, _texB, _texC;
    private readonly SampledImage? _image;
    private readonly SamplingMode _sampling;

    public TriangleShader(Vector2 a, Vector2 b, Vector2 c, ColorElement colorA, ColorElement colorB, ColorElement colorC)
    {
        _a = a; _b = b; _c = c;
        _colorA = colorA; _colorB = colorB; _colorC = colorC;
    }

    public TriangleShader(
        Vector2 a, Vector2 b, Vector2 c, ColorElement colorA, ColorElement colorB, ColorElement colorC,
        Vector2 texA, Vector2 texB, Vector2 texC, SampledImage image, SamplingMode sampling)
        : this(a, b, c, colorA, colorB, colorC)
    {
        // The textured constructor always sets all three coordinates and the image together, so
        // Shade only needs to test the image and the first coordinate before reading the others.
        _texA = texA;
        _texB = texB;
        _texC = texC;
        _image = image;
        _sampling = sampling;
    }

    /// <remarks>
    /// Textured mode is opaque exactly when both the vertex colors and the sampled image are
    /// fully opaque: the modulate multiplies each channel by the corresponding vertex color's
    /// byte, so the output is opaque when all three vertex colors and every sample are.
    /// </remarks>
    public override bool IsOpaque =>
        _colorA.Alpha == byte.MaxValue && _colorB.Alpha == byte.MaxValue && _colorC.Alpha == byte.MaxValue
        && (_image is null || _image.IsOpaque);

    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha)
    {
        // This is twice the signed area of the triangle, and its sign follows the winding. Both
        // windings are accepted because the per-pixel weights are multiplied by its reciprocal,
        // which carries the same sign.
        var area = (_b.X - _a.X) * (_c.Y - _a.Y) - (_c.X - _a.X) * (_b.Y - _a.Y);
        // Collinear or nearly collinear vertices give no usable weights, so the draw is dropped.
        // The threshold is absolute and does not scale with the triangle's size.
        if (MathF.Abs(area) < 1e-9f)
        {
            return null;
        }

        // The reciprocal is taken once per draw, which turns the two per-pixel divisions into
        // multiplications.
        return new Context(this, deviceToLocal, 1f / area, paintAlpha);
    }

    private sealed class Context : ShaderContext
    {
        private readonly TriangleShader _shader;
        private readonly Matrix3x3 _deviceToLocal;
        private readonly float _inverseArea;
        private readonly byte _paintAlpha;

        internal Context(TriangleShader shader, Matrix3x3 deviceToLocal, float inverseArea, byte paintAlpha)
        {
            _shader = shader;
            _deviceToLocal = deviceToLocal;
            _inverseArea = inverseArea;
            _paintAlpha = paintAlpha;
        }

        /// <summary>
        /// Requires both static opacity of the shader and an opaque paint, since any paint alpha
        /// below 255 scales alpha down.
        /// </summary>
        public override bool IsOpaque => _shader.IsOpaque && _paintAlpha == 255;

        public override void Shade(int x, int y, Span<ColorElement> output)
        {
            for (var index = 0; index < output.Length; index++)
            {
                // Pixel-centre evaluation coordinate.
                var point = _deviceToLocal.MapPoint(x + index + 0.5f, y + 0.5f);
                var (wa, wb, wc) = Barycentric(point);
                var color = Interpolate(wa, wb, wc);
                if (_shader._image is not null && _shader._texA is { } texA)
                {
                    var texB = _shader._texB!.Value;
                    var texC = _shader._texC!.Value;
                    // The texture coordinate uses the same clamped weights as the colour, so
                    // pixels just outside an edge sample the texels on that edge.
                    var texture = wa * texA + wb * texB + wc * texC;
                    // Sampled with clamp tiling: the triangle's texture coordinates have no
                    // alignment guarantee with the image, so wrapping would pull in texels
                    // from outside the mapped region.
                    var sample = _shader._sampling switch
                    {
                        SamplingMode.Nearest => PixelSampling.SampleNearest(_shader._image, texture.X, texture.Y, ShaderTileMode.Clamp, ShaderTileMode.Clamp),
                        SamplingMode.Bicubic => PixelSampling.SampleBicubic(_shader._image, texture.X, texture.Y, ShaderTileMode.Clamp, ShaderTileMode.Clamp),
                        _ => PixelSampling.SampleLinear(_shader._image, texture.X, texture.Y, ShaderTileMode.Clamp, ShaderTileMode.Clamp),
                    };
                    // Both operands are premultiplied, and multiplying channel by channel keeps
                    // each colour channel at or below alpha.
                    color = Modulate(sample, color);
                }

                // An opaque paint (the common case) hands over the color as is; otherwise the
                // premultiplied color is scaled by the paint alpha.
                output[index] = _paintAlpha == 255 ? color : PixelMath.ScalePremultiplied(color, _paintAlpha);
            }
        }

        /// <summary>Barycentric weights, clamped to [0,1] and renormalized so they still sum to 1
        /// after clamping.</summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private (float Wa, float Wb, float Wc) Barycentric(System.Numerics.Vector2 point)
        {
            var a = _shader._a;
            var b = _shader._b;
            var c = _shader._c;
            // Each weight is the area of the sub-triangle facing its vertex, divided by the full
            // area. At point a, wa is 1 and wb is 0.
            var wa = ((b.X - point.X) * (c.Y - point.Y) - (c.X - point.X) * (b.Y - point.Y)) * _inverseArea;
            var wb = ((c.X - point.X) * (a.Y - point.Y) - (a.X - point.X) * (c.Y - point.Y)) * _inverseArea;
            // Deriving the third weight makes the three sum exactly to 1 before clamping.
            var wc = 1f - wa - wb;

            // Pixels centred slightly outside the triangle, as edge coverage produces, would
            // otherwise extrapolate colours beyond the vertex range. For example, (1.2, -0.2, 0)
            // clamps to (1, 0, 0).
            wa = Math.Clamp(wa, 0f, 1f);
            wb = Math.Clamp(wb, 0f, 1f);
            wc = Math.Clamp(wc, 0f, 1f);

            var total = wa + wb + wc;
            // Clamping can break the sum of 1: (0.6, 0.6, -0.2) clamps to (0.6, 0.6, 0), and after
            // renormalizing that becomes (0.5, 0.5, 0).
            if (total > 0f)
            {
                var invTotal = 1f / total;
                wa *= invTotal;
                wb *= invTotal;
                wc *= invTotal;
            }

            return (wa, wb, wc);
        }

        // Premultiplies each vertex color, sums the weighted channels, scales them into
        // [0,1] and lets PixelMath.ToByte repack them.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ColorElement Interpolate(float wa, float wb, float wc)
        {
            // Premultiplying is done before weighting, so a transparent vertex pulls colour and
            // alpha down together instead of bleeding its colour.
            var pa = PixelMath.Premultiply(_shader._colorA);
            var pb = PixelMath.Premultiply(_shader._colorB);
            var pc = PixelMath.Premultiply(_shader._colorC);
            const float maxByte = byte.MaxValue;
            // Dividing by 255 brings the sum into [0,1]. Equal weights over premultiplied reds of
            // 255, 0 and 0 give 85 / 255.
            var red = (pa.Red * wa + pb.Red * wb + pc.Red * wc) / maxByte;
            var green = (pa.Green * wa + pb.Green * wb + pc.Green * wc) / maxByte;
            var blue = (pa.Blue * wa + pb.Blue * wb + pc.Blue * wc) / maxByte;
            var alpha = (pa.Alpha * wa + pb.Alpha * wb + pc.Alpha * wc) / maxByte;
            return new ColorElement(
                PixelMath.ToByte(red),
                PixelMath.ToByte(green),
                PixelMath.ToByte(blue),
                PixelMath.ToByte(alpha));
        }

        /// <summary>
        /// One texel times the interpolated vertex color, channel by channel.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static ColorElement Modulate(ColorElement sample, ColorElement tint) => new(
            PixelMath.MultiplyAlpha(sample.Red, tint.Red),
            PixelMath.MultiplyAlpha(sample.Green, tint.Green),
            PixelMath.MultiplyAlpha(sample.Blue, tint.Blue),
            PixelMath.MultiplyAlpha(sample.Alpha, tint.Alpha));
    }
}
