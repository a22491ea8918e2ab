using System;
using System.Threading.Tasks;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Scheduling;

/// <summary>
/// Splits work into horizontal bands of whole rows and fans those bands out with
/// <see cref="Parallel.For(int, int, Action{int})"/>.
/// </summary>
/// <remarks>
/// <para>
/// The decomposition is by contiguous, non-overlapping row range, so every band is a
/// disjoint, exclusive write domain and needs no interlock.
/// </para>
/// <para>
/// Band boundaries are computed from the band index rather than handed out by an atomic
/// increment, so the assignment of rows to bands is fully deterministic for a given
/// band count.
/// </para>
/// </remarks>
public static class ScanlineBands
{
    /// <summary>
    /// Default minimum rows per band; non-positive values passed by callers are treated as 1.
    /// </summary>
    public const int MinimumRowsPerBand = 64;

    /// <summary>
    /// The minimum useful <c>height × width</c> area per band: bands process whole rows, so a
    /// band's minimum rows scale inversely with the row's width.
    /// </summary>
    public const int MinimumPixelsPerBand = 256 * 256;

    /// <summary>
    /// Rows per band satisfying <see cref="MinimumPixelsPerBand"/> for a row of the
    /// given width: <c>ceil(MinimumPixelsPerBand / width)</c>, at least 1. At 1920 → 35
    /// rows; at 586 → 112; at 256 → 256.
    /// </summary>
    public static int RowsPerBandFor(int width, int minimumPixelsPerBand = MinimumPixelsPerBand)
    {
        // A zero or negative width cannot be divided by, so the default row grain is returned
        // instead.
        if (width <= 0)
        {
            return MinimumRowsPerBand;
        }

        if (minimumPixelsPerBand < 1)
        {
            minimumPixelsPerBand = 1;
        }

        // This is ceiling division, which keeps a band at or above the pixel minimum: (65536 +
        // 1919) / 1920 = 35 rows.
        return System.Math.Max(1, (minimumPixelsPerBand + width - 1) / width);
    }

    /// <summary>
    /// Invokes <paramref name="body"/>(firstRow, lastRow) for each band of
    /// [0, height), passing <c>lastRow</c> as exclusive, bands dispatched in parallel.
    /// Exactly one invocation per non-empty band; ranges are pairwise disjoint and their
    /// union is [0, height).
    /// </summary>
    public static void ForEach(int height, int minimumRowsPerBand, Action<int, int> body)
    {
        ArgumentNullException.ThrowIfNull(body);
        // An empty or negative height invokes nothing.
        if (height <= 0)
        {
            return;
        }

        var bands = BandCount(height, minimumRowsPerBand);
        // A single band runs inline on the calling thread, so no parallel dispatch is paid for
        // small heights.
        if (bands <= 1)
        {
            body(0, height);
            return;
        }

        // Band boundaries are derived from the band index alone, so they do not depend on
        // how the runtime schedules this fan-out.
        Parallel.For(0, bands, band =>
        {
            // The product is widened to long so that height times band index cannot overflow int.
            // Height 1000 over 3 bands gives [0,333), [333,666) and [666,1000), and consecutive
            // bands share their boundary, so no row is skipped or repeated.
            var firstRow = (int)((long)height * band / bands);
            var lastRow = (int)((long)height * (band + 1) / bands);
            // Bands that round to zero rows are skipped, so body is never called with an empty
            // range.
            if (lastRow > firstRow)
            {
                body(firstRow, lastRow);
            }
        });
    }

    public static void ForEach(int height, Action<int, int> body) => ForEach(height, MinimumRowsPerBand, body);

    /// <summary>
    /// <see cref="ForEach(int,int,Action{int,int})"/> with the band index passed through:
    /// <paramref name="body"/>(bandIndex, firstRow, lastRow), bands dispatched in parallel.
    /// The band index is the band's position in row order (0, 1, 2, …), so callers can keep
    /// one output record per band and merge them back in index order.
    /// </summary>
    public static void ForEachBand(int height, int minimumRowsPerBand, Action<int, int, int> body)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (height <= 0)
        {
            return;
        }

        var bands = BandCount(height, minimumRowsPerBand);
        if (bands <= 1)
        {
            // When everything runs inline, it is reported as band 0, which keeps the index scheme
            // the same as in the parallel case.
            body(0, 0, height);
            return;
        }

        Parallel.For(0, bands, band =>
        {
            var firstRow = (int)((long)height * band / bands);
            var lastRow = (int)((long)height * (band + 1) / bands);
            if (lastRow > firstRow)
            {
                body(band, firstRow, lastRow);
            }
        });
    }

    public static void ForEachBand(int height, Action<int, int, int> body) => ForEachBand(height, MinimumRowsPerBand, body);

    /// <summary>
    /// Band-partitions <paramref name="region"/> and yields each band's rectangle
    /// (<see cref="RectI"/>) instead of raw row indices. Disjoint and complete, exactly like
    /// the row-range overloads.
    /// </summary>
    public static void ForEach(RectI region, Action<RectI> body) => ForEach(region, MinimumRowsPerBand, body);

    public static void ForEach(RectI region, int minimumRowsPerBand, Action<RectI> body)
    {
        ArgumentNullException.ThrowIfNull(body);
        if (region.IsEmpty)
        {
            return;
        }

        // Row numbers are relative to the region, so they are offset by its top; every band keeps
        // the region's full width.
        ForEach(region.Height, minimumRowsPerBand, (firstRow, lastRow) =>
            body(new RectI(region.Left, region.Top + firstRow, region.Right, region.Top + lastRow)));
    }

    /// <summary>
    /// The number of bands <see cref="ForEach(int,Action{int,int})"/> will execute for
    /// this height and grain — enough to keep each band at least
    /// <paramref name="minimumRowsPerBand"/> rows tall, and never more than the
    /// processor count.
    /// </summary>
    public static int BandCount(int height, int minimumRowsPerBand = MinimumRowsPerBand)
    {
        if (height <= 0)
        {
            return 0;
        }

        // A zero or negative grain is treated as one row.
        minimumRowsPerBand = Math.Max(1, minimumRowsPerBand);
        var processors = Environment.ProcessorCount;
        if (processors <= 1)
        {
            return 1;
        }

        var byGrain = height / minimumRowsPerBand;
        // With height 1000, a grain of 64 and 8 processors, this gives min(8, 15) = 8 bands.
        // Heights below twice the grain give a single band.
        return byGrain > 1 ? Math.Min(processors, byGrain) : 1;
    }
}
