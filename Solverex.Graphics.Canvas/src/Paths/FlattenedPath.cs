using System;
using System.Collections.Generic;
using System.Numerics;
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Paths;

/// <summary>
/// One flattened contour: its points and whether it was closed.
/// </summary>
public sealed class PathContour
{
    public IReadOnlyList<Vector2> Points { get; }

    public bool IsClosed { get; }

    internal PathContour(IReadOnlyList<Vector2> points, bool isClosed)
    {
        Points = points;
        IsClosed = isClosed;
    }
}

/// <summary>
/// Line-only geometry produced by <see cref="PathFlattener"/>. Every curve has been
/// replaced by enough vertices to stay within the requested tolerance, so consumers
/// can work with straight segments only.
/// </summary>
/// <remarks>
/// Contours are stored densely in one backing buffer. <see cref="Points"/> and
/// <see cref="GetContour"/> expose views over that buffer.
/// </remarks>
public sealed class FlattenedPath
{
    /// <summary>
    /// All contours share this one buffer; a contour runs from its start index to the next
    /// contour's start, or to _pointCount for the last one.
    /// </summary>
    private Vector2[] _points = new Vector2[64];
    private int[] _contourStarts = new int[8];
    private bool[] _contourClosed = new bool[8];
    private int _pointCount;
    private int _contourCount;
    /// <summary>
    /// Index of the contour still being built, or -1 when none is open; EndContour and CloseContour
    /// do nothing while it is -1.
    /// </summary>
    private int _currentContourStart = -1;

    /// <summary>
    /// All vertices, in contour order.
    /// </summary>
    public ReadOnlySpan<Vector2> Points => _points.AsSpan(0, _pointCount);

    public int ContourCount => _contourCount;

