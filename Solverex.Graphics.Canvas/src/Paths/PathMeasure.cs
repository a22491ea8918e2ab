/*
 * Turns a path into polyline data indexed by arc length, so positions, tangents and sub-paths can
 * be looked up by distance. The constructor flattens the path once through PathFlattener and
 * stores each kept vertex with its running length from the start of the whole path. Every query
 * then binary-searches those running lengths to pick a segment and interpolates linearly along it.
 * Lengths carry on across contours, so a contour's first vertex repeats the previous contour's
 * final length. The recorded contour start indices let GetSegment turn those boundaries back into
 * moves.
 */
using System;
using System.Collections.Generic;
using System.Numerics;

using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Paths;

/// <summary>
/// Measures and samples arbitrary <see cref="VectorPath"/> geometry.
/// </summary>
public sealed class PathMeasure
{
    /// <summary>
    /// Parallel lists: entry k of _cumulativeLengths is the arc length from the first stored vertex
    /// up to vertex k of _points.
    /// </summary>
    private readonly List<Vector2> _points = new();
    private readonly List<float> _cumulativeLengths = new();
    /// <summary>
    /// Index in _points where each kept contour begins, in ascending order, so GetSegment can
    /// binary-search it.
    /// </summary>
    private readonly List<int> _contourStarts = new();
    private readonly List<float> _contourLengths = new();

