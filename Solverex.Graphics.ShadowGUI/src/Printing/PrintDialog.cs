using System;
using System.Collections.Generic;
using System.Globalization;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>
/// Ready-made shell for the platform print dialog: destination,
/// copies, collation, pages, page subset, sides, orientation, paper
/// size, fit scaling, and — the part almost no print dialog offers —
/// several pages per sheet with a live composition preview. The
/// document is someone else's: <see cref="PrintDialogModel"/> carries
/// the renderers, the page sizes, and the destinations.
/// </summary>
public sealed class PrintDialog : FormDialog
{
    /// <summary>Name of the destination combo box.</summary>
    public const string PrinterFieldName = "print-printer";
    /// <summary>Name of the printer status line.</summary>
    public const string StatusFieldName = "print-status";
    /// <summary>Name of the all-pages radio button.</summary>
    public const string AllPagesFieldName = "print-range-all";
    /// <summary>Name of the pages radio button.</summary>
    public const string RangePagesFieldName = "print-range-pages";
    /// <summary>Name of the selection radio button.</summary>
    public const string SelectionFieldName = "print-range-selection";
    /// <summary>Name of the page-range text field.</summary>
    public const string RangeFieldName = "print-range";
    /// <summary>Name of the copies numeric field.</summary>
    public const string CopiesFieldName = "print-copies";
    /// <summary>Name of the collate check box.</summary>
    public const string CollateFieldName = "print-collate";
    /// <summary>Name of the reverse-order check box.</summary>
    public const string ReverseFieldName = "print-reverse";
    /// <summary>Name of the sides dropdown.</summary>
    public const string SidesFieldName = "print-sides";
    /// <summary>Name of the pages-in-subset dropdown.</summary>
    public const string IncludeFieldName = "print-include";
    /// <summary>Name of the orientation dropdown.</summary>
    public const string OrientationFieldName = "print-orientation";
    /// <summary>Name of the paper-size dropdown.</summary>
    public const string PaperFieldName = "print-paper";
    /// <summary>Name of the scaling dropdown.</summary>
    public const string ScalingFieldName = "print-scaling";
    /// <summary>Name of the rows-per-sheet field.</summary>
    public const string RowsFieldName = "print-rows";
    /// <summary>Name of the columns-per-sheet field.</summary>
    public const string ColumnsFieldName = "print-columns";
    /// <summary>Name of the margin-between-pages field.</summary>
    public const string PageMarginFieldName = "print-page-margin";
    /// <summary>Name of the sheet-margin field.</summary>
    public const string SheetMarginFieldName = "print-sheet-margin";
    /// <summary>Name of the page-order dropdown.</summary>
    public const string OrderFieldName = "print-order";
    /// <summary>Name of the page-border check box.</summary>
    public const string BorderFieldName = "print-border";
    /// <summary>Name of the preview.</summary>
    public const string PreviewFieldName = "print-preview";
    /// <summary>Name of the preview column — the dialog's occupant on a
    /// wide modal window, where the composition sits beside the
    /// fields.</summary>
    public const string PreviewColumnName = "print-preview-column";
    /// <summary>Name of the sheet caption.</summary>
    public const string SheetCaptionFieldName = "print-sheet-caption";
    /// <summary>Name of the collation group.</summary>
    public const string CollationGroupName = "print-collation-group";
    /// <summary>Name of the layout group.</summary>
    public const string LayoutGroupName = "print-layout-group";

    private const int CustomScalingRow = 3;

    /// <summary>
    /// The gap between the preview and the fields when they sit
    /// side by side, in design units.
    /// </summary>
    public const float ColumnGapUnits = 16f;

    /// <summary>
    /// The preview's share of the width, in design units: wide
    /// enough for a sheet to be read, not so wide that it does
    /// nothing else.
    /// </summary>
    public const float PreviewWidthUnits = 220f;