    /// <summary>
    /// Returns the vertices of one contour, in path order.
    /// </summary>
    public ReadOnlySpan<Vector2> GetContour(int index)
    {
        if ((uint)index >= (uint)_contourCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        int start = _contourStarts[index];
        // Ends are not stored, so the last contour ends at _pointCount; this only holds while
        // _contourStarts stays in ascending order.
        int end = index + 1 < _contourCount ? _contourStarts[index + 1] : _pointCount;
        return _points.AsSpan(start, end - start);
    }

    /// <summary>
    /// Reports whether the contour was explicitly closed with <c>Close</c>.
    /// </summary>
    public bool IsContourClosed(int index)
    {
        if ((uint)index >= (uint)_contourCount)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        return _contourClosed[index];
    }

    public void Clear()
    {
        // Only the counts reset; the buffers keep their grown capacity so a reused instance does
        // not reallocate.
        _pointCount = 0;
        _contourCount = 0;
        _currentContourStart = -1;
    }

    internal void BeginContour(Vector2 start)
    {
        // Starting a contour always finishes the open one first, so it can be dropped if it holds
        // fewer than two points.
        EndContour(closed: false);

        // The start and closed arrays are always resized together because both are indexed by
        // contour.
        if (_contourCount == _contourStarts.Length)
        {
            Array.Resize(ref _contourStarts, _contourStarts.Length * 2);
            Array.Resize(ref _contourClosed, _contourClosed.Length * 2);
        }

        _currentContourStart = _contourCount;
        _contourStarts[_contourCount] = _pointCount;
        _contourClosed[_contourCount] = false;
        _contourCount++;

        AddPoint(start);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    internal void AddPoint(Vector2 point)
    {
        if (_pointCount == _points.Length)
        {
            Array.Resize(ref _points, _points.Length * 2);
        }

        _points[_pointCount++] = point;
    }

    internal void CloseContour()
    {
        if (_currentContourStart >= 0)
        {
            // Only the flag is set; no closing point is appended, so consumers add the closing
            // edge themselves.
            _contourClosed[_currentContourStart] = true;
        }
    }

    internal void EndContour(bool closed)
    {
        if (_currentContourStart < 0)
        {
            return;
        }

        if (closed)
        {
            _contourClosed[_currentContourStart] = true;
        }

        // Drop contours that collapsed to a single point. They would otherwise
        // produce no useful geometry.
        int start = _contourStarts[_currentContourStart];
        // A contour with a single point is removed by rewinding both counts, which is only correct
        // because it is always the last contour in the buffer.
        if (_pointCount - start < 2)
        {
            _pointCount = start;
            _contourCount--;
        }

        _currentContourStart = -1;
    }
}

/// <summary>
/// Converts the compact <see cref="VectorPath"/> representation into straight-line
/// polylines.
/// </summary>
/// <remarks>
/// The output buffer is reused across calls, and an optional transform is applied per
/// vertex instead of building a transformed copy of the path.
/// </remarks>
public static class PathFlattener
{
    /// <summary>
    /// Hard cap on segments per curve. Protects against a near-degenerate curve with a
    /// tiny tolerance asking for an effectively unbounded flattening.
    /// </summary>
    private const int MaxSegmentsPerCurve = 1024;

    /// <summary>
    /// Conic curves are split while their worst-case deviation exceeds the tolerance.
    /// Bounded recursion keeps degenerate weights from blowing up.
    /// </summary>
    private const int MaxConicSplits = 5;

    /// <summary>
    /// Flattens a path into contours of straight-line points.
    /// </summary>
    /// <param name="path">The path to flatten.</param>
    /// <param name="output">Receives the flattened contours. It is cleared first.</param>
    /// <param name="tolerance">
    /// Maximum allowed distance between a flattened curve and its true shape, measured
    /// in the output space. Smaller values produce more points. Values below 0.0001 are
    /// raised to 0.0001.
    /// </param>
    /// <param name="transform">
    /// Optional point transform applied to every control point before flattening, which
    /// keeps the tolerance meaningful in the *output* space.
    /// </param>
    public static void Flatten(
        VectorPath path,
        FlattenedPath output,
        float tolerance = 0.25f,
        Matrix3x3? transform = null)
    {
        // output is cleared before the empty check, so an empty path leaves output with no
        // contours rather than stale data.
        ArgumentNullException.ThrowIfNull(path);
        ArgumentNullException.ThrowIfNull(output);

        output.Clear();
        if (path.IsEmpty)
        {
            return;
        }

        // Keeps the divisions in the segment-count estimates finite; a zero tolerance would divide
        // by zero.
        tolerance = MathF.Max(tolerance, 0.0001f);
        Matrix3x3 matrix = transform ?? Matrix3x3.Identity;
        // Checking identity once lets Map skip the matrix multiply for every vertex.
        bool identity = matrix.IsIdentity;

        VectorPath.PathEnumerator enumerator = path.GetEnumerator();
        bool contourOpen = false;

        while (enumerator.MoveNext())
        {
            VectorPath.PathSegment segment = enumerator.Current;
            switch (segment.Verb)
            {
                case PathVerb.Move:
                    // A path with multiple move verbs produces multiple contours.
                    output.EndContour(closed: false);
                    output.BeginContour(Map(segment.Points[0], matrix, identity));
                    contourOpen = true;
                    break;

                case PathVerb.Line:
                    // A drawing verb with no open contour, for example right after Close, starts a
                    // new contour at the segment's first point.
                    if (!contourOpen)
                    {
                        output.BeginContour(Map(segment.Points[0], matrix, identity));
                        contourOpen = true;
                    }

                    output.AddPoint(Map(segment.Points[1], matrix, identity));
                    break;

                case PathVerb.Quad:
                    if (!contourOpen)
                    {
                        output.BeginContour(Map(segment.Points[0], matrix, identity));
                        contourOpen = true;
                    }

                    AppendQuad(
                        output,
                        Map(segment.Points[0], matrix, identity),
                        Map(segment.Points[1], matrix, identity),
                        Map(segment.Points[2], matrix, identity),
                        tolerance);
                    break;

                case PathVerb.Conic:
                    if (!contourOpen)
                    {
                        output.BeginContour(Map(segment.Points[0], matrix, identity));
                        contourOpen = true;
                    }

                    AppendConic(
                        output,
                        Map(segment.Points[0], matrix, identity),
                        Map(segment.Points[1], matrix, identity),
                        Map(segment.Points[2], matrix, identity),
                        segment.Weight,
                        tolerance);
                    break;

                case PathVerb.Cubic:
                    if (!contourOpen)
                    {
                        output.BeginContour(Map(segment.Points[0], matrix, identity));
                        contourOpen = true;
                    }

                    AppendCubic(
                        output,
                        Map(segment.Points[0], matrix, identity),
                        Map(segment.Points[1], matrix, identity),
                        Map(segment.Points[2], matrix, identity),
                        Map(segment.Points[3], matrix, identity),
                        tolerance);
                    break;

                case PathVerb.Close:
                    // Close ends the contour, so the next drawing verb opens a new contour at its
                    // own start point.
                    output.EndContour(closed: true);
                    contourOpen = false;
                    break;
            }
        }

        // Finishes the last contour so it is kept or dropped by the same two-point rule.
        output.EndContour(closed: false);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static Vector2 Map(Vector2 point, in Matrix3x3 matrix, bool identity)
        => identity ? point : matrix.MapPoint(point);

    /// <summary>
    /// Appends a flattened quadratic curve. Uses a uniform subdivision count derived from
    /// the tolerance rather than recursive refinement.
    /// </summary>
    public static void AppendQuad(FlattenedPath output, Vector2 p0, Vector2 p1, Vector2 p2, float tolerance)
    {
        // The second difference is twice the curve's constant second derivative, so its length
        // bounds how far the curve bows from its chord.
        Vector2 control = p0 - 2f * p1 + p2;
        // Deviation with n uniform steps is about |p0 - 2p1 + p2| / (4n²), so n = sqrt(|d| /
        // 4tol). For |d| = 16 and tol = 0.25 that gives sqrt(16) = 4 segments.
        int segments = SegmentCount(control.Length() / (4f * tolerance));

        // Starts at i = 1 because the start point was already emitted by the previous segment or
        // by BeginContour.
        for (int i = 1; i <= segments; i++)
        {
            float t = (float)i / segments;
            output.AddPoint(EvaluateQuad(p0, p1, p2, t));
        }
    }

    /// <summary>
    /// Appends a flattened cubic curve.
    /// </summary>
    public static void AppendCubic(
        FlattenedPath output,
        Vector2 p0,
        Vector2 p1,
        Vector2 p2,
        Vector2 p3,
        float tolerance)
    {
        Vector2 control0 = p0 - 2f * p1 + p2;
        Vector2 control1 = p1 - 2f * p2 + p3;

        // The larger of the two second differences bounds the cubic's second derivative, so the
        // bow estimate is taken from the worse end.
        float error = MathF.Max(control0.Length(), control1.Length());
        // For |d| = 4 and tol = 0.25 this gives sqrt(3 * 4 / 1) ≈ 3.46, so 4 segments.
        int segments = SegmentCount(3f * error / (4f * tolerance));

        for (int i = 1; i <= segments; i++)
        {
            float t = (float)i / segments;
            output.AddPoint(EvaluateCubic(p0, p1, p2, p3, t));
        }
    }

    /// <summary>
    /// Appends a flattened conic. Conics are split recursively because a single
    /// fixed-step subdivision cannot bound error for weights far from 1.
    /// </summary>
    public static void AppendConic(
        FlattenedPath output,
        Vector2 p0,
        Vector2 p1,
        Vector2 p2,
        float weight,
        float tolerance)
    {
        // The negated comparison also rejects NaN.
        if (!float.IsFinite(weight) || weight <= 0f)
        {
            // A non-finite or non-positive weight degenerates the curve into a line.
            output.AddPoint(p2);
            return;
        }

        // A weight of 1 is exactly a quadratic, so no splitting is needed.
        if (weight == 1f)
        {
            AppendQuad(output, p0, p1, p2, tolerance);
            return;
        }

        // This factor estimates how far the conic departs from its quadratic with the same control
        // points. For w = 3 it gives 2 / 16 = 0.125, and it is zero at w = 1.
        float weightFactor = MathF.Abs(weight - 1f) / (4f * (weight + 1f));
        float initialError = (p0 - 2f * p1 + p2).Length() * weightFactor;

        int splits = 0;
        // Each halving is assumed to quarter the error; at most MaxConicSplits halvings are made,
        // so at most 2^5 = 32 pieces, each flattened as a quadratic.
        while (splits < MaxConicSplits && initialError > tolerance)
        {
            initialError *= 0.25f;
            splits++;
        }

        AppendConicRecursive(output, p0, p1, p2, weight, tolerance, splits);
    }

    private static void AppendConicRecursive(
        FlattenedPath output,
        Vector2 p0,
        Vector2 p1,
        Vector2 p2,
        float weight,
        float tolerance,
        int remainingSplits)
    {
        if (remainingSplits <= 0)
        {
            AppendQuad(output, p0, p1, p2, tolerance);
            return;
        }

        // De Casteljau subdivision of a rational quadratic at t = 0.5.
        float scale = 1f / (1f + weight);
        Vector2 left = (p0 + weight * p1) * scale;
        Vector2 right = (weight * p1 + p2) * scale;
        // The midpoint is the conic value at t = 0.5, which is (p0 + 2w p1 + p2) / (2(1 + w)).
        Vector2 mid = (p0 + 2f * weight * p1 + p2) * (0.5f * scale);

        // Both halves share this weight, and it moves toward 1 with each split; for w = 3 it gives
        // sqrt(2) ≈ 1.41.
        float subWeight = MathF.Sqrt((1f + weight) * 0.5f);

        AppendConicRecursive(output, p0, left, mid, subWeight, tolerance, remainingSplits - 1);
        AppendConicRecursive(output, mid, right, p2, subWeight, tolerance, remainingSplits - 1);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static int SegmentCount(float squaredEstimate)
    {
        // The negated test also catches NaN, so degenerate or non-finite input yields one segment
        // instead of an undefined cast.
        if (!(squaredEstimate > 0f))
        {
            return 1;
        }

        int count = (int)MathF.Ceiling(MathF.Sqrt(squaredEstimate));
        // Caps the output at 1024 points per curve no matter how small the tolerance.
        return Math.Clamp(count, 1, MaxSegmentsPerCurve);
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 EvaluateQuad(Vector2 p0, Vector2 p1, Vector2 p2, float t)
    {
        float u = 1f - t;
        return u * u * p0 + 2f * u * t * p1 + t * t * p2;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 EvaluateCubic(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float u = 1f - t;
        float uu = u * u;
        float uuu = uu * u;
        float tt = t * t;
        float ttt = tt * t;

        return uuu * p0 + 3f * uu * t * p1 + 3f * u * tt * p2 + ttt * p3;
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 EvaluateConic(Vector2 p0, Vector2 p1, Vector2 p2, float weight, float t)
    {
        float u = 1f - t;
        float uu = u * u;
        float tw = 2f * u * t * weight;
        float tt = t * t;

        // With a positive weight and t in [0, 1] the denominator stays positive; a weight of zero
        // or below can make it zero.
        float denominator = uu + tw + tt;
        return (uu * p0 + tw * p1 + tt * p2) / denominator;
    }

    /// <summary>
    /// Tangent (first derivative) of a quadratic at <paramref name="t"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 QuadTangent(Vector2 p0, Vector2 p1, Vector2 p2, float t)
        => 2f * ((1f - t) * (p1 - p0) + t * (p2 - p1));

    /// <summary>
    /// Tangent (first derivative) of a cubic at <paramref name="t"/>.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    public static Vector2 CubicTangent(Vector2 p0, Vector2 p1, Vector2 p2, Vector2 p3, float t)
    {
        float u = 1f - t;
        return 3f * (u * u * (p1 - p0) + 2f * u * t * (p2 - p1) + t * t * (p3 - p2));
    }

    /// <summary>
    /// Flattens a path into a materialised list of points, in contour order.
    /// This convenience API is intended for tests and one-off queries;
    /// performance-sensitive code should reuse a <see cref="FlattenedPath"/>.
    /// </summary>
    public static IEnumerable<Vector2> Flatten(VectorPath path, float tolerance = 0.25f)
    {
        FlattenedPath flattened = new();
        Flatten(path, flattened, tolerance);

        var points = new List<Vector2>(flattened.Points.Length);
        foreach (Vector2 point in flattened.Points)
        {
            points.Add(point);
        }

        return points;
    }

    /// <summary>
    /// Convenience: flattens a path into one <see cref="PathContour"/> per contour,
    /// optionally marking every contour as closed.
    /// </summary>
    public static IEnumerable<PathContour> FlattenContours(VectorPath path, float tolerance = 0.25f, bool closeAll = false)
    {
        FlattenedPath flattened = new();
        Flatten(path, flattened, tolerance);

        var contours = new List<PathContour>(flattened.ContourCount);
        for (int i = 0; i < flattened.ContourCount; i++)
        {
            ReadOnlySpan<Vector2> span = flattened.GetContour(i);
            Vector2[] points = span.ToArray();
            bool closed = closeAll || flattened.IsContourClosed(i);
            contours.Add(new PathContour(points, closed));
        }

        return contours;
    }
}
