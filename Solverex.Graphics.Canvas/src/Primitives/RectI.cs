/*
 * Integer pixel rectangle value with half-open edges: size and emptiness come from edge
 * differences, Inflate and Offset move edges, Intersect and Union combine rectangles, and equality
 * and hashing compare the four edges.
 */
using System;

namespace Solverex.Graphics.Canvas.Primitives;

/// <summary>
/// Integer axis-aligned rectangle in device pixels. Edges are [Left, Right) and [Top, Bottom),
/// like <see cref="RectF"/>.
/// </summary>
public readonly struct RectI : IEquatable<RectI>
{
    public readonly int Left;
    public readonly int Top;
    public readonly int Right;
    public readonly int Bottom;

    public RectI(int left, int top, int right, int bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    /// <summary>
    /// All four edges are zero; Intersect returns it whenever the overlap has no pixels.
    /// </summary>
    public static RectI Empty => default;

    /// <summary>
    /// A negative width or height gives an empty rectangle, not a flipped one: FromXYWH(10, 5, -4,
    /// 3) has Right 6 below Left 10.
    /// </summary>
    public static RectI FromXYWH(int x, int y, int width, int height) =>
        new(x, y, x + width, y + height);

    public int Width => Right - Left;

    public int Height => Bottom - Top;

    /// <summary>True if the rectangle has zero or negative area.</summary>
    public bool IsEmpty => Right <= Left || Bottom <= Top;

    /// <summary>Pixel count; 0 for an empty rectangle.</summary>
    public int Area => IsEmpty ? 0 : Width * Height;

    /// <summary>
    /// Negative amounts shrink each side; shrinking past the centre leaves IsEmpty true.
    /// </summary>
    public RectI Inflate(int dx, int dy) =>
        new(Left - dx, Top - dy, Right + dx, Bottom + dy);

    public RectI Offset(int dx, int dy) =>
        new(Left + dx, Top + dy, Right + dx, Bottom + dy);

    public RectI Intersect(RectI other)
    {
        var left = Math.Max(Left, other.Left);
        var top = Math.Max(Top, other.Top);
        var right = Math.Min(Right, other.Right);
        var bottom = Math.Min(Bottom, other.Bottom);
        // Edges that only touch, such as Right 10 against Left 10, share no pixel and give Empty.
        if (right <= left || bottom <= top)
        {
            return Empty;
        }
        return new RectI(left, top, right, bottom);
    }

    /// <summary>Empty inputs are ignored, as in <see cref="RectF.Union(RectF)"/>.</summary>
    public RectI Union(RectI other)
    {
        // When both are empty, other comes back as it is.
        if (IsEmpty)
        {
            return other;
        }
        if (other.IsEmpty)
        {
            return this;
        }
        return new RectI(
            Math.Min(Left, other.Left),
            Math.Min(Top, other.Top),
            Math.Max(Right, other.Right),
            Math.Max(Bottom, other.Bottom));
    }

    /// <summary>
    /// Strict comparisons keep touching rectangles from counting as intersecting.
    /// </summary>
    public bool IntersectsWith(RectI other) =>
        Left < other.Right && other.Left < Right && Top < other.Bottom && other.Top < Bottom;

    public RectF ToRectF() => new(Left, Top, Right, Bottom);

    /// <summary>
    /// Raw edges are compared, so two empty rectangles with different edges are unequal.
    /// </summary>
    public bool Equals(RectI other) =>
        Left == other.Left && Top == other.Top && Right == other.Right && Bottom == other.Bottom;

    public override bool Equals(object? obj) => obj is RectI other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Left, Top, Right, Bottom);

    public static bool operator ==(RectI a, RectI b) => a.Equals(b);

    public static bool operator !=(RectI a, RectI b) => !a.Equals(b);

    public override string ToString() => $"RectI({Left}, {Top}, {Right}, {Bottom})";
}
