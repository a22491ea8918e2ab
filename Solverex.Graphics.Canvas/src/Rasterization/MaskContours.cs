/*
 * Turns a thresholded alpha mask into polygon outlines that follow pixel edges exactly. Both Trace
 * overloads copy the input into a zero-bordered array of 0 or 255, and TraceWorkingArray scans it
 * in row order. At each set pixel, WalkContour follows that region's boundary from corner to
 * corner and keeps only the corners where the direction changes. The polygon is added to the path,
 * shifted back to source coordinates. InvertInside then XORs every pixel inside the polygon, which
 * clears the traced region and sets any enclosed hole, so the ongoing scan traces holes as further
 * contours.
 */
using System.Numerics;
using System.Runtime.InteropServices;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Rasterization;

/// <summary>
/// Converts alpha masks into exact vector contours. The tracer walks pixel
/// boundaries directly.
/// </summary>
public static class MaskContours
{
    /// <summary>
    /// Indexed by the four-bit neighbourhood code built in WalkContour, giving the x and y step
    /// along the boundary. Entries 0, 6, 9 and 15 are never read there: codes 0 and 15 end the
    /// walk, and 6 and 9 are decided from the previous step.
    /// </summary>
    private static readonly int[] XDirs = { 1, 0, 1, 1, -1, 0, -1, 1, 0, 0, 0, 0, -1, 0, -1, Poison };
    private static readonly int[] YDirs = { 0, -1, 0, 0, 0, -1, 0, 0, 1, -1, 1, 1, 0, -1, 0, Poison };
    /// <summary>
    /// Starts lastDx and lastDy at a value no real step equals, so the first vertex of every walk
    /// is recorded.
    /// </summary>
    private const int Poison = 1_000_000_000;

    /// <summary>
    /// A pixel counts as inside only when it is strictly above threshold, so the default of 0 keeps
    /// every non-zero pixel. Points are offset by the mask's bounds, and empty bounds give an empty
    /// path.
    /// </summary>
    public static VectorPath Trace(AlphaMask mask, byte threshold = 0, bool allowHoles = true)
    {
        if (mask is null)
            throw new ArgumentNullException(nameof(mask));

        var bounds = mask.Bounds;
        if (bounds.IsEmpty)
            return NewPath(allowHoles);

        var work = Binarize(mask, threshold);
        return TraceWorkingArray(work, bounds.Width, bounds.Height, bounds.Left, bounds.Top, allowHoles);
    }

    public static VectorPath Trace(ReadOnlySpan<byte> map, int width, int height, int stride, byte threshold, bool allowHoles)
    {
        if (width < 0)
            throw new ArgumentOutOfRangeException(nameof(width), width, "Width cannot be negative.");
        if (height < 0)
            throw new ArgumentOutOfRangeException(nameof(height), height, "Height cannot be negative.");
        if (width == 0 || height == 0)
            return NewPath(allowHoles);
        if (stride < width)
            throw new ArgumentOutOfRangeException(nameof(stride), stride, "Stride cannot be narrower than the row.");
        // The last row needs only width bytes, not a full stride: width 3, height 2 and stride 4
        // need 7 bytes. The product is taken in long so it cannot wrap.
        if ((long)(height - 1) * stride + width > map.Length)
            throw new ArgumentException("Map is shorter than the requested region.", nameof(map));

        return TraceWorkingArray(Binarize(map, width, height, stride, threshold), width, height, 0, 0, allowHoles);
    }

    /// <summary>
    /// The one-pixel zero border keeps WalkContour's reads at x - 1 and y - 1 inside the array and
    /// surrounds every region with empty pixels so each walk can close. Set pixels are 255 so that
    /// InvertInside can flip them with XOR.
    /// </summary>
    private static byte[] Binarize(AlphaMask mask, byte threshold)
    {
        var bounds = mask.Bounds;
        var paddedWidth = bounds.Width + 2;
        var longSize = (long)paddedWidth * (bounds.Height + 2);
        if (longSize > int.MaxValue)
            throw new ArgumentException("Mask is too large to trace in one array.", nameof(mask));
        var work = new byte[(int)longSize];

        for (var y = 0; y < bounds.Height; y++)
        {
            var row = mask.GetRow(bounds.Top + y);
            var destination = (y + 1) * paddedWidth + 1;
            for (var x = 0; x < bounds.Width; x++)
                work[destination + x] = row[x] > threshold ? (byte)255 : (byte)0;
        }
        return work;
    }

    private static byte[] Binarize(ReadOnlySpan<byte> map, int width, int height, int stride, byte threshold)
    {
        var paddedWidth = width + 2;
        var longSize = (long)paddedWidth * (height + 2);
        if (longSize > int.MaxValue)
            throw new ArgumentException("Region is too large to trace in one array.", nameof(map));
        var work = new byte[(int)longSize];

        for (var y = 0; y < height; y++)
        {
            var row = map.Slice(y * stride, width);
            var destination = (y + 1) * paddedWidth + 1;
            for (var x = 0; x < width; x++)
                work[destination + x] = row[x] > threshold ? (byte)255 : (byte)0;
        }
        return work;
    }

