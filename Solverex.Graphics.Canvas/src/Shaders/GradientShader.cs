using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>A gradient ramp flattened to a table, so a span costs a lookup per pixel instead of re-locating its segment in a stop list that may carry dozens of stops.</summary>
internal sealed class GradientRamp
{
    /// <summary>
    /// With 1024 entries, t is rounded to steps of 1/1023, so a gradient wider than about 1023
    /// pixels shows small steps.
    /// </summary>
    private const int Resolution = 1024;
    private readonly ColorElement[] _table; // premultiplied, already scaled by the paint's flat alpha
    private readonly ShaderTileMode _tileMode;

    internal GradientRamp(ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions, ShaderTileMode tileMode, byte paintAlpha)
    {
        _tileMode = tileMode;
        _table = new ColorElement[Resolution];
        // This starts as the paint-alpha test, false for decal since it leaves pixels outside
        // [0, 1] transparent, and any entry with partial alpha clears it during the loop below.
        IsOpaque = paintAlpha == 255 && tileMode != ShaderTileMode.Decal;
        for (int i = 0; i < Resolution; ++i)
        {
            float t = i / (float)(Resolution - 1);
            ColorElement c = SampleStops(colors, positions, t);
            if (c.Alpha != 255) IsOpaque = false;
            // The paint alpha is applied once when the table is built, so sampling costs no extra
            // work per pixel.
            _table[i] = PixelMath.ScalePremultiplied(PixelMath.Premultiply(c), paintAlpha);
        }
    }

    /// <summary>True when no table entry has partial alpha, the paint's flat alpha is 255 and the tile mode is not decal.</summary>
    internal bool IsOpaque { get; }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal ColorElement Sample(float t)
    {
        switch (_tileMode)
        {
            case ShaderTileMode.Clamp:
                // Clamp holds every value outside the range at the end colours.
                t = t < 0f ? 0f : (t > 1f ? 1f : t);
                break;
            case ShaderTileMode.Repeat:
                // Repeat keeps the fractional part, so 1.25 and -0.75 both become 0.25.
                t -= MathF.Floor(t);
                break;
            case ShaderTileMode.Mirror:
                // Mirror reflects every other period: 1.25 becomes 0.75, and -0.25 becomes 0.25.
                t = MathF.Abs(t) % 2f;
                if (t > 1f) t = 2f - t;
                break;
            case ShaderTileMode.Decal:
                // Decal leaves everything outside [0, 1] transparent.
                if (t < 0f || t > 1f) return default;
                break;
        }
        // An infinite or NaN t, for example from a zero inverse span, gives transparent black
        // instead of an invalid index.
        if (!float.IsFinite(t)) return default;
        // The 0.5 rounds to the nearest entry; t of 0.5 gives index 512.
        int index = (int)(t * (Resolution - 1) + 0.5f);
        return _table[index < 0 ? 0 : (index >= Resolution ? Resolution - 1 : index)];
    }

    private static ColorElement SampleStops(ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions, float t)
    {
        // A single stop gives a flat colour everywhere, no matter what its position is.
        if (colors.Length == 1) return colors[0];
        if (t <= positions[0]) return colors[0];
        if (t >= positions[positions.Length - 1]) return colors[colors.Length - 1];
        int stop = 1;
        while (stop < positions.Length && positions[stop] < t) ++stop;
        if (stop >= positions.Length) return colors[colors.Length - 1];
        float left = positions[stop - 1], right = positions[stop];
        // When two stops share a position, f is set to 1 and the right colour is used, which gives
        // a hard edge instead of dividing by zero.
        float f = right > left ? (t - left) / (right - left) : 1f;
        var a = colors[stop - 1];
        var b = colors[stop];
        return new ColorElement(LerpChannel(a.Red, b.Red, f), LerpChannel(a.Green, b.Green, f), LerpChannel(a.Blue, b.Blue, f), LerpChannel(a.Alpha, b.Alpha, f));
    }

    private static byte LerpChannel(byte a, byte b, float f)
        => PixelMath.ToByte((a + (b - a) * f) / 255f);
}

/// <summary>State shared by the gradient shaders: the stop colours and positions, the tile mode and the gradient's own transform, with the per-draw mapping and table built by Prepare.</summary>
public abstract class GradientShader : Shader
{
    private readonly ColorElement[] _colors;
    private readonly float[] _positions;
    private readonly ShaderTileMode _tileMode;
    private readonly Matrix3x3 _localMatrix;

    protected GradientShader(ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions, ShaderTileMode tileMode, Matrix3x3? localMatrix)
    {
        if (colors.Length == 0) throw new ArgumentException("A gradient needs at least one colour.", nameof(colors));
        _colors = colors.ToArray();
        _tileMode = tileMode;
        _localMatrix = localMatrix ?? Matrix3x3.Identity;
        // With no positions given, the colours are spaced evenly; three colours land at 0, 0.5 and
        // 1.
        if (positions.Length == 0)
        {
            _positions = new float[_colors.Length];
            for (int i = 0; i < _colors.Length; ++i)
                _positions[i] = _colors.Length == 1 ? 0f : i / (float)(_colors.Length - 1);
        }
        else
        {
            if (positions.Length != colors.Length)
                throw new ArgumentException("A gradient needs one position per colour.", nameof(positions));
            _positions = positions.ToArray();
            // A position lower than the one before is raised to match it, which keeps the list
            // sorted for SampleStops.
            for (int i = 1; i < _positions.Length; ++i)
                if (_positions[i] < _positions[i - 1]) _positions[i] = _positions[i - 1];
        }
    }

