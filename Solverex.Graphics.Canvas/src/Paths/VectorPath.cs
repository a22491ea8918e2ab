/*
 * Stores a 2D vector path as three growable parallel arrays (verbs, points and conic weights),
 * each with its own used count, and offers builder methods that append to them. Every append goes
 * through AddVerb, AddPoint or AddWeight, which grow storage as needed, and the first two also
 * invalidate the cached bounds. The _needsMoveTo flag and _contourStartPointIndex track the open
 * contour, so drawing after Close or on an empty path first inserts an implicit MoveTo at
 * CurrentPoint. Arcs, ovals and rounded corners are all reduced to conic segments. PathEnumerator
 * replays the stored data segment by segment, and Contains flattens the path and counts ray
 * crossings.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Paths;

public sealed class VectorPath
{
    /// <summary>
    /// One segment as yielded by the enumerator; Points begins with the pen position before the
    /// verb, followed by the verb's own stored points.
    /// </summary>
    public readonly ref struct PathSegment
    {
        public readonly PathVerb Verb;
        /// <summary>
        /// Views the enumerator's shared scratch array, so the contents are overwritten by the next
        /// MoveNext call and must be copied if kept.
        /// </summary>
        public readonly ReadOnlySpan<Vector2> Points;
        /// <summary>
        /// Holds the conic weight for Conic segments and 0 for every other verb.
        /// </summary>
        public readonly float Weight;

        internal PathSegment(PathVerb verb, ReadOnlySpan<Vector2> points, float weight)
        {
            Verb = verb;
            Points = points;
            Weight = weight;
        }
    }

    /// <summary>
    /// Walks verbs in order while keeping separate cursors into the point and weight arrays, which
    /// advance only by what each verb consumed.
    /// </summary>
    public ref struct PathEnumerator
    {
        private readonly VectorPath _path;
        /// <summary>
        /// Four slots are enough for the largest segment, a cubic: the current point plus three
        /// stored points.
        /// </summary>
        private readonly Vector2[] _scratch;
        private int _verbIndex;
        private int _pointIndex;
        private int _weightIndex;
        private Vector2 _currentPoint;
        /// <summary>
        /// Remembered at each Move so that Close can emit an edge back to it and reset the pen
        /// there.
        /// </summary>
        private Vector2 _contourStart;
        private PathSegment _current;

        internal PathEnumerator(VectorPath path)
        {
            _path = path;
            _scratch = new Vector2[4];
            _verbIndex = 0;
            _pointIndex = 0;
            _weightIndex = 0;
            _currentPoint = Vector2.Zero;
            _contourStart = Vector2.Zero;
            _current = default;
        }

        public PathSegment Current => _current;

        public bool MoveNext()
        {
            if (_verbIndex >= _path._verbCount) return false;
            PathVerb verb = _path._verbs[_verbIndex++];
            // The table gives how many stored points the verb owns; the Move and Close cases below
            // do not use it.
            int pointCount = PathVerbInfo.PointCount[(byte)verb];
            switch (verb)
            {
                case PathVerb.Move:
                    _currentPoint = _path._points[_pointIndex++];
                    _contourStart = _currentPoint;
                    _scratch[0] = _currentPoint;
                    _current = new PathSegment(verb, _scratch.AsSpan(0, 1), 0f);
                    break;
                // Close reads no stored points and yields the closing edge from the pen to the
                // contour start, e.g. pen (10,5) with start (0,0) gives points [(10,5),(0,0)].
                case PathVerb.Close:
                    _scratch[0] = _currentPoint;
                    _scratch[1] = _contourStart;
                    _current = new PathSegment(verb, _scratch.AsSpan(0, 2), 0f);
                    _currentPoint = _contourStart;
                    break;
                default:
                    // Slot 0 holds the pen, so a Line yields 2 points, a Quad 3 and a Cubic 4, and
                    // the last slot becomes the new pen.
                    _scratch[0] = _currentPoint;
                    for (int i = 0; i < pointCount; i++) _scratch[i + 1] = _path._points[_pointIndex + i];
                    _pointIndex += pointCount;
                    // Weights are stored only for Conic verbs, so the weight cursor advances only
                    // here.
                    float weight = verb == PathVerb.Conic ? _path._weights[_weightIndex++] : 0f;
                    _currentPoint = _scratch[pointCount];
                    _current = new PathSegment(verb, _scratch.AsSpan(0, pointCount + 1), weight);
                    break;
            }
            return true;
        }
    }

    /// <summary>
    /// Index into _points of the Move point for the open contour; -1 until the first MoveTo, and
    /// used by CurrentPoint after a Close.
    /// </summary>
    private int _contourStartPointIndex = -1;
    private PathVerb[] _verbs;
    private Vector2[] _points;
    private float[] _weights;
    private int _verbCount;
    private int _pointCount;
    private int _weightCount;
    private RectF _cachedBounds;
    private bool _boundsValid;
    /// <summary>
    /// True when the next drawing verb must start a new contour; set initially, by Close and by
    /// Reset.
    /// </summary>
    private bool _needsMoveTo = true;

    public VectorPath()
    {
        _verbs = Array.Empty<PathVerb>();
        _points = Array.Empty<Vector2>();
        _weights = Array.Empty<float>();
    }

    public VectorPath(int expectedVerbs, int expectedPoints)
    {
        // Preallocates capacity only; counts stay at zero, so the path is still empty.
        _verbs = expectedVerbs > 0 ? new PathVerb[expectedVerbs] : Array.Empty<PathVerb>();
        _points = expectedPoints > 0 ? new Vector2[expectedPoints] : Array.Empty<Vector2>();
        _weights = Array.Empty<float>();
    }

    /// <summary>
    /// Deep copy trimmed to the used lengths, so spare capacity in the source is not carried over
    /// and later edits to either path stay independent.
    /// </summary>
    public VectorPath(VectorPath source)
    {
        if (source == null) throw new ArgumentNullException(nameof(source));
        _verbs = source._verbCount > 0 ? source._verbs.AsSpan(0, source._verbCount).ToArray() : Array.Empty<PathVerb>();
        _points = source._pointCount > 0 ? source._points.AsSpan(0, source._pointCount).ToArray() : Array.Empty<Vector2>();
        _weights = source._weightCount > 0 ? source._weights.AsSpan(0, source._weightCount).ToArray() : Array.Empty<float>();
        _verbCount = source._verbCount;
        _pointCount = source._pointCount;
        _weightCount = source._weightCount;
        FillType = source.FillType;
        _cachedBounds = source._cachedBounds;
        _boundsValid = source._boundsValid;
        _contourStartPointIndex = source._contourStartPointIndex;
        _needsMoveTo = source._needsMoveTo;
    }

    public PathFillType FillType { get; set; }
    /// <summary>
    /// True for the two inverse fill types; Contains uses it to flip its answer, including for
    /// points outside the bounds.
    /// </summary>
    public bool IsInverseFillType => FillType is PathFillType.InverseWinding or PathFillType.InverseEvenOdd;
    /// <summary>
    /// Maps each inverse type to its non-inverse counterpart so Contains can choose between the
    /// even-odd and nonzero rules.
    /// </summary>
    public PathFillType ResolvedFillType => FillType switch { PathFillType.InverseWinding => PathFillType.Winding, PathFillType.InverseEvenOdd => PathFillType.EvenOdd, _ => FillType };
    public int VerbCount => _verbCount;
    public int PointCount => _pointCount;
    public bool IsEmpty => _verbCount == 0;
    public ReadOnlySpan<PathVerb> Verbs => _verbs.AsSpan(0, _verbCount);
    public ReadOnlySpan<Vector2> Points => _points.AsSpan(0, _pointCount);
    public ReadOnlySpan<float> Weights => _weights.AsSpan(0, _weightCount);
    /// <summary>
    /// Null on an empty path; otherwise the last stored point, which after a Close is not
    /// necessarily the pen position CurrentPoint reports.
    /// </summary>
    public Vector2? LastPoint => _pointCount > 0 ? _points[_pointCount - 1] : null;

    /// <summary>
    /// Box of all stored points including control points, so it can be larger than the drawn curve;
    /// GetTightBounds flattens the path instead. The result is cached until the next append or
    /// edit.
    /// </summary>
    public RectF Bounds
    {
        get
        {
            if (!_boundsValid)
            {
                RectF bounds = RectF.Empty;
                if (_pointCount > 0)
                {
                    float left = float.PositiveInfinity, top = float.PositiveInfinity, right = float.NegativeInfinity, bottom = float.NegativeInfinity;
                    for (int i = 0; i < _pointCount; i++)
                    {
                        Vector2 point = _points[i];
                        if (point.X < left) left = point.X;
                        if (point.Y < top) top = point.Y;
                        if (point.X > right) right = point.X;
                        if (point.Y > bottom) bottom = point.Y;
                    }
                    bounds = new RectF(left, top, right, bottom);
                }
                _cachedBounds = bounds;
                _boundsValid = true;
            }
            return _cachedBounds;
        }
    }

    /// <summary>
    /// Clears counts but keeps the arrays for reuse; FillType also returns to Winding.
    /// </summary>
    public VectorPath Reset()
    {
        _verbCount = 0;
        _pointCount = 0;
        _weightCount = 0;
        _boundsValid = false;
        _contourStartPointIndex = -1;
        _needsMoveTo = true;
        FillType = PathFillType.Winding;
        return this;
    }

    /// <summary>
    /// Like Reset, but also releases the storage so the next append reallocates from empty.
    /// </summary>
    public VectorPath Rewind()
    {
        Reset();
        _verbs = Array.Empty<PathVerb>();
        _points = Array.Empty<Vector2>();
        _weights = Array.Empty<float>();
        return this;
    }

    public VectorPath MoveTo(float x, float y) => MoveTo(new Vector2(x, y));
    /// <summary>
    /// Records the Move point's index before adding it so that CurrentPoint can return to it after
    /// a later Close.
    /// </summary>
    public VectorPath MoveTo(Vector2 point)
    {
        AddVerb(PathVerb.Move);
        _contourStartPointIndex = _pointCount;
        AddPoint(point);
        _needsMoveTo = false;
        return this;
    }

    /// <summary>
    /// Relative to CurrentPoint, which is the contour start right after a Close and (0,0) on an
    /// empty path.
    /// </summary>
    public VectorPath RelativeMoveTo(float dx, float dy) => MoveTo(CurrentPoint + new Vector2(dx, dy));
    public VectorPath LineTo(float x, float y) => LineTo(new Vector2(x, y));
    public VectorPath LineTo(Vector2 point)
    {
        // Also inserts MoveTo(CurrentPoint) when no contour is open, so LineTo after Close
        // restarts at the old contour's start point.
        EnsureContourStarted();
        AddVerb(PathVerb.Line);
        AddPoint(point);
        return this;
    }

    public VectorPath RelativeLineTo(float dx, float dy) => LineTo(CurrentPoint + new Vector2(dx, dy));
    public VectorPath QuadTo(float controlX, float controlY, float x, float y) => QuadTo(new Vector2(controlX, controlY), new Vector2(x, y));
    public VectorPath QuadTo(Vector2 control, Vector2 point)
    {
        EnsureContourStarted();
        AddVerb(PathVerb.Quad);
        AddPoint(control);
        AddPoint(point);
        return this;
    }

    public VectorPath RelativeQuadTo(float dcx, float dcy, float dx, float dy)
    {
        Vector2 current = CurrentPoint;
        return QuadTo(current + new Vector2(dcx, dcy), current + new Vector2(dx, dy));
    }

    /// <summary>
    /// Degenerate weights fall back to simpler verbs: a non-finite or non-positive weight draws a
    /// straight line to the end point, and weight 1 is stored as a plain quadratic with no weight
    /// entry.
    /// </summary>
    public VectorPath ConicTo(Vector2 control, Vector2 point, float weight)
    {
        if (!float.IsFinite(weight) || weight <= 0)
            return LineTo(point);
        if (weight == 1)
            return QuadTo(control, point);
        EnsureContourStarted();
        AddVerb(PathVerb.Conic);
        AddPoint(control);
        AddPoint(point);
        AddWeight(weight);
        return this;
    }

    public VectorPath ConicTo(float controlX, float controlY, float x, float y, float weight) => ConicTo(new Vector2(controlX, controlY), new Vector2(x, y), weight);
    public VectorPath CubicTo(float control1X, float control1Y, float control2X, float control2Y, float x, float y) => CubicTo(new Vector2(control1X, control1Y), new Vector2(control2X, control2Y), new Vector2(x, y));
    public VectorPath CubicTo(Vector2 control1, Vector2 control2, Vector2 point)
    {
        EnsureContourStarted();
        AddVerb(PathVerb.Cubic);
        AddPoint(control1);
        AddPoint(control2);
        AddPoint(point);
        return this;
    }

    public VectorPath RelativeCubicTo(float dc1x, float dc1y, float dc2x, float dc2y, float dx, float dy)
    {
        Vector2 current = CurrentPoint;
        return CubicTo(current + new Vector2(dc1x, dc1y), current + new Vector2(dc2x, dc2y), current + new Vector2(dx, dy));
    }

    /// <summary>
    /// Adds nothing to an empty path or after another Close, so repeated calls leave a single Close
    /// verb.
    /// </summary>
    public VectorPath Close()
    {
        if (_verbCount > 0 && _verbs[_verbCount - 1] != PathVerb.Close)
        {
            AddVerb(PathVerb.Close);
            _needsMoveTo = true;
        }
        return this;
    }

    /// <summary>
    /// Falls back to the contour start after a Close so relative commands continue from where the
    /// closing edge ended; on an empty path it is (0,0).
    /// </summary>
    public Vector2 CurrentPoint
    {
        get
        {
            if (_pointCount == 0) return Vector2.Zero;
            if (_needsMoveTo && _contourStartPointIndex >= 0) return _points[_contourStartPointIndex];
            return _points[_pointCount - 1];
        }
    }

    /// <summary>
    /// A zero sweep only positions the pen at the start angle; otherwise the pen is connected to
    /// the arc start by a new contour (if forced or needed) or by a line.
    /// </summary>
    public VectorPath ArcTo(RectF oval, float startAngleDegrees, float sweepAngleDegrees, bool forceMoveTo)
    {
        if (oval.IsEmpty) return this;
        if (sweepAngleDegrees == 0)
        {
            Vector2 start = PointOnOval(oval, startAngleDegrees);
            if (forceMoveTo || _needsMoveTo) MoveTo(start); else LineTo(start);
            return this;
        }

        Vector2 first = PointOnOval(oval, startAngleDegrees);
        if (forceMoveTo || _needsMoveTo) MoveTo(first); else LineTo(first);
        AppendArcSegments(oval, startAngleDegrees, sweepAngleDegrees);
        return this;
    }

    /// <summary>
    /// Rounds the corner at corner between the incoming edge from the pen and the outgoing edge
    /// toward next, drawing a line to the first tangent point and then a conic to the second.
    /// </summary>
    public VectorPath ArcTo(Vector2 corner, Vector2 next, float radius)
    {
        EnsureContourStarted();
        Vector2 current = CurrentPoint;
        // A zero radius or a coincident point leaves no defined corner angle, so the corner is
        // drawn as a sharp line.
        if (radius <= 0 || current == corner || corner == next) return LineTo(corner);

        Vector2 toCurrent = Vector2.Normalize(current - corner);
        Vector2 toNext = Vector2.Normalize(next - corner);
        float angle = MathF.Acos(Math.Clamp(Vector2.Dot(toCurrent, toNext), -1f, 1f));
        // Nearly parallel or opposite edges would give an infinite or zero tangent length, so a
        // sharp line is used instead.
        if (angle < 0.0001f || MathF.PI - angle < 0.0001f) return LineTo(corner);

        // Distance from the corner to each tangent point; e.g. radius 10 with a 90 degree corner
        // gives 10 / tan(45°) = 10.
        float tangent = radius / MathF.Tan(angle / 2f);
        Vector2 start = corner + toCurrent * tangent;
        Vector2 finish = corner + toNext * tangent;
        LineTo(start);
        float arcAngle = MathF.PI - angle;
        // The conic weight is the cosine of half the turned angle; a 90 degree corner gives
        // cos(45°) ≈ 0.707, the exact circle weight.
        return ConicTo(corner, finish, MathF.Cos(arcAngle / 2f));
    }

    /// <summary>
    /// Converts SVG endpoint arc parameters to center form: the chord midpoint is rotated into the
    /// ellipse frame, the center is solved there and mapped back, and the arc is appended as conics
    /// ending exactly at endPoint.
    /// </summary>
    public VectorPath ArcToSvg(Vector2 radii, float rotationDegrees, bool largeArc, bool sweepClockwise, Vector2 endPoint)
    {
        EnsureContourStarted();
        Vector2 start = CurrentPoint;
        if (start == endPoint) return this;

        float rx = MathF.Abs(radii.X), ry = MathF.Abs(radii.Y);
        if (rx == 0 || ry == 0) return LineTo(endPoint);
        float phi = rotationDegrees * (MathF.PI / 180f);
        float cos = MathF.Cos(phi), sin = MathF.Sin(phi);
        Vector2 half = (start - endPoint) / 2;
        float x1p = cos * half.X + sin * half.Y;
        float y1p = -sin * half.X + cos * half.Y;
        float scale = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
        // Radii too small to span the chord are scaled up until they just reach it; e.g. (0,0) to
        // (10,0) with radii 2 gives scale 6.25, so the radii become 5 and the center is the
        // midpoint (5,0).
        if (scale > 1)
        {
            float s = MathF.Sqrt(scale);
            rx *= s; ry *= s;
        }

        float rx2 = rx * rx, ry2 = ry * ry;
        float numerator = rx2 * ry2 - rx2 * y1p * y1p - ry2 * x1p * x1p;
        float denominator = rx2 * y1p * y1p + ry2 * x1p * x1p;
        // The numerator is clamped at 0 to absorb rounding after scaling, and a zero denominator
        // yields the midpoint as center.
        float q = denominator == 0 ? 0 : MathF.Sqrt(MathF.Max(0, numerator / denominator));
        // Equal flags put the center on the opposite side of the chord, selecting the other of the
        // two candidate ellipses.
        if (largeArc == sweepClockwise) q = -q;
        float cxp = q * rx * y1p / ry;
        float cyp = -q * ry * x1p / rx;
        Vector2 center = (start + endPoint) / 2;
        Vector2 arcCenter = new(cos * cxp - sin * cyp + center.X, sin * cxp + cos * cyp + center.Y);
        float startAngle = MathF.Atan2((y1p - cyp) / ry, (x1p - cxp) / rx);
        float sweep = MathF.Atan2((-y1p - cyp) / ry, (-x1p - cxp) / rx) - startAngle;
        // Atan2 differences lie in (-2π, 2π), so one wrap makes the sweep's sign match the
        // requested direction; in the radius-5 example above, -π becomes π when clockwise.
        if (sweepClockwise && sweep < 0) sweep += MathF.PI * 2;
        else if (!sweepClockwise && sweep > 0) sweep -= MathF.PI * 2;
        AppendEllipseArc(arcCenter, rx, ry, phi, startAngle, sweep, endPoint);
        return this;
    }

    public VectorPath AddRect(RectF rect, PathDirection direction = PathDirection.Clockwise)
    {
        // An empty rect adds nothing, not even a MoveTo.
        if (rect.IsEmpty) return this;
        MoveTo(rect.Left, rect.Top);
        if (direction == PathDirection.Clockwise)
        {
            LineTo(rect.Right, rect.Top);
            LineTo(rect.Right, rect.Bottom);
            LineTo(rect.Left, rect.Bottom);
        }
        else
        {
            LineTo(rect.Left, rect.Bottom);
            LineTo(rect.Right, rect.Bottom);
            LineTo(rect.Right, rect.Top);
        }
        return Close();
    }

    public VectorPath AddOval(RectF oval, PathDirection direction = PathDirection.Clockwise)
    {
        if (oval.IsEmpty) return this;
        // The direction only chooses the sign of a full turn starting at angle 0, the oval's
        // right-middle point.
        float sweep = direction == PathDirection.Clockwise ? 360f : -360f;
        MoveTo(PointOnOval(oval, 0f));
        AppendArcSegments(oval, 0f, sweep);
        return Close();
    }

    public VectorPath AddCircle(float centerX, float centerY, float radius, PathDirection direction = PathDirection.Clockwise) => AddOval(new RectF(centerX - radius, centerY - radius, centerX + radius, centerY + radius), direction);

    /// <summary>
    /// Simple kinds delegate to the rect and oval builders; the general case draws straight edges
    /// between corners and one quarter conic per corner with a non-zero radius.
    /// </summary>
    public VectorPath AddRoundRect(RoundRectF roundRect, PathDirection direction = PathDirection.Clockwise)
    {
        switch (roundRect.Kind)
        {
            case RoundRectKind.Empty:
                return this;
            case RoundRectKind.Rect:
                return AddRect(roundRect.Rect, direction);
            case RoundRectKind.Oval:
                return AddOval(roundRect.Rect, direction);
            default:
                RectF r = roundRect.Rect;
                Vector2 ul = roundRect.UpperLeftRadius, ur = roundRect.UpperRightRadius, lr = roundRect.LowerRightRadius, ll = roundRect.LowerLeftRadius;
                if (direction == PathDirection.Clockwise)
                {
                    MoveTo(r.Left + ul.X, r.Top);
                    LineTo(r.Right - ur.X, r.Top);
                    // Weight √2/2 with the control point at the rect corner makes each corner
                    // conic an exact quarter ellipse of that corner's radii.
                    if (ur != Vector2.Zero) ConicTo(new Vector2(r.Right, r.Top), new Vector2(r.Right, r.Top + ur.Y), MathF.Sqrt(2) / 2);
                    LineTo(r.Right, r.Bottom - lr.Y);
                    if (lr != Vector2.Zero) ConicTo(new Vector2(r.Right, r.Bottom), new Vector2(r.Right - lr.X, r.Bottom), MathF.Sqrt(2) / 2);
                    LineTo(r.Left + ll.X, r.Bottom);
                    if (ll != Vector2.Zero) ConicTo(new Vector2(r.Left, r.Bottom), new Vector2(r.Left, r.Bottom - ll.Y), MathF.Sqrt(2) / 2);
                    LineTo(r.Left, r.Top + ul.Y);
                    if (ul != Vector2.Zero) ConicTo(new Vector2(r.Left, r.Top), new Vector2(r.Left + ul.X, r.Top), MathF.Sqrt(2) / 2);
                }
                else
                {
                    MoveTo(r.Left + ul.X, r.Top);
                    if (ul != Vector2.Zero) ConicTo(new Vector2(r.Left, r.Top), new Vector2(r.Left, r.Top + ul.Y), MathF.Sqrt(2) / 2);
                    LineTo(r.Left, r.Bottom - ll.Y);
                    if (ll != Vector2.Zero) ConicTo(new Vector2(r.Left, r.Bottom), new Vector2(r.Left + ll.X, r.Bottom), MathF.Sqrt(2) / 2);
                    LineTo(r.Right - lr.X, r.Bottom);
                    if (lr != Vector2.Zero) ConicTo(new Vector2(r.Right, r.Bottom), new Vector2(r.Right, r.Bottom - lr.Y), MathF.Sqrt(2) / 2);
                    LineTo(r.Right, r.Top + ur.Y);
                    if (ur != Vector2.Zero) ConicTo(new Vector2(r.Right, r.Top), new Vector2(r.Right - ur.X, r.Top), MathF.Sqrt(2) / 2);
                }
                return Close();
        }
    }

    public VectorPath AddRoundRect(RectF rect, float radiusX, float radiusY, PathDirection direction = PathDirection.Clockwise) => AddRoundRect(RoundRectF.FromRect(rect, radiusX, radiusY), direction);

    /// <summary>
    /// With useCenter the arc becomes a closed wedge from the oval's center; otherwise it is an
    /// open contour starting at the arc's first point.
    /// </summary>
    public VectorPath AddArc(RectF oval, float startAngleDegrees, float sweepAngleDegrees, bool useCenter = false)
    {
        if (oval.IsEmpty) return this;
        if (useCenter)
        {
            MoveTo(oval.Center);
            LineTo(PointOnOval(oval, startAngleDegrees));
        }
        else
        {
            MoveTo(PointOnOval(oval, startAngleDegrees));
        }
        AppendArcSegments(oval, startAngleDegrees, sweepAngleDegrees);
        if (useCenter) Close();
        return this;
    }

    /// <summary>
    /// Each call starts a new contour at the first point; a single point yields only a Move, plus a
    /// Close if requested.
    /// </summary>
    public VectorPath AddPoly(ReadOnlySpan<Vector2> points, bool close = true)
    {
        if (points.Length == 0) return this;
        MoveTo(points[0]);
        for (int i = 1; i < points.Length; i++) LineTo(points[i]);
        if (close) Close();
        return this;
    }

    /// <summary>
    /// Copies verbs, points and weights verbatim (points optionally mapped), so the appended
    /// contours keep their own MoveTo and do not join the current contour.
    /// </summary>
    public VectorPath AddPath(VectorPath other, Matrix3x3? transform = null)
    {
        if (other == null) throw new ArgumentNullException(nameof(other));
        if (other._verbCount == 0) return this;
        // Appending a path to itself would read arrays while they grow, so a snapshot is taken
        // first.
        if (ReferenceEquals(other, this)) other = new VectorPath(this);

        // Capacity is reserved up front so the loop can write directly; weights still go through
        // AddWeight.
        EnsureVerbCapacity(_verbCount + other._verbCount);
        EnsurePointCapacity(_pointCount + other._pointCount);
        int pointIndex = 0;
        int weightIndex = 0;
        for (int v = 0; v < other._verbCount; v++)
        {
            PathVerb verb = other._verbs[v];
            int points = PathVerbInfo.PointCount[(byte)verb];
            _verbs[_verbCount++] = verb;
            for (int p = 0; p < points; p++)
            {
                Vector2 source = other._points[pointIndex + p];
                _points[_pointCount++] = transform.HasValue ? transform.Value.MapPoint(source) : source;
            }
            if (verb == PathVerb.Conic) AddWeight(other._weights[weightIndex++]);
            // Keeps the contour start pointing at the last appended Move point, in this path's
            // indexing.
            if (verb == PathVerb.Move) _contourStartPointIndex = _pointCount - 1;
            pointIndex += points;
        }
        // Adopts the other path's pending-move state, so an appended closed contour forces a new
        // MoveTo before further drawing.
        _needsMoveTo = other._needsMoveTo;
        _boundsValid = false;
        return this;
    }

    public VectorPath AddPath(VectorPath other, float dx, float dy) => AddPath(other, Matrix3x3.CreateTranslation(dx, dy));

    public VectorPath Transform(Matrix3x3 matrix)
    {
        if (matrix.IsIdentity) return this;
        // Maps the used points in place; weights are stored separately and left unchanged.
        matrix.MapPoints(_points.AsSpan(0, _pointCount));
        _boundsValid = false;
        return this;
    }

    /// <summary>
    /// Copies first so the original path is unchanged.
    /// </summary>
    public VectorPath Transformed(Matrix3x3 matrix) => new VectorPath(this).Transform(matrix);

    public VectorPath Offset(float dx, float dy)
    {
        if (dx == 0 && dy == 0) return this;
        Vector2 delta = new(dx, dy);
        // Shifts each used point by slicing off one element per step.
        for (Span<Vector2> points = _points.AsSpan(0, _pointCount); points.Length > 0; points = points.Slice(1))
            points[0] += delta;
        _boundsValid = false;
        return this;
    }

    /// <summary>
    /// Bounds of the flattened curve rather than of control points, so it fits the drawn shape to
    /// within the tolerance; an empty result is RectF.Empty.
    /// </summary>
    public RectF GetTightBounds(float tolerance = 0.1f)
    {
        RectF bounds = RectF.Empty;
        bool seen = false;
        float left = float.PositiveInfinity, top = float.PositiveInfinity, right = float.NegativeInfinity, bottom = float.NegativeInfinity;
        foreach (Vector2 point in PathFlattener.Flatten(this, tolerance))
        {
            seen = true;
            if (point.X < left) left = point.X;
            if (point.Y < top) top = point.Y;
            if (point.X > right) right = point.X;
            if (point.Y > bottom) bottom = point.Y;
        }
        if (seen) bounds = new RectF(left, top, right, bottom);
        return bounds;
    }

    public bool Contains(float x, float y, float tolerance = 0.1f)
    {
        // An empty path contains nothing, so only inverse fills report inside.
        if (_verbCount == 0) return IsInverseFillType;
        RectF bounds = Bounds;
        // Inflating by the flattening tolerance avoids rejecting points the flattened curve can
        // still reach.
        bounds = bounds.Inflate(tolerance, tolerance);
        if (!bounds.Contains(x, y)) return IsInverseFillType;

        int winding = 0, crossings = 0;
        // Each flattened contour is treated as closed: after its edges, an edge back to its first
        // point is tested unless the last point already equals it.
        foreach (PathContour contour in PathFlattener.FlattenContours(this, tolerance, true))
        {
            bool hasPrevious = false;
            Vector2 first = default, previous = default;
            foreach (Vector2 point in contour.Points)
            {
                if (!hasPrevious) { first = point; previous = point; hasPrevious = true; continue; }
                TestSegment(previous, point, x, y, ref winding, ref crossings);
                previous = point;
            }
            if (hasPrevious && previous != first) TestSegment(previous, first, x, y, ref winding, ref crossings);
        }

        // Even-odd uses the parity of crossings and nonzero uses the signed winding sum, both
        // counted on a ray to the right of the point.
        bool inside = ResolvedFillType == PathFillType.EvenOdd ? (crossings & 1) != 0 : winding != 0;
        return IsInverseFillType ? !inside : inside;
    }

    public bool Contains(Vector2 point, float tolerance = 0.1f) => Contains(point.X, point.Y, tolerance);

    /// <summary>
    /// Recognizes only a Move followed by three or four Lines and an optional final Close; a fourth
    /// Line must return to the start point.
    /// </summary>
    public bool TryGetRect(out RectF rect)
    {
        rect = RectF.Empty;
        if (_verbCount < 4 || _verbs[0] != PathVerb.Move) return false;
        int lines = 0;
        for (int i = 1; i < _verbCount; i++)
        {
            if (_verbs[i] == PathVerb.Line)
            {
                // A fifth Line rules out a rectangle, so the scan stops early.
                if (lines == 4) return false;
                lines++;
            }
            else if (_verbs[i] == PathVerb.Close)
            {
                if (i != _verbCount - 1) return false;
            }
            else return false;
        }
        if (lines is < 3 or > 4) return false;

        var points = Points;
        if (lines == 4 && points[4] != points[0]) return false;
        bool horizontal = points[0].Y == points[1].Y && points[0].X != points[1].X;
        // The four edges, the last wrapping from point 3 back to point 0, must alternate between
        // horizontal and vertical, starting with whichever the first edge is; e.g.
        // (0,0),(10,0),(10,5),(0,5) passes.
        for (int i = 0; i < 4; i++)
        {
            Vector2 a = points[i], b = points[(i + 1) & 3];
            bool firstMove = a.Y == b.Y && a.X != b.X;
            bool secondMove = a.X == b.X && a.Y != b.Y;
            if ((horizontal ? !firstMove : !secondMove)) return false;
            horizontal = !horizontal;
        }
        // Points 0 and 2 are opposite corners once the alternation holds, so they give the box in
        // either winding direction.
        float minX = MathF.Min(points[0].X, points[2].X), maxX = MathF.Max(points[0].X, points[2].X);
        float minY = MathF.Min(points[0].Y, points[2].Y), maxY = MathF.Max(points[0].Y, points[2].Y);
        rect = new RectF(minX, minY, maxX, maxY);
        return !rect.IsEmpty;
    }

    public string ToSvgPathData(int decimals = 3) => SvgPathData.Write(this, decimals);
    public static VectorPath ParseSvgPathData(string data) => SvgPathData.Parse(data);
    public PathEnumerator GetEnumerator() => new(this);

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void EnsureContourStarted()
    {
        // Starts a contour at CurrentPoint when none is open; on an empty path that is (0,0).
        if (_needsMoveTo || _pointCount == 0) MoveTo(CurrentPoint);
    }

    private void AddVerb(PathVerb verb)
    {
        EnsureVerbCapacity(_verbCount + 1);
        _verbs[_verbCount++] = verb;
        _boundsValid = false;
    }

    private void AddPoint(Vector2 point)
    {
        EnsurePointCapacity(_pointCount + 1);
        _points[_pointCount++] = point;
        _boundsValid = false;
    }

    private void AddWeight(float weight)
    {
        // Weights grow from 4 and then double: 0, 4, 8, 16.
        if (_weightCount + 1 > _weights.Length) Array.Resize(ref _weights, Math.Max(4, _weights.Length * 2));
        _weights[_weightCount++] = weight;
    }

    private void EnsureVerbCapacity(int required)
    {
        // Grows to at least 8 and at least double; e.g. an empty array reaches 8 on the first
        // append, then 16, 32.
        if (required > _verbs.Length) Array.Resize(ref _verbs, Math.Max(required, Math.Max(8, _verbs.Length * 2)));
    }

    private void EnsurePointCapacity(int required)
    {
        if (required > _points.Length) Array.Resize(ref _points, Math.Max(required, Math.Max(8, _points.Length * 2)));
    }

    /// <summary>
    /// Angle 0 is the right-middle point of the oval, and angles increase toward +Y.
    /// </summary>
    private static Vector2 PointOnOval(RectF oval, float angleDegrees)
    {
        float angle = angleDegrees * (MathF.PI / 180f);
        return new Vector2(oval.MidX + oval.Width / 2f * MathF.Cos(angle), oval.MidY + oval.Height / 2f * MathF.Sin(angle));
    }

    /// <summary>
    /// Converts degrees to radians and draws an axis-aligned arc with no forced end point, so the
    /// last segment ends at the computed angle.
    /// </summary>
    private void AppendArcSegments(RectF oval, float startAngleDegrees, float sweepAngleDegrees)
    {
        float cx = oval.MidX, cy = oval.MidY, rx = oval.Width / 2f, ry = oval.Height / 2f;
        float startAngle = startAngleDegrees * (MathF.PI / 180f);
        float sweep = sweepAngleDegrees * (MathF.PI / 180f);
        AppendEllipseArc(new Vector2(cx, cy), rx, ry, 0f, startAngle, sweep, null);
    }

    /// <summary>
    /// Splits the sweep into equal conic segments of at most 90 degrees, each an exact elliptical
    /// arc, then rotates and scales unit-circle points into place.
    /// </summary>
    private void AppendEllipseArc(Vector2 center, float radiusX, float radiusY, float rotation, float startAngle, float sweep, Vector2? exactEndPoint)
    {
        if (sweep == 0) return;
        // The small subtraction keeps an exact multiple of 90 degrees from rounding up to an extra
        // segment: 360° gives 4 segments, and 100° gives 2 segments of 50°.
        int segments = Math.Max(1, (int)MathF.Ceiling(MathF.Abs(sweep) / (MathF.PI / 2f) - 0.0001f));
        float segmentSweep = sweep / segments;
        // Each segment's weight is the cosine of half its sweep; 90° segments give ≈ 0.707 and 50°
        // segments give cos(25°) ≈ 0.906.
        float weight = MathF.Cos(MathF.Abs(segmentSweep) / 2f);
        float cosRotation = MathF.Cos(rotation), sinRotation = MathF.Sin(rotation);
        Vector2 ToEllipse(Vector2 unit)
        {
            float x = unit.X * radiusX, y = unit.Y * radiusY;
            return new Vector2(center.X + cosRotation * x - sinRotation * y, center.Y + sinRotation * x + cosRotation * y);
        }
        float angle = startAngle;
        for (int i = 0; i < segments; i++)
        {
            float nextAngle = angle + segmentSweep;
            var unitEnd = new Vector2(MathF.Cos(nextAngle), MathF.Sin(nextAngle));
            float midAngle = angle + segmentSweep / 2f;
            // The tangents at the segment ends meet on the mid-angle ray at distance 1/weight on
            // the unit circle, which is the conic's control point.
            var control = ToEllipse(new Vector2(MathF.Cos(midAngle) / weight, MathF.Sin(midAngle) / weight));
            // The caller's exact end point replaces the computed one on the last segment, so
            // trigonometric rounding cannot leave a gap.
            var end = i == segments - 1 && exactEndPoint.HasValue ? exactEndPoint.Value : ToEllipse(unitEnd);
            ConicTo(control, end, weight);
            angle = nextAngle;
        }
    }

    /// <summary>
    /// Counts an edge crossed by the ray running from (x,y) toward +X, adding +1 for
    /// downward-pointing-in-value (increasing Y) edges and -1 otherwise.
    /// </summary>
    internal static void TestSegment(Vector2 a, Vector2 b, float x, float y, ref int winding, ref int crossings)
    {
        // Horizontal edges never cross a horizontal ray.
        if (a.Y == b.Y) return;
        bool upward = a.Y < b.Y;
        float low = upward ? a.Y : b.Y, high = upward ? b.Y : a.Y;
        // The half-open range [low, high) counts a shared vertex for only one of its two edges;
        // e.g. the edges (0,0)-(0,10) and (0,10)-(0,20) are counted at y=10 only by the second.
        if (y < low || y >= high) return;
        float t = (y - a.Y) / (b.Y - a.Y);
        float xAtY = a.X + t * (b.X - a.X);
        // Crossings at or left of the point are ignored; e.g. the edge (0,0)-(0,10) tested from
        // (-1,5) meets y=5 at x=0, which is to the right, so winding gets +1.
        if (xAtY <= x) return;
        winding += upward ? 1 : -1;
        crossings++;
    }
}
