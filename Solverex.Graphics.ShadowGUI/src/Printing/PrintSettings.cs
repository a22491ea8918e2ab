using System;
using System.Collections.Generic;
using System.Linq;

namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>A paper size, in PDF points (1/72 inch).</summary>
public sealed record PaperChoice(string Name, float WidthPoints, float HeightPoints)
{
    /// <summary>Common paper sizes for a print setup panel.</summary>
    public static IReadOnlyList<PaperChoice> Common { get; } =
    [
        new("A4", 595, 842),
        new("Letter", 612, 792),
        new("Legal", 612, 1008),
        new("A3", 842, 1191),
        new("A5", 420, 595),
    ];

    public override string ToString() => Name;
}

/// <summary>
/// The settings of one print job: which pages, how many copies, the paper, the layout, and the
/// device options. All lengths are PDF points (1/72 inch), the unit the shipped pages are laid
/// out in, so the same settings drive the preview, the native driver, and the PDF file.
/// </summary>
public sealed record PrintSettings
{
    /// <summary>
    /// The pages to print as the platform dialog types them, like <c>1-5, 8, 11-13</c>; null or
    /// empty for all of them.
    /// </summary>
    public string? PageRange { get; init; }

    /// <summary>Print only the odd or the even pages of the selection.</summary>
    public PageSubset Subset { get; init; } = PageSubset.All;

    /// <summary>Print the selection from its last page to its first.</summary>
    public bool Reverse { get; init; }

    /// <summary>How many times the job runs.</summary>
    public int Copies { get; init; } = 1;

    /// <summary>
    /// When one copy would repeat immediately, run the whole job again instead — with two copies
    /// of a three-page job, the order is 1 2 3 1 2 3 instead of 1 1 2 2 3 3. A single copy of a
    /// single page is left alone.
    /// </summary>
    public bool Collate { get; init; } = true;

    /// <summary>
    /// The paper, in points; <c>null</c> leaves the choice to the printer's own page size.
    /// </summary>
    public float? PaperWidthPoints { get; init; }

    /// <summary>See <see cref="PaperWidthPoints"/>.</summary>
    public float? PaperHeightPoints { get; init; }

    /// <summary>The name of the paper size, for a setup panel; has no layout meaning.</summary>
    public string? PaperName { get; init; }

    /// <summary>How the paper is held.</summary>
    public PrintOrientation Orientation { get; init; }

    /// <summary>How a page is fitted onto its sheet.</summary>
    public PrintScaling Scaling { get; init; } = PrintScaling.ShrinkOversized;

    /// <summary>The scale for <see cref="PrintScaling.Custom"/>.</summary>
    public float CustomScale { get; init; } = 1;

    /// <summary>How many document pages share one sheet, rows by columns; <c>1 × 1</c> is none.</summary>
    public int PagesPerSheetRows { get; init; } = 1;

    /// <summary>See <see cref="PagesPerSheetRows"/>.</summary>
    public int PagesPerSheetColumns { get; init; } = 1;

    /// <summary>The order the pages of the group take.</summary>
    public SheetOrder Order { get; init; }

    /// <summary>The space left around each page on its sheet, in points.</summary>
    public float PageMarginPoints { get; init; }

    /// <summary>The space left around all the pages of a sheet, in points.</summary>
    public float SheetMarginPoints { get; init; }

    /// <summary>Draw a thin frame around each page.</summary>
    public bool PageBorder { get; init; }

    /// <summary>Which faces of a sheet the press prints.</summary>
    public DuplexMode Duplex { get; init; }

    /// <summary>Print in black and white.</summary>
    public bool Grayscale { get; init; }

    /// <summary>The pages that share one sheet.</summary>
    public int PagesPerSheet => Math.Max(1, PagesPerSheetRows) * Math.Max(1, PagesPerSheetColumns);

    /// <summary>
    /// The 0-based pages of a document of <paramref name="pageCount"/> pages this job selects,
    /// with the range, the even/odd choice, and the order applied.
    /// </summary>
    public IReadOnlyList<int> SelectPages(int pageCount)
    {
        // The range is applied first, so the odd/even filter and the reversal act on the
        // selection, not on the whole document.
        var pages = PageRanges.Parse(PageRange, pageCount).ToList();

        // Odd and even follow the printed page numbers, not the positions within the selection.
        // With range "2-5" and Odd, pages 3 and 5 print (indices 2 and 4).
        if (Subset != PageSubset.All)
        {
            var wantOdd = Subset == PageSubset.Odd;
            var filtered = new List<int>();
            foreach (var page in pages)
            {
                // A page is its number: odd numbers are the pages at the even 0-based positions.
                if (page % 2 == 0 == wantOdd)
                    filtered.Add(page);
            }
            pages = filtered;
        }

        // Reverse runs last, so it flips the already filtered list. For example, "1-6", Even and
        // Reverse give 6 4 2.
        if (Reverse)
            pages.Reverse();

        // The list can be empty, for example when the range names only pages past the end or
        // pageCount is zero.
        return pages;
    }
}

/// <summary>Even, odd, or all of the pages a job selects.</summary>
public enum PageSubset
{
    /// <summary>
    /// All is the default, so a settings record left at its defaults skips the filter.
    /// </summary>
    All,
    Odd,
    Even,
}
