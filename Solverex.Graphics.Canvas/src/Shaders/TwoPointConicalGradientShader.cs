using System.Numerics;
using Solverex.Multimedia.Image;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>
/// Gradient between two circles. At any pixel this solves the quadratic for
/// the parameters whose interpolated circle passes through it and takes the
/// first root whose radius is not negative. Where the quadratic term vanishes
/// the linear solution is used, and where no circle of the family passes
/// through the pixel the texel is transparent.
/// </summary>
public sealed class TwoPointConicalGradientShader : GradientShader
{
    /// <summary>
    /// Radii are stored floored at zero, so a negative radius passed in behaves as a point circle.
    /// </summary>
    private readonly Vector2 _startCenter;
    private readonly float _startRadius;
    private readonly Vector2 _endCenter;
    private readonly float _endRadius;

    public TwoPointConicalGradientShader(Vector2 startCenter, float startRadius, Vector2 endCenter, float endRadius,
        ReadOnlySpan<ColorElement> colors, ReadOnlySpan<float> positions = default,
        ShaderTileMode tileMode = ShaderTileMode.Clamp, Matrix3x3? localMatrix = null)
        : base(colors, positions, tileMode, localMatrix)
    {
        _startCenter = startCenter;
        _startRadius = MathF.Max(0f, startRadius);
        _endCenter = endCenter;
        _endRadius = MathF.Max(0f, endRadius);
    }

    public Vector2 StartCenter => _startCenter;

    public float StartRadius => _startRadius;

    public Vector2 EndCenter => _endCenter;

    public float EndRadius => _endRadius;

    /// <summary>
    /// Returns null when Prepare declines, for example when the mapping or the ramp cannot be
    /// built, and nothing is drawn.
    /// </summary>
    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha)
    {
        if (!Prepare(in deviceToLocal, paintAlpha, out var mapping, out var ramp))
        {
            return null;
        }
        // The context receives deltas rather than end values, so each pixel solves in terms of t,
        // with t = 0 at the start circle and t = 1 at the end circle.
        return new Context(mapping, _startCenter, _startRadius, _endCenter - _startCenter, _endRadius - _startRadius, ramp);
    }

    private sealed class Context : ShaderContext
    {
        private readonly Matrix3x3 _mapping;
        private readonly Vector2 _startCenter;
        private readonly float _startRadius;
        private readonly Vector2 _centerDelta;
        private readonly float _radiusDelta;
        private readonly float _a;
        private readonly GradientRamp _ramp;

        internal Context(Matrix3x3 mapping, Vector2 startCenter, float startRadius,
            Vector2 centerDelta, float radiusDelta, GradientRamp ramp)
        {
            _mapping = mapping;
            _startCenter = startCenter;
            _startRadius = startRadius;
            _centerDelta = centerDelta;
            _radiusDelta = radiusDelta;
            // This is the quadratic coefficient of a·t² − 2b·t + c = 0, obtained from |p − c0 −
            // t·dc|² = (r0 + t·dr)². It depends only on the circles, so it is computed once per
            // context.
            _a = Vector2.Dot(centerDelta, centerDelta) - radiusDelta * radiusDelta;
            _ramp = ramp;
        }

        public override bool IsOpaque => _ramp.IsOpaque;

        public override void Shade(int x, int y, Span<ColorElement> output)
        {
            for (var i = 0; i < output.Length; i++)
            {
                // Sampling happens at pixel centers, and the result is made relative to the start
                // center so that c0 drops out of b and c.
                var mapped = _mapping.MapPoint(x + i + 0.5f, y + 0.5f) - _startCenter;
                var b = Vector2.Dot(mapped, _centerDelta) + _startRadius * _radiusDelta;
                var c = Vector2.Dot(mapped, mapped) - _startRadius * _startRadius;
                float t;
                // The epsilon is absolute. Very small geometry can therefore take the linear
                // branch even when the quadratic term is not exactly zero.
                if (MathF.Abs(_a) < 1e-6f)
                {
                    // The quadratic term vanishes: the solution is linear.
                    if (MathF.Abs(b) < 1e-12f)
                    {
                        output[i] = default;  // No solution for this point.
                        continue;
                    }
                    // With a = 0 the equation becomes −2b·t + c = 0, so t = c / (2b).
                    t = c / (2f * b);
                    if (_startRadius + t * _radiusDelta < 0f)
                    {
                        output[i] = default;  // No valid radius.
                        continue;
                    }
                }
                else
                {
                    // This is the reduced discriminant, matching the halved b in the equation. The
                    // roots are (b ± √(b² − ac)) / a.
                    var discriminant = b * b - _a * c;
                    if (discriminant < 0f)
                    {
                        output[i] = default;  // No circle of the family passes through this point.
                        continue;
                    }
                    var root = MathF.Sqrt(discriminant);
                    // Which root is larger depends on the sign of a. The (b + root) root is tried
                    // first, and the other is used only if the first gives a negative radius.
                    var preferred = (b + root) / _a;
                    var other = (b - root) / _a;
                    t = preferred;
                    if (_startRadius + t * _radiusDelta < 0f)
                    {
                        t = other;
                    }
                    if (_startRadius + t * _radiusDelta < 0f)
                    {
                        output[i] = default;  // No valid radius.
                        continue;
                    }
                }
                // The ramp applies the tile mode to t, so t values outside [0, 1] are expected
                // here.
                output[i] = _ramp.Sample(t);
            }
        }
    }
}
