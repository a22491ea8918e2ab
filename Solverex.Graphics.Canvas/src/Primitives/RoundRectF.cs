/*
 * Rounded rectangle stored as bounds plus four elliptical corner radii, each holding a horizontal
 * X and a vertical Y. The factories clamp negative radii to zero. Create also replaces an empty
 * rectangle with RectF.Empty and scales every radius by one shared factor when adjacent corners
 * would overlap along an edge. Offset keeps the radii, while Inflate adjusts them and passes the
 * result back through Create. Kind is recomputed from the stored values on each read. Contains
 * tests the bounds first, then each corner ellipse.
 */
using System;
using System.Numerics;

namespace Solverex.Graphics.Canvas.Primitives;

/// <summary>
/// A rounded rectangle: an axis-aligned bounding box plus four independent
/// corner radii. Mirrors Skia's <c>SkRRect</c> (kRect/kSimple/kOval/kComplex).
///
/// Construction goes through the static factories so the stored radii and
/// classification always describe a valid swept rectangle: each radius is
/// clamped non-negative, and radii that would overlap adjacent edges are
/// uniformly scaled down (CSS / Skia edge-scale rule).
/// </summary>
public readonly struct RoundRectF : IEquatable<RoundRectF>
{
    public readonly RectF Rect;

    /// <summary>
    /// Corner radii as (horizontal, vertical). The factories never store a negative component.
    /// </summary>
    private readonly Vector2 _upperLeft;
    private readonly Vector2 _upperRight;
    private readonly Vector2 _lowerRight;
    private readonly Vector2 _lowerLeft;

    private RoundRectF(RectF rect,
                       Vector2 upperLeft, Vector2 upperRight,
                       Vector2 lowerRight, Vector2 lowerLeft)
    {
        Rect = rect;
        _upperLeft = upperLeft;
        _upperRight = upperRight;
        _lowerRight = lowerRight;
        _lowerLeft = lowerLeft;
    }

    /// <summary>
    /// Bypasses Create, so an empty rect is kept as given rather than replaced with RectF.Empty.
    /// </summary>
    public static RoundRectF FromRect(RectF rect) => new(rect, Vector2.Zero, Vector2.Zero, Vector2.Zero, Vector2.Zero);

    public static RoundRectF FromRect(RectF rect, float radiusX, float radiusY)
    {
        var radius = new Vector2(MathF.Max(0, radiusX), MathF.Max(0, radiusY));
        return Create(rect, radius, radius, radius, radius);
    }

    public static RoundRectF FromRect(RectF rect, float radius) => FromRect(rect, radius, radius);

    /// <summary>
    /// Half extents make the corners meet: a 10x4 rect gets radius (5, 2), which Kind reports as
    /// Oval.
    /// </summary>
    public static RoundRectF FromOval(RectF rect) => FromRect(rect, rect.Width / 2f, rect.Height / 2f);

    /// <summary>
    /// For example, with width 10, UL.X = 8 and UR.X = 4, the top edge needs 12. The scale becomes
    /// 10 / 12, and every component of all four radii is multiplied by it, so their proportions are
    /// kept.
    /// </summary>
    public static RoundRectF Create(RectF rect,
                                    Vector2 upperLeft, Vector2 upperRight,
                                    Vector2 lowerRight, Vector2 lowerLeft)
    {
        // Radii are discarded for an empty rect, so all empty inputs compare equal.
        if (rect.IsEmpty)
        {
            return new RoundRectF(RectF.Empty, Vector2.Zero, Vector2.Zero, Vector2.Zero, Vector2.Zero);
        }

        // Componentwise clamp: (-3, 2) becomes (0, 2).
        upperLeft = Vector2.Max(upperLeft, Vector2.Zero);
        upperRight = Vector2.Max(upperRight, Vector2.Zero);
        lowerRight = Vector2.Max(lowerRight, Vector2.Zero);
        lowerLeft = Vector2.Max(lowerLeft, Vector2.Zero);

        // Skia / CSS edge-scale rule: if a corner pair would exceed the edge
        // length, shrink all radii until the corners still fit side by side.
        var scale = 1f;
        // The smallest factor across all four edges wins, so the most crowded edge decides the
        // scale.
        scale = MathF.Min(scale, EdgeScale(rect.Width, upperLeft.X, upperRight.X));
        scale = MathF.Min(scale, EdgeScale(rect.Width, lowerLeft.X, lowerRight.X));
        scale = MathF.Min(scale, EdgeScale(rect.Height, upperLeft.Y, lowerLeft.Y));
        scale = MathF.Min(scale, EdgeScale(rect.Height, upperRight.Y, lowerRight.Y));

        if (scale < 1f)
        {
            upperLeft *= scale;
            upperRight *= scale;
            lowerRight *= scale;
            lowerLeft *= scale;
        }

        return new RoundRectF(rect, upperLeft, upperRight, lowerRight, lowerLeft);

        // Returns the factor that makes corner sizes a + b fit into extent, or 1 when they already
        // fit.
        static float EdgeScale(float extent, float a, float b)
        {
            var t = a + b;
            if (t > extent && t > 0)
            {
                return extent / t;
            }

            return 1f;
        }
    }

    public Vector2 UpperLeftRadius => _upperLeft;

    public Vector2 UpperRightRadius => _upperRight;

    public Vector2 LowerRightRadius => _lowerRight;

    public Vector2 LowerLeftRadius => _lowerLeft;

    public float Width => Rect.Width;

    public float Height => Rect.Height;

    public bool IsEmpty => Rect.IsEmpty;

    /// <summary>
    /// The checks run in order: empty, then all radii zero, then any corner different, then equal
    /// radii reaching half the extents.
    /// </summary>
    public RoundRectKind Kind
    {
        get
        {
            if (Rect.IsEmpty)
            {
                return RoundRectKind.Empty;
            }

            // A corner with only one zero component is not zero, so it rules out Rect here.
            if (_upperLeft == Vector2.Zero && _upperRight == Vector2.Zero &&
                _lowerRight == Vector2.Zero && _lowerLeft == Vector2.Zero)
            {
                return RoundRectKind.Rect;
            }

            if (!(_upperLeft == _upperRight && _upperRight == _lowerRight && _lowerRight == _lowerLeft))
            {
                return RoundRectKind.Complex;
            }

            // For example, in a 10x4 rect, radius (5, 2) gives Oval and (5, 1.9) gives Simple.
            if (_upperLeft.X * 2 >= Rect.Width && _upperLeft.Y * 2 >= Rect.Height)
            {
                return RoundRectKind.Oval;
            }

            return RoundRectKind.Simple;
        }
    }

    /// <summary>Get the radius at the given corner (0=UL, 1=UR, 2=LR, 3=LL).</summary>
    public Vector2 GetRadius(int corner) => corner switch
    {
        0 => _upperLeft,
        1 => _upperRight,
        2 => _lowerRight,
        3 => _lowerLeft,
        _ => throw new ArgumentOutOfRangeException(nameof(corner), corner, "Corner index must be 0..3.")
    };

    /// <summary>
    /// Translation does not change corner sizes, so the radii are reused and Create is not needed.
    /// </summary>
    public RoundRectF Offset(float dx, float dy) =>
        new(Rect.Offset(dx, dy), _upperLeft, _upperRight, _lowerRight, _lowerLeft);

    /// <summary>
    /// Only positive radius components grow or shrink by the inflate amount, so sharp corners stay
    /// sharp. Shrinking clamps at zero: radius (4, 4) with Inflate(2, 2) becomes (6, 6), and with
    /// Inflate(-5, -5) it becomes (0, 0). Create then rescales any radii that overlap.
    /// </summary>
    public RoundRectF Inflate(float dx, float dy)
    {
        var rect = Rect.Inflate(dx, dy);
        if (rect.IsEmpty)
        {
            return FromRect(RectF.Empty);
        }

        var delta = new Vector2(dx, dy);

        Vector2 AdjustRadius(Vector2 radius, Vector2 d) =>
            new(radius.X > 0 ? MathF.Max(0, radius.X + d.X) : 0,
                radius.Y > 0 ? MathF.Max(0, radius.Y + d.Y) : 0);

        return Create(
            rect,
            AdjustRadius(_upperLeft, delta),
            AdjustRadius(_upperRight, delta),
            AdjustRadius(_lowerRight, delta),
            AdjustRadius(_lowerLeft, delta));
    }

    /// <summary>
    /// True if the point lies inside the rounded region — inside the bounding
    /// box and, for each corner arc, inside that arc's ellipse.
    /// </summary>
    public bool Contains(Vector2 point)
    {
        // Uses the half-open bounds test, so points on the Right or Bottom edge are outside.
        if (!Rect.Contains(point))
        {
            return false;
        }

        bool CornerAccepts(Vector2 m, Vector2 corner, Vector2 radius, float signX, float signY)
        {
            // A zero component in either axis is treated as a square corner.
            if (radius.X <= 0 || radius.Y <= 0)
            {
                return true;
            }

            // The ellipse center sits one radius inward from the corner, in the direction given by
            // the signs. For the upper-left corner it is (Left + rx, Top + ry).
            var center = new Vector2(corner.X + signX * radius.X, corner.Y + signY * radius.Y);
            var dx = m.X - center.X;
            var dy = m.Y - center.Y;

            // Only points in the corner quadrant relative to the center can be outside the arc.
            if (signX * dx > 0 || signY * dy > 0)
            {
                return true;
            }

            // For example, with the corner at (0,0) and radius (4, 2), the center is (4, 2). The
            // point (1,1) gives 0.5625 + 0.25 <= 1 and is inside. The point (0.5, 0.5) gives about
            // 0.77 + 0.56 > 1 and is outside.
            var nx = dx / radius.X;
            var ny = dy / radius.Y;
            return nx * nx + ny * ny <= 1f;
        }

        // Every corner must accept the point, and evaluation stops at the first corner that
        // rejects it.
        return CornerAccepts(point, new Vector2(Rect.Left, Rect.Top), _upperLeft, 1, 1) &&
               CornerAccepts(point, new Vector2(Rect.Right, Rect.Top), _upperRight, -1, 1) &&
               CornerAccepts(point, new Vector2(Rect.Right, Rect.Bottom), _lowerRight, -1, -1) &&
               CornerAccepts(point, new Vector2(Rect.Left, Rect.Bottom), _lowerLeft, 1, -1);
    }

    /// <summary>
    /// Compares the stored bounds and radii exactly.
    /// </summary>
    public bool Equals(RoundRectF other) =>
        Rect == other.Rect &&
        _upperLeft == other._upperLeft && _upperRight == other._upperRight &&
        _lowerRight == other._lowerRight && _lowerLeft == other._lowerLeft;

    public override bool Equals(object? obj) => obj is RoundRectF other && Equals(other);

    public override int GetHashCode() =>
        HashCode.Combine(Rect, _upperLeft, _upperRight, _lowerRight, _lowerLeft);

    public static bool operator ==(RoundRectF a, RoundRectF b) => a.Equals(b);

    public static bool operator !=(RoundRectF a, RoundRectF b) => !a.Equals(b);

    /// <summary>
    /// Prints the bounds and Kind but not the radii.
    /// </summary>
    public override string ToString() => $"RoundRectF({Rect}, {Kind})";
}
