using System.Collections.Generic;

namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>
/// The printer dialog's state — everything the page shows and the actions act
/// on — and nothing of how it looks.
/// </summary>
public sealed record PrintDialogModel
{
    /// <summary>The pages as offered (before page-range selection).</summary>
    public required IReadOnlyList<PrintablePage> Pages { get; init; }

    /// <summary>
    /// Defaults to an empty printer service instance so the dialog works with no printer
    /// configured.
    /// </summary>
    public IPrinterService Printers { get; init; } = NullPrinterService.Instance;

    public PrintSettings Settings { get; init; } = new();

    /// <summary>The pages behind the "selection" scope — the pages currently
    /// shown by the viewer; empty disables that scope.</summary>
    public IReadOnlyList<PrintablePage> SelectionPages { get; init; } = [];

    public IReadOnlyList<PaperChoice> Papers { get; init; } = PaperChoice.Common;
    /// <summary>
    /// Default job name when the caller does not supply one.
    /// </summary>
    public string JobName { get; init; } = "Document";
}
