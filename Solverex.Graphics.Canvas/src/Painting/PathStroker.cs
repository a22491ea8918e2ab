/*
 * Turns a path into a filled outline that paints its stroke: the path is flattened into polylines,
 * and each contour is covered by overlapping closed pieces. These are one rectangle per segment,
 * one join piece per joined vertex, caps at open ends, and a dot or square for a single-point
 * contour. The pieces are never merged or clipped; the outline uses the winding fill type and
 * every piece is emitted with the same negative signed area, so coverage adds wherever pieces
 * overlap. Points are deduplicated before any piece is built, because caps and joins normalize
 * segment directions.
 */
using System;
using System.Linq;
using System.Numerics;
using Solverex.Graphics.Canvas.Paths;

namespace Solverex.Graphics.Canvas.Painting
{
    public static class PathStroker
    {
        /// <summary>
        /// Sixteen facets per full disc, used for round joins, round caps and single-point dots.
        /// </summary>
        private const int RoundSegmentsPerQuarterTurn = 4;
        /// <summary>
        /// Bound on the cross product of two unit directions, which is the sine of the turn; below
        /// it, with a positive dot product, a vertex counts as straight and gets no join.
        /// </summary>
        private const float CollinearEpsilon = 0.0001f;

        /// <summary>
        /// A non-positive width yields an empty outline; otherwise the radius is half the width,
        /// and each flattened contour is stroked independently into the same outline.
        /// </summary>
        public static VectorPath CreateStrokeOutline(
            VectorPath path,
            float strokeWidth,
            StrokeCap cap,
            StrokeJoin join,
            float miterLimit,
            float flatteningTolerance = 0.25f)
        {
            if (path is null)
            {
                throw new ArgumentNullException(nameof(path));
            }

            // Winding fill is what lets overlapping pieces add up; under even-odd, an area covered
            // by two pieces would be left unfilled.
            var outline = new VectorPath { FillType = PathFillType.Winding };
            if (strokeWidth <= 0)
            {
                return outline;
            }

            var flattened = new FlattenedPath();
            PathFlattener.Flatten(path, flattened, flatteningTolerance);
            float radius = strokeWidth / 2;

            for (int contour = 0; contour < flattened.ContourCount; contour++)
            {
                StrokeContour(outline, flattened.GetContour(contour), flattened.IsContourClosed(contour),
                    radius, cap, join, miterLimit);
            }

            return outline;
        }

        private static void StrokeContour(
            VectorPath outline,
            ReadOnlySpan<Vector2> rawPoints,
            bool closed,
            float radius,
            StrokeCap cap,
            StrokeJoin join,
            float miterLimit)
        {
            var points = Deduplicate(rawPoints, closed, out int count);
            if (count == 0)
            {
                return;
            }

            // A contour that collapses to one point has no direction, so it becomes a dot or a
            // square depending on the cap, and nothing for any other cap.
            if (count == 1)
            {
                AppendDegenerateContour(outline, points[0], radius, cap);
                return;
            }

            // A closed contour also gets the segment from the last point back to the first through
            // the modulo; for example, 4 points give 4 segments when closed and 3 when open.
            int segmentCount = closed ? count : count - 1;
            for (int segment = 0; segment < segmentCount; segment++)
            {
                AppendSegmentQuad(outline, points[segment], points[(segment + 1) % count], radius);
            }

            // Closed contours join at every vertex, with vertex 0 taking the last point as its
            // predecessor; open contours join only vertices 1 through count-2, so an open contour
            // of 2 points gets no joins.
            int firstJoin = closed ? 0 : 1;
            int lastJoin = closed ? count - 1 : count - 2;
            for (int joinIndex = firstJoin; joinIndex <= lastJoin; joinIndex++)
            {
                var previous = points[(joinIndex - 1 + count) % count];
                var vertex = points[joinIndex];
                var next = points[(joinIndex + 1) % count];
                AppendJoin(outline, previous, vertex, next, radius, join, miterLimit);
            }

            if (!closed)
            {
                // Each outward direction points from the neighbouring point to the end point, away
                // from the line; deduplication makes the two points differ, so the normalized
                // vector is non-zero.
                AppendCap(outline, points[0], Vector2.Normalize(points[0] - points[1]), radius, cap);
                AppendCap(outline, points[count - 1], Vector2.Normalize(points[count - 1] - points[count - 2]), radius, cap);
            }
        }

