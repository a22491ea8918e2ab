using System;
using Solverex.Graphics.Canvas.Rasterization;

namespace Solverex.Graphics.Canvas;

/// <summary>
/// A <see cref="ISpanBlitter"/> decorator that quantises a fractional coverage run to full coverage or nothing at all at a 50% threshold before handing it to the inner blitter - the aliased counterpart of antialiasing, without tearing a single run into per-destination single-cell calls.
/// </summary>
internal sealed class AliasedSpanBlitter : ISpanBlitter
{
    /// <summary>
    /// Only solid runs are passed to the inner blitter, so it never receives a partial coverage
    /// value from this class.
    /// </summary>
    private readonly ISpanBlitter _inner;
    /// <summary>
    /// This scratch array grows but is never read, and the instance keeps state, so one instance
    /// should not be shared between threads.
    /// </summary>
    private byte[] _scratch = Array.Empty<byte>();

    internal AliasedSpanBlitter(ISpanBlitter inner) => _inner = inner;

    /// <summary>
    /// Full coverage needs no rounding, so it is passed through unchanged.
    /// </summary>
    public void BlitSolidRun(int y, int x, int length) => _inner.BlitSolidRun(y, x, length);

    public void BlitCoverageRun(int y, int x, ReadOnlySpan<byte> coverage)
    {
        if (_scratch.Length < coverage.Length) _scratch = new byte[coverage.Length];
        int runStart = -1;
        // The loop runs one step past the end, so a solid run that reaches the last cell is still
        // emitted.
        for (int i = 0; i <= coverage.Length; i++)
        {
            // The cut-off is 128: a value of 127 is dropped and 128 becomes fully covered.
            bool solid = i < coverage.Length && coverage[i] >= 128;
            if (solid && runStart < 0)
                runStart = i;
            else if (!solid && runStart >= 0)
            {
                _inner.BlitSolidRun(y, x + runStart, i - runStart);
                runStart = -1;
            }
        }
    }
}