    /// <summary>
    /// The width the fields need, before the preview may take any:
    /// a two-column settings body at 180-unit controls, from
    /// <c>FormSection</c>'s two-column rule — the small mobile
    /// footprint.
    /// </summary>
    public const float FieldsNeedUnits = 420f;

    /// <summary>
    /// The width at which the preview and the fields may share one
    /// row: both their needs landed.
    /// </summary>
    public const float SideBySideNeedsUnits =
        PreviewWidthUnits + ColumnGapUnits + FieldsNeedUnits;

    private readonly Dropdown<PrinterInfo> _printer
        = new(System.Array.Empty<PrinterInfo>()) { Name = PrinterFieldName };

    private readonly RadioButton _all
        = new("All pages", true) { Name = AllPagesFieldName, GroupName = RangeFieldName };

    private readonly RadioButton _some
        = new("Pages:", false) { Name = RangePagesFieldName, GroupName = RangeFieldName };

    private readonly RadioButton? _selection;

    private readonly TextBox _range
        = new("") { Name = RangeFieldName, Placeholder = "1-4, 7, 9-" };

    private readonly NumberBox _copies = Count(1, 1, 16384);

    private readonly CheckBox _collate
        = new("", false) { Text = "Collate", IsChecked = true, Name = CollateFieldName };

    private readonly CheckBox _reverse
        = new("", false) { Text = "Print in reverse order", Name = ReverseFieldName };

    private readonly Dropdown<string> _sides
        = new(new[] { "Print on one side (simplex)", "Print on both sides (duplex long edge)", "Print on both sides (duplex short edge)" })
        { Name = SidesFieldName };

    private Label? _sidesCaption;

    private readonly Dropdown<string> _include
        = new(new[] { "Odd and Even Pages", "Odd Pages", "Even Pages" }) { Name = IncludeFieldName };

    private readonly Dropdown<string> _orientation
        = new(new[] { "Automatic", "Portrait", "Landscape" })
        { Name = OrientationFieldName };

    private readonly Dropdown<string> _paper;
    private readonly IReadOnlyList<PaperChoice> _papers;
    private bool _paperChosen;

    private readonly Dropdown<string> _scaling
        = new(new[] { "Actual size", "Fit to page", "Shrink oversized pages" })
        { Name = ScalingFieldName };

    private readonly NumberBox _rows = Count(1, 1, 8);
    private readonly NumberBox _columns = Count(1, 1, 8);

    private readonly NumberBox _pageMargin = Length(0, " pt", 0, 200, 1);
    private readonly NumberBox _sheetMargin = Length(0, " pt", 0, 200, 1);

    private readonly Dropdown<string> _order = new(new[]
    {
        "Left to right, then down",
        "Top to bottom, then right",
        "Top to bottom, then left",
        "Right to left, then down"
    })
    { Name = OrderFieldName };

    private readonly CheckBox _border
        = new("", false) { Text = "Draw a border around each page", Name = BorderFieldName };

    private readonly PrintPreview _preview = new() { Name = PreviewFieldName };
    private readonly Label _sheetCaption = new("") { Name = SheetCaptionFieldName };
    private readonly Label _status = new("") { Name = StatusFieldName, Overflow = TextOverflow.Wrap };

    private readonly PrintDialogModel _model;
    private readonly PrintSettings _opened;
    private StackPanel? _panes;
    private StackPanel? _fields;

