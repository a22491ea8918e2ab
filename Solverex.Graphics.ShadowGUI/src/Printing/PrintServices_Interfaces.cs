using System.Collections.Generic;

namespace Solverex.Graphics.ShadowGUI.Printing
{
    /// <summary>
    /// A service for printing: lists the printers, opens one by name and prints jobs.
    /// </summary>
    public interface IPrinterService
    {
        /// <summary>
        /// When this is false, UnavailableReason is the text to show the user.
        /// </summary>
        bool IsAvailable { get; }
        string UnavailableReason { get; }

        /// <summary>The printers the service knows of.</summary>
        IReadOnlyList<PrinterInfo> Printers { get; }

        /// <summary>
        /// This comes from the same service as Printers, so it is expected to be one of those
        /// entries.
        /// </summary>
        PrinterInfo DefaultPrinter { get; }

        /// <summary>A handle for the printer named <paramref name="name"/>.</summary>
        IPrinter Open(string name);

        /// <summary>Prints <paramref name="job"/>.</summary>
        PrintOutcome Print(PrintJob job);

        /// <summary>
        /// Whether this service can write a job to a file — the "Print to file" the dialog offers.
        /// </summary>
        bool CanPrintToFile => false;

        /// <summary>Writes <paramref name="job"/> to the file at <paramref name="path"/>.</summary>
        PrintOutcome PrintToFile(PrintJob job, string path);
    }

    /// <summary>
    /// The backend that takes laid-out sheets and pages to a printer or to a file.
    /// </summary>
    public interface IPrintSpooler
    {
        /// <summary>
        /// This is a human-readable name for the backend, separate from the printers it lists.
        /// </summary>
        string Description { get; }
        bool IsAvailable { get; }
        string UnavailableReason { get; }

        IReadOnlyList<PrinterInfo> Printers { get; }

        /// <summary>
        /// This plays the same role for Write that CanPrintToFile plays for PrintToFile.
        /// </summary>
        bool CanWriteToFile { get; }

        /// <summary>
        /// Sheets and pages are passed side by side, already laid out. The spooler places them and
        /// does not paginate.
        /// </summary>
        PrintOutcome Submit(IReadOnlyList<PrintSheet> sheets, IReadOnlyList<PrintablePage> pages, PrintSettings settings, string jobName, string printerName);

        /// <summary>
        /// This is identical to Submit except that the target is a file path rather than a printer
        /// name.
        /// </summary>
        PrintOutcome Write(IReadOnlyList<PrintSheet> sheets, IReadOnlyList<PrintablePage> pages, PrintSettings settings, string jobName, string path);
    }

    /// <summary>
    /// One printer.
    /// </summary>
    public interface IPrinter
    {
        /// <summary>
        /// This is the description of the printer this handle was opened for.
        /// </summary>
        PrinterInfo Info { get; }

        /// <summary>Sends one job</summary>
        PrintOutcome Print(PrintJob job);
    }

    // PageSubset is built from PrintSettings.cs; this second copy stays out of the build.
#if SHADOWGUI_DUPLICATES
    /// <summary>Which pages of the job take part.</summary>
    public enum PageSubset { All, Odd, Even }
#endif

    /// <summary>How each source page is scaled onto the sheet.</summary>
    public enum PrintScaling
    {
        /// <summary>One source point to one point of physical sheet.</summary>
        ActualSize,

        /// <summary>Whole pages, scaled uniformly to fit the printable area.</summary>
        FitToPage,

        /// <summary>Only pages that do not fit are scaled down.</summary>
        ShrinkOversized,

        /// <summary>Whole pages at a chosen percentage.</summary>
        Custom,
    }

    /// <summary>Which way the page runs on the sheet</summary>
    public enum PrintOrientation { Automatic, Portrait, Landscape }

    /// <summary>In which order pages are placed on the sheets</summary>
    public enum SheetOrder { LeftToRightThenDown, TopToBottomThenRight, TopToBottomThenLeft, RightToLeftThenDown }

    /// <summary>Whether and along which edge the sheets are printed on both sides</summary>
    public enum DuplexMode { Simplex, LongEdge, ShortEdge }
}