        // Repeated points would produce zero-length segments, whose direction
        // cannot be normalized for caps and joins.
        private static Vector2[] Deduplicate(ReadOnlySpan<Vector2> source, bool closed, out int count)
        {
            // The array is sized to the input, and only its first count entries are valid. A point
            // is kept only if it differs from the last kept one, so equal points with another
            // point between them both survive.
            var points = new Vector2[source.Length];
            count = 0;
            foreach (var point in source)
            {
                if (count == 0 || !NearlyEqual(points[count - 1], point))
                {
                    points[count++] = point;
                }
            }

            // A closed contour whose last point repeats the first would otherwise get a
            // zero-length closing segment.
            if (closed && count > 1 && NearlyEqual(points[count - 1], points[0]))
            {
                count--;
            }

            return points;
        }

        /// <summary>
        /// Component-wise absolute tolerance of 1e-6 in path units, not scaled by the size of the
        /// coordinates.
        /// </summary>
        private static bool NearlyEqual(Vector2 a, Vector2 b)
        {
            return MathF.Abs(a.X - b.X) < 1e-6f && MathF.Abs(a.Y - b.Y) < 1e-6f;
        }

        private static void AppendSegmentQuad(VectorPath outline, Vector2 from, Vector2 to, float radius)
        {
            var delta = to - from;
            float length = delta.Length();
            if (length <= 0)
            {
                return;
            }

            delta /= length;
            // Left normal scaled to the radius. For a segment from (0,0) to (10,0) with radius 2,
            // the corners are (0,2), (10,2), (10,-2) and (0,-2), with a doubled signed area of
            // -80, the same orientation AppendPolygon produces.
            var normal = new Vector2(-delta.Y * radius, delta.X * radius);
            outline.MoveTo(from + normal);
            outline.LineTo(to + normal);
            outline.LineTo(to - normal);
            outline.LineTo(from - normal);
            outline.Close();
        }

        private static void AppendJoin(
            VectorPath outline,
            Vector2 previous,
            Vector2 vertex,
            Vector2 next,
            float radius,
            StrokeJoin join,
            float miterLimit)
        {
            var incoming = vertex - previous;
            var outgoing = next - vertex;
            if (incoming.LengthSquared() <= 0 || outgoing.LengthSquared() <= 0)
            {
                return;
            }

            incoming = Vector2.Normalize(incoming);
            outgoing = Vector2.Normalize(outgoing);

            // Cross is the sine and dot the cosine of the turn from incoming to outgoing; dot is
            // clamped so rounding cannot push the half-angle formula out of range.
            float cross = incoming.X * outgoing.Y - incoming.Y * outgoing.X;
            float dot = Math.Clamp(Vector2.Dot(incoming, outgoing), -1f, 1f);
            // Only a straight continuation is skipped; a full reversal, with dot near -1, still
            // gets a join piece.
            if (MathF.Abs(cross) < CollinearEpsilon && dot > 0)
            {
                return; // There is nothing to join.
            }

            // A round join is a whole disc at the vertex, which covers the gap on whichever side
            // it opens.
            if (join == StrokeJoin.Round)
            {
                AppendDisc(outline, vertex, radius);
                return;
            }

            // The corners are taken on the outer side of the bend, where the
            // quads of the adjacent segments leave a gap.
            float side = cross < 0 ? 1 : -1;
            // side is 1 when cross is negative, which picks the left normal; each corner then
            // coincides with a corner of the adjacent segment quad on the outer side of the bend.
            var inNormal = new Vector2(-incoming.Y * radius * side, incoming.X * radius * side);
            var outNormal = new Vector2(-outgoing.Y * radius * side, outgoing.X * radius * side);
            var corner1 = vertex + inNormal;
            var corner2 = vertex + outNormal;

            if (join == StrokeJoin.Miter)
            {
                // miter = 1 / cos(bend / 2), so the distance along the fold to the
                // mitre point is radius / cos(bend / 2).
                float halfCos = MathF.Sqrt(MathF.Max(0, (1 + dot) / 2));
                // halfCos is cos(turn/2) by the half-angle identity. For a right-angle turn, dot
                // is 0, halfCos is about 0.707 and the miter ratio about 1.414, so the mitre is
                // built when miterLimit is at least that; a reversal gives halfCos 0 and falls
                // through to the bevel.
                if (halfCos > 1e-6f && 1 / halfCos <= miterLimit)
                {
                    // The sum of the two outer normals points along the bisector on the outer
                    // side, and the mitre tip lies at radius / halfCos along it.
                    var sum = corner1 + corner2 - 2 * vertex;
                    float sumLength = sum.Length();
                    if (sumLength > 1e-6f)
                    {
                        var mitre = vertex + (sum / sumLength) * (radius / halfCos);
                        AppendPolygon(outline, [vertex, corner1, mitre, corner2]);
                        return;
                    }
                }
            }

            // Bevel, also the fallback when the miter limit is exceeded: a triangle filling the
            // wedge between the two quads.
            AppendPolygon(outline, [vertex, corner1, corner2]);
        }

