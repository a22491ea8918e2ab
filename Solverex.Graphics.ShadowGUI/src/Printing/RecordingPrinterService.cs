/*
 * Print requests are turned into sheets through PrintComposer and kept in an in-memory list of
 * records instead of being sent anywhere. Tests fill the Printers list and toggle IsAvailable,
 * then read Jobs. Both Print and PrintToFile, whether called directly or through a device from
 * Open, end in the same Print method, which appends one record per accepted job.
 */
using System;
using System.Collections.Generic;

namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>What was sent, kept so a test can read it — the record of printing, since no paper exists to read instead.</summary>
public sealed record PrintJobRecord (string? JobName, string? PrinterName, PrintSettings Settings, IReadOnlyList<PrintSheet> Sheets);

/// <summary>Records print requests instead of printing them, so printing can be tested without a printer, a queue or a page.</summary>
public sealed class RecordingPrinterService : IPrinterService
{
    private readonly List<PrintJobRecord> _jobs = new ();
    public IReadOnlyList<PrintJobRecord> Jobs => _jobs;
    public List<PrinterInfo> Printers { get; } = new ();
    public bool IsAvailable { get; set; } = true;
    public string? UnavailableReason => IsAvailable ? null : "This recording service was switched off.";
    /// <summary>
    /// The interface sees the same list as a read-only view, so printers added by a test show up to
    /// callers of the interface.
    /// </summary>
    IReadOnlyList<PrinterInfo> IPrinterService.Printers => Printers;
    public PrinterInfo? DefaultPrinter
    {
        get
        {
            foreach (PrinterInfo printer in Printers)
                if (printer.IsDefault) return printer;
            return Printers.Count > 0 ? Printers[0] : null;
        }
    }

    public bool CanPrintToFile => true;
    public IPrinter? Open (string? name)
    {
        foreach (PrinterInfo printer in Printers)
            if (name is null || string.Equals (printer.Name, name, StringComparison.Ordinal))
                return new Device (this, printer);
        return null;
    }

    private sealed class Device (RecordingPrinterService owner, PrinterInfo info) : IPrinter
    {
        public PrinterInfo Info { get; } = info;
        public PrintOutcome Print (PrintJob job)
        {
            ArgumentNullException.ThrowIfNull (job);
            // The copy carries this device's name, so the record names the printer the job was
            // sent through.
            return owner.Print (job with { PrinterName = Info.Name });
        }
    }

    public PrintOutcome Print (PrintJob job)
    {
        ArgumentNullException.ThrowIfNull (job);
        // UnavailableReason is non-null whenever IsAvailable is false, which makes the
        // null-forgiving operator hold.
        if (!IsAvailable) return PrintOutcome.Failed (UnavailableReason!);
        IReadOnlyList<PrintSheet> sheets = PrintComposer.Compose (job.Pages, job.Settings);
        if (sheets.Count == 0)
            return PrintOutcome.Failed ("The print range selects no pages.");
        _jobs.Add (new PrintJobRecord (job.Name, job.PrinterName, job.Settings, sheets));
        return PrintOutcome.Ok ("Recorded " + sheets.Count + " sheet(s).", sheets.Count);
    }

    public PrintOutcome PrintToFile (PrintJob job, string path)
    {
        ArgumentNullException.ThrowIfNull (job);
        ArgumentException.ThrowIfNullOrEmpty (path);
        // The path is only checked, never used: a successful call adds a record to Jobs exactly as
        // Print does, and a failure is returned unchanged.
        PrintOutcome outcome = Print (job);
        return outcome.Succeeded ? outcome with { Detail = outcome.Detail + " Nothing was written: this is a recorder." } : outcome;
    }
}
