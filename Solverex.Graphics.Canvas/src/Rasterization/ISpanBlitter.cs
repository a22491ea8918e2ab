namespace Solverex.Graphics.Canvas.Rasterization;

/// <summary>
/// Run-based blitter consumed by the rasterizer. Implementations operate on
/// the destination surface format directly; the rasterizer provides coverage
/// in [0..255].
/// </summary>
public interface ISpanBlitter
{
    /// <summary>A run of fully covered samples at row <paramref name="y"/>, columns [<paramref name="x"/>, <paramref name="x"/>+<paramref name="length"/>).</summary>
    void BlitSolidRun(int y, int x, int length);

    /// <summary>A run of partial coverage samples at row <paramref name="y"/>, starting column <paramref name="x"/>. <paramref name="coverage"/> has the same length as the run.</summary>
    void BlitCoverageRun(int y, int x, ReadOnlySpan<byte> coverage);
}