    /// <summary>Creates the standard print dialog for <paramref name="model"/>.</summary>
    public PrintDialog(PrintDialogModel model) : base("Print")
    {
        System.ArgumentNullException.ThrowIfNull(model);
        _model = model;
        _opened = model.Settings;
        PreferredWidthInUnits = 820f;
        _copies.Name = CopiesFieldName;
        _rows.Name = RowsFieldName;
        _columns.Name = ColumnsFieldName;
        _pageMargin.Name = PageMarginFieldName;
        _sheetMargin.Name = SheetMarginFieldName;
        // The paper sizes worth choosing on this host, plus the
        // document's own paper when the catalogue does not hold it:
        // leaving it off would turn the next OK into a different paper,
        // silently.
        _papers = Catalogue(model.Papers, model.Settings);
        var papers = new System.Collections.Generic.List<string> { "Same as the document" };
        foreach (var paper in _papers) papers.Add(paper.Name);

        _paper = new Dropdown<string>(papers.ToArray()) { Name = PaperFieldName };
        if (model.Settings.Scaling == PrintScaling.Custom)
        {
            _scaling.Items.Add(string.Format(
                CultureInfo.CurrentCulture, "Custom ({0:0.#}%)", model.Settings.CustomScale * 100f));
        }

        _selection = model.SelectionPages is { Count: > 0 }
            ? new RadioButton("Selection", false)
            {
                Name = SelectionFieldName,
                GroupName = RangeFieldName
            }
            : null;

        Load(model.Settings);
        Build();
        Refresh();
        WithButtons(DialogButton.Ok("Print"), DialogButton.Save("Print to file…"), DialogButton.Cancel());
        CanClose = result =>
        {
            if (result == DialogResult.Ok && !model.Printers.IsAvailable)
            {
                Complain(model.Printers.UnavailableReason ?? "This host cannot print. Print to file instead.");
                return false;
            }

            if ((result == DialogResult.Ok || result == DialogResult.Save)
                && UnreadableRange() is { Length: > 0 } unreadable)
            {
                Complain("“" + unreadable
                    + "” is not a page range. Type page numbers, ranges like 2-5, and lists like 1, 3, 7-9.");
                return false;
            }

            if ((result == DialogResult.Ok || result == DialogResult.Save)
                && Compose().Count == 0)
            {
                Complain("That range selects no pages of a " + model.Pages.Count + "-page document.");
                return false;
            }

            return true;
        };
    }

    /// <summary>The papers offered: the given catalogue, plus the
    /// document's own paper when the catalogue does not hold it by
    /// that name and those measurements.</summary>
    private static IReadOnlyList<PaperChoice> Catalogue(
        IReadOnlyList<PaperChoice> offered, PrintSettings settings)
    {
        var papers = new System.Collections.Generic.List<PaperChoice>(offered);
        var custom = Named(settings);
        if (custom is not null)
        {
            var clash = false;
            foreach (var paper in papers)
            {
                if (!string.Equals(paper.Name, custom.Name, StringComparison.Ordinal)) continue;
                if (Same(paper, custom)) return papers;   // already here, exactly
                clash = true;                             // same name, other size
            }

            // "Record (14 × 8,5 in)" on a host whose catalogue knows a
            // different "Record": two entries with one name would make
            // the selection a guess, so an unmatched size is measured in
            // its own name, as a custom size always has been.
            papers.Add(clash ? custom with { Name = Measured(custom) } : custom);
        }

        return papers;
    }

    private static bool Same(PaperChoice one, PaperChoice other) =>
        System.Math.Abs(one.WidthPoints - other.WidthPoints) < 0.1f
        && System.Math.Abs(one.HeightPoints - other.HeightPoints) < 0.1f;

    private static string Measured(PaperChoice paper) =>
        string.Format(CultureInfo.CurrentCulture, "{0} ({1:0} × {2:0} pt)",
            paper.Name, paper.WidthPoints, paper.HeightPoints);

    /// <summary>The paper the settings name, measured — or null when
    /// they name none.</summary>
    private static PaperChoice? Named(PrintSettings settings)
    {
        if (settings.PaperWidthPoints is not { } width || settings.PaperHeightPoints is not { } height)
            return null;

        var paper = new PaperChoice(settings.PaperName ?? string.Empty, width, height);
        return string.IsNullOrEmpty(settings.PaperName)
            ? paper with
            {
                Name = string.Format(
                    CultureInfo.CurrentCulture, "Custom ({0:0} × {1:0} pt)", width, height)
            }
            : paper;
    }

