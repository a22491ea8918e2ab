namespace Solverex.CoreEngine.Primitives;

public sealed partial class RawDataGrid
{
    /// <summary>
    /// The grid as comma-separated text, one row per line.
    /// </summary>
    public string Raw { get; set; }

    /// <summary>
    /// Whether the first line of <see cref="Raw"/> is a header row.
    /// </summary>
    public bool HasHeader { get; set; }
}
