using System;
using System.Collections.Generic;

using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>
/// Where one printed page lands on a paper sheet: a page of the document, the
/// rectangle it occupies in sheet coordinates, and the uniform factor applied to
/// its content.
/// </summary>
public readonly record struct PrintPlacement(int PageIndex, RectF Bounds, float Scale);

/// <summary>
/// One paper sheet of an N-up imposition: its size, and the pages it carries,
/// drawn through the same page closures a viewer uses.
/// </summary>
public sealed record PrintSheet(float Width, float Height,
                                IReadOnlyList<PrintPlacement> Placements,
                                bool Border = false)
{
    /// <summary>Draws the sheet: each placed page, clipped to its cell.</summary>
    public void Draw(ITextSink sink, IReadOnlyList<PrintablePage> pages)
    {
        ArgumentNullException.ThrowIfNull(sink);
        ArgumentNullException.ThrowIfNull(pages);

        foreach (var placement in Placements)
        {
            // Placements whose index falls outside the page list are skipped rather than thrown
            // on, so a sheet composed against a longer list can still be drawn.
            if (placement.PageIndex < 0 || placement.PageIndex >= pages.Count)
                continue;

            var page = pages[placement.PageIndex];
            // Save before clipping and transforming, and restore to that count after the page
            // draws, so no clip, translate or scale leaks into the next cell or the border.
            var save = sink.Save();
            sink.ClipRect(placement.Bounds, antialias: false);
            sink.Translate(placement.Bounds.Left, placement.Bounds.Top);
            sink.Scale(placement.Scale, placement.Scale);
            page.Draw?.Invoke(sink);
            sink.RestoreToCount(save);

            // The border is stroked after the restore, in sheet coordinates, so its width stays
            // 0.6 whatever the page's scale.
            if (Border)
            {
                var stroke = new Paint
                {
                    Style = PaintStyle.Stroke,
                    StrokeWidth = 0.6f,
                    Color = new ColorElement(180, 180, 180),
                    IsAntialias = true
                };
                sink.DrawRect(placement.Bounds, stroke);
            }
        }
    }

    /// <summary>This sheet as one page of unbounded height, so a preview draws
    /// every sheet end to end through the same viewer controls the single pages
    /// use.</summary>
    public PrintablePage AsPage(IReadOnlyList<PrintablePage> pages)
        => new(Width, Height, sink => Draw(sink, pages));
}

/// <summary>
/// The pure page→sheet imposition: page order (selection, copies, collation),
/// pages-per-sheet grouping, placement into the printable area, and per-page
/// scale. No UI, no driver — the output is a function of the pages and
/// settings, so every decision is testable headlessly.
/// </summary>
public static class PrintComposer
{
    /// <summary>
    /// The document page indices in print order: the selected pages with
    /// duplicates removed, repeated per copy — all copies of a page together when
    /// copies are collated, otherwise each page's copies together.
    /// </summary>
    public static IReadOnlyList<int> Order(PrintSettings settings, int pageCount)
    {
        ArgumentNullException.ThrowIfNull(settings);

        var selected = settings.SelectPages(pageCount);
        // A zero or negative copy count still prints once.
        var copies = Math.Max(1, settings.Copies);
        var order = new List<int>(selected.Count * copies);

        // Collated with pages 1,2 and two copies gives 1,2,1,2; uncollated gives 1,1,2,2.
        if (settings.Collate)
        {
            for (var copy = 0; copy < copies; copy++)
                order.AddRange(selected);
        }
        else
        {
            foreach (var index in selected)
                for (var copy = 0; copy < copies; copy++)
                    order.Add(index);
        }

        return order;
    }

    /// <summary>
    /// Imposes the pages onto sheets — an empty list when there is nothing to
    /// print.
    /// </summary>
    public static IReadOnlyList<PrintSheet> Compose(IReadOnlyList<PrintablePage> pages, PrintSettings settings)
    {
        ArgumentNullException.ThrowIfNull(pages);
        ArgumentNullException.ThrowIfNull(settings);

        var ordered = Order(settings, pages.Count);
        if (ordered.Count == 0)
            return [];

        // Non-positive grid sizes clamp to 1, so perSheet is at least 1 and the loop below always
        // advances.
        var rows = Math.Max(1, settings.PagesPerSheetRows);
        var columns = Math.Max(1, settings.PagesPerSheetColumns);
        var perSheet = rows * columns;

        var sheets = new List<PrintSheet>();
        for (var start = 0; start < ordered.Count; start += perSheet)
        {
            // The last sheet may carry fewer pages; e.g. 7 pages at 2×2 make sheets of 4 and 3.
            var count = Math.Min(perSheet, ordered.Count - start);
            sheets.Add(ComposeSheet(pages, settings, ordered, start, count, rows, columns));
        }
        return sheets;
    }

