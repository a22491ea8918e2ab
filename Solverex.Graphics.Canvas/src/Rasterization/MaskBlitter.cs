/*
 * Receives the rasterizer's horizontal runs and writes them into an AlphaMask. Solid runs set
 * coverage to 255, and partial runs keep the larger of the old and new value per pixel, so
 * overlapping runs never add up past the strongest coverage. Rows and columns outside the mask's
 * bounds are dropped.
 */
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;

namespace Solverex.Graphics.Canvas.Rasterization;

/// <summary>
/// An <see cref="ISpanBlitter"/> that writes coverage into an
/// <see cref="AlphaMask"/>, keeping the highest coverage per pixel.
/// </summary>
internal sealed class MaskBlitter(AlphaMask mask) : ISpanBlitter
{
    public void BlitSolidRun(int y, int x, int length)
    {
        var row = mask.GetRow(y);
        if (row.IsEmpty)
        {
            return;
        }

        // Example: with Bounds.Left 10 and width 20, a run at x 5 of length 10 gives localX -5 and
        // end 5. It is clamped to local pixels 0–4.
        var localX = x - mask.Bounds.Left;
        var end = Math.Min(localX + length, row.Length);
        localX = Math.Max(localX, 0);
        // A run that ends left of the mask or starts past its right edge leaves end at or below
        // localX, and nothing is written.
        if (end > localX)
        {
            row.Slice(localX, end - localX).Fill(255);
        }
    }

    public void BlitCoverageRun(int y, int x, ReadOnlySpan<byte> coverage)
    {
        var row = mask.GetRow(y);
        if (row.IsEmpty)
        {
            return;
        }

        var localX = x - mask.Bounds.Left;
        for (var i = 0; i < coverage.Length; i++)
        {
            var target = localX + i;
            // The uint cast skips pixels both left and right of the row one at a time, so a partly
            // visible run still writes its visible part.
            if ((uint)target >= (uint)row.Length)
            {
                continue;
            }

            if (coverage[i] > row[target])
            {
                row[target] = coverage[i];
            }
        }
    }
}
