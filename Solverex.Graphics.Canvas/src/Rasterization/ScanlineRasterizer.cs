using System;
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Rasterization;

/// <summary>
/// Analytic (exact-area) scanline rasterizer. For every pixel row it turns the flattened edges into
/// sub-pixel crossings, accumulates signed coverage into a row buffer, derives nonzero/even-odd winding
/// and emits coverage runs into a <see cref="ISpanBlitter"/>.
/// </summary>
/// <remarks>
/// Internally the edges are swept through horizontal row <b>bands</b>: only the edges that overlap the
/// current band live in the active set, and the per-band accumulation buffer is a small fixed size that
/// stays in the CPU caches no matter how tall the target is. That keeps memory bounded for arbitrarily
/// large surfaces and walks the surface top to bottom — the access pattern the pixel buffer wants.
/// Working memory is allocated once and reused between calls.
/// The type is not thread-safe; create one per worker if rasterization ever needs to be parallelized.
/// </remarks>
public sealed class ScanlineRasterizer
{
    /// <summary>
    /// Maximum size of the per-band coverage accumulation buffer. It is sized so the buffer stays cache
    /// resident; the actual band height shrinks for very wide targets to respect this limit.
    /// </summary>
    private const int TargetBandBytes = 128 * 1024;

    /// <summary>Lower bound on the band height, so super-wide targets do not degenerate into one-row bands.</summary>
    private const int MinimumBandRows = 4;

    /// <summary>Captured per-edge state; avoids re-reading the source points during the sweep.</summary>
    private struct Edge
    {
        /// <summary>
        /// X at TopY; the other x values on the edge come from TopX plus Slope times the distance
        /// below TopY.
        /// </summary>
        public float TopX;
        public float TopY;
        public float BottomY;
        public float Slope;     // dx per unit of y
        /// <summary>
        /// The sign of the edge's signed area. Swapping the endpoints so that TopY &lt; BottomY is
        /// what makes the sign necessary.
        /// </summary>
        public float Winding;   // +1 going down, -1 going up
    }

    /// <summary>
    /// _sortedByTop and _active grow together with this array, so any edge index can always be used
    /// as a slot in all three.
    /// </summary>
    private Edge[] _edges = new Edge[256];
    private int[] _sortedByTop = new int[256];       // edge indices ordered by top ascending
    private int[] _active = new int[256];            // the active edge set of the current band
    private byte[] _coverageRow = new byte[256];     // accumulate -> normalize -> blit, one row
    private int _edgeCount;
    private RectF _pathBounds;

    // per-band extent: the leftmost / rightmost column any crossing touched on each row
    private int[] _rowMinColumn = new int[64];
    /// <summary>
    /// Per row, an empty extent has min &gt; max. SweepBand uses that to skip the row or fill it
    /// solid.
    /// </summary>
    private int[] _rowMaxColumn = new int[64];