    /// <summary>The chosen destination, or null for the platform default.</summary>
    public string? PrinterName => _printer.SelectedItem?.Name;

    /// <summary>The settings as they now stand.</summary>
    public PrintSettings Settings => Read();

    /// <summary>The pages to print, in order.</summary>
    public IReadOnlyList<PrintablePage> Pages =>
        _selection is { IsChecked: true } && _model.SelectionPages is { } selection
            ? selection
            : _model.Pages;

    /// <summary>The sheets this job will produce.</summary>
    public IReadOnlyList<PrintSheet> Compose() =>
        PrintComposer.Compose(Pages, Read());

    /// <summary>
    /// The text a <c>pages</c> field holds that is not a page range —
    /// null when it is empty or reads as one. Validated at OK, naming
    /// the mistake: a range field that silently prints everything when
    /// handed a word would surprise exactly once.
    /// </summary>
    private string? UnreadableRange()
    {
        var text = Read().PageRange;
        if (text is not { Length: > 0 }) return null;

        PageRanges.Parse(text, Pages.Count, out var unreadable);
        return unreadable;
    }

    /// <summary>The print job this dialog describes.</summary>
    public PrintJob Job() =>
        new(_model.JobName, Pages, Read()) { PrinterName = PrinterName };

    /// <summary>True when the form still describes the opened settings.</summary>
    public bool Untouched => Read() == _opened;

    /// <summary>A value outside a number box's reach puts the reach
    /// around it — a document as wide as an architectural poster is
    /// in range whether the box anticipated it or not.</summary>
    private static void Admit(NumberBox box, double value)
    {
        if (value > box.Maximum) box.Maximum = value;
        if (value < box.Minimum) box.Minimum = value;
        box.Value = value;
    }

    private void Load(PrintSettings settings)
    {
        _range.Text = settings.PageRange ?? string.Empty;
        if (!string.IsNullOrEmpty(settings.PageRange))
        {
            _some.IsChecked = true;
            _all.IsChecked = false;
        }

        Admit(_copies, System.Math.Max(1, settings.Copies));
        _collate.IsChecked = settings.Collate;
        _reverse.IsChecked = settings.Reverse;
        _sides.SelectedIndex = (int)settings.Duplex;
        _include.SelectedIndex = (int)settings.Subset;
        _orientation.SelectedIndex = (int)settings.Orientation;
        _scaling.SelectedIndex = settings.Scaling switch
        {
            PrintScaling.FitToPage => 1,
            PrintScaling.ShrinkOversized => 2,
            PrintScaling.Custom => CustomScalingRow,
            _ => 0
        };
        Admit(_rows, System.Math.Max(1, settings.PagesPerSheetRows));
        Admit(_columns, System.Math.Max(1, settings.PagesPerSheetColumns));
        Admit(_pageMargin, settings.PageMarginPoints);
        Admit(_sheetMargin, settings.SheetMarginPoints);
        _order.SelectedIndex = (int)settings.Order;
        _border.IsChecked = settings.PageBorder;

        // 0 is "Same as the document", not "Automatic": the chooser's
        // first row must mean what it says there.
        _paper.SelectedIndex = 0;
        if (Named(settings) is { } custom)
        {
            for (var row = 0; row < _papers.Count; row++)
            {
                // A paper matching by name and size wins over one that
                // only matches by size.
                if (string.Equals(_papers[row].Name, custom.Name, StringComparison.Ordinal)
                    && Same(_papers[row], custom)) { _paper.SelectedIndex = row + 1; return; }
            }

            for (var row = 0; row < _papers.Count; row++)
            {
                if (Same(_papers[row], custom)) { _paper.SelectedIndex = row + 1; return; }
            }
        }
    }

