using System;
using System.Collections.Generic;
namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>A printer known to the system, enriched with what it can do.</summary>
/// <param name="Name">The printer's own name, which is what the user picks and what a document names.</param>
/// <param name="Status">A human-readable status (idle, offline, out of paper…).</param>
/// <param name="IsDefault">Whether documents go here unless asked otherwise.</param>
/// <param name="IsAccepting">Whether the printer is currently taking jobs.</param>
/// <param name="Capabilities">What the printer can do.</param>
public sealed record PrinterInfo (string Name, string Status, bool IsDefault, bool IsAccepting, PrinterCapabilities Capabilities)
{
    public override string ToString () =>
        IsDefault ? Name + " (default)" : Name;
}

/// <summary>A document to print, already described — what the user saw in the dialog and what is sent.</summary>
/// <param name="Name">The job's name, which shows in the queue and travels with it.</param>
/// <param name="Pages">The frozen pages, composed.</param>
/// <param name="Settings">What was decided: layout, pages, copies, colour, duplex, paper.</param>
public sealed record PrintJob (string Name, IReadOnlyList<PrintablePage> Pages, PrintSettings Settings)
{
    /// <summary>The chosen printer, which is not a <see cref="PrintSettings"/>: that is about how to print, not print where.</summary>
    public string? PrinterName { get; init; }
}

/// <summary>What happened to a print request — plain, because "no printer" should never be a crash.</summary>
/// <param name="Succeeded">Whether the job was accepted by the queue, or written to the file.</param>
/// <param name="Detail">What the user reads about it.</param>
/// <param name="Sheets">How many sheets the job comes to.</param>
/// <param name="File">The path written, when printing to a file instead.</param>
public sealed record PrintOutcome (bool Succeeded, string Detail, int Sheets = 0, string? File = null)
{
    public static PrintOutcome Ok (string detail, int sheets, string? file = null) =>
        new PrintOutcome (true, detail, sheets, file);

    public static PrintOutcome Failed (string detail) =>
        new PrintOutcome (false, detail);

    public override string ToString () =>
        (Succeeded ? "printed: " : "not printed: ") + Detail;
}

/// <summary>Printing through the spooler the host provides.</summary>
public sealed class SpoolingPrinterService : IPrinterService
{
    private readonly IPrintSpooler _spooler;
    public SpoolingPrinterService (IPrintSpooler spooler)
    {
        _spooler = spooler ?? throw new ArgumentNullException (nameof (spooler));
    }

    /// <summary>The spooler that jobs are submitted to.</summary>
    public IPrintSpooler Spooler => _spooler;
    public bool IsAvailable => _spooler.IsAvailable;
    public string? UnavailableReason => _spooler.UnavailableReason;

    /// <summary>Every printer the host reports.</summary>
    public IReadOnlyList<PrinterInfo> Printers => _spooler.Printers;
    /// <summary>
    /// Picks the printer marked default, else the first one listed, else null when the host reports
    /// none.
    /// </summary>
    public PrinterInfo? DefaultPrinter
    {
        get
        {
            // Read once into a local, so the loop and the fallback see the same list even if the
            // spooler reports a new one between reads.
            IReadOnlyList<PrinterInfo> printers = Printers;
            foreach (PrinterInfo printer in printers)
                if (printer.IsDefault) return printer;
            return printers.Count > 0 ? printers[0] : null;
        }
    }

    public bool CanPrintToFile => _spooler.CanWriteToFile;
    /// <summary>The device with the given name, or the default when the name is <see langword="null"/> or empty, or <see langword="null"/> when there is none.</summary>
    public IPrinter? Open (string? name)
    {
        // Null and empty both fall back to the default printer; any other name must match exactly,
        // with ordinal, case-sensitive comparison.
        if (name is not { Length: > 0 })
        {
            PrinterInfo? defaultPrinter = DefaultPrinter;
            return defaultPrinter is null ? null : new Device (this, defaultPrinter);
        }
        foreach (PrinterInfo printer in Printers)
            if (string.Equals (printer.Name, name, StringComparison.Ordinal)) return new Device (this, printer);
        return null;
    }

    /// <summary>
    /// A device is only a handle on one printer: it sends every job through the owning service, so
    /// composing and the empty-range check happen in one place.
    /// </summary>
    private sealed class Device (SpoolingPrinterService owner, PrinterInfo info) : IPrinter
    {
        public PrinterInfo Info { get; } = info;
        public PrintOutcome Print (PrintJob job)
        {
            ArgumentNullException.ThrowIfNull (job);
            // The device's own name overrides whatever printer the job named, so a job printed
            // through a device always goes to that device.
            return owner.Print (job with { PrinterName = Info.Name });
        }
    }

    public PrintOutcome Print (PrintJob job)
    {
        ArgumentNullException.ThrowIfNull (job);
        // Sheets are composed before submission, so a range that selects nothing is reported as a
        // failure rather than sent as an empty job.
        IReadOnlyList<PrintSheet> sheets = PrintComposer.Compose (job.Pages, job.Settings);
        if (sheets.Count == 0)
            return PrintOutcome.Failed ("The print range selects no pages.");
        return _spooler.Submit (sheets, job.Pages, job.Settings, job.Name, job.PrinterName);
    }

    public PrintOutcome PrintToFile (PrintJob job, string path)
    {
        ArgumentNullException.ThrowIfNull (job);
        // An empty path is rejected here with an exception, unlike an empty range, which comes
        // back as a failed outcome.
        ArgumentException.ThrowIfNullOrEmpty (path);
        IReadOnlyList<PrintSheet> sheets = PrintComposer.Compose (job.Pages, job.Settings);
        if (sheets.Count == 0)
            return PrintOutcome.Failed ("The print range selects no pages.");
        return _spooler.Write (sheets, job.Pages, job.Settings, job.Name, path);
    }
}

/// <summary>What stands in where there is no printing: every print is reported as not printed, and the dialog can say so before anyone presses anything.</summary>
public sealed class NullPrinterService : IPrinterService
{
    /// <summary>
    /// One shared instance is enough, since the service keeps no state; the public constructor
    /// stays for callers that want their own.
    /// </summary>
    public static NullPrinterService Instance { get; } = new ();
    public NullPrinterService () { }

    public bool IsAvailable => false;
    public string? UnavailableReason => "This host has no print system, so nothing can be printed from it.";
    public IReadOnlyList<PrinterInfo> Printers => Array.Empty<PrinterInfo> ();
    public PrinterInfo? DefaultPrinter => null;
    public bool CanPrintToFile => false;
    public IPrinter? Open (string? name) => null;

    /// <summary>
    /// The job is not checked for null here: every request fails the same way, whatever it holds.
    /// </summary>
    public PrintOutcome Print (PrintJob job) =>
        PrintOutcome.Failed ("There is no print system here, so nothing was printed.");

    public PrintOutcome PrintToFile (PrintJob job, string path) =>
        PrintOutcome.Failed ("There is no print system here, so nothing was written.");
}
