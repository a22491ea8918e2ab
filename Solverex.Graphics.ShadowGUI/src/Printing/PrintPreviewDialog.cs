using System;
using System.Collections.Generic;
using System.Globalization;
using System.Threading.Tasks;

namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>
/// A dialog that previews a document's printed sheets one at a time, like the platform print
/// preview. The pages come from <see cref="PrintComposer.Compose"/>, so what is previewed is
/// what prints.
///
/// Its OK button is the applying response, so a print dialog shows <c>Print…</c> there.
/// </summary>
public sealed class PrintPreviewDialog : Dialog
{
    public const string PreviewFieldName = "print-preview-sheet";
    public const string CaptionFieldName = "print-preview-caption";

    readonly PrintPreview _preview = new()
    {
        Name = PreviewFieldName,
        PreferredHeight = 460,
        EmptyText = "This document has no pages to print.",
    };

    readonly Label _caption = new("")
    {
        Name = CaptionFieldName,
        VerticalAlignment = VerticalAlignment.Middle,
    };

    public PrintPreviewDialog(IReadOnlyList<PrintablePage> pages, PrintSettings? settings = null)
        : base("Print Preview")
    {
        ArgumentNullException.ThrowIfNull(pages);
        PreferredWidthInUnits = 640;

        Settings = settings ?? new PrintSettings();
        _preview.Pages = pages;
        // The sheets are composed from the same pages and settings that printing uses, so the
        // preview matches the output. Changing Settings later does not recompose these sheets.
        _preview.Sheets = PrintComposer.Compose(pages, Settings);

        var column = new StackPanel(Orientation.Vertical) { SpacingInUnits = 8 };
        column.Items.Add(_preview);

        var paging = new StackPanel(Orientation.Horizontal) { SpacingInUnits = 6 };
        // The paging buttons only set SheetIndex. Whatever limits apply to the index are handled
        // by the preview, not here.
        paging.Items.Add(new Button("|◀", () => _preview.SheetIndex = 0) { Variant = ButtonVariant.Subtle });
        paging.Items.Add(new Button("◀", () => _preview.SheetIndex--) { Variant = ButtonVariant.Subtle });
        paging.Items.Add(_caption);
        paging.Items.Add(new Button("▶", () => _preview.SheetIndex++) { Variant = ButtonVariant.Subtle });
        paging.Items.Add(new Button("▶|", () => _preview.SheetIndex = _preview.SheetCount - 1) { Variant = ButtonVariant.Subtle });
        column.Items.Add(paging);

        Body = column;
        // Subscribe first, then call Caption once, so the label is filled before any sheet change
        // happens.
        _preview.SheetChanged += Caption;
        Caption();

        WithButtons(DialogButton.Ok("Print…"), DialogButton.Cancel("Close"));
    }

    /// <summary>The settings shipped with the dialog, edited by the print setup panel.</summary>
    public PrintSettings Settings { get; }

    public int SheetCount => _preview.SheetCount;

    public int SheetIndex
    {
        get => _preview.SheetIndex;
        set => _preview.SheetIndex = value;
    }

    /// <summary>Opens the preview and completes when it closes.</summary>
    public Task<DialogResult> ShowAsync(ShadowContext context)
    {
        ArgumentNullException.ThrowIfNull(context);
        // The returned task is the dialog's own completion. It finishes only when a button closes
        // the overlay, and OK means Print.
        context.OpenOverlay(this);
        return Completion;
    }

    void Caption()
    {
        // SheetIndex is 0-based, so the caption adds one. An empty preview shows a fixed text
        // instead of "Sheet 1 of 0".
        _caption.Text = _preview.SheetCount == 0
            ? "no sheets"
            : string.Format(
                CultureInfo.CurrentCulture,
                "Sheet {0} of {1}",
                _preview.SheetIndex + 1,
                _preview.SheetCount);
    }
}
