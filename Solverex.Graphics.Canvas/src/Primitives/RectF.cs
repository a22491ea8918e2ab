/*
 * Immutable float rectangle stored as four edges rather than an origin and a size. Factories build
 * it from a position and size, two corners or a center, and every operation returns a new value.
 * Emptiness means no positive width or height, including NaN edges. Intersect, Union and Contains
 * collapse or skip empty rectangles by that rule. RoundOut, RoundIn and Round convert to an
 * integer RectI with different rounding directions.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Solverex.Graphics.Canvas.Primitives;

/// <summary>
/// Float-backed axis-aligned rectangle. Edges are [Left, Right) and [Top, Bottom)
/// for point containment — same as Skia's SkRect.
/// </summary>
public readonly struct RectF : IEquatable<RectF>
{
    public readonly float Left;
    public readonly float Top;
    public readonly float Right;
    public readonly float Bottom;

    public RectF(float left, float top, float right, float bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    /// <summary>
    /// This is the default value. IsEmpty is true for it, but many other rectangles are empty
    /// without being equal to it.
    /// </summary>
    public static RectF Empty => default;

    /// <summary>
    /// Width and Height are infinite, so IsEmpty is false.
    /// </summary>
    public static RectF Infinite => new(float.NegativeInfinity, float.NegativeInfinity,
                                        float.PositiveInfinity, float.PositiveInfinity);

    /// <summary>
    /// A negative width or height gives inverted edges, which count as empty until Sorted is
    /// called.
    /// </summary>
    public static RectF FromXYWH(float x, float y, float width, float height) =>
        new(x, y, x + width, y + height);

    public static RectF FromLTRB(float left, float top, float right, float bottom) =>
        new(left, top, right, bottom);

    /// <summary>
    /// Sorting the coordinates makes the result independent of which corner is passed first.
    /// </summary>
    public static RectF FromCorners(Vector2 a, Vector2 b)
    {
        var left = MathF.Min(a.X, b.X);
        var right = MathF.Max(a.X, b.X);
        var top = MathF.Min(a.Y, b.Y);
        var bottom = MathF.Max(a.Y, b.Y);
        return new RectF(left, top, right, bottom);
    }

    public static RectF FromCenter(Vector2 center, float width, float height) =>
        new(center.X - width / 2f, center.Y - height / 2f,
            center.X + width / 2f, center.Y + height / 2f);

    public float Width
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Right - Left;
    }

    public float Height
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Bottom - Top;
    }

    public float MidX => (Left + Right) / 2f;

    public float MidY => (Top + Bottom) / 2f;

    public Vector2 Center => new(MidX, MidY);

    public Vector2 TopLeft => new(Left, Top);

    public Vector2 TopRight => new(Right, Top);

    public Vector2 BottomLeft => new(Left, Bottom);

    public Vector2 BottomRight => new(Right, Bottom);

    /// <summary>True if the rectangle has zero or negative area.</summary>
    public bool IsEmpty
    {
        // Written with negated > comparisons so that NaN edges also count as empty.
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => !(Right > Left) || !(Bottom > Top);
    }

    public SizeF Size => new(Width, Height);

    /// <summary>
    /// Negative amounts shrink the rectangle and can leave it empty or inverted.
    /// </summary>
    public RectF Inflate(float dx, float dy) =>
        new(Left - dx, Top - dy, Right + dx, Bottom + dy);

    public RectF Inflate(float d) => Inflate(d, d);

    public RectF Offset(float dx, float dy) =>
        new(Left + dx, Top + dy, Right + dx, Bottom + dy);

    public RectF Offset(Vector2 delta) => Offset(delta.X, delta.Y);

    /// <summary>
    /// For example, (0,0,10,10) intersected with (5,5,20,20) gives (5,5,10,10). Rectangles that
    /// only share an edge give Empty, because right &gt; left fails.
    /// </summary>
    public RectF Intersect(RectF other)
    {
        var left = MathF.Max(Left, other.Left);
        var top = MathF.Max(Top, other.Top);
        var right = MathF.Min(Right, other.Right);
        var bottom = MathF.Min(Bottom, other.Bottom);
        if (!(right > left) || !(bottom > top))
        {
            return Empty;
        }
        return new RectF(left, top, right, bottom);
    }

    /// <summary>
    /// An empty operand is ignored. If both are empty, other is returned unchanged.
    /// </summary>
    public RectF Union(RectF other)
    {
        if (IsEmpty)
        {
            return other;
        }
        if (other.IsEmpty)
        {
            return this;
        }
        return new RectF(
            MathF.Min(Left, other.Left),
            MathF.Min(Top, other.Top),
            MathF.Max(Right, other.Right),
            MathF.Max(Bottom, other.Bottom));
    }

    public RectF Union(Vector2 point)
    {
        // Empty (or unsorted) starts a zero-area rectangle at the point; a zero-area point or
        // line rectangle grows like any other.
        if (this == Empty || !(Right >= Left) || !(Bottom >= Top))
        {
            return new RectF(point.X, point.Y, point.X, point.Y);
        }
        // For example, Empty.Union((3,4)) gives (3,4,3,4), and a further Union((1,8)) gives
        // (1,4,3,8).
        return new RectF(
            MathF.Min(Left, point.X),
            MathF.Min(Top, point.Y),
            MathF.Max(Right, point.X),
            MathF.Max(Bottom, point.Y));
    }

    public bool IntersectsWith(RectF other)
    {
        // Strict comparisons mean rectangles that only touch along an edge do not intersect.
        return Left < other.Right && other.Left < Right && Top < other.Bottom && other.Top < Bottom;
    }

    /// <summary>
    /// Half-open: (0,0,10,10) contains (0,0) but not (10,5).
    /// </summary>
    public bool Contains(float x, float y) =>
        x >= Left && x < Right && y >= Top && y < Bottom;

    public bool Contains(Vector2 point) => Contains(point.X, point.Y);

    /// <summary>
    /// Inclusive on all edges, so a non-empty rectangle contains itself. An empty other is never
    /// contained.
    /// </summary>
    public bool Contains(RectF other)
    {
        return !other.IsEmpty
               && other.Left >= Left && other.Top >= Top
               && other.Right <= Right && other.Bottom <= Bottom;
    }

    /// <summary>Sorted so that left ≤ right and top ≤ bottom.</summary>
    public RectF Sorted()
    {
        return new RectF(
            MathF.Min(Left, Right),
            MathF.Min(Top, Bottom),
            MathF.Max(Left, Right),
            MathF.Max(Top, Bottom));
    }

    /// <summary>
    /// Round outward (smallest enclosing integer rect). Returns a <see cref="RectI"/>.
    /// </summary>
    public RectI RoundOut()
    {
        // For example, (0.2, -1.5, 3.1, 4.0) becomes (0, -2, 4, 4).
        return new RectI(
            (int)MathF.Floor(Left),
            (int)MathF.Floor(Top),
            (int)MathF.Ceiling(Right),
            (int)MathF.Ceiling(Bottom));
    }

    /// <summary>
    /// Round inward (largest enclosed integer rect). May return an empty rect
    /// for a sub-pixel input.
    /// </summary>
    public RectI RoundIn()
    {
        // For example, (0.2, 0.2, 0.8, 0.8) becomes the inverted (1, 1, 0, 0).
        return new RectI(
            (int)MathF.Ceiling(Left),
            (int)MathF.Ceiling(Top),
            (int)MathF.Floor(Right),
            (int)MathF.Floor(Bottom));
    }

    /// <summary>Round to nearest integer edges — geometric rounding.</summary>
    public RectI Round()
    {
        // Halves round toward positive infinity: 2.5 becomes 3 and -2.5 becomes -2.
        return new RectI(
            (int)MathF.Floor(Left + 0.5f),
            (int)MathF.Floor(Top + 0.5f),
            (int)MathF.Floor(Right + 0.5f),
            (int)MathF.Floor(Bottom + 0.5f));
    }

    /// <summary>
    /// Exact comparison, so inverted or NaN rectangles are compared edge by edge like any other.
    /// </summary>
    public bool Equals(RectF other)
    {
        return Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;
    }

    public override bool Equals(object? obj) => obj is RectF other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);

    public static bool operator ==(RectF a, RectF b) => a.Equals(b);

    public static bool operator !=(RectF a, RectF b) => !a.Equals(b);

    public override string ToString() => $"RectF({Left}, {Top}, {Right}, {Bottom})";
}