        /// <summary>
        /// A square cap extends a rectangle of half-width radius outward from the end by radius,
        /// and a round cap adds a disc; any other cap adds nothing and leaves the quad's flat end.
        /// </summary>
        private static void AppendCap(VectorPath outline, Vector2 endPoint, Vector2 outward, float radius, StrokeCap cap)
        {
            switch (cap)
            {
                case StrokeCap.Round:
                    AppendDisc(outline, endPoint, radius);
                    break;
                case StrokeCap.Square:
                    var side = new Vector2(-outward.Y * radius, outward.X * radius);
                    var extension = outward * radius;
                    AppendPolygon(outline, [
                        endPoint + side,
                        endPoint + side + extension,
                        endPoint - side + extension,
                        endPoint - side,
                    ]);
                    break;
                default:
                    break;
            }
        }

        private static void AppendDegenerateContour(VectorPath outline, Vector2 point, float radius, StrokeCap cap)
        {
            switch (cap)
            {
                case StrokeCap.Round:
                    AppendDisc(outline, point, radius);
                    break;
                // With no direction to align to, a square dot is axis-aligned, with sides of 2 *
                // radius.
                case StrokeCap.Square:
                    AppendPolygon(outline, [
                        new Vector2(point.X - radius, point.Y - radius),
                        new Vector2(point.X + radius, point.Y - radius),
                        new Vector2(point.X + radius, point.Y + radius),
                        new Vector2(point.X - radius, point.Y + radius),
                    ]);
                    break;
                default:
                    break;
            }
        }

        // Every piece is emitted with the same orientation so that overlapping
        // pieces add up instead of cancelling under the non-zero fill rule.
        private static void AppendPolygon(VectorPath outline, params Vector2[] points)
        {
            // Fewer than three points, or a zero shoelace area, enclose nothing and are dropped.
            if (points.Length < 3)
            {
                return;
            }

            float doubleArea = 0;
            for (int index = 0; index < points.Length; index++)
            {
                var a = points[index];
                var b = points[(index + 1) % points.Length];
                doubleArea += a.X * b.Y - b.X * a.Y;
            }

            if (doubleArea == 0)
            {
                return;
            }

            // A polygon with positive signed area is emitted in reverse, so every piece ends up
            // with negative area like the quads and discs. For example, (0,0), (1,0), (0,1) has a
            // doubled area of 1 and is emitted as (0,1), (1,0), (0,0).
            bool counterClockwise = doubleArea > 0;
            for (int index = 0; index < points.Length; index++)
            {
                var point = points[counterClockwise ? points.Length - 1 - index : index];
                if (index == 0)
                {
                    outline.MoveTo(point);
                }
                else
                {
                    outline.LineTo(point);
                }
            }

            outline.Close();
        }

        private static void AppendDisc(VectorPath outline, Vector2 center, float radius)
        {
            const int Facets = RoundSegmentsPerQuarterTurn * 4;
            for (int index = 0; index < Facets; index++)
            {
                // Angles step downward from 0, which gives the same negative signed area as the
                // other pieces; index 4 lies at -tau/4, the point (center.X, center.Y - radius).
                // The vertices lie on the circle, so the edges fall slightly inside it.
                float angle = -index * MathF.Tau / Facets;
                var point = new Vector2(center.X + MathF.Cos(angle) * radius, center.Y + MathF.Sin(angle) * radius);
                if (index == 0)
                {
                    outline.MoveTo(point);
                }
                else
                {
                    outline.LineTo(point);
                }
            }

            outline.Close();
        }
    }
}
