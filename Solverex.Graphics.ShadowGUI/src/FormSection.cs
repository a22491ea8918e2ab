using System.Collections.Generic;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Label-and-field pairs in two columns, under an optional heading.
///
/// It is a grid underneath, so every rule about alignment and empty rows comes with it.
/// </summary>
public sealed class FormSection : Widget
{
    public const float HeadingGapUnits = 6f;
    public const float ControlGapUnits = 8f;

    private readonly Widget[] _children;
    private Label _heading;
    private int _row;
    private readonly Grid _grid = new();
    private readonly StackPanel _column = new(Orientation.Vertical, 0f) { SpacingInUnits = HeadingGapUnits };
    private readonly Dictionary<Widget, Label> _labels = new();

    public FormSection(string heading = null)
    {
        _grid.Columns("auto,*");
        _grid.ColumnSpacingInUnits = 10f;
        _grid.RowSpacingInUnits = 8f;
        // Rows with nothing in them take no space, so hidden fields leave no gaps.
        _grid.CollapseEmptyRows = true;

        // An empty heading is treated like null: no caption row is created.
        if (heading is not null && heading.Length > 0)
        {
            _heading = Caption(heading);
            _column.Items.Add(_heading);
        }
        _column.Items.Add(_grid);
        _children = new Widget[] { _column };
        Adopt(_column);
    }

    public override IReadOnlyList<Widget> Children => _children;

    protected override bool IsLayoutBoundary => false;

    public string Heading
    {
        get => _heading?.Text;
        set
        {
            if (_heading is not null)
            {
                // Once created the heading is kept; null or empty only blanks its text.
                _heading.Text = value ?? string.Empty;
                return;
            }
            if (value is null || value.Length <= 0)
            {
                return;
            }
            _heading = Caption(value);
            // Inserted at index 0 so a heading added later still sits above the grid.
            _column.Items.Insert(0, _heading);
        }
    }

    private static Label Caption(string text) => new(text, TextScale.Body, FontWeight.SemiBold)
    {
        Overflow = TextOverflow.Wrap,
    };

    /// <summary>A labelled field; returns the field.</summary>
    public T Add<T>(string label, T field) where T : Widget => AddRow(label, field).Field;

    /// <summary>The label and the field, so the caller can keep a reference to both.</summary>
    public (Label Label, T Field) AddRow<T>(string label, T field) where T : Widget
    {
        var caption = new Label(label) { VerticalAlignment = ShadowGUI.VerticalAlignment.Middle };
        // Each row is auto-height and appended; _row tracks the next free index and must stay in
        // step with AddRow calls.
        _grid.AddRow(GridLength.Auto);
        _grid.Place(caption, _row, 0);

        field.HorizontalAlignment = ShadowGUI.HorizontalAlignment.Stretch;
        _grid.Place(field, _row, 1);
        // Keyed by the field, so adding the same widget again overwrites its caption entry.
        _labels[field] = caption;

        _row++;
        return (caption, field);
    }

    /// <summary>The caption label of a field previously added with <see cref="AddRow{T}(string,T)"/> or <see cref="Add{T}(string,T)"/>, or null if it was added without one.</summary>
    public Label LabelFor(Widget field) => field is not null && _labels.TryGetValue(field, out var label) ? label : null;

    /// <summary>Several controls sharing one row. Returns the section, not the panel, so rows
    /// chain.</summary>
    public FormSection Add(string label, params Widget[] fields)
    {
        var row = new StackPanel(Orientation.Horizontal, 0f) { SpacingInUnits = ControlGapUnits };
        foreach (var field in fields)
        {
            row.Items.Add(field);
        }
        Add(label, row);
        return this;
    }

    /// <summary>A control that runs the section's full width, without a label.</summary>
    public T AddFull<T>(T widget) where T : Widget
    {
        _grid.AddRow(GridLength.Auto);
        // Spans both columns starting at column 0, and records no caption, so LabelFor returns
        // null.
        _grid.Place(widget, _row, 0, 1, 2);
        _row++;
        return widget;
    }

    protected override SizeF MeasureCore(SizeF available)
    {
        _column.Measure(available);
        return _column.DesiredSize;
    }

    protected override void ArrangeCore(RectF bounds) => _column.Arrange(bounds);
}
