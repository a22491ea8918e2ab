using System;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Graphics.Canvas.Scheduling;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Surfaces;

/// <summary>
/// The conversions between a non-premultiplied <see cref="PixelImage"/> boundary and any <see cref="SurfaceBuffer"/>'s premultiplied storage - the free function form, so <see cref="SurfaceBuffer"/> itself stays a plain data shape.
/// </summary>
public static class SurfaceBufferConversion
{
    /// <summary>True when every pixel of <paramref name="image"/> carries the full 255 alpha: a premultiplied twin then equals the image's own pixels, so a surface can wrap it in place without converting a single one.</summary>
    public static bool IsFullyOpaque(PixelImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        for (int y = 0; y < image.Rows; y++)
        {
            ReadOnlySpan<ColorElement> src = image.GetRowReadOnlySpan(y);
            for (int x = 0; x < src.Length; x++)
            {
                // It stops at the first partly transparent pixel, so one such pixel sends the
                // whole image down the copying path.
                if (src[x].Alpha != 255)
                    return false;
            }
        }
        return true;
    }

    /// <summary>Converts a non-premultiplied image's <see cref="ColorElement"/>s into a buffer's premultiplied storage - the read side of a boundary.</summary>
    public static void CopyIn(PixelImage source, SurfaceBuffer destination)
    {
        // Only the overlap of the two sizes is converted, and any cells of the destination outside
        // it are left as they were.
        int rows = Math.Min(source.Rows, destination.Height);
        int width = Math.Min(source.Columns, destination.Width);
        // Rows are split into bands that can run in parallel; each band writes its own rows, so no
        // locking is needed.
        ScanlineBands.ForEach(rows, ScanlineBands.RowsPerBandFor(width, 65536), (firstRow, lastRow) =>
        {
            for (int y = firstRow; y < lastRow; y++)
            {
                ReadOnlySpan<ColorElement> src = source.GetRowReadOnlySpan(y);
                Span<ColorElement> dst = destination.GetRow(y);
                for (int x = 0; x < width; x++)
                    dst[x] = PixelMath.Premultiply(src[x]);
            }
        });
    }

    /// <summary>Converts a buffer's premultiplied storage back into a non-premultiplied image's <see cref="ColorElement"/>s over the whole destination - the write side of a boundary.</summary>
    public static void CopyOut(SurfaceBuffer source, PixelImage destination)
    {
        int rows = Math.Min(source.Height, destination.Rows);
        int width = Math.Min(source.Width, destination.Columns);
        // The same banding as CopyIn; RowsPerBandFor gets the row width and 65536, which sets the
        // size of each band.
        ScanlineBands.ForEach(rows, ScanlineBands.RowsPerBandFor(width, 65536), (firstRow, lastRow) =>
        {
            for (int y = firstRow; y < lastRow; y++)
            {
                Span<ColorElement> src = source.GetRow(y);
                Span<ColorElement> dst = destination.GetRowSpan(y);
                for (int x = 0; x < width; x++)
                    dst[x] = PixelMath.Unpremultiply(src[x]);
            }
        });
    }

    /// <summary>
    /// Converts only <paramref name="region"/>'s pixels, leaving the rest of the destination as it was: the region is clipped to both buffers first, and an empty intersection writes nothing - so a caller can request an arbitrary rectangle (a SaveLayer bounds the draw cannot exceed, an exporter's dirty rectangle) without prior checks.
    /// </summary>
    public static void CopyOut(SurfaceBuffer source, PixelImage destination, RectI region)
    {
        ArgumentNullException.ThrowIfNull(source);
        ArgumentNullException.ThrowIfNull(destination);
        // Clipping to both the buffer and the image keeps every later index in range, even for
        // negative or oversized regions.
        RectI clipped = region.Intersect(RectI.FromXYWH(0, 0, source.Width, source.Height))
                              .Intersect(RectI.FromXYWH(0, 0, destination.Columns, destination.Rows));
        if (clipped.IsEmpty) return;
        // Each strip covers a slice of rows within the clipped columns, so pixels outside the
        // region are never touched.
        ScanlineBands.ForEach(clipped, ScanlineBands.RowsPerBandFor(clipped.Width, 65536), (strip) =>
        {
            for (int y = strip.Top; y < strip.Bottom; y++)
            {
                Span<ColorElement> src = source.GetRow(y);
                Span<ColorElement> dst = destination.GetRowSpan(y);
                for (int x = strip.Left; x < strip.Right; x++)
                    dst[x] = PixelMath.Unpremultiply(src[x]);
            }
        });
    }

    /// <summary>A fresh, non-premultiplied <see cref="PixelImage"/> copied out of a buffer - the boundary-final twin a caller hands to a resource cache or an exporter that holds the image independently of any further record.</summary>
    public static PixelImage ToPixelImage(SurfaceBuffer source)
    {
        // The new image has the buffer's size, so the whole-image CopyOut converts every pixel.
        var image = new PixelImage(source.Width, source.Height);
        CopyOut(source, image);
        return image;
    }
}