    private static VectorPath TraceWorkingArray(byte[] work, int width, int height, int originX, int originY, bool allowHoles)
    {
        var paddedWidth = width + 2;
        var paddedHeight = height + 2;
        var result = NewPath(allowHoles);
        var pointsX = new List<int>(256);
        var pointsY = new List<int>(256);
        var floatPoints = new List<Vector2>(256);
        // Padded coordinates are one more than source coordinates, so vertex (1, 1) maps to the
        // origin itself.
        var offsetX = originX - 1f;
        var offsetY = originY - 1f;

        for (var y = 1; y <= height; y++)
        {
            var rowOffset = y * paddedWidth;
            for (var x = 1; x <= width; x++)
            {
                // A set pixel starts a new contour; because InvertInside clears each traced region
                // and sets its holes, the holes are reached later in this same scan.
                if (work[rowOffset + x] == 0)
                    continue;

                pointsX.Clear();
                pointsY.Clear();
                if (!WalkContour(work, paddedWidth, paddedHeight, x, y, pointsX, pointsY))
                {
                    // The contour cannot be filled. Remove the source pixel
                    // so the scan resumes without looping.
                    work[rowOffset + x] = 0;
                    continue;
                }

                floatPoints.Clear();
                for (var i = 0; i < pointsX.Count; i++)
                    floatPoints.Add(new Vector2(pointsX[i] + offsetX, pointsY[i] + offsetY));
                result.AddPoly(CollectionsMarshal.AsSpan(floatPoints), close: true);
                InvertInside(work, paddedWidth, paddedHeight, pointsX, pointsY);
            }
        }
        return result;
    }

    /// <summary>
    /// Vertex (x, y) is the top-left corner of padded pixel (x, y), and each step moves along one
    /// pixel edge. Returns false on an empty or fully set neighbourhood, when the step budget runs
    /// out, or when fewer than three turning points were found.
    /// </summary>
    private static bool WalkContour(
        byte[] work,
        int paddedWidth,
        int paddedHeight,
        int startX,
        int startY,
        List<int> pointsX,
        List<int> pointsY)
    {
        var x = startX;
        var y = startY;
        var lastDx = Poison;
        var lastDy = Poison;

        // Hard loop guard against endless walks.
        var steps = (long)paddedWidth * paddedHeight * 2 + 8;

        // The budget is twice the padded pixel count plus 8, so a 3x3 mask pads to 5x5 and allows
        // 58 steps.
        do
        {
            var above = (y - 1) * paddedWidth;
            var below = y * paddedWidth;

            // Bit 1 is the pixel up-left of the vertex, 2 is up-right, 4 is down-left and 8 is
            // down-right; at the start vertex bit 8 is the start pixel itself and is always set.
            var configuration = 0;
            if (work[above + x - 1] != 0)
                configuration |= 1;
            if (work[above + x] != 0)
                configuration |= 2;
            if (work[below + x - 1] != 0)
                configuration |= 4;
            if (work[below + x] != 0)
                configuration |= 8;

            if (configuration == 0 || configuration == 15)
                return false; // Degenerate contour.

            int dx;
            int dy;
            // Codes 6 and 9 are diagonal saddles; the previous direction picks the outgoing one,
            // so a saddle is left differently depending on how it was entered.
            if (configuration == 6)
            {
                dx = lastDy == -1 ? -1 : 1;
                dy = 0;
            }
            else if (configuration == 9)
            {
                dx = 0;
                dy = lastDx == 1 ? -1 : 1;
            }
            else
            {
                dx = XDirs[configuration];
                dy = YDirs[configuration];
            }

            // Corridor points are redundant; only turning points are emitted.
            if (dx != lastDx || dy != lastDy)
            {
                pointsX.Add(x);
                pointsY.Add(y);
            }

            lastDx = dx;
            lastDy = dy;
            x += dx;
            y += dy;

            if (--steps < 0)
                return false;
        }
        while (x != startX || y != startY);

        // A lone pixel at padded (1, 1) walks down to (1, 2), right to (2, 2), up to (2, 1) and
        // left back, giving four points that form the unit square.
        return pointsX.Count >= 3;
    }

    /// <summary>
    /// Fills the traced polygon by scanline. For each pixel row it gathers the x of every vertical
    /// edge crossing that row, sorts them, and XORs the pixels between each pair.
    /// </summary>
    private static void InvertInside(byte[] work, int paddedWidth, int paddedHeight, List<int> pointsX, List<int> pointsY)
    {
        var vertexCount = pointsX.Count;
        if (vertexCount < 3)
            return;

        var minY = int.MaxValue;
        var maxY = int.MinValue;
        for (var i = 0; i < vertexCount; i++)
        {
            if (pointsY[i] < minY)
                minY = pointsY[i];
            if (pointsY[i] > maxY)
                maxY = pointsY[i];
        }

        var startY = Math.Max(minY, 0);
        var endY = Math.Min(maxY, paddedHeight);
        if (endY <= startY)
            return;

        var intersections = new List<int>(16);
        for (var y = startY; y < endY; y++)
        {
            intersections.Clear();
            for (var i = 0; i < vertexCount; i++)
            {
                var nextIndex = i + 1 == vertexCount ? 0 : i + 1;
                if (pointsX[i] != pointsX[nextIndex])
                    continue;

                var edgeMinY = Math.Min(pointsY[i], pointsY[nextIndex]);
                var edgeMaxY = Math.Max(pointsY[i], pointsY[nextIndex]);
                // Pixel row y lies between vertex rows y and y + 1, so the half-open test counts
                // each vertical edge once for every row it spans; for the single-pixel square, row
                // 1 gets x = 1 and x = 2.
                if (edgeMinY <= y && y < edgeMaxY)
                    intersections.Add(pointsX[i]);
            }
            if (intersections.Count < 2)
                continue;

            intersections.Sort();
            var rowOffset = y * paddedWidth;
            for (var i = 0; i + 1 < intersections.Count; i += 2)
            {
                var left = Math.Max(intersections[i], 0);
                var right = Math.Min(intersections[i + 1], paddedWidth);
                for (var x = left; x < right; x++)
                    work[rowOffset + x] ^= 255;
            }
        }
    }

    private static VectorPath NewPath(bool allowHoles)
        => new() { FillType = allowHoles ? PathFillType.EvenOdd : PathFillType.Winding };
}
