/*
 * Two immutable value types for layout. Thickness holds four edge insets and CornerRadius holds
 * four corner radii. Both compare by exact float equality on all four fields and convert
 * implicitly from a single float, so a bare number means a uniform value. CornerRadius feeds the
 * canvas: ToRoundRect clamps each corner to half the rect's shorter side before building a
 * RoundRectF with circular corners.
 */
using System.Numerics;

using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Immutable edge spacing, the layout currency of the toolkit.
///
/// <para>
/// Distinct from <see cref="CornerRadius"/>, which carries corner curvature.
/// </para>
/// </summary>
public readonly struct Thickness :
    System.IEquatable<Thickness>
{
    /// <summary>
    /// Edges are stored exactly as passed, with no clamping, and Horizontal and Vertical simply sum
    /// them.
    /// </summary>
    public readonly float Left;
    public readonly float Top;
    public readonly float Right;
    public readonly float Bottom;

    public static readonly Thickness Zero = new(0f);

    public Thickness(float uniform) : this(uniform, uniform, uniform, uniform) { }

    /// <summary>
    /// Horizontal fills left and right and vertical fills top and bottom, so new Thickness(8, 4)
    /// gives (8, 4, 8, 4).
    /// </summary>
    public Thickness(float horizontal, float vertical) : this(horizontal, vertical, horizontal, vertical) { }

    public Thickness(float left, float top, float right, float bottom)
    {
        Left = left;
        Top = top;
        Right = right;
        Bottom = bottom;
    }

    /// <summary>
    /// Total inset along x. A 100-wide box with Left 8 and Right 12 leaves 80 for content.
    /// </summary>
    public float Horizontal => Left + Right;

    public float Vertical => Top + Bottom;

    /// <summary>
    /// Comparison is exact, so -0f counts as zero but a tiny rounding residue does not.
    /// </summary>
    public bool IsZero => Left == 0f && Top == 0f && Right == 0f && Bottom == 0f;

    /// <summary>Multiplies every edge by <paramref name="factor"/>, for animating padding.</summary>
    public Thickness Scale(float factor) => new(Left * factor, Top * factor, Right * factor, Bottom * factor);

    public static Thickness operator +(Thickness a, Thickness b) =>
        new(a.Left + b.Left, a.Top + b.Top, a.Right + b.Right, a.Bottom + b.Bottom);

    /// <summary>
    /// Lets a float be passed wherever a Thickness is expected, so a padding of 8 means 8 on every
    /// edge.
    /// </summary>
    public static implicit operator Thickness(float uniform) => new(uniform);

    /// <summary>
    /// Exact float equality means NaN edges never compare equal, even to themselves.
    /// </summary>
    public bool Equals(Thickness other) =>
        Left == other.Left &&
        Top == other.Top &&
        Right == other.Right &&
        Bottom == other.Bottom;

    public override bool Equals(object? obj) => obj is Thickness other && Equals(other);

    public override int GetHashCode() => System.HashCode.Combine(Left, Top, Right, Bottom);

    public static bool operator ==(Thickness a, Thickness b) => a.Equals(b);

    public static bool operator !=(Thickness a, Thickness b) => !a.Equals(b);

    public override string ToString() => $"({Left}, {Top}, {Right}, {Bottom})";
}

/// <summary>
/// Immutable per-corner radii, with named helpers for the cap shapes that otherwise
/// get spelled out positionally at every call site.
/// </summary>
public readonly struct CornerRadius :
    System.IEquatable<CornerRadius>
{
    public readonly float TopLeft;
    public readonly float TopRight;
    public readonly float BottomRight;
    public readonly float BottomLeft;

    public static readonly CornerRadius Zero = new(0f);

    public CornerRadius(float uniform) : this(uniform, uniform, uniform, uniform) { }

    /// <summary>
    /// Order runs clockwise from top-left, unlike Thickness, which runs left, top, right, bottom.
    /// </summary>
    public CornerRadius(float topLeft, float topRight, float bottomRight, float bottomLeft)
    {
        TopLeft = topLeft;
        TopRight = topRight;
        BottomRight = bottomRight;
        BottomLeft = bottomLeft;
    }

    /// <summary>
    /// Rounds only the two top corners, so Top(6) gives (6, 6, 0, 0).
    /// </summary>
    public static CornerRadius Top(float radius) => new(radius, radius, 0f, 0f);

    public static CornerRadius Bottom(float radius) => new(0f, 0f, radius, radius);

    public static CornerRadius LeftSide(float radius) => new(radius, 0f, 0f, radius);

    public static CornerRadius RightSide(float radius) => new(0f, radius, radius, 0f);

    /// <summary>
    /// Uses &lt;= rather than ==, so negative radii also count as square corners.
    /// </summary>
    public bool IsZero => TopLeft <= 0f && TopRight <= 0f && BottomRight <= 0f && BottomLeft <= 0f;

    public bool IsUniform => TopLeft == TopRight && TopRight == BottomRight && BottomRight == BottomLeft;

    public float Max => MathF.Max(MathF.Max(TopLeft, TopRight), MathF.Max(BottomRight, BottomLeft));

    /// <summary>Clamps every corner to no more than <paramref name="limit"/>, for pills on short surfaces.</summary>
    public CornerRadius Clamp(float limit)
    {
        // A negative limit becomes 0, which flattens every corner instead of producing negative
        // radii.
        limit = limit < 0f ? 0f : limit;
        return new CornerRadius(MathF.Min(TopLeft, limit), MathF.Min(TopRight, limit), MathF.Min(BottomRight, limit), MathF.Min(BottomLeft, limit));
    }

    /// <summary>Grows (positive) or shrinks (negative) every corner, never below zero.</summary>
    public CornerRadius Inflate(float amount) => new(
        MathF.Max(0f, TopLeft + amount), MathF.Max(0f, TopRight + amount),
        MathF.Max(0f, BottomRight + amount), MathF.Max(0f, BottomLeft + amount));

    /// <summary>Builds a rounded rectangle over <paramref name="rect"/>, clamping each corner to fit.</summary>
    public RoundRectF ToRoundRect(RectF rect)
    {
        // Half the shorter side is the largest radius a corner can take. A 100x30 rect caps each
        // corner at 15, so CornerRadius(20) becomes 15 and the shape turns into a pill.
        CornerRadius r = Clamp(MathF.Min(rect.Width, rect.Height) * 0.5f);
        // Each corner becomes a circular arc, with equal x and y radii.
        return RoundRectF.Create(rect,
            new Vector2(r.TopLeft, r.TopLeft), new Vector2(r.TopRight, r.TopRight),
            new Vector2(r.BottomRight, r.BottomRight), new Vector2(r.BottomLeft, r.BottomLeft));
    }

    public static implicit operator CornerRadius(float uniform) => new(uniform);

    public bool Equals(CornerRadius other) =>
        TopLeft == other.TopLeft &&
        TopRight == other.TopRight &&
        BottomRight == other.BottomRight &&
        BottomLeft == other.BottomLeft;

    public override bool Equals(object? obj) => obj is CornerRadius other && Equals(other);

    /// <summary>
    /// Combines the same four fields that Equals compares, so equal values always hash alike.
    /// </summary>
    public override int GetHashCode() => System.HashCode.Combine(TopLeft, TopRight, BottomRight, BottomLeft);

    public static bool operator ==(CornerRadius a, CornerRadius b) => a.Equals(b);

    public static bool operator !=(CornerRadius a, CornerRadius b) => !a.Equals(b);
}