    private PrintSettings Read()
    {
        // Row 0 is "Same as the document", not "Automatic": the
        // dialog informs, it never silently changes the paper.
        var typed = _paper.SelectedIndex >= 1 && _paper.SelectedIndex <= _papers.Count
            ? _papers[_paper.SelectedIndex - 1]
            : null;

        // A settings set that named no host paper keeps naming none
        // until the one above departs from "Same as the document";
        // selecting a host paper saves it, exactly as always.
        if (typed is null && !_paperChosen && Named(_opened) is null
            && (!string.IsNullOrEmpty(_opened.PaperName)
                || _opened.PaperWidthPoints is not null || _opened.PaperHeightPoints is not null))
        {
            return Fields(_opened.PaperWidthPoints, _opened.PaperHeightPoints, _opened.PaperName);
        }

        var width = typed?.WidthPoints;
        var height = typed?.HeightPoints;
        string? name = null;
        if (typed is not null)
        {
            // The document's own paper keeps its document name: the
            // measurements agree by construction, the label must too.
            name = Named(_opened) is { } opened && Same(typed, opened)
                ? _opened.PaperName
                : typed.Name;
        }

        return Fields(width, height, name);
    }

    private PrintSettings Fields(float? paperWidth, float? paperHeight, string? paperName) =>
        _opened with
        {
            PageRange = _some.IsChecked == true && !string.IsNullOrEmpty(_range.Text)
                ? _range.Text
                : null,
            Copies = (int)System.Math.Round(_copies.Value),
            Collate = _collate.IsChecked ?? false,
            Reverse = _reverse.IsChecked ?? false,
            Duplex = (DuplexMode)System.Math.Clamp(_sides.SelectedIndex, 0, 2),
            Subset = (PageSubset)System.Math.Clamp(_include.SelectedIndex, 0, 2),
            Orientation = (PrintOrientation)System.Math.Clamp(_orientation.SelectedIndex, 0, 2),
            Scaling = _scaling.SelectedIndex switch
            {
                1 => PrintScaling.FitToPage,
                2 => PrintScaling.ShrinkOversized,
                CustomScalingRow => PrintScaling.Custom,
                _ => PrintScaling.ActualSize
            },
            PaperWidthPoints = paperWidth,
            PaperHeightPoints = paperHeight,
            PaperName = paperName,
            PagesPerSheetRows = (int)System.Math.Round(_rows.Value),
            PagesPerSheetColumns = (int)System.Math.Round(_columns.Value),
            PageMarginPoints = (float)_pageMargin.Value,
            SheetMarginPoints = (float)_sheetMargin.Value,
            Order = (SheetOrder)System.Math.Clamp(_order.SelectedIndex, 0, 3),
            PageBorder = _border.IsChecked ?? false
        };

    protected override void LayoutCore(Solverex.Graphics.Canvas.Primitives.RectF area, ShadowContext context)
    {
        System.ArgumentNullException.ThrowIfNull(context);
        if (_panes is not null)
        {
            var scale = System.MathF.Max(0.1f, context.Metrics.Scale);
            var width = System.MathF.Min(
                PreferredWidthInUnits * scale, context.SurfaceBounds.Width - 40f * scale
            );

            // Side by side only where both halves land at full size:
            // the fields' own small share and the preview's. A narrow
            // window stacks them.
            var wide = width >= SideBySideNeedsUnits * scale;
            var axis = wide ? Orientation.Horizontal : Orientation.Vertical;
            if (_panes.Orientation != axis) _panes.Orientation = axis;
            if (_fields is not null && _fields.Weight != (wide ? 1f : 0f))
                _fields.Weight = wide ? 1f : 0f;

            // In a row the preview leads; in a stack the fields do.
            if (_fields is not null && _panes.Items.Count == 2
                && ReferenceEquals(_panes.Items[0], _fields) == wide)
            {
                var first = _panes.Items[0];
                _panes.Items.RemoveAt(0);
                _panes.Items.Add(first);
            }
        }

        base.LayoutCore(area, context);
    }