    public PathMeasure(VectorPath path, float tolerance = 0.25f)
    {
        if (path == null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        var flattened = new FlattenedPath();
        PathFlattener.Flatten(path, flattened, tolerance);

        for (int i = 0; i < flattened.ContourCount; i++)
        {
            var contour = flattened.GetContour(i);
            if (contour.Length < 2)
            {
                continue;
            }

            _contourStarts.Add(_points.Count);
            // Snapshot of the running total, so the contour's own length can be taken as a
            // difference once its points are added.
            float contourStartLength = TotalLength;

            _points.Add(contour[0]);
            _cumulativeLengths.Add(TotalLength);

            for (int j = 1; j < contour.Length; j++)
            {
                TotalLength += Vector2.Distance(contour[j - 1], contour[j]);
                _points.Add(contour[j]);
                _cumulativeLengths.Add(TotalLength);
            }

            // A closed contour repeats its first vertex to add the closing edge. A unit square
            // flattened to 4 vertices is stored as 5 entries with a contour length of 4.
            if (flattened.IsContourClosed(i))
            {
                TotalLength += Vector2.Distance(contour[contour.Length - 1], contour[0]);
                _points.Add(contour[0]);
                _cumulativeLengths.Add(TotalLength);
            }

            _contourLengths.Add(TotalLength - contourStartLength);
        }
    }

    public float TotalLength { get; private set; }

    public int ContourCount => _contourStarts.Count;

    /// <summary>
    /// Returns the arc length of a flattened contour.
    /// </summary>
    public float GetContourLength(int index)
    {
        if ((uint)index >= (uint)_contourLengths.Count)
        {
            throw new ArgumentOutOfRangeException(nameof(index));
        }

        return _contourLengths[index];
    }

    public (Vector2 position, Vector2 tangent) Evaluate(float distance)
    {
        if (_points.Count == 0)
        {
            return (Vector2.Zero, Vector2.UnitX);
        }

        if (_points.Count == 1)
        {
            return (_points[0], Vector2.UnitX);
        }

        // Out-of-range distances are clamped, so negative values sample the start and values past
        // TotalLength sample the end.
        distance = Math.Clamp(distance, 0f, TotalLength);
        int index = FindSegment(distance);

        float segmentStart = _cumulativeLengths[index];
        float segmentLength = _cumulativeLengths[index + 1] - segmentStart;

        Vector2 p0 = _points[index];
        Vector2 p1 = _points[index + 1];
        Vector2 direction = p1 - p0;

        // Segments no longer than 1e-6 return their start vertex, so there is no division by a
        // near-zero length. The tangent falls back to UnitX when both vertices coincide.
        if (segmentLength <= 1e-6f)
        {
            return (p0, direction.LengthSquared() > 0f ? Vector2.Normalize(direction) : Vector2.UnitX);
        }

        // With cumulative lengths [0, 3, 7] and distance 5, segment 1 is chosen and segmentT = (5
        // - 3) / 4 = 0.5.
        float segmentT = (distance - segmentStart) / segmentLength;
        Vector2 position = Vector2.Lerp(p0, p1, segmentT);
        Vector2 tangent = Vector2.Normalize(direction);

        return (position, tangent);
    }

    public Vector2 GetPosition(float distance)
    {
        return Evaluate(distance).position;
    }

    public Vector2 GetTangent(float distance)
    {
        return Evaluate(distance).tangent;
    }

    /// <summary>
    /// Extracts the portion of the path between two arc-length distances.
    /// Contour boundaries inside the range are preserved as moves.
    /// </summary>
    public VectorPath GetSegment(float startDistance, float endDistance)
    {
        var path = new VectorPath();
        if (_points.Count < 2 || endDistance <= startDistance)
        {
            return path;
        }

        startDistance = Math.Clamp(startDistance, 0f, TotalLength);
        endDistance = Math.Clamp(endDistance, 0f, TotalLength);
        if (endDistance <= startDistance)
        {
            return path;
        }

        int startSegment = FindSegment(startDistance);
        int endSegment = FindSegmentEndingAt(endDistance);

        path.MoveTo(PositionOnSegment(startSegment, startDistance));
        // List.BinarySearch returns the bitwise complement of the insertion index when there is no
        // exact match, so nextContour becomes the first contour starting after startSegment.
        int nextContour = _contourStarts.BinarySearch(startSegment + 1);
        if (nextContour < 0)
        {
            nextContour = ~nextContour;
        }

        for (int i = startSegment + 1; i <= endSegment; i++)
        {
            // A vertex that starts a new contour is reached by a move, so the jump between
            // contours is not drawn as a line.
            if (nextContour < _contourStarts.Count && i == _contourStarts[nextContour])
            {
                path.MoveTo(_points[i]);
                nextContour++;
            }
            else
            {
                path.LineTo(_points[i]);
            }
        }

        path.LineTo(PositionOnSegment(endSegment, endDistance));
        return path;
    }

    private Vector2 PositionOnSegment(int index, float distance)
    {
        float segmentStart = _cumulativeLengths[index];
        float segmentLength = _cumulativeLengths[index + 1] - segmentStart;
        if (segmentLength <= 1e-6f)
        {
            return _points[index];
        }

        return Vector2.Lerp(_points[index], _points[index + 1], (distance - segmentStart) / segmentLength);
    }

    /// <summary>
    /// Returns the largest vertex index whose cumulative length is at most distance, capped at the
    /// last segment. With [0, 3, 7], distance 5 gives 1 and distance 3 also gives 1.
    /// </summary>
    private int FindSegment(float distance)
    {
        int low = 0;
        int high = _cumulativeLengths.Count - 1;
        while (low < high - 1)
        {
            int mid = (low + high) / 2;
            if (_cumulativeLengths[mid] <= distance)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        return Math.Min(low, _points.Count - 2);
    }

    private int FindSegmentEndingAt(float distance)
    {
        int low = 0;
        int high = _cumulativeLengths.Count - 1;
        while (low < high - 1)
        {
            int mid = (low + high) / 2;
            // Strict comparison, so a distance that lands exactly on a vertex picks the segment
            // ending there. With [0, 3, 7], distance 3 gives 0, and GetSegment emits no vertex
            // beyond its end point.
            if (_cumulativeLengths[mid] < distance)
            {
                low = mid;
            }
            else
            {
                high = mid;
            }
        }

        return Math.Min(low, _points.Count - 2);
    }
}