    /// <summary>The tile mode applied past the gradient's span.</summary>
    public ShaderTileMode TileMode => _tileMode;

    /// <summary>A copy of the stop colours.</summary>
    public IReadOnlyList<ColorElement> Colors => (ColorElement[])_colors.Clone();

    /// <summary>A copy of the stop positions in &#91;0,&#160;1&#93;.</summary>
    public IReadOnlyList<float> Positions => (float[])_positions.Clone();

    /// <summary>The gradient's own transform, composed with the canvas transform at draw time.</summary>
    public Matrix3x3 LocalMatrix => _localMatrix;

    private protected bool Prepare(in Matrix3x3 deviceToLocal, byte paintAlpha, out Matrix3x3 mapping, out GradientRamp ramp)
    {
        ramp = null!;
        mapping = default;
        Matrix3x3 toLocal = deviceToLocal;
        // The inverse is skipped for the identity, which is the common case.
        if (!_localMatrix.IsIdentity)
        {
            Matrix3x3? localToDevice = _localMatrix.Invert();
            // A local matrix that cannot be inverted makes the shader draw nothing, because
            // CreateContext then returns null.
            if (localToDevice is null) return false;
            // The mapping goes from device space into the gradient's own space, where the start,
            // end, centre and angles are defined.
            toLocal = Matrix3x3.Concat(localToDevice.Value, deviceToLocal);
        }
        mapping = toLocal;
        ramp = new GradientRamp(_colors, _positions, _tileMode, paintAlpha);
        return true;
    }
}

/// <summary>
/// A gradient along the line from <see cref="Start"/> to <see cref="End"/>, the colours spread by their positions and the region outside the line tiled per the tile mode.
/// </summary>
public sealed class LinearGradientShader : GradientShader
{
    private readonly Vector2 _start;
    private readonly Vector2 _end;

    /// <summary>The point mapped to the gradient's first position.</summary>
    public Vector2 Start => _start;

    /// <summary>The point mapped to the gradient's last position.</summary>
    public Vector2 End => _end;

    public LinearGradientShader(Vector2 start, Vector2 end, ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions = default, ShaderTileMode tileMode = ShaderTileMode.Clamp, Matrix3x3? localMatrix = null)
        : base(colors, positions, tileMode, localMatrix)
    {
        _start = start;
        _end = end;
    }

    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha)
    {
        if (!Prepare(deviceToLocal, paintAlpha, out var mapping, out var ramp)) return null;
        Vector2 axis = _end - _start;
        float length2 = axis.LengthSquared();
        // When the start and end points are the same there is no axis, so the colour at t of 1
        // fills everything.
        if (length2 <= 0f) return new SolidRampContext(ramp.Sample(1f));
        // Dividing the axis by its squared length makes the dot product give t directly; from
        // (0,0) to (10,0), the point (5,0) gives 0.5.
        return new Context(mapping, _start, axis / length2, ramp);
    }

    private sealed class Context : ShaderContext
    {
        private readonly Matrix3x3 _mapping;
        private readonly Vector2 _start, _normalizedAxis;
        private readonly GradientRamp _ramp;

        internal Context(Matrix3x3 mapping, Vector2 start, Vector2 normalizedAxis, GradientRamp ramp)
        {
            _mapping = mapping;
            _start = start;
            _normalizedAxis = normalizedAxis;
            _ramp = ramp;
        }

        public override bool IsOpaque => _ramp.IsOpaque;

        public override void Shade(int x, int y, Span<ColorElement> output)
        {
            Vector2 point = _mapping.MapPoint(x + 0.5f, y + 0.5f);
            // With an affine mapping t grows by the same amount at each step, so one multiply-add
            // replaces a full point mapping per pixel.
            if (_mapping.IsAffine)
            {
                Vector2 stepX = _mapping.MapVector(Vector2.UnitX);
                // Pixel centres sit at +0.5 in both x and y.
                float t = Vector2.Dot(point - _start, _normalizedAxis);
                float dt = Vector2.Dot(stepX, _normalizedAxis);
                for (int i = 0; i < output.Length; ++i)
                {
                    output[i] = _ramp.Sample(t);
                    t += dt;
                }
            }
            else
            {
                for (int i = 0; i < output.Length; ++i)
                {
                    Vector2 q = _mapping.MapPoint(x + i + 0.5f, y + 0.5f);
                    output[i] = _ramp.Sample(Vector2.Dot(q - _start, _normalizedAxis));
                }
            }
        }
    }
}