    private void Build()
    {
        var section = AddSection(null);

        // On a window wide enough to hold it beside the fields (see
        // LayoutCore), the preview and the settings share one row;
        // otherwise they stack.
        var panes = new StackPanel(Orientation.Horizontal, 0f) { SpacingInUnits = ColumnGapUnits };
        _panes = panes;

        var column = new StackPanel(Orientation.Vertical, 0f)
        {
            SpacingInUnits = 6f,
            Name = PreviewColumnName
        };

        // The preview keeps a fixed width beside the fields.
        _preview.WidthInUnits = PreviewWidthUnits;
        column.Items.Add(_preview);

        var navigation = new StackPanel(Orientation.Horizontal, 0f) { SpacingInUnits = 4f };
        navigation.Items.Add(Navigator("|◀", () => _preview.SheetIndex = 0));
        navigation.Items.Add(Navigator("◀", () => _preview.SheetIndex--));
        _sheetCaption.VerticalAlignment = VerticalAlignment.Middle;
        navigation.Items.Add(_sheetCaption);
        navigation.Items.Add(Navigator("▶", () => _preview.SheetIndex++));
        navigation.Items.Add(Navigator("▶|", () => _preview.SheetIndex = _preview.SheetCount - 1));
        column.Items.Add(navigation);
        panes.Items.Add(column);

        // The fields as one settings group beside or below the preview.
        var settings = new StackPanel(Orientation.Vertical, 0f) { SpacingInUnits = 14f };
        _fields = settings;
        panes.Items.Add(settings);
        section.AddFull(panes);

        var destination = new FormSection("Printer");
        settings.Items.Add(destination);

        foreach (var printer in _model.Printers.Printers)
        {
            _printer.Items.Add(printer);
        }

        _printer.TextSelector = info => info.ToString();
        _printer.Placeholder = "No printer found";
        _printer.SelectedIndex = -1;
        for (var row = 0; row < _printer.Items.Count; row++)
        {
            if (_printer.Items[row].IsDefault)
            {
                _printer.SelectedIndex = row;
                break;
            }
        }

        if (_printer.SelectedIndex < 0 && _printer.Items.Count > 0)
        {
            _printer.SelectedIndex = 0;
        }

        destination.Add("Printer", _printer);
        destination.AddFull(_status);

        var pages = new FormSection("Range and Copies");
        settings.Items.Add(pages);
        pages.AddFull(_all);
        var range = new StackPanel(Orientation.Horizontal, 0f) { SpacingInUnits = 8f };
        range.Items.Add(_some);
        _range.MaxWidthInUnits = 180f;
        _range.Weight = 1f;
        range.Items.Add(_range);
        pages.AddFull(range);
        if (_selection is not null) pages.AddFull(_selection);
        pages.Add("Number of copies", _copies);

        // The two Group boxes of the Windows dialog: settings nobody
        // changes stop crowding the form, with "expand this group when"
        // naming the deviation a closed group must not hide silently.
        var collation = new FormSection(null);
        _sidesCaption = collation.AddRow("Paper sides", _sides).Label;
        collation.Add("Include", _include);
        collation.AddFull(_collate);
        collation.AddFull(_reverse);
        settings.Items.Add(new Expander(
            "Collation and Paper Sides",
            collation,
            Touched(_opened, collation: true)) { Name = CollationGroupName });

        var layout = new FormSection("Page Layout");
        settings.Items.Add(layout);
        layout.Add("Orientation", _orientation);
        layout.Add("Paper size", _paper);
        layout.Add("Scaling", _scaling);

        var composite = new FormSection(null);
        var composition = new StackPanel(Orientation.Horizontal, 0f) { SpacingInUnits = 8f };
        composition.Items.Add(_rows);
        composition.Items.Add(new Label("by") { VerticalAlignment = VerticalAlignment.Middle });
        composition.Items.Add(_columns);
        composite.Add("Pages per sheet", composition);
        composite.Add("Margin between pages", _pageMargin);
        composite.Add("Distance to sheet border", _sheetMargin);
        composite.Add("Order", _order);
        composite.AddFull(_border);
        settings.Items.Add(new Expander(
            "Pages per Sheet",
            composite,
            Touched(_opened, collation: false)) { Name = LayoutGroupName });

        _printer.SelectionChanged += _ => Refresh();
        _all.CheckedChanged += _ => Refresh();
        _some.CheckedChanged += _ => Refresh();
        if (_selection is not null) _selection.CheckedChanged += _ => Refresh();
        _range.TextChanged += _ => Refresh();
        _copies.ValueChanged += _ => Refresh();
        _collate.CheckedChanged += _ => Refresh();
        _reverse.CheckedChanged += _ => Refresh();
        _sides.SelectionChanged += _ => Refresh();
        _include.SelectionChanged += _ => Refresh();
        _orientation.SelectionChanged += _ => Refresh();
        // A pick, not an observation: from here on the paper the OK must
        // name is the chosen one's, "Same as the document" included.
        _paper.SelectionChanged += _ =>
        {
            _paperChosen = true;
            Refresh();
        };

        _scaling.SelectionChanged += _ => Refresh();
        _rows.ValueChanged += _ => Refresh();
        _columns.ValueChanged += _ => Refresh();
        _pageMargin.ValueChanged += _ => Refresh();
        _sheetMargin.ValueChanged += _ => Refresh();
        _order.SelectionChanged += _ => Refresh();
        _border.CheckedChanged += _ => Refresh();
        _preview.SheetChanged += Caption;
    }

