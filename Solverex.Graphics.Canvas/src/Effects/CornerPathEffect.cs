/*
 * Rounds path corners: the input is flattened to polylines, and each contour is rebuilt as
 * straight runs joined by quadratic curves whose control point is the original vertex.
 * RoundContour appends to the path that Apply creates, which keeps contour order and the input
 * fill type.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Effects;

/// <summary>
/// Round every interior corner by replacing each vertex with a quadratic arc.
/// Per-corner radius is clamped to half of the shorter adjacent segment so the
/// arcs never overlap.
/// </summary>
public sealed class CornerPathEffect : PathEffect
{
    private readonly float _radius;

    /// <summary>
    /// A negative radius is clamped to zero, and a zero radius makes Apply return the input path
    /// unchanged.
    /// </summary>
    public CornerPathEffect(float radius) { _radius = MathF.Max(0.0f, radius); }

    public override VectorPath Apply(VectorPath path, float flatteningTolerance)
    {
        if (_radius <= 0.0f) return path;
        var flattened = new FlattenedPath();
        PathFlattener.Flatten(path, flattened, flatteningTolerance);

        var result = new VectorPath { FillType = path.FillType };
        for (int contourIndex = 0; contourIndex < flattened.ContourCount; contourIndex++)
        {
            ReadOnlySpan<Vector2> points = flattened.GetContour(contourIndex);
            bool closed = flattened.IsContourClosed(contourIndex);
            // A two-point contour is copied as a single line; a contour with fewer points is
            // dropped.
            if (points.Length < 3)
            {
                if (points.Length == 2) { result.MoveTo(points[0]); result.LineTo(points[1]); }
                continue;
            }
            RoundContour(result, points, closed);
        }
        return result;
    }

    private void RoundContour(VectorPath result, ReadOnlySpan<Vector2> points, bool closed)
    {
        int pointCount = points.Length;
        bool started = false;
        // An open contour keeps both end points sharp and rounds only its interior vertices, while
        // a closed contour rounds every vertex, with modulo wrapping the neighbour indices.
        int firstVertex = closed ? 0 : 1;
        int lastVertex = closed ? pointCount - 1 : pointCount - 2;
        if (!closed) { result.MoveTo(points[0]); started = true; }
        for (int i = firstVertex; i <= lastVertex; i++)
        {
            Vector2 previous = points[(i - 1 + pointCount) % pointCount];
            Vector2 corner = points[i];
            Vector2 next = points[(i + 1) % pointCount];

            Vector2 incoming = previous - corner;
            Vector2 outgoing = next - corner;
            float incomingLength = incoming.Length();
            float outgoingLength = outgoing.Length();
            // A zero-length neighbour segment would make the division below divide by zero, so
            // that vertex emits nothing.
            if (incomingLength <= 0.0f || outgoingLength <= 0.0f) continue;

            // Example: radius 10 with segments of 6 and 30 gives min(10, 3) = 3.
            float clamped = MathF.Min(_radius, MathF.Min(incomingLength, outgoingLength) / 2.0f);
            Vector2 inflect = corner + (incoming / incomingLength) * clamped;
            Vector2 outflect = corner + (outgoing / outgoingLength) * clamped;

            // The first emitted point opens the contour, and each later one is joined to the
            // previous arc by a straight line.
            if (!started) { result.MoveTo(inflect); started = true; }
            else result.LineTo(inflect);

            result.QuadTo(corner, outflect);
        }

        // Close returns to the first arc's start, and an open contour ends at its real last point.
        if (closed) { result.Close(); return; }
        result.LineTo(points[pointCount - 1]);
    }
}
