namespace Solverex.Graphics.ShadowGUI;

/// <summary>How a <see cref="Chart"/> draws its series.</summary>
public enum ChartKind
{
    /// <summary>Line series of the data columns, sharing a scale.</summary>
    Line,

    /// <summary>Filled line series.</summary>
    Area,

    /// <summary>Grouped bars, one per category per data column.</summary>
    Bar,

    /// <summary>One bar per category, the data columns stacked.</summary>
    StackedBar,

    /// <summary>Points at the categories' own positions (falls back to ordinal ones).</summary>
    Scatter,

    /// <summary>The data columns of the first row as slices.</summary>
    Pie,

    /// <summary>
    /// <see cref="Pie"/> with a hole in the middle.
    /// </summary>
    Donut,
}