    private static PrintSheet ComposeSheet(IReadOnlyList<PrintablePage> pages, PrintSettings settings,
                                           IReadOnlyList<int> ordered, int start, int count,
                                           int rows, int columns)
    {
        // Sheet size follows the first page on the sheet only; later pages of other sizes are
        // fitted into its grid.
        var first = pages[ordered[start]];
        var (sheetWidth, sheetHeight) = SheetSize(settings, first, rows, columns);

        // The printable area inside the margins; single-page sheets get the
        // gutter too, so the margin setting means the same thing everywhere.
        var margin = Math.Max(0f, settings.SheetMarginPoints);
        // Sizes never drop below 1, so a margin larger than half the sheet cannot produce a zero
        // or negative area.
        var printable = RectF.FromXYWH(margin, margin,
                                       Math.Max(1f, sheetWidth - 2f * margin),
                                       Math.Max(1f, sheetHeight - 2f * margin));

        var cellWidth = printable.Width / columns;
        var cellHeight = printable.Height / rows;
        // Half the page margin goes on each side of a cell, so neighbouring cells are a full
        // margin apart.
        var gutter = Math.Max(0f, settings.PageMarginPoints) / 2f;

        var placements = new List<PrintPlacement>(count);
        for (var i = 0; i < count; i++)
        {
            var (column, row) = Cell(settings.Order, i, rows, columns);
            var cell = RectF.FromXYWH(printable.Left + column * cellWidth + gutter,
                                      printable.Top + row * cellHeight + gutter,
                                      Math.Max(1f, cellWidth - 2f * gutter),
                                      Math.Max(1f, cellHeight - 2f * gutter));

            var page = pages[ordered[start + i]];
            var scale = Scale(settings, page, cell, rows * columns == 1);

            var width = page.Width * scale;
            var height = page.Height * scale;
            // Each page is centred in its cell; with a custom scale larger than the fit, the
            // offsets go negative and the page spills over the cell, to be cut by the draw-time
            // clip.
            var bounds = RectF.FromXYWH(cell.Left + (cell.Width - width) / 2f,
                                        cell.Top + (cell.Height - height) / 2f,
                                        width, height);
            placements.Add(new PrintPlacement(ordered[start + i], bounds, scale));
        }

        return new PrintSheet(sheetWidth, sheetHeight, placements, settings.PageBorder);
    }

    /// <summary>The sheet dimensions: the chosen paper when both its sides are
    /// given, otherwise the first page's size, rotated as the orientation
    /// asks — Automatic following the layout, so a landscape page prints
    /// landscape.</summary>
    private static (float Width, float Height) SheetSize(PrintSettings settings, PrintablePage first,
                                                         int rows, int columns)
    {
        float width, height;
        if (settings.PaperWidthPoints is { } paperWidth && settings.PaperHeightPoints is { } paperHeight)
        {
            (width, height) = (paperWidth, paperHeight);
        }
        else
        {
            // A page with no positive size falls back to 612×792.
            width = first.Width <= 0f ? 612f : first.Width;
            height = first.Height <= 0f ? 792f : first.Height;

            // An N-up sheet reads better landscape; single-page sheets follow the
            // page itself.
            if (columns > rows && width < height)
                (width, height) = (height, width);
        }

        // Automatic on a single-page sheet follows the first page's own shape; on an N-up sheet it
        // keeps the shape chosen above.
        var landscape = settings.Orientation switch
        {
            PrintOrientation.Portrait => false,
            PrintOrientation.Landscape => true,
            _ => rows * columns == 1 ? first.Width > first.Height : width > height
        };

        // Swap only when the requested orientation disagrees with the current shape; a square
        // sheet counts as portrait.
        return landscape != width > height ? (height, width) : (width, height);
    }

    /// <summary>Where the i-th page of a sheet goes, as (column, row) on the
    /// sheet grid (row 0 at the top) — the traversal that reads well for each
    /// order.</summary>
    private static (int Column, int Row) Cell(SheetOrder order, int index, int rows, int columns)
    {
        // In a 2-row, 3-column grid, index 4 lands at (2,0) top-to-bottom-then-right and (0,1)
        // left-to-right by default.
        return order switch
        {
            SheetOrder.TopToBottomThenRight => (index / rows, index % rows),
            SheetOrder.TopToBottomThenLeft => (columns - 1 - index / rows, index % rows),
            SheetOrder.RightToLeftThenDown => (columns - 1 - index % columns, index / columns),
            _ => (index % columns, index / columns)
        };
    }

    /// <summary>The factor that fits a page into its cell under the scaling rule
    /// — N-up pages are always shrunk to fit, since the grid is the point.</summary>
    private static float Scale(PrintSettings settings, PrintablePage page, RectF cell, bool singleUp)
    {
        // A page without a positive size is drawn at its own scale rather than dividing by zero.
        if (page.Width <= 0f || page.Height <= 0f)
            return 1f;

        // The smaller ratio keeps the whole page inside the cell; e.g. a 612×792 page in a 300×300
        // cell gives min(0.49, 0.379) = 0.379.
        var fit = Math.Min(cell.Width / page.Width, cell.Height / page.Height);
        if (!singleUp)
            return fit;

        return settings.Scaling switch
        {
            PrintScaling.FitToPage => fit,
            PrintScaling.ShrinkOversized => Math.Min(1f, fit),
            PrintScaling.Custom => Math.Max(0.01f, settings.CustomScale),
            _ => 1f
        };
    }
}