    /// <summary>Rasterize the flattened path into the blitter, restricted to <paramref name="clipBounds"/>.</summary>
    public void Rasterize(FlattenedPath path, PathFillType fillType, RectI clipBounds, ISpanBlitter blitter)
    {
        if (path == null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        if (blitter == null)
        {
            throw new ArgumentNullException(nameof(blitter));
        }

        if (clipBounds.IsEmpty)
        {
            return;
        }

        // Inverse types reuse the normal winding rule and take the complement of coverage later,
        // in SweepBand.
        bool inverse = fillType == PathFillType.InverseWinding || fillType == PathFillType.InverseEvenOdd;
        bool evenOdd = fillType == PathFillType.EvenOdd || fillType == PathFillType.InverseEvenOdd;

        BuildEdges(path);

        // Contours with fewer than two points, horizontal segments and non-finite segments are all
        // dropped. So a path can be non-empty and still leave no edges.
        if (_edgeCount == 0)
        {
            // No interior region at all: an inverse fill covers the whole clip, a normal fill nothing.
            if (inverse)
            {
                FillWholeClip(clipBounds, blitter);
            }

            return;
        }

        // An inverse fill paints outside the path as well, so it cannot be clipped to the path bounds.
        RectI bounds = inverse ? clipBounds : clipBounds.Intersect(_pathBounds.RoundOut());
        if (bounds.IsEmpty)
        {
            return;
        }

        // Sorting must come after BuildEdges, because the band sweep reads _sortedByTop as a
        // prefix of length _edgeCount.
        SortEdgesByTop();
        RasterizeBands(bounds, evenOdd, inverse, blitter);
    }

    /// <summary>Rasterize the path into a standalone clip-coverage mask of the given bounds.</summary>
    public AlphaMask RasterizeToMask(FlattenedPath path, PathFillType fillType, RectI clipBounds)
    {
        // The mask is returned even when clipBounds is empty, so callers always get an object they
        // can read.
        var mask = new AlphaMask(clipBounds);
        if (!clipBounds.IsEmpty)
        {
            Rasterize(path, fillType, clipBounds, new MaskBlitter(mask));
        }

        return mask;
    }

    private void BuildEdges(FlattenedPath path)
    {
        _edgeCount = 0;
        var left = float.PositiveInfinity;
        var top = float.PositiveInfinity;
        var right = float.NegativeInfinity;
        var bottom = float.NegativeInfinity;

        // Paths close themselves; an unclosed one has its closing edge supplied here.
        for (var contour = 0; contour < path.ContourCount; contour++)
        {
            ReadOnlySpan<Vector2> points = path.GetContour(contour);
            if (points.Length < 2)
            {
                continue;
            }

            for (var i = 0; i < points.Length; i++)
            {
                Vector2 a = points[i];
                // The modulo wraps the last point back to the first. This closes every contour
                // with a final edge, and that edge has no effect when the contour is already
                // closed.
                Vector2 b = points[(i + 1) % points.Length];
                AddEdge(a, b);

                // The bounds include only the start point of each segment. This is enough because
                // every point is the start of exactly one segment in the wrapped loop.
                if (a.X < left)
                {
                    left = a.X;
                }

                if (a.Y < top)
                {
                    top = a.Y;
                }

                if (a.X > right)
                {
                    right = a.X;
                }

                if (a.Y > bottom)
                {
                    bottom = a.Y;
                }
            }
        }

        // When there are no edges, the bounds are left empty instead of infinite, so the later
        // RoundOut never sees infinities.
        _pathBounds = _edgeCount > 0 ? new RectF(left, top, right, bottom) : RectF.Empty;
    }

    private void AddEdge(Vector2 a, Vector2 b)
    {
        // Horizontal segments never cross a scanline centre; they are how a contour turns around and
        // they contribute nothing to the area, so dropping them preserves the winding count exactly
        // (the matching up/down pair cancels out).
        if (a.Y == b.Y)
        {
            return;
        }

        // Non-finite coordinates make the sweep produce NaN ranges that the arithmetic clamps cannot repair.
        if (!float.IsFinite(a.X) || !float.IsFinite(a.Y) || !float.IsFinite(b.X) || !float.IsFinite(b.Y))
        {
            return;
        }

        var winding = 1f;
        if (a.Y > b.Y)
        {
            (a, b) = (b, a);
            // Storing edges top-down keeps the geometry uniform, and the winding keeps the
            // original direction. For example, (0,10)→(0,0) is stored as (0,0)→(0,10) with winding
            // -1.
            winding = -1f;
        }

        if (_edgeCount == _edges.Length)
        {
            // _sortedByTop and _active are resized to the new edge capacity, so all three arrays
            // keep the same length.
            Array.Resize(ref _edges, _edges.Length * 2);
            Array.Resize(ref _sortedByTop, _edges.Length);
            Array.Resize(ref _active, _edges.Length);
        }

        ref Edge e = ref _edges[_edgeCount++];
        e.TopX = a.X;
        e.TopY = a.Y;
        e.BottomY = b.Y;
        e.Slope = (b.X - a.X) / (b.Y - a.Y);
        e.Winding = winding;
    }

    private void SortEdgesByTop()
    {
        // Sort an index array by top-y so the band sweep can activate edges with a single pointer.
        var keys = ArrayPool<float>.Shared.Rent(_edgeCount);
        try
        {
            for (var i = 0; i < _edgeCount; i++)
            {
                keys[i] = _edges[i].TopY;
                _sortedByTop[i] = i;
            }

            // The float keys and the index array are sorted together, so _sortedByTop ends up as
            // edge indices in ascending TopY order.
            Array.Sort(keys, _sortedByTop, 0, _edgeCount);
        }
        finally
        {
            ArrayPool<float>.Shared.Return(keys);
        }
    }

    private void RasterizeBands(RectI bounds, bool evenOdd, bool inverse, ISpanBlitter blitter)
    {
        var width = bounds.Width;
        // The two extra columns let Split always write column + 1 and give right-clipped crossings
        // somewhere to land.
        var accumulationWidth = width + 2; // spill columns past the right edge

        // The accumulation buffer is band-sized and therefore bounded: keep it near 128 KiB regardless
        // of how large the target is, and never taller than the target itself.
        var bandRows = TargetBandBytes / (accumulationWidth * sizeof(float));
        bandRows = Math.Max(bandRows, MinimumBandRows);
        bandRows = Math.Min(bandRows, bounds.Height);

        if (_coverageRow.Length < width)
        {
            _coverageRow = new byte[width];
        }

        if (_rowMinColumn.Length < bandRows)
        {
            _rowMinColumn = new int[bandRows];
            _rowMaxColumn = new int[bandRows];
        }

        // A rented array can hold stale data, so it is cleared once here. After that, SweepBand
        // returns each cell it touches to zero, so there is no clear between bands.
        var accumulation = ArrayPool<float>.Shared.Rent(accumulationWidth * bandRows);
        try
        {
            Array.Clear(accumulation, 0, accumulationWidth * bandRows);

            // nextEdge only moves forward. Edges are taken in top order, so each edge is looked at
            // for activation exactly once.
            var nextEdge = 0;          // edges enter the band in sorted-by-top order
            var activeCount = 0;

            for (var bandTop = bounds.Top; bandTop < bounds.Bottom; bandTop += bandRows)
            {
                var bandBottom = Math.Min(bandTop + bandRows, bounds.Bottom);

                // Reset the per-row extents for this band.
                for (var i = 0; i < bandBottom - bandTop; i++)
                {
                    _rowMinColumn[i] = int.MaxValue;
                    _rowMaxColumn[i] = int.MinValue;
                }

                // Drop edges that ended above this band, then activate edges that begin inside it.
                var write = 0;
                for (var i = 0; i < activeCount; i++)
                {
                    // An edge whose bottom lies at or above the top of this band can no longer add
                    // coverage.
                    if (_edges[_active[i]].BottomY > bandTop)
                    {
                        _active[write++] = _active[i];
                    }
                }

                activeCount = write;
                while (nextEdge < _edgeCount && _edges[_sortedByTop[nextEdge]].TopY < bandBottom)
                {
                    var index = _sortedByTop[nextEdge++];
                    // An edge that begins and ends above this band, for example one skipped
                    // because the bounds start lower, is used up without ever becoming active.
                    if (_edges[index].BottomY > bandTop)
                    {
                        _active[activeCount++] = index;
                    }
                }

                for (var i = 0; i < activeCount; i++)
                {
                    AccumulateEdge(
                        in _edges[_active[i]],
                        accumulation,
                        accumulationWidth,
                        bandTop,
                        bandBottom,
                        bounds,
                        _rowMinColumn,
                        _rowMaxColumn);
                }

                // SweepBand reads each row's extent and zeroes the cells it touched. That leaves
                // the buffer clean for the next band.
                SweepBand(accumulation, accumulationWidth, bandTop, bandBottom, bounds,
                    evenOdd, inverse, blitter);
            }
        }
        finally
        {
            ArrayPool<float>.Shared.Return(accumulation);
        }
    }

    /// <summary>
    /// Deposit one edge's crossings into the band accumulation buffer, one scanline at a time.
    /// Per row the edge contributes at most one horizontal crossing range plus a weight; the
    /// crossing-to-cell split is the exact analytic integral, so a one-pixel feature still produces the
    /// correct (fractional) coverage instead of vanishing or saturating to a cell.
    /// </summary>
    private static void AccumulateEdge(
        in Edge edge,
        float[] accumulation,
        int accumulationWidth,
        int bandTop,
        int bandBottom,
        RectI bounds,
        int[] rowMinColumn,
        int[] rowMaxColumn)
    {
        // Clip the edge's vertical span to the band.
        var spanTop = MathF.Max(edge.TopY, bandTop);
        // Clipping to the band keeps every row below inside the band, so localRow stays in the
        // range [0, bandRows).
        var spanBottom = MathF.Min(edge.BottomY, bandBottom);
        if (spanBottom <= spanTop)
        {
            return;
        }

        var firstRow = (int)MathF.Floor(spanTop);
        // For example, a span of [3.2, 5.0) covers rows 3 and 4. Using Ceiling minus 1 stops an
        // exact end at 5.0 from reaching row 5.
        var lastRow = (int)MathF.Ceiling(spanBottom) - 1;

        var clipLeft = bounds.Left;
        var clipRight = bounds.Right;

        for (var row = firstRow; row <= lastRow; row++)
        {
            var yTop = MathF.Max(spanTop, row);
            var yBottom = MathF.Min(spanBottom, row + 1);
            // Weight is the part of this row's height the edge covers. For example, an edge from y
            // = 3.2 to 4.0 gives 0.8.
            var weight = yBottom - yTop;
            if (weight <= 0f)
            {
                continue;
            }

            // x0 and x1 are where the edge lies at the top and bottom of its piece within this
            // row. They are ordered afterwards because only the horizontal range matters.
            var x0 = edge.TopX + (yTop - edge.TopY) * edge.Slope;
            var x1 = edge.TopX + (yBottom - edge.TopY) * edge.Slope;
            if (x0 > x1)
            {
                (x0, x1) = (x1, x0);
            }

            // Signed weight: the edge's direction scaled by the part of this row it spans.
            var signedWeight = edge.Winding * weight;

            var localRow = row - bandTop;
            var rowBase = localRow * accumulationWidth;
            DepositRowCrossing(accumulation, rowBase, accumulationWidth, x0, x1, signedWeight,
                clipLeft, clipRight, bounds.Left, rowMinColumn, rowMaxColumn, localRow);
        }
    }

    /// <summary>
    /// Deposit one row's horizontal crossing range into the row's cells as an exact area integral,
    /// clipping against <paramref name="clipLeft"/> / <paramref name="clipRight"/> — the left/right
    /// edges of the clip rectangle, not the accumulation buffer. The part left of the clip collapses
    /// into the clip's first column; the part right of it is cut off at <paramref name="clipRight"/>,
    /// whose split spills into the extra columns past the right edge of the buffer row.
    /// </summary>
    private static void DepositRowCrossing(
        float[] accumulation,
        int rowBase,
        int accumulationWidth,
        float xa,
        float xb,
        float weight,
        float clipLeft,
        float clipRight,
        int originX,
        int[] rowMinColumn,
        int[] rowMaxColumn,
        int localRow)
    {
        var dx = xb - xa;

        // A vertical piece has no horizontal extent. All of its weight goes into one cell, with x
        // clamped inside the clip.
        if (dx <= 0f)
        {
            var x = Math.Clamp(xa, clipLeft, clipRight);
            DepositCell(accumulation, rowBase, accumulationWidth, x, weight, originX, rowMinColumn, rowMaxColumn, localRow);
            return;
        }

        var invDx = 1f / dx;

        // Portion left of the clip rect: collapse into the cell at the rect's left edge.
        if (xa < clipLeft)
        {
            // The area left of the clip keeps its share of the weight but is moved onto clipLeft.
            // This way coverage to the left of the clip still feeds the winding count of every
            // visible column.
            var end = MathF.Min(xb, clipLeft);
            DepositCell(
                accumulation,
                rowBase,
                accumulationWidth,
                clipLeft,
                weight * ((end - xa) * invDx),
                originX,
                rowMinColumn,
                rowMaxColumn,
                localRow);

            xa = end;
            if (xa >= xb)
            {
                return;
            }
        }

        // Portion right of the clip rect: cut off at the rect's right edge.
        if (xb > clipRight)
        {
            // Mark the right spill column as written so the sweep clears it afterwards.
            MarkRowToRightEdge(rowMaxColumn, localRow, accumulationWidth);

            // xb is brought in to clipRight, but never moved below xa. The rightmost piece is
            // dropped, and the spill column is marked for clearing.
            xb = MathF.Max(xa, clipRight);
            if (xb <= xa)
            {
                return;
            }
        }

        // Columns here are absolute x values. Split receives them shifted by originX, relative to
        // the buffer row.
        var startColumn = (int)MathF.Floor(xa);
        var endColumn = (int)MathF.Floor(xb);
        if (startColumn == endColumn)
        {
            // For example, a crossing from x = 10.2 to x = 10.6 has a midpoint at 0.4 into column
            // 10. Column 10 gets 60% of the weight and column 11 gets 40%.
            var wholeCellWidth = (xb - xa) * invDx;
            Split(accumulation, rowBase, accumulationWidth, startColumn - originX, weight * wholeCellWidth,
                ((xa + xb) * 0.5f) - startColumn, rowMinColumn, rowMaxColumn, localRow);
            return;
        }

        for (var column = startColumn; column <= endColumn; column++)
        {
            var cellLeft = MathF.Max(xa, column);
            var cellRight = MathF.Min(xb, column + 1);
            if (cellRight <= cellLeft)
            {
                continue;
            }

            // Each cell gets its share of the crossing's width, and the shares always add up to 1.
            // So the sum of what is deposited equals the row's signed weight.
            var cellWeight = (cellRight - cellLeft) * invDx;
            var mid = ((cellLeft + cellRight) * 0.5f) - column;
            Split(accumulation, rowBase, accumulationWidth, column - originX, weight * cellWeight, mid,
                rowMinColumn, rowMaxColumn, localRow);
        }
    }

    /// <summary>
    /// Extend the row's recorded extent to the right spill column (which sits at
    /// <c>accumulationWidth - 1</c>), so the clear step in <see cref="SweepBand"/> resets it and its
    /// coverage does not bleed into the next use of the row.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void MarkRowToRightEdge(
        int[] rowMaxColumn,
        int localRow,
        int accumulationWidth)
    {
        // The last buffer column is the right spill column, where Split's neighbour write can
        // land.
        var rightSpill = accumulationWidth - 1;
        if (rightSpill > rowMaxColumn[localRow])
        {
            rowMaxColumn[localRow] = rightSpill;
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void DepositCell(
        float[] accumulation,
        int rowBase,
        int accumulationWidth,
        float x,
        float weight,
        int originX,
        int[] rowMinColumn,
        int[] rowMaxColumn,
        int localRow)
    {
        // x - column is the position within the cell and lies in [0, 1). For example, x = 7.25
        // gives column 7 and midpoint 0.25.
        var column = (int)MathF.Floor(x);
        Split(accumulation, rowBase, accumulationWidth, column - originX, weight, x - column,
            rowMinColumn, rowMaxColumn, localRow);
    }

    /// <summary>
    /// Split a crossing between the cell it lies in and that cell's right neighbour: the cell receives
    /// <c>weight * (1 - midpoint)</c>, the neighbour the rest.
    /// </summary>
    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private static void Split(
        float[] accumulation,
        int rowBase,
        int accumulationWidth,
        int column,
        float weight,
        float midpoint,
        int[] rowMinColumn,
        int[] rowMaxColumn,
        int localRow)
    {
        // Keep the cell and its right neighbour inside the buffer row.
        if ((uint)column >= (uint)(accumulationWidth - 1))
        {
            column = Math.Clamp(column, 0, accumulationWidth - 2);
        }

        // Any cell written here must fall inside the row's extent. Otherwise SweepBand would leave
        // it non-zero for the next band.
        if (column < rowMinColumn[localRow])
        {
            rowMinColumn[localRow] = column;
        }

        if (column + 1 > rowMaxColumn[localRow])
        {
            rowMaxColumn[localRow] = column + 1;
        }

        var index = rowBase + column;
        accumulation[index] += weight * (1f - midpoint);
        accumulation[index + 1] += weight * midpoint;
    }

    /// <summary>Winding-accumulate a band and hand its coverage to the blitter.</summary>
    private void SweepBand(
        float[] accumulation,
        int accumulationWidth,
        int bandTop,
        int bandBottom,
        RectI bounds,
        bool evenOdd,
        bool inverse,
        ISpanBlitter blitter)
    {
        var width = bounds.Width;
        var coverageRow = _coverageRow;

        for (var y = bandTop; y < bandBottom; y++)
        {
            var local = y - bandTop;
            var rowBase = local * accumulationWidth;
            // Columns here are relative to the buffer row, and max may reach the spill columns
            // that lie past width - 1.
            var min = _rowMinColumn[local];
            var max = _rowMaxColumn[local];

            if (min > max)
            {
                // Nothing touched this row: it is either entirely outside (normal fill) or entirely
                // inside (inverse fill) the path.
                if (inverse)
                {
                    blitter.BlitSolidRun(y, bounds.Left, width);
                }

                continue;
            }

            // Columns from 0 to min are untouched, and for an inverse fill they are painted solid
            // further down.
            var firstColumn = Math.Max(0, min);
            var lastColumn = Math.Min(width - 1, max);

            var winding = 0f;
            var firstCovered = -1;
            var lastCovered = -1;
            // Before the first touched cell the winding is zero. That means coverage 0, or 255 for
            // an inverse fill.
            var previousCoverage = inverse ? (byte)255 : (byte)0;

            var column = firstColumn;

            while (column <= lastColumn)
            {
                var raw = accumulation[rowBase + column];
                if (raw == 0f)
                {
                    // A run of untouched columns carries no new winding. Locate the next touched column
                    // in one search instead of stepping cell by cell, and fill the gap.
                    var touched = MemoryExtensions.IndexOfAnyExcept(
                        MemoryMarshal.Cast<float, int>(accumulation.AsSpan(rowBase + column, lastColumn - column + 1)),
                        0);
                    // end is the last untouched column before the next touched one. If no touched
                    // column follows, it runs to the last swept column.
                    var end = touched < 0 ? lastColumn : column + touched - 1;

                    if (previousCoverage != 0)
                    {
                        coverageRow.AsSpan(column, end - column + 1).Fill(previousCoverage);
                        if (firstCovered < 0)
                        {
                            firstCovered = column;
                        }

                        lastCovered = end;
                    }
                    else
                    {
                        coverageRow.AsSpan(column, end - column + 1).Clear();
                    }

                    column = end + 1;
                    continue;
                }

                // The running sum is the winding, as a coverage fraction, at this column. The
                // columns deposited to the left determine it.
                winding += raw;

                // Reset the cell as it is consumed, so the buffer is zeroed for the next band.
                accumulation[rowBase + column] = 0f;

                var value = MathF.Abs(winding);
                if (evenOdd)
                {
                    // For even-odd, the absolute winding is folded modulo 2 into a triangle. For
                    // example, 1.3 gives 0.7, and 2.0 gives 0.
                    var remainder = value - (2f * MathF.Floor(value * 0.5f));
                    value = remainder > 1f ? 2f - remainder : remainder;
                }
                else if (value > 1f)
                {
                    value = 1f;
                }

                // An inverse fill paints everything outside the path instead. The loop already visits
                // every boundary cell, so folding the complement in here costs nothing.
                if (inverse)
                {
                    value = 1f - value;
                }

                // The quantized byte is what run bounds and emission both read, so a cell that rounds to
                // zero behaves exactly as though it were never produced.
                var current = value <= 0f ? (byte)0 : (value >= 1f ? (byte)255 : (byte)(value * 255f + 0.5f));

                // Only columns [firstColumn, lastColumn] are written here. EmitRow reads only
                // within that range, so stale bytes elsewhere are never used.
                coverageRow[column] = current;

                if (current != 0)
                {
                    if (firstCovered < 0)
                    {
                        firstCovered = column;
                    }

                    lastCovered = column;
                }

                previousCoverage = current;
                column++;
            }

            if (inverse)
            {
                // The path interior is a hole in the painted region: everything outside the swept
                // columns, both before them and after, is solid.
                if (firstColumn > 0)
                {
                    blitter.BlitSolidRun(y, bounds.Left, firstColumn);
                }

                if (lastColumn < width - 1)
                {
                    // This fills the columns from lastColumn + 1 up to width - 1, to the right of
                    // the swept extent.
                    blitter.BlitSolidRun(y, bounds.Left + lastColumn + 1, width - 1 - lastColumn);
                }
            }

            if (firstCovered >= 0)
            {
                EmitRow(blitter, y, bounds.Left, coverageRow, firstCovered, lastCovered);
            }

            // Cells written past the swept columns (the right spill) were never consumed; clear them.
            var clearStart = Math.Max(min, lastColumn + 1);
            if (max >= clearStart)
            {
                Array.Clear(accumulation, rowBase + clearStart, max - clearStart + 1);
            }
        }
    }

    /// <summary>Emit one row's coverage as solid runs and coverage runs, skipping empty gaps.</summary>
    private static void EmitRow(ISpanBlitter blitter, int row, int originX, byte[] coverage, int first, int last)
    {
        var index = first;
        while (index <= last)
        {
            var value = coverage[index];
            if (value == 0)
            {
                // IndexOfAnyExcept returns an offset from index, or -1 when the rest of the run is
                // all zero.
                var next = MemoryExtensions.IndexOfAnyExcept(coverage.AsSpan(index, last - index + 1), (byte)0);
                if (next < 0)
                {
                    return;
                }

                index += next;
                continue;
            }

            if (value == 255)
            {
                var start = index;
                while (index <= last && coverage[index] == 255)
                {
                    index++;
                }

                blitter.BlitSolidRun(row, originX + start, index - start);
                continue;
            }

            // A coverage run stops at the first 0 or 255. This way full-coverage pixels go through
            // the solid path.
            var end = index;
            while (end <= last)
            {
                var next = coverage[end];
                if (next == 255 || next == 0)
                {
                    break;
                }

                end++;
            }

            blitter.BlitCoverageRun(row, originX + index, coverage.AsSpan(index, end - index));
            index = end;
        }
    }

    /// <summary>
    /// The whole clip is painted solid, one row at a time, because an inverse fill of nothing
    /// covers everything.
    /// </summary>
    private static void FillWholeClip(RectI clipBounds, ISpanBlitter blitter)
    {
        for (var y = clipBounds.Top; y < clipBounds.Bottom; y++)
        {
            blitter.BlitSolidRun(y, clipBounds.Left, clipBounds.Width);
        }
    }
}
