using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Lays its children out in a uniform grid: every child gets an equal-sized cell, filled
/// left-to-right then top-to-bottom.
///
/// <para>The grid shape is derived from <see cref="Columns"/> and <see cref="Rows"/>:
/// <list type="bullet">
///   <item><b>Neither set</b> — a near-square grid is chosen from the child count.</item>
///   <item><b>Only <see cref="Columns"/></b> — that many columns; rows derived.</item>
///   <item><b>Only <see cref="Rows"/></b> — that many rows; columns derived.</item>
///   <item><b>Both set</b> — an exact <c>Rows × Columns</c> grid.</item>
/// </list>
/// </para>
/// </summary>
public class UniformGrid : Panel
{
    private int _columns;
    private int _rows;

    /// <summary>
    /// Explicit number of columns. <c>0</c> (default) means derived from the child count and
    /// <see cref="Rows"/>. Child <c>i</c> lands at row <c>i / columns</c>, column
    /// <c>i % columns</c>.
    /// </summary>
    public int Columns
    {
        get => _columns;
        set
        {
            // The inequality test uses the raw value, so setting a negative value while the field
            // is 0 leaves it at 0 and skips invalidation.
            if (_columns != value) { _columns = Math.Max(0, value); InvalidateMeasure(); }
        }
    }

    /// <summary>
    /// Explicit number of rows. <c>0</c> (default) means derived from the child count and
    /// <see cref="Columns"/>. With <see cref="Columns"/> left at <c>0</c> the shape becomes a
    /// <c>Rows × ceil(children / Rows)</c> grid.
    /// </summary>
    public int Rows
    {
        get => _rows;
        set
        {
            if (_rows != value) { _rows = Math.Max(0, value); InvalidateMeasure(); }
        }
    }

    /// <summary>Horizontal gap between sibling columns. When <see cref="RowSpacing"/> is unset
    /// the same value gaps the rows too.</summary>
    public float Spacing { get; set; } = 8f;

    /// <summary>Vertical gap between rows. Defaults to <see cref="Spacing"/> when
    /// left unset (<c>NaN</c> sentinel).</summary>
    public float RowSpacing { get; set; } = float.NaN;

    private float EffectiveRowSpacing => float.IsNaN(RowSpacing) ? Spacing : RowSpacing;

    private (int rows, int columns) Shape()
    {
        int count = 0;
        foreach (var _ in VisibleChildren()) count++;
        if (count == 0) return (0, 0);

        // With both counts set, children past Rows times Columns are still placed, in rows beyond
        // the last one.
        if (_columns > 0 && _rows > 0) return (_rows, _columns);
        // Integer ceiling division, e.g. 7 children in 3 columns gives 3 rows.
        if (_columns > 0) return ((count + _columns - 1) / _columns, _columns); // rows derived from columns
        if (_rows > 0) return (_rows, (count + _rows - 1) / _rows);            // columns derived from rows

        // Near-square default, e.g. 10 children give 4 columns and 3 rows.
        int n = (int)MathF.Ceiling(MathF.Sqrt(count));
        return ((count + n - 1) / n, n);
    }

    protected override SizeF MeasureCore(SizeF available)
    {
        var (rows, columns) = Shape();
        if (rows == 0 || columns == 0) return SizeF.Empty;

        // Unbounded space gives each child an unbounded cell rather than dividing infinity.
        float cellWidth = float.IsFinite(available.Width)
            ? MathF.Max(0f, (available.Width - Padding.Horizontal - Spacing * (columns - 1)) / columns)
            : float.PositiveInfinity;
        float cellHeight = float.IsFinite(available.Height)
            ? MathF.Max(0f, (available.Height - Padding.Vertical - EffectiveRowSpacing * (rows - 1)) / rows)
            : float.PositiveInfinity;

        float maxCellWidth = 0f;
        float maxCellHeight = 0f;
        foreach (Widget child in VisibleChildren())
        {
            SizeF measured = child.Measure(new SizeF(cellWidth, cellHeight));
            maxCellWidth = MathF.Max(maxCellWidth, measured.Width);
            maxCellHeight = MathF.Max(maxCellHeight, measured.Height);
        }

        // Every cell takes the largest child's size, so the biggest child sets the size of all
        // cells.
        return new SizeF(
            maxCellWidth * columns + Spacing * (columns - 1) + Padding.Horizontal,
            maxCellHeight * rows + EffectiveRowSpacing * (rows - 1) + Padding.Vertical);
    }

    protected override void ArrangeCore(RectF content)
    {
        var (rows, columns) = Shape();
        if (rows == 0 || columns == 0) return;

        float rowSpacing = EffectiveRowSpacing;
        // Cells come from the arranged size, not from measured sizes, so all cells stretch evenly
        // and may shrink below a child's desired size.
        float cellWidth = (content.Width - Spacing * (columns - 1)) / columns;
        float cellHeight = (content.Height - rowSpacing * (rows - 1)) / rows;

        int index = 0;
        foreach (Widget child in VisibleChildren())
        {
            // Row-major fill: child i goes to row i / columns and column i % columns.
            int row = index / columns;
            int column = index % columns;

            float x = content.Left + column * (cellWidth + Spacing);
            float y = content.Top + row * (cellHeight + rowSpacing);

            child.Arrange(RectF.FromXYWH(x, y, cellWidth, cellHeight));
            index++;
        }
    }
}
