using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A field form in a dialog, built in code: sections of label-and-field rows, optionally on tabbed
/// pages, an inline complaint where validation fails, and OK / Cancel.
/// </summary>
public class FormDialog : Dialog
{
    private bool _tabbed;
    private Widget _preview;

    /// <summary>Between two sections, so groups read as groups without a separator line.</summary>
    public const float SectionGapUnits = 14f;

    /// <summary>Horizontal inset for a tabbed form's page.</summary>
    public const float PageInsetUnits = 2f;
    public const float PageInsetVerticalUnits = 8f;

    /// <summary>The dialog's preferred width.</summary>
    public const float WidthUnits = 520f;

    /// <summary>The standard width for a field that holds a number with a short suffix, so columns
    /// line up.</summary>
    public const float FieldWidthUnits = 110f;

    private Label _complaint;
    private readonly StackPanel _body = new(Orientation.Vertical, 0f) { SpacingInUnits = SectionGapUnits };
    private readonly TabView _tabs = new();

    public FormDialog(string title) : base(title, null)
    {
        PreferredWidthInUnits = WidthUnits;
        Body = _body;
        WithButtons(DialogButton.Ok(), DialogButton.Cancel());

        // OK applies and closes only when validation passed. Escape and Cancel close without applying.
        CanClose = result =>
        {
            if (result != DialogResult.Ok)
            {
                return true;
            }
            // A missing Validate counts as passing; a false result keeps the dialog open and Apply
            // is not called.
            if (Validate is not null && !Validate())
            {
                return false;
            }
            Apply?.Invoke();
            return true;
        };
    }

    /// <summary>
    /// Show a reason why the last OK could not be honoured, in place rather than in a message box
    /// over the dialog. Pass null to clear.
    /// </summary>
    public void Complain(string reason)
    {
        if (_complaint is null)
        {
            // No label is created just to clear a complaint that was never shown.
            if (reason is null || reason.Length <= 0)
            {
                return;
            }
            _complaint = new Label(reason)
            {
                Name = "form-complaint",
                Overflow = TextOverflow.Wrap,
            };
            // Appended to the body, so it comes after anything added before the first complaint.
            _body.Items.Add(_complaint);
            RevealInBody(_complaint);
            return;
        }
        _complaint.Text = reason ?? string.Empty;
        // Kept in the body but hidden when cleared, so a later complaint reuses it.
        _complaint.Visible = reason is not null && reason.Length > 0;
        if (_complaint.Visible)
        {
            RevealInBody(_complaint);
        }
    }

    /// <summary>The complaint currently shown, or null.</summary>
    public string Complaint => _complaint is { Visible: true, Text: { Length: > 0 } } ? _complaint.Text : null;

    /// <summary>Applied when OK validates.</summary>
    public Action Apply { get; set; }

    /// <summary>Check the fields; on failure the dialog stays open. Return true to close with Ok.</summary>
    public Func<bool> Validate { get; set; }

    /// <summary>A titled section in the body. Not allowed once the dialog has pages.</summary>
    public FormSection AddSection(string heading = null)
    {
        // The section is built before the check, so a tabbed dialog still throws and the section
        // is discarded.
        var section = new FormSection(heading);
        if (_tabbed)
        {
            throw new InvalidOperationException("This dialog has pages; add sections to a page rather than to the dialog.");
        }
        _body.Items.Add(section);
        return section;
    }

    /// <summary>
    /// A tabbed page of sections. The first page added places the tab view in the body.
    /// </summary>
    public StackPanel AddPage(string title)
    {
        // The tab view is added once, on the first page, after whatever the body already holds.
        if (!_tabbed)
        {
            _tabbed = true;
            _body.Items.Add(_tabs);
        }
        var page = new StackPanel(Orientation.Vertical, 0f)
        {
            SpacingInUnits = SectionGapUnits,
            PaddingInUnits = new Thickness(PageInsetUnits, PageInsetVerticalUnits),
        };
        _tabs.Add(new TabPage(title, page));
        return page;
    }

    /// <summary>
    /// A section in any panel, pages included.
    /// </summary>
    public static FormSection AddSection(StackPanel page, string heading = null)
    {
        ArgumentNullException.ThrowIfNull(page);
        var section = new FormSection(heading);
        page.Items.Add(section);
        return section;
    }

    /// <summary>
    /// A widget added at the end of the body. Null removes it.
    /// </summary>
    public Widget Preview
    {
        get => _preview;
        set
        {
            if (_preview is not null)
            {
                // The old preview leaves the body first; the new one goes to the end, after
                // sections and any complaint.
                _body.Items.Remove(_preview);
            }
            _preview = value;
            if (value is not null)
            {
                _body.Items.Add(value);
            }
        }
    }

    /// <summary>Open, and resolve with the result.</summary>
    public Task<DialogResult> ShowAsync(ShadowContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The returned task is the dialog's completion and resolves only when the dialog closes.
        context.OpenOverlay(this);
        return Completion;
    }

    /// <summary>A number box for a length, two decimals, the unit as its suffix.</summary>
    public static NumberBox Length(double value, string unit = "\"", double minimum = 0, double maximum = 1000,
        double step = 0.1) =>
        new(0)
        {
            Value = value,
            Minimum = minimum,
            Maximum = maximum,
            Step = step,
            Suffix = unit,
            Decimals = 2,
            WidthInUnits = FieldWidthUnits,
        };

    /// <summary>A number box for a whole count.</summary>
    public static NumberBox Count(int value, int minimum = 0, int maximum = 999, string unit = null) =>
        new(0)
        {
            Value = value,
            Minimum = minimum,
            Maximum = maximum,
            Step = 1,
            Decimals = 0,
            Suffix = unit,
            WidthInUnits = FieldWidthUnits,
        };
}
