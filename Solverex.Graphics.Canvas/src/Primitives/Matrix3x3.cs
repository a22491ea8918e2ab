/*
 * Immutable 3x3 transform for 2D points, with an optional perspective bottom row. Factories build
 * translation, scale, rotation, skew and rect-to-rect matrices, and the pivot overloads fold the
 * pivot into the translation column. Concat multiplies two matrices so that its right-hand operand
 * is applied first, and PreConcat, PostConcat and operator * all route through it. MapPoint,
 * MapPoints and MapRect apply the matrix and skip the homogeneous divide when the bottom row is
 * exactly (0, 0, 1). Invert returns null for a zero or non-finite determinant. Equality compares
 * all nine floats exactly.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;

namespace Solverex.Graphics.Canvas.Primitives;

/// <summary>
/// 3x3 matrix in row-major storage:
///   | scaleX    skewX     transX |
///   | skewY     scaleY    transY |
///   | persp0    persp1    persp2 |
///
/// The bottom row is normally (0, 0, 1) for matrices that don't use perspective.
/// Points are treated as column vectors: pt' = M * pt.
/// </summary>
public readonly struct Matrix3x3 : IEquatable<Matrix3x3>
{
    public readonly float ScaleX;
    public readonly float SkewX;
    public readonly float TransX;
    public readonly float SkewY;
    public readonly float ScaleY;
    public readonly float TransY;
    public readonly float Persp0;
    public readonly float Persp1;
    public readonly float Persp2;

    public Matrix3x3(float scaleX, float skewX, float transX,
                     float skewY, float scaleY, float transY,
                     float persp0, float persp1, float persp2)
    {
        ScaleX = scaleX;
        SkewX = skewX;
        TransX = transX;
        SkewY = skewY;
        ScaleY = scaleY;
        TransY = transY;
        Persp0 = persp0;
        Persp1 = persp1;
        Persp2 = persp2;
    }

    public static Matrix3x3 Identity => new(1, 0, 0, 0, 1, 0, 0, 0, 1);

    public static Matrix3x3 CreateTranslation(float dx, float dy) =>
        new(1, 0, dx, 0, 1, dy, 0, 0, 1);

    public static Matrix3x3 CreateTranslation(Vector2 delta) =>
        CreateTranslation(delta.X, delta.Y);

    public static Matrix3x3 CreateScale(float sx, float sy) =>
        new(sx, 0, 0, 0, sy, 0, 0, 0, 1);

    /// <summary>
    /// The translation column is pivot - s * pivot, so the pivot maps to itself: with sx = 2 and
    /// pivotX = 10, TransX = -10 and x = 10 maps to 2 * 10 - 10 = 10.
    /// </summary>
    public static Matrix3x3 CreateScale(float sx, float sy, float pivotX, float pivotY) =>
        new(sx, 0, pivotX - sx * pivotX,
            0, sy, pivotY - sy * pivotY,
            0, 0, 1);

    /// <summary>
    /// Positive angles turn +X toward +Y: at 90 degrees c = 0 and s = 1, so (1, 0) maps to (0, 1).
    /// </summary>
    public static Matrix3x3 CreateRotationRadians(float radians)
    {
        var c = MathF.Cos(radians);
        var s = MathF.Sin(radians);
        return new Matrix3x3(c, -s, 0, s, c, 0, 0, 0, 1);
    }

    /// <summary>
    /// The translation is pivot - R * pivot, so the pivot stays fixed: tx = px - (c * px - s * py)
    /// and ty = py - (s * px + c * py).
    /// </summary>
    public static Matrix3x3 CreateRotationRadians(float radians, float pivotX, float pivotY)
    {
        var c = MathF.Cos(radians);
        var s = MathF.Sin(radians);
        return new Matrix3x3(
            c, -s, pivotX - c * pivotX + s * pivotY,
            s, c, pivotY - s * pivotX - c * pivotY,
            0, 0, 1);
    }

    /// <summary>
    /// Degrees are converted with PI / 180, so 180 becomes PI.
    /// </summary>
    public static Matrix3x3 CreateRotationDegrees(float degrees) =>
        CreateRotationRadians(degrees * (MathF.PI / 180f));

    public static Matrix3x3 CreateRotationDegrees(float degrees, float pivotX, float pivotY) =>
        CreateRotationRadians(degrees * (MathF.PI / 180f), pivotX, pivotY);

    public static Matrix3x3 CreateSkew(float sx, float sy) =>
        new(1, sx, 0, sy, 1, 0, 0, 0, 1);

    /// <summary>
    /// The translation is pivot - K * pivot: K * pivot has x = px + sx * py, which leaves -sx * py.
    /// </summary>
    public static Matrix3x3 CreateSkew(float sx, float sy, float pivotX, float pivotY) =>
        new(1, sx, -sx * pivotY,
            sy, 1, -sy * pivotX,
            0, 0, 1);

    /// <summary>
    /// Each axis is scaled independently, so aspect ratio is not kept. For example, source
    /// (0,0,10,10) to destination (100,100,120,140) gives sx = 2, sy = 4 and TransX = 100, so the
    /// left edge 0 lands on 100 and the right edge 10 lands on 120.
    /// </summary>
    public static Matrix3x3 CreateRectToRect(RectF source, RectF destination)
    {
        // A zero source extent would divide by zero, so Identity is returned instead.
        if (source.Width == 0 || source.Height == 0)
        {
            return Identity;
        }

        var sx = destination.Width / source.Width;
        var sy = destination.Height / source.Height;
        return new Matrix3x3(
            sx, 0, destination.Left - source.Left * sx,
            0, sy, destination.Top - source.Top * sy,
            0, 0, 1);
    }

    /// <summary>
    /// Matrix3x2 maps row vectors (x' = x*M11 + y*M21 + M31), so its entries are transposed into
    /// this column-vector layout.
    /// </summary>
    public static Matrix3x3 FromAffine(Matrix3x2 m) =>
        new(m.M11, m.M21, m.M31,
            m.M12, m.M22, m.M32,
            0, 0, 1);

    /// <summary>
    /// Exact comparison: any nonzero perspective entry, however small, sends callers down the
    /// divide path.
    /// </summary>
    public bool IsAffine
    {
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        get => Persp0 == 0 && Persp1 == 0 && Persp2 == 1;
    }

    public bool IsTranslationOnly => IsAffine && ScaleX == 1 && ScaleY == 1 && SkewX == 0 && SkewY == 0;

    public bool IsIdentity => IsTranslationOnly && TransX == 0 && TransY == 0;

    /// <summary>
    /// True for pure scale and translate, including negative or zero scale, and for matrices whose
    /// diagonal is zero (axis swaps such as 90-degree rotations). Only these keep axis-aligned
    /// rectangles axis-aligned.
    /// </summary>
    public bool PreservesAxisAlignment
    {
        get
        {
            if (!IsAffine)
            {
                return false;
            }
            if (SkewX == 0 && SkewY == 0)
            {
                return true;
            }
            return ScaleX == 0 && ScaleY == 0;
        }
    }

    /// <summary>
    /// Uses only the upper-left 2x2 and ignores the perspective row, so Invert relies on it only
    /// for affine matrices.
    /// </summary>
    public float Determinant => ScaleX * ScaleY - SkewX * SkewY;

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector2 MapPoint(Vector2 point) => MapPoint(point.X, point.Y);

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public Vector2 MapPoint(float x, float y)
    {
        var tx = ScaleX * x + SkewX * y + TransX;
        var ty = SkewY * x + ScaleY * y + TransY;
        // Affine matrices have w = 1, so the divide is skipped.
        if (IsAffine)
        {
            return new Vector2(tx, ty);
        }
        var w = Persp0 * x + Persp1 * y + Persp2;
        // A point with w = 0 lies at infinity; the undivided coordinates are returned rather than
        // infinities.
        if (w == 0)
        {
            return new Vector2(tx, ty);
        }
        var inv = 1f / w;
        return new Vector2(tx * inv, ty * inv);
    }

    /// <summary>
    /// Translation and perspective are ignored, so this suits offsets and directions rather than
    /// positions.
    /// </summary>
    public Vector2 MapVector(Vector2 vector) =>
        new(ScaleX * vector.X + SkewX * vector.Y, SkewY * vector.X + ScaleY * vector.Y);

    /// <summary>
    /// Overwrites the span in place.
    /// </summary>
    public void MapPoints(Span<Vector2> points)
    {
        // Specialized fast path for affine: skip the homogeneous divide.
        if (IsAffine)
        {
            for (var i = 0; i < points.Length; i++)
            {
                var p = points[i];
                points[i] = new Vector2(
                    ScaleX * p.X + SkewX * p.Y + TransX,
                    SkewY * p.X + ScaleY * p.Y + TransY);
            }
            return;
        }
        for (var i = 0; i < points.Length; i++)
        {
            points[i] = MapPoint(points[i]);
        }
    }

    /// <summary>
    /// Maps the four corners and returns their bounding box, which is larger than the transformed
    /// shape under rotation. A 45-degree rotation of (0,0,1,1) gives about (-0.707, 0, 0.707,
    /// 1.414). An empty input returns Empty without being mapped.
    /// </summary>
    public RectF MapRect(RectF rect)
    {
        if (rect.IsEmpty)
        {
            return RectF.Empty;
        }
        var p0 = MapPoint(rect.Left, rect.Top);
        var p1 = MapPoint(rect.Right, rect.Top);
        var p2 = MapPoint(rect.Right, rect.Bottom);
        var p3 = MapPoint(rect.Left, rect.Bottom);
        var left = MathF.Min(MathF.Min(p0.X, p1.X), MathF.Min(p2.X, p3.X));
        var top = MathF.Min(MathF.Min(p0.Y, p1.Y), MathF.Min(p2.Y, p3.Y));
        var right = MathF.Max(MathF.Max(p0.X, p1.X), MathF.Max(p2.X, p3.X));
        var bottom = MathF.Max(MathF.Max(p0.Y, p1.Y), MathF.Max(p2.Y, p3.Y));
        return new RectF(left, top, right, bottom);
    }

    /// <summary>
    /// Returns the larger of the lengths of the mapped unit X and unit Y vectors (the column
    /// lengths of the 2x2). A scale of (3, 2), rotated or not, gives 3. Perspective is ignored.
    /// </summary>
    public float GetMaxScale()
    {
        var x = MathF.Sqrt(ScaleX * ScaleX + SkewY * SkewY);
        var y = MathF.Sqrt(SkewX * SkewX + ScaleY * ScaleY);
        return MathF.Max(x, y);
    }

    /// <summary>
    /// Skia `SkMatrix::Concat(second, first)` — produces a composite where first
    /// is applied first, then second: result = second · first in column-vector form.
    /// Equivalent to `second * first` operator.
    /// </summary>
    public static Matrix3x3 Concat(Matrix3x3 second, Matrix3x3 first) =>
        new(
            second.ScaleX * first.ScaleX + second.SkewX * first.SkewY + second.TransX * first.Persp0,
            second.ScaleX * first.SkewX + second.SkewX * first.ScaleY + second.TransX * first.Persp1,
            second.ScaleX * first.TransX + second.SkewX * first.TransY + second.TransX * first.Persp2,
            second.SkewY * first.ScaleX + second.ScaleY * first.SkewY + second.TransY * first.Persp0,
            second.SkewY * first.SkewX + second.ScaleY * first.ScaleY + second.TransY * first.Persp1,
            second.SkewY * first.TransX + second.ScaleY * first.TransY + second.TransY * first.Persp2,
            second.Persp0 * first.ScaleX + second.Persp1 * first.SkewY + second.Persp2 * first.Persp0,
            second.Persp0 * first.SkewX + second.Persp1 * first.ScaleY + second.Persp2 * first.Persp1,
            second.Persp0 * first.TransX + second.Persp1 * first.TransY + second.Persp2 * first.Persp2);

    /// <summary>
    /// Here inner is applied to points first and this second, so m.PreConcat(translation)
    /// translates and then applies m.
    /// </summary>
    public Matrix3x3 PreConcat(Matrix3x3 inner) => Concat(this, inner);

    /// <summary>
    /// Here this is applied first and outer second.
    /// </summary>
    public Matrix3x3 PostConcat(Matrix3x3 outer) => Concat(outer, this);

    /// <summary>
    /// In a * b, b is applied to points first.
    /// </summary>
    public static Matrix3x3 operator *(Matrix3x3 second, Matrix3x3 first) => Concat(second, first);

    /// <summary>
    /// The affine branch uses the closed form: the inverse 2x2 is the adjugate divided by the
    /// determinant, and the inverse translation is that inverse 2x2 times -t. For a translation by
    /// (5, 3), det = 1 and the result translates by (-5, -3). A NaN or overflowed determinant also
    /// yields null.
    /// </summary>
    public Matrix3x3? Invert()
    {
        if (IsAffine)
        {
            var det = Determinant;
            if (det == 0 || !float.IsFinite(det))
            {
                return null;
            }
            var invDet = 1f / det;
            var sx = ScaleY * invDet;
            var kx = -SkewX * invDet;
            var ky = -SkewY * invDet;
            var sy = ScaleX * invDet;
            var tx = -(sx * TransX + kx * TransY);
            var ty = -(ky * TransX + sy * TransY);
            return new Matrix3x3(sx, kx, tx, ky, sy, ty, 0, 0, 1);
        }

        // General 3x3 inverse via cofactors.
        var a = ScaleY * Persp2 - TransY * Persp1;
        var b = TransY * Persp0 - SkewY * Persp2;
        var c = SkewY * Persp1 - ScaleY * Persp0;
        // The determinant is expanded along the first row. Its cofactors a, b and c become the
        // first column of the inverse (sx3, ky3, p0), because the inverse is the transposed
        // cofactor matrix divided by det3.
        var det3 = ScaleX * a + SkewX * b + TransX * c;
        if (det3 == 0 || !float.IsFinite(det3))
        {
            return null;
        }
        var invDet3 = 1f / det3;
        var sx3 = a * invDet3;
        var kx3 = (TransX * Persp1 - SkewX * Persp2) * invDet3;
        var tx3 = (SkewX * TransY - TransX * ScaleY) * invDet3;
        var ky3 = b * invDet3;
        var sy3 = (ScaleX * Persp2 - TransX * Persp0) * invDet3;
        var ty3 = (TransX * SkewY - ScaleX * TransY) * invDet3;
        var p0 = c * invDet3;
        var p1 = (SkewX * Persp0 - ScaleX * Persp1) * invDet3;
        // The bottom-right entry is the 2x2 determinant of the linear part divided by det3.
        var p2 = (ScaleX * ScaleY - SkewX * SkewY) * invDet3;
        return new Matrix3x3(sx3, kx3, tx3, ky3, sy3, ty3, p0, p1, p2);
    }

    /// <summary>
    /// Exact float comparison with no tolerance, so a matrix containing NaN is not equal to itself.
    /// </summary>
    public bool Equals(Matrix3x3 other) =>
        ScaleX == other.ScaleX && SkewX == other.SkewX && TransX == other.TransX &&
        SkewY == other.SkewY && ScaleY == other.ScaleY && TransY == other.TransY &&
        Persp0 == other.Persp0 && Persp1 == other.Persp1 && Persp2 == other.Persp2;

    public override bool Equals(object? obj) => obj is Matrix3x3 other && Equals(other);

    public override int GetHashCode()
    {
        var hash = new HashCode();
        hash.Add(ScaleX);
        hash.Add(SkewX);
        hash.Add(TransX);
        hash.Add(SkewY);
        hash.Add(ScaleY);
        hash.Add(TransY);
        hash.Add(Persp0);
        hash.Add(Persp1);
        hash.Add(Persp2);
        return hash.ToHashCode();
    }

    public static bool operator ==(Matrix3x3 a, Matrix3x3 b) => a.Equals(b);

    public static bool operator !=(Matrix3x3 a, Matrix3x3 b) => !a.Equals(b);

    /// <summary>
    /// Rows are separated by semicolons in storage order.
    /// </summary>
    public override string ToString() =>
        $"[{ScaleX} {SkewX} {TransX}; {SkewY} {ScaleY} {TransY}; {Persp0} {Persp1} {Persp2}]";
}
