using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// One column of a table.
/// Carries a header label, a text selector, and optional overrides for painting and sorting.
/// </summary>
/// <typeparam name="T">The row model type.</typeparam>
public sealed class TableColumn<T>
{
    /// <summary>
    /// Header and the text selector are the only required parts; every painting, sorting and sizing
    /// option keeps its default until set.
    /// </summary>
    public TableColumn(string header, Func<T, string> text)
    {
        // Neither argument is checked for null here; the selector is invoked per row wherever cell
        // text is needed.
        Header = header;
        // The selector's result is the cell text unless a CellPainter is set for this column.
        Text = text;
    }

    /// <summary>Gets or sets the column header displayed in the table header row.</summary>
    public string Header { get; set; }

    /// <summary>
    /// Gets or sets the function that extracts the display text from a row model.
    /// </summary>
    public Func<T, string> Text { get; set; }

    /// <summary>
    /// Gets or sets an optional custom cell painter.
    /// The painter receives the cell rectangle, the model, and the current row state.
    /// </summary>
    public Action<ShadowPainter, RectF, T, RowState>? CellPainter { get; set; }

    /// <summary>Gets or sets an optional per-row icon glyph resolver.</summary>
    public Func<T, Icon>? Icon { get; set; }

    /// <summary>Gets or sets an optional per-row icon color resolver.</summary>
    public Func<T, ColorElement>? IconColor { get; set; }

    /// <summary>Gets or sets an optional per-row text color resolver.</summary>
    public Func<T, ColorElement>? Color { get; set; }

    /// <summary>
    /// Gets or sets an optional comparison function for row sorting.
    /// Set to <see langword="null"/> to mark the column as non-sortable.
    /// </summary>
    public Comparison<T>? Comparison { get; set; }

    /// <summary>Gets whether the column supports sorting (has a <see cref="Comparison"/> function).</summary>
    public bool IsSortable => Comparison != null;

    /// <summary>Gets or sets how the column width is resolved.</summary>
    public ColumnWidthMode WidthMode { get; set; } = ColumnWidthMode.Proportional;

    /// <summary>
    /// Gets or sets the column width value. Behaviour depends on <see cref="WidthMode"/>.
    /// Default is 1.
    /// </summary>
    public float Width { get; set; } = 1f;

    /// <summary>
    /// Gets or sets the minimum pixel width for the column.
    /// Defaults to <see cref="float.NaN"/>, meaning no minimum is set.
    /// </summary>
    public float MinimumWidth { get; set; } = float.NaN;

    /// <summary>
    /// Gets or sets horizontal cell text alignment.
    /// </summary>
    public HorizontalAlignment Alignment { get; set; } = HorizontalAlignment.Left;

    /// <summary>
    /// Gets or sets whether this column is shown.
    /// </summary>
    public bool IsVisible { get; set; } = true;

    /// <summary>
    /// Gets or sets whether cell text is rendered with a monospace font.
    /// </summary>
    public bool Monospace { get; set; }
}