    /// <summary>
    /// True when a group holds something other than its founding
    /// default — the deviation its collapsed header keeps naming.
    /// </summary>
    private static bool Touched(PrintSettings settings, bool collation)
    {
        var defaults = new PrintSettings();
        return collation
            ? settings.Duplex != defaults.Duplex
              || settings.Subset != defaults.Subset
              || settings.Reverse != defaults.Reverse
              || settings.Collate != defaults.Collate
            : settings.PagesPerSheetRows > 1
              || settings.PagesPerSheetColumns > 1
              || settings.PageMarginPoints > 0f
              || settings.SheetMarginPoints > 0f
              || settings.Order != defaults.Order
              || settings.PageBorder;
    }

    private static Button Navigator(string glyph, System.Action act) =>
        new(glyph, act) { Variant = ButtonVariant.Subtle };

    private void Refresh()
    {
        var pages = Pages;
        _preview.Pages = pages;
        _preview.Sheets = PrintComposer.Compose(pages, Read());
        Caption();

        // Duplex is genuine output intent only where the printer can
        // deliver it; a simplex printer prints both modes on one side,
        // so the dropdown leaves the user to a choice the output ignores.
        var capabilities = _printer.SelectedItem?.Capabilities ?? PrinterCapabilities.Unknown;
        var enabled = !capabilities.Known || capabilities.Duplex;
        _sides.Enabled = enabled;
        if (!enabled) _sides.SelectedIndex = (int)DuplexMode.Simplex;
        if (_sidesCaption is not null) _sidesCaption.Enabled = enabled;

        _status.Text = !_model.Printers.IsAvailable
            ? _model.Printers.UnavailableReason ?? "This host cannot print. Print to file writes the same job to a PDF."
            : _printer.SelectedItem is null
                ? "No printer is selected; the platform's default will be used."
                : (string.IsNullOrEmpty(_printer.SelectedItem.Status)
                    ? "Status: ready"
                    : "Status: " + _printer.SelectedItem.Status)
                   + (enabled ? string.Empty : " — this printer prints on one side only.");
        Complain(null);
    }

    private void Caption()
    {
        var total = _preview.SheetCount;
        _sheetCaption.Text = total == 0
            ? "no sheets"
            : string.Format(CultureInfo.CurrentCulture, "Sheet {0} of {1}", _preview.SheetIndex + 1, total);
    }
}
