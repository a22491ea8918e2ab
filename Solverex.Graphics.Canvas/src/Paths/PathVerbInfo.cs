namespace Solverex.Graphics.Canvas.Paths;

/// <summary>
/// Fixed verb bookkeeping.
/// </summary>
internal static class PathVerbInfo
{
    /// <summary>
    /// Number of points each verb carries, indexed by verb.
    /// </summary>
    internal static readonly int[] PointCount = [1, 1, 2, 2, 3, 0];
}
