using System;
using System.Collections.Generic;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>The preview: a page drawn the way it will print, in the sheet's own units, scaled to fit the widget.</summary>
public sealed class PrintPreview : Widget
{
    private IReadOnlyList<PrintSheet> _sheets = Array.Empty<PrintSheet> ();
    private IReadOnlyList<PrintablePage> _pages = Array.Empty<PrintablePage> ();
    private int _index;
    /// <summary>Shown instead of a blank rectangle when there is nothing to preview — a range that selects no pages.</summary>
    public string EmptyText { get; set; } = "This range selects no pages.";
    /// <summary>The height the preview asks for, in unscaled pixels — enough to look like the page rather than a thumbnail of it.</summary>
    public float PreferredHeight { get; set; } = 260f;

    /// <summary>The sheets to preview, in order.</summary>
    public IReadOnlyList<PrintSheet> Sheets
    {
        get => _sheets;
        // The index is clamped into the new list so it never points past the end; with no sheets
        // it becomes 0, which DrawCore reads as empty.
        set { _sheets = value ?? Array.Empty<PrintSheet> (); _index = Math.Clamp (_index, 0, Math.Max (0, _sheets.Count - 1)); InvalidateVisual (); }
    }

    /// <summary>The pages the sheets draw from.</summary>
    public IReadOnlyList<PrintablePage> Pages
    {
        get => _pages;
        set { _pages = value ?? Array.Empty<PrintablePage> (); InvalidateVisual (); }
    }

    /// <summary>Which sheet is showing.</summary>
    public int SheetIndex
    {
        get => _index;
        set
        {
            // Clamping keeps the index in range, and a value that clamps to the current sheet
            // raises no event and no redraw.
            int clamped = Math.Clamp (value, 0, Math.Max (0, _sheets.Count - 1));
            if (clamped == _index) return;
            _index = clamped;
            InvalidateVisual ();
            SheetChanged?.Invoke ();
        }
    }

    /// <summary>How many sheets there are to move through.</summary>
    public int SheetCount => _sheets.Count;

    /// <summary>Raised when the shown sheet changes.</summary>
    public event Action? SheetChanged;

    protected override SizeF MeasureCore (SizeF available)
    {
        // With unbounded width, a scaled default of 360 pixels is used, so the preview never
        // measures as infinite.
        float width = float.IsFinite (available.Width) ? available.Width : 360f * Metrics.Scale;
        return new SizeF (width, MathF.Round (PreferredHeight * Metrics.Scale));
    }

    protected override void DrawCore (ShadowPainter painter)
    {
        Palette colors = painter.Colors;
        painter.FillRect (Bounds, colors.SurfaceMuted);
        // True only when there are no sheets, because the setters keep the index in range
        // otherwise.
        if (_index >= _sheets.Count)
        {
            painter.DrawText (EmptyText, Bounds, painter.Fonts.Get (TextScale.Body),
                              colors.TextMuted, HorizontalAlignment.Center, VerticalAlignment.Middle);
            return;
        }
        PrintSheet sheet = _sheets[_index];
        RectF area = Bounds.Deflate (10f * painter.Metrics.Scale, 10f * painter.Metrics.Scale);
        // A sheet with no size would divide by zero, and an area one pixel or smaller leaves
        // nothing worth drawing.
        if (area.Width <= 1f || area.Height <= 1f || sheet.Width <= 0f || sheet.Height <= 0f) return;
        // The smaller ratio fits the whole sheet without distortion: for example, a 600 by 400
        // area and a 600 by 800 sheet give a zoom of 0.5, a 300 by 400 page centred with 150 to
        // spare on each side.
        float zoom = MathF.Min (area.Width / sheet.Width, area.Height / sheet.Height);
        float width = sheet.Width * zoom, height = sheet.Height * zoom;
        RectF page = RectF.FromXYWH (area.Left + (area.Width - width) / 2f, area.Top + (area.Height - height) / 2f,
                                     width, height);
        // Pure white stands for the paper, whatever the theme's colours are.
        painter.FillRect (page, new ColorElement (255, 255, 255, 255));
        painter.StrokeRect (page, colors.Border, painter.Metrics.BorderWidth);
        // The sheet's own coordinates, scaled to fit the page rectangle.
        int state = painter.Save ();
        // Clipping to the page keeps sheet content that runs past its edges from drawing over the
        // surrounding frame.
        painter.PushClip (page);
        // The translation comes before the scale, so the page offset stays in widget pixels and
        // only the sheet's own units are scaled.
        painter.Canvas.Translate (page.Left, page.Top);
        painter.Canvas.Scale (zoom, zoom);
        Solverex.Graphics.Canvas.Text.CanvasTextSink sink = new Solverex.Graphics.Canvas.Text.CanvasTextSink (painter.Canvas);
        // Drawing failures are swallowed so that one bad page leaves a blank page and does not
        // break the whole widget's paint.
        try { sheet.Draw (sink, _pages); }
        catch (Exception) { /* a page that will not draw is left blank */ }
        // Restored after the try as well, so the clip and transform never leak into the widgets
        // drawn next.
        painter.RestoreTo (state);
    }
}
