/*
 * Immutable width and height pair with value equality, componentwise arithmetic and conversions to
 * a vector or a rectangle. Each operation returns a new value.
 */
using System;
using System.Numerics;

namespace Solverex.Graphics.Canvas.Primitives;

/// <summary>
/// A two dimensional extent.
/// </summary>
public readonly struct SizeF : IEquatable<SizeF>
{
    public SizeF(float width, float height)
    {
        Width = width;
        Height = height;
    }

    public float Width { get; }

    public float Height { get; }

    public static SizeF Empty => default;

    /// <summary>
    /// Negative sizes also count as empty, as does the default (0, 0) returned by Empty.
    /// </summary>
    public bool IsEmpty => Width <= 0f || Height <= 0f;

    public float Area => Width * Height;

    public Vector2 ToVector() => new(Width, Height);

    public RectF ToRect() => new(0f, 0f, Width, Height);

    /// <summary>
    /// The last two arguments are far-edge coordinates, not width and height: ToRect(5, 5) on 10 x
    /// 4 passes 5, 5, 15, 9.
    /// </summary>
    public RectF ToRect(float x, float y) => new(x, y, x + Width, y + Height);

    public static SizeF Min(SizeF a, SizeF b) => new(MathF.Min(a.Width, b.Width), MathF.Min(a.Height, b.Height));

    public static SizeF Max(SizeF a, SizeF b) => new(MathF.Max(a.Width, b.Width), MathF.Max(a.Height, b.Height));

    public SizeF Inflate(float dw, float dh) => new(Width + dw, Height + dh);

    public static SizeF operator *(SizeF size, float scale) => new(size.Width * scale, size.Height * scale);

    public static SizeF operator +(SizeF a, SizeF b) => new(a.Width + b.Width, a.Height + b.Height);

    public static SizeF operator -(SizeF a, SizeF b) => new(a.Width - b.Width, a.Height - b.Height);

    /// <summary>
    /// Exact float comparison. A size containing NaN is therefore not equal to itself.
    /// </summary>
    public bool Equals(SizeF other) => Width == other.Width && Height == other.Height;

    public override bool Equals(object? obj) => obj is SizeF other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Width, Height);

    public static bool operator ==(SizeF a, SizeF b) => a.Equals(b);

    public static bool operator !=(SizeF a, SizeF b) => !a.Equals(b);

    public override string ToString() => $"{Width} x {Height}";
}