/// <summary>A gradient spreading from <see cref="Center"/> outward to <see cref="Radius"/>, the region beyond the radius tiled per the tile mode.</summary>
public sealed class RadialGradientShader : GradientShader
{
    private readonly Vector2 _center;
    private readonly float _radius;

    /// <summary>The centre of the gradient.</summary>
    public Vector2 Center => _center;

    /// <summary>The radius at which the last position is reached; a non-positive radius paints every point with the gradient's last colour.</summary>
    public float Radius => _radius;

    public RadialGradientShader(Vector2 center, float radius, ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions = default, ShaderTileMode tileMode = ShaderTileMode.Clamp, Matrix3x3? localMatrix = null)
        : base(colors, positions, tileMode, localMatrix)
    {
        _center = center;
        _radius = radius;
    }

    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha)
    {
        if (!Prepare(deviceToLocal, paintAlpha, out var mapping, out var ramp)) return null;
        // A radius of zero or less would make the scale infinite, so the last colour fills
        // everything instead.
        if (_radius <= 0f) return new SolidRampContext(ramp.Sample(1f));
        return new Context(mapping, _center, 1f / _radius, ramp);
    }

    private sealed class Context : ShaderContext
    {
        private readonly Matrix3x3 _mapping;
        private readonly Vector2 _center;
        private readonly float _inverseRadius;
        private readonly GradientRamp _ramp;

        internal Context(Matrix3x3 mapping, Vector2 center, float inverseRadius, GradientRamp ramp)
        {
            _mapping = mapping;
            _center = center;
            _inverseRadius = inverseRadius;
            _ramp = ramp;
        }

        public override bool IsOpaque => _ramp.IsOpaque;

        public override void Shade(int x, int y, Span<ColorElement> output)
        {
            for (int i = 0; i < output.Length; ++i)
            {
                Vector2 p = _mapping.MapPoint(x + i + 0.5f, y + 0.5f);
                // t is the distance from the centre divided by the radius; at a radius of 20, a
                // point 10 away gives 0.5.
                output[i] = _ramp.Sample((p - _center).Length() * _inverseRadius);
            }
        }
    }
}

/// <summary>A gradient sweeping around <see cref="Center"/>, the colours placed by their angular positions between <see cref="StartAngleDegrees"/> and <see cref="EndAngleDegrees"/> measured clockwise in degrees from the +x axis.</summary>
public sealed class SweepGradientShader : GradientShader
{
    private readonly Vector2 _center;
    private readonly float _startAngleDegrees;
    private readonly float _endAngleDegrees;

    /// <summary>The centre of the sweep.</summary>
    public Vector2 Center => _center;

    /// <summary>The angle at which the first position is reached, in degrees clockwise from the +x axis.</summary>
    public float StartAngleDegrees => _startAngleDegrees;

    /// <summary>The angle at which the last position is reached, in degrees clockwise from the +x axis.</summary>
    public float EndAngleDegrees => _endAngleDegrees;

    public SweepGradientShader(Vector2 center, ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions = default, ShaderTileMode tileMode = ShaderTileMode.Clamp, float startAngleDegrees = 0f, float endAngleDegrees = 360f, Matrix3x3? localMatrix = null)
        : base(colors, positions, tileMode, localMatrix)
    {
        _center = center;
        _startAngleDegrees = startAngleDegrees;
        _endAngleDegrees = endAngleDegrees;
    }

    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha)
    {
        if (!Prepare(deviceToLocal, paintAlpha, out var mapping, out var ramp)) return null;
        float span = _endAngleDegrees - _startAngleDegrees;
        // Equal start and end angles give no span, so the last colour fills everything.
        if (span == 0f) return new SolidRampContext(ramp.Sample(1f));
        return new Context(mapping, _center, _startAngleDegrees, 1f / span, ramp);
    }

    private sealed class Context : ShaderContext
    {
        private readonly Matrix3x3 _mapping;
        private readonly Vector2 _center;
        private readonly float _startAngle, _inverseSpan;
        private readonly GradientRamp _ramp;

        internal Context(Matrix3x3 mapping, Vector2 center, float startAngle, float inverseSpan, GradientRamp ramp)
        {
            _mapping = mapping;
            _center = center;
            _startAngle = startAngle;
            _inverseSpan = inverseSpan;
            _ramp = ramp;
        }

        public override bool IsOpaque => _ramp.IsOpaque;

        public override void Shade(int x, int y, Span<ColorElement> output)
        {
            for (int i = 0; i < output.Length; ++i)
            {
                Vector2 p = _mapping.MapPoint(x + i + 0.5f, y + 0.5f) - _center;
                float degrees = MathF.Atan2(p.Y, p.X) * (180f / MathF.PI);
                // Atan2 gives -180 to 180, so negative angles are moved into 0 to 360; with y
                // pointing down, a larger angle turns clockwise on screen.
                if (degrees < 0f) degrees += 360f;
                // With the default 0 to 360, an angle of 90 gives t of 0.25.
                output[i] = _ramp.Sample((degrees - _startAngle) * _inverseSpan);
            }
        }
    }
}
