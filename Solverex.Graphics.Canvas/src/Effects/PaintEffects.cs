/*
 * Defines path effects as an abstract base with factory methods, and implements interval dashing.
 * DashPathEffect normalizes its pattern and phase once in the constructor. Apply flattens the
 * input path into straight-line contours through PathFlattener. DashContour then walks each
 * contour's edges, consuming the pattern as it goes, and emits the on stretches as MoveTo/LineTo
 * subpaths into a new path that keeps the source fill type.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Effects;

/// <summary>A stroke presentation transform applied to a path before it is filled.</summary>
public abstract class PathEffect
{
    /// <summary>Produces the transformed path.</summary>
    public abstract VectorPath Apply(VectorPath path, float flatteningTolerance);

    /// <summary>Creates a dashed stroke with alternating on and off intervals.</summary>
    public static PathEffect CreateDash(ReadOnlySpan<float> intervals, float phase = 0) => new DashPathEffect(intervals, phase);

    /// <summary>Creates a path that rounds its corners.</summary>
    public static PathEffect CreateCorner(float radius) => new CornerPathEffect(radius);

    /// <summary>Applies two effects in sequence.</summary>
    public static PathEffect CreateCompose(PathEffect outer, PathEffect inner) => new ComposePathEffect(outer, inner);
}

/// <summary>Interval on-off dashing with a phase; odd-length patterns are doubled.</summary>
public sealed class DashPathEffect : PathEffect
{
    /// <summary>
    /// Always of even length after construction, so even indices are on intervals and odd indices
    /// are off intervals.
    /// </summary>
    private readonly float[] _intervals;
    private readonly float _phase;
    /// <summary>
    /// Sum of all intervals. It is zero when every interval is zero, which makes Apply return the
    /// path unchanged.
    /// </summary>
    private readonly float _period;

    /// <summary>Creates a dash pattern; odd-length patterns repeat once.</summary>
    public DashPathEffect(ReadOnlySpan<float> intervals, float phase)
    {
        if (intervals.Length == 0)
        {
            throw new ArgumentException("A dash pattern needs at least one interval.", nameof(intervals));
        }

        // An odd pattern is repeated so that on and off keep alternating from one period to the
        // next; for example [1, 2, 3] becomes [1, 2, 3, 1, 2, 3], and [3] becomes [3, 3].
        _intervals = intervals.Length % 2 == 0 ? intervals.ToArray() : DoubleIntervals(intervals);
        float period = 0;
        foreach (float interval in _intervals)
        {
            if (interval < 0)
            {
                throw new ArgumentException("Dash intervals cannot be negative.", nameof(intervals));
            }

            period += interval;
        }

        _period = period;
        // Wraps any phase into [0, period), negative ones included: phase -3 with period 10 gives
        // (-3 % 10 + 10) % 10 = 7.
        _phase = period > 0 ? ((phase % period) + period) % period : 0;
    }

    /// <summary>Gets the normalized alternating on-off interval pattern.</summary>
    public IReadOnlyList<float> Intervals => (float[])_intervals.Clone();

    /// <summary>Gets the normalized pattern phase in [0, period).</summary>
    public float Phase => _phase;

    /// <inheritdoc />
    public override VectorPath Apply(VectorPath path, float flatteningTolerance)
    {
        if (_period <= 0)
        {
            return path;
        }

        // Curves are flattened to polylines within the tolerance, so dashing only has to measure
        // straight edges.
        FlattenedPath flattened = new();
        PathFlattener.Flatten(path, flattened, flatteningTolerance);
        VectorPath result = new() { FillType = path.FillType };
        for (int contourIndex = 0; contourIndex < flattened.ContourCount; contourIndex++)
        {
            ReadOnlySpan<Vector2> points = flattened.GetContour(contourIndex);
            bool closed = flattened.IsContourClosed(contourIndex);
            // A contour of one point has no edge to dash.
            if (points.Length < 2)
            {
                continue;
            }

            DashContour(result, points, closed);
        }

        return result;
    }

    private void DashContour(VectorPath result, ReadOnlySpan<Vector2> points, bool closed)
    {
        // Each contour restarts the pattern at the phase. The loop skips whole intervals the phase
        // covers: for [4, 2] with phase 5, the first on interval of 4 is skipped and 1 of the off
        // interval remains, so the contour begins off.
        int interval = 0;
        float remaining = _intervals[0];
        bool on = true;
        float phase = _phase;
        while (phase > 0)
        {
            if (phase < remaining)
            {
                remaining -= phase;
                break;
            }

            phase -= remaining;
            interval = (interval + 1) % _intervals.Length;
            remaining = _intervals[interval];
            on = !on;
        }

        // True while a dash subpath is open. It lets a dash that crosses a vertex continue with
        // LineTo instead of starting a new subpath.
        bool emitted = false;
        // A closed contour has one more edge, running from the last point back to the first.
        int edges = closed ? points.Length : points.Length - 1;
        for (int edge = 0; edge < edges; edge++)
        {
            Vector2 from = points[edge];
            Vector2 to = points[(edge + 1) % points.Length];
            float length = Vector2.Distance(from, to);
            // Zero-length edges are skipped, which also keeps the Lerp fractions below from
            // dividing by zero.
            if (length <= 0)
            {
                continue;
            }

            for (float consumed = 0; consumed < length;)
            {
                // Each step ends at whichever comes first: the end of the current interval or the
                // end of the edge.
                float step = MathF.Min(remaining, length - consumed);
                Vector2 start = Vector2.Lerp(from, to, consumed / length);
                Vector2 end = Vector2.Lerp(from, to, (consumed + step) / length);
                if (on)
                {
                    if (!emitted)
                    {
                        result.MoveTo(start);
                        emitted = true;
                    }

                    result.LineTo(end);
                }
                else
                {
                    emitted = false;
                }

                consumed += step;
                remaining -= step;
                // The small tolerance absorbs float residue, so an interval used up apart from
                // rounding error advances instead of leaving a sliver step. Zero-length intervals
                // also advance here without consuming any length.
                if (remaining <= 1e-6f)
                {
                    interval = (interval + 1) % _intervals.Length;
                    remaining = _intervals[interval];
                    on = !on;
                    if (!on)
                    {
                        emitted = false;
                    }
                }
            }
        }
    }

    /// <summary>
    /// Used by the constructor for odd patterns; the source is written twice, back to back.
    /// </summary>
    internal static float[] DoubleIntervals(ReadOnlySpan<float> source)
    {
        float[] doubled = new float[source.Length * 2];
        source.CopyTo(doubled);
        source.CopyTo(doubled.AsSpan(source.Length));
        return doubled;
    }
}
