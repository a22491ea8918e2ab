/*
 * Draws and measures text on a DrawingCanvas. Single-line calls shape the string with a per-thread
 * TextShaper and sum the glyph advances plus tracking to get a width. They then either blit cached
 * glyph masks, when the matrix is translation-only and the paint is a plain fill, or gather the
 * glyph outlines into one path. Measuring, ellipsizing and wrapping use that same advance sum,
 * with binary searches over prefix widths. Laid-out TextBlock results are drawn run by run, and
 * the selected range is drawn a second time in the selection color under a clip. Transforms and
 * clips are applied inside Save and RestoreToCount pairs.
 */
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas.Effects;
using Solverex.Graphics.Canvas.Filters;
using Solverex.Graphics.Canvas.Painting;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.Rendering;
using Solverex.Graphics.Canvas.Text.Shaping;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Text;

/// <summary>
/// Text drawing on <see cref="DrawingCanvas"/>.
/// </summary>
public static class CanvasTextExtensions
{
    /// <summary>Shared shaper, one instance per thread.</summary>
    [System.ThreadStatic]
    private static TextShaper? _shaper;

    /// <summary>Draws single-line text starting at the left baseline point (<paramref name="x"/>, <paramref name="y"/>).</summary>
    /// <param name="text">The text.</param>
    /// <param name="x">X of the pen origin.</param>
    /// <param name="y">Baseline Y.</param>
    /// <param name="font">Typeface and size.</param>
    /// <param name="paint">Paint the glyphs are drawn with.</param>
    /// <param name="tracking">Extra advance between glyphs, in pixels (letter-spacing).</param>
    public static void DrawText(
        this DrawingCanvas canvas,
        string text,
        float x,
        float y,
        Font font,
        Paint paint,
        float tracking = 0f)
        => DrawText(canvas, text, x, y, TextAlign.Left, font, paint, tracking);

    /// <summary>
    /// Draws single-line text with horizontal alignment: <paramref name="x"/> is the origin for
    /// <see cref="TextAlign.Left"/>, the centre for <see cref="TextAlign.Center"/>, and the right edge
    /// for <see cref="TextAlign.Right"/>.
    /// </summary>
    public static void DrawText(
        this DrawingCanvas canvas,
        string text,
        float x,
        float y,
        TextAlign align,
        Font font,
        Paint paint,
        float tracking = 0f)
    {
        // A null canvas, font or paint throws. These checks come before the empty-text check, so a
        // null font still throws when the text is empty.
        if (canvas is null) throw new System.ArgumentNullException(nameof(canvas));
        if (font is null) throw new System.ArgumentNullException(nameof(font));
        if (paint is null) throw new System.ArgumentNullException(nameof(paint));
        // Null or empty text draws nothing and never touches the shaper.
        if (string.IsNullOrEmpty(text)) { return; }

        // The shaper is ThreadStatic, so calls on different threads never share an instance. The
        // glyph list is new on each call and is presized to the UTF-16 length.
        TextShaper shaper = SharedShaper;
        var glyphs = new List<ShapedGlyph>(text.Length);
        shaper.Shape(text, font, glyphs);

        // The width counts tracking only between glyphs, so it equals the distance from the first
        // glyph's origin to the end of the last glyph's advance.
        float width = TotalAdvance(glyphs, tracking);
        // Example: a width of 100 at x = 300 gives an origin of 250 for Center and 200 for Right.
        // Any other enum value falls back to left alignment.
        float originX = align switch
        {
            TextAlign.Center => x - width * 0.5f,
            TextAlign.Right => x - width,
            _ => x,
        };
        // y is passed through unchanged as the baseline; there is no vertical alignment.
        DrawShapedGlyphs(canvas, glyphs, font, originX, y, paint, tracking);
    }

    /// <summary>Overload taking the pen origin as a vector.</summary>
    public static void DrawText(
        this DrawingCanvas canvas,
        string text,
        Vector2 origin,
        Font font,
        Paint paint,
        float tracking = 0f)
        => DrawText(canvas, text, origin.X, origin.Y, TextAlign.Left, font, paint, tracking);

    // ---------------------------------------------------------------- layout queries

    /// <summary>Total horizontal advance of <paramref name="text"/>, in pixels (no wrapping, no clamp).</summary>
    public static float MeasureText(this Font font, string text, float tracking = 0f)
    {
        // The result is the shaped advance, not a character count, so whatever the shaper does
        // with kerning or ligatures affects it.
        if (string.IsNullOrEmpty(text)) { return 0f; }
        var glyphs = new List<ShapedGlyph>(text.Length);
        SharedShaper.Shape(text, font, glyphs);
        return TotalAdvance(glyphs, tracking);
    }

    /// <summary>
    /// Returns <paramref name="text"/> clamped to <paramref name="maxWidth"/> pixels by replacing the
    /// tail with <paramref name="ellipsis"/>; returns the original string when it already fits.
    /// </summary>
    public static string Ellipsize(
        this Font font,
        string text,
        float maxWidth,
        float tracking = 0f,
        string ellipsis = "…")
    {
        if (font is null) throw new System.ArgumentNullException(nameof(font));
        // The extra 1 pixel of tolerance lets text that overshoots by less than one pixel come
        // back unchanged. For example, a width of 100.8 against a maxWidth of 100 is not
        // ellipsized.
        if (string.IsNullOrEmpty(text) || MeasureText(font, text, tracking) <= maxWidth + 1f) { return text; }

        float ellipsisWidth = MeasureText(font, ellipsis, tracking);
        // When the ellipsis alone cannot fit, the result is an empty string rather than a partial
        // ellipsis.
        if (ellipsisWidth > maxWidth) { return string.Empty; }

        // Binary search for the longest prefix whose width + ellipsis fits.
        int lo = 0, hi = text.Length;
        // Invariant: the prefix of length lo fits together with the ellipsis, and prefixes longer
        // than hi do not. Each round narrows the range until lo == hi.
        while (lo < hi)
        {
            // Rounding the midpoint up keeps lo = mid from stalling when hi = lo + 1. Example: lo
            // 0 and hi 10 test mid 5; if it fits, lo becomes 5, otherwise hi becomes 4.
            int mid = (lo + hi + 1) / 2;
            // Each probe shapes the prefix again, so the search costs about log2(length) shaping
            // passes. Prefix lengths are counted in UTF-16 chars, not glyphs.
            if (MeasurePrefix(font, text, mid, tracking) + ellipsisWidth <= maxWidth) { lo = mid; }
            else { hi = mid - 1; }
        }
        // Trailing whitespace of the kept prefix is trimmed before the ellipsis, so "Hello world"
        // cut after "Hello " becomes "Hello…". Trimming only shortens the text, so the result
        // still fits. A lo of 0 returns the ellipsis alone.
        return string.Concat(text.AsSpan(0, lo).TrimEnd(), ellipsis.AsSpan());
    }

    /// <summary>
    /// Greedily wraps <paramref name="text"/> into lines of at most <paramref name="maxWidth"/> pixels,
    /// breaking at spaces and tabs (and mid-word as a last resort). Embedded <c>'\n'</c> always starts
    /// a new line.
    /// </summary>
    public static List<string> Wrap(this Font font, string text, float maxWidth, float tracking = 0f)
    {
        if (font is null) throw new System.ArgumentNullException(nameof(font));

        var lines = new List<string>();
        // Null or empty text gives an empty list. A string of just "\n" gives two empty lines, one
        // for each side of the newline.
        if (string.IsNullOrEmpty(text)) { return lines; }

        // Each paragraph is wrapped on its own and loses a trailing '\r', so CRLF input wraps the
        // same as LF.
        foreach (string paragraph in text.Split('\n'))
        {
            WrapParagraph(font, paragraph.TrimEnd('\r'), maxWidth, tracking, lines);
        }
        return lines;
    }

    /// <summary>
    /// Appends wrapped lines to the shared list. The final check against lines.Count looks at the
    /// whole list, not just this paragraph.
    /// </summary>
    private static void WrapParagraph(Font font, string paragraph, float maxWidth, float tracking, List<string> lines)
    {
        // An empty paragraph still adds one empty line, which keeps blank lines between
        // consecutive newlines.
        if (paragraph.Length == 0) { lines.Add(string.Empty); return; }

        string current = string.Empty;
        // Consecutive separators give empty tokens, which are skipped. Rejoined words get a single
        // space, so tabs and repeated spaces are not preserved in the output.
        foreach (string token in paragraph.Split(' ', '\t'))
        {
            if (token.Length == 0) { continue; }
            // The whole candidate line is measured again for each word, so the width comes from
            // shaping the joined text rather than from adding up word widths.
            string candidate = current.Length == 0 ? token : current + ' ' + token;
            if (MeasureText(font, candidate, tracking) <= maxWidth)
            {
                current = candidate;
                continue;
            }
            // The line built so far is flushed before the token that overflowed starts a new line.
            if (current.Length > 0) { lines.Add(current); current = string.Empty; }

            // The word itself is too long for a line: hard-break it.
            string remaining = token;
            // Only a token wider than a full line enters this loop. A token that merely needs a
            // fresh line falls straight through and becomes the new current line.
            while (MeasureText(font, remaining, tracking) > maxWidth)
            {
                // Each slice is the longest prefix that fits. Example: a 25-char word of which 10
                // chars fit gives lines of 10 and 10, and a 5-char tail that starts the next line
                // and can still take following words.
                int cut = LongestPrefixThatFits(font, remaining, maxWidth, tracking);
                if (cut <= 0) { break; } // A single glyph wider than the line: emit it anyway.
                lines.Add(remaining.Substring(0, cut));
                remaining = remaining.Substring(cut);
            }
            // The tail either fits or is a single overwide glyph. It becomes the current line so
            // that later words can be appended to it.
            current = remaining;
        }

        // The last partial line is kept. A whitespace-only paragraph adds an empty line only when
        // no earlier paragraph has added any lines.
        if (current.Length > 0) { lines.Add(current); }
        else if (lines.Count == 0) { lines.Add(string.Empty); }
    }

    /// <summary>Longest character prefix of <paramref name="text"/> whose width is &lt;= <paramref name="maxWidth"/>.</summary>
    private static int LongestPrefixThatFits(Font font, string text, float maxWidth, float tracking)
    {
        // This is the same upward-rounding search as Ellipsize, without the ellipsis term. It
        // returns 0 when not even one char fits, which WrapParagraph treats as a signal to keep
        // the token whole.
        int lo = 0, hi = text.Length;
        while (lo < hi)
        {
            int mid = (lo + hi + 1) / 2;
            if (MeasurePrefix(font, text, mid, tracking) <= maxWidth) { lo = mid; }
            else { hi = mid - 1; }
        }
        return lo;
    }

    private static float MeasurePrefix(Font font, string text, int length, float tracking)
    {
        // A length of zero or less measures as 0 without any shaping.
        if (length <= 0) { return 0f; }
        var glyphs = new List<ShapedGlyph>(length);
        // The prefix is shaped on its own, so its width can differ from the same chars measured
        // inside the full string wherever shaping depends on the text after the cut.
        SharedShaper.Shape(text.AsSpan(0, length), font, glyphs);
        return TotalAdvance(glyphs, tracking);
    }

    private static float TotalAdvance(List<ShapedGlyph> glyphs, float tracking)
    {
        float width = 0f;
        // Only advances are summed; glyph offsets do not change the width.
        foreach (ShapedGlyph glyph in glyphs) { width += glyph.Advance; }
        // Tracking is added n − 1 times. Example: 5 glyphs of advance 10 with tracking 2 give 50 +
        // 8 = 58. Negative tracking is applied the same way and narrows the width.
        if (tracking != 0f && glyphs.Count > 1) { width += tracking * (glyphs.Count - 1); }
        return width;
    }

    // ---------------------------------------------------------------- rich text

    /// <summary>
    /// Shapes, wraps and draws a <see cref="TextBlock"/> with its top-left at (<paramref name="x"/>,
    /// <paramref name="y"/>), returning the layout result (line metrics, selection rectangles, hit
    /// testing).
    /// </summary>
    /// <param name="options">Optional per-call render options.</param>
    public static Solverex.Graphics.Canvas.Text.Layout.TextLayoutResult DrawTextBlock(
        this DrawingCanvas canvas,
        TextBlock block,
        float x,
        float y,
        Solverex.Graphics.Canvas.Text.Rendering.TextRenderOptions? options = null)
    {
        if (block is null) throw new System.ArgumentNullException(nameof(block));
        // Layout runs on every call. The returned result can be passed to DrawTextLayout to draw
        // again without laying out.
        Solverex.Graphics.Canvas.Text.Layout.TextLayoutResult result = block.Layout();
        DrawTextLayout(canvas, result, x, y, options);
        return result;
    }

    /// <summary>
    /// Draws an already-laid-out <paramref name="layout"/> with its top-left at (<paramref name="x"/>,
    /// <paramref name="y"/>).
    /// </summary>
    public static void DrawTextLayout(
        this DrawingCanvas canvas,
        Solverex.Graphics.Canvas.Text.Layout.TextLayoutResult layout,
        float x,
        float y,
        Solverex.Graphics.Canvas.Text.Rendering.TextRenderOptions? options = null)
    {
        if (canvas is null) throw new System.ArgumentNullException(nameof(canvas));
        if (layout is null) throw new System.ArgumentNullException(nameof(layout));
        // A null options argument falls back to the shared Default instance. This method only
        // reads it; the second pass changes a clone instead.
        options ??= Solverex.Graphics.Canvas.Text.Rendering.TextRenderOptions.Default;
        // Fully transparent rendering returns before any canvas state is saved.
        if (options.Alpha == 0) { return; }

        // Everything below is drawn in layout coordinates. The finally block restores to this
        // count, which undoes the translation and any inner clip even if drawing throws.
        int saveCount = canvas.Save();
        canvas.Translate(x, y);
        try
        {
            // Selection background, behind everything.
            TextRange? selection = options.Selection;
            // Only a non-empty selection gets a background. It is filled before any run, so all
            // text is drawn over it.
            if (selection is { Length: > 0 })
            {
                // The selection color is scaled by the global alpha like every other layer.
                Paint selectionPaint = Paint.CreateFill(ApplyAlpha(options.SelectionColor, options.Alpha));
                foreach (RectF segment in layout.GetSelectionRects(selection.Value))
                {
                    canvas.DrawRect(segment, selectionPaint);
                }
            }

            // Pass 1: backgrounds, color-glyph bitmaps, shadows, halos and fills.
            foreach (TextLine line in layout.Lines)
            {
                // Runs are drawn in line order and then run order, so a later run paints over an
                // earlier one where they overlap.
                for (int r = 0; r < line.Runs.Count; r++)
                {
                    DrawRun(canvas, layout, line, line.Runs[r], options);
                }
            }

            // Pass 2: redraw the selected range in the selected text color, clipped to the selection.
            if (options.SelectedTextColor is { } selectedColor &&
                options.Selection is { Length: > 0 } selectionRange)
            {
                IReadOnlyList<RectF> selectionRects = layout.GetSelectionRects(selectionRange);
                if (selectionRects.Count > 0)
                {
                    // The inner save lets the clip be dropped before the outer restore. All
                    // selection rectangles go into one path, and intersecting with it limits this
                    // pass to the selected area.
                    int clipSave = canvas.Save();
                    var clipPath = new VectorPath();
                    for (int s = 0; s < selectionRects.Count; s++) { clipPath.AddRect(selectionRects[s]); }
                    canvas.ClipPath(clipPath, ClipOperation.Intersect, antialias: false);

                    // The clone forces glyph fills and ruby into the selected color, and turns off
                    // backgrounds and a second selection pass. Shadows, halos, outline strokes and
                    // decorations keep their own colors and are drawn again inside the clip.
                    var selectedOptions = options.Clone();
                    selectedOptions.Selection = null;
                    selectedOptions.SelectedTextColor = null;
                    selectedOptions.ForcedColor = selectedColor;
                    selectedOptions.DrawBackgrounds = false;

                    foreach (TextLine line in layout.Lines)
                    {
                        for (int r = 0; r < line.Runs.Count; r++)
                        {
                            DrawRun(canvas, layout, line, line.Runs[r], selectedOptions);
                        }
                    }
                    canvas.RestoreToCount(clipSave);
                }
            }
        }
        finally
        {
            // Restoring to the outer count also removes the clip if an exception skipped the inner
            // restore.
            canvas.RestoreToCount(saveCount);
        }
    }

    // ---------------------------------------------------------------- path text

    /// <summary>
    /// Draws <paramref name="text"/> along <paramref name="path"/> starting at curve distance
    /// <paramref name="offset"/>, each glyph rotated to the local tangent at its horizontal centre.
    /// </summary>
    /// <param name="offset">Path distance of the first glyph's origin point.</param>
    public static void DrawTextOnPath(
        this DrawingCanvas canvas,
        string text,
        VectorPath path,
        float offset,
        Font font,
        Paint paint)
    {
        if (canvas is null) throw new System.ArgumentNullException(nameof(canvas));
        if (path is null) throw new System.ArgumentNullException(nameof(path));
        if (string.IsNullOrEmpty(text)) { return; }

        // A path whose measured length is zero or less draws nothing.
        var measure = new PathMeasure(path, 0.25f);
        if (measure.TotalLength <= 0f) { return; }

        var glyphs = new List<ShapedGlyph>(text.Length);
        SharedShaper.Shape(text, font, glyphs);

        // distance tracks each glyph's origin along the path. A negative offset starts the text
        // before the path begins.
        float distance = offset;
        foreach (ShapedGlyph glyph in glyphs)
        {
            // A glyph is drawn only when its centre lies on the path, so glyphs hanging off either
            // end are skipped whole, not clipped. Example: offset −4 and advance 10 put the first
            // centre at 1, so that glyph is drawn.
            float centre = distance + glyph.Advance * 0.5f;
            if (centre >= 0f && centre <= measure.TotalLength)
            {
                // The canvas is translated to the point on the path and rotated by the tangent
                // angle, so the glyph baseline follows the path direction at the glyph's centre.
                var (point, tangent) = measure.Evaluate(centre);
                int save = canvas.Save();
                canvas.Translate(point.X, point.Y);
                canvas.RotateRadians(System.MathF.Atan2(tangent.Y, tangent.X));
                // The glyph itself is not bent; it only sits at the arc-length position, centred on
                // its advance.
                canvas.Translate(-glyph.Advance * 0.5f, 0f);

                // The outline uses the typeface the shaper chose for this glyph and is built at
                // the local origin, which the transforms above have moved into place.
                VectorPath glyphPath = font
                    .WithTypeface(glyph.Typeface)
                    .GetGlyphPath(glyph.GlyphIndex, 0f, 0f);
                if (!glyphPath.IsEmpty) { canvas.DrawPath(glyphPath, paint); }
                canvas.RestoreToCount(save);
            }
            // The advance is added even for skipped glyphs, so the glyphs that are drawn keep
            // their spacing.
            distance += glyph.Advance;
        }
    }

    // ---------------------------------------------------------------- internals

    private static TextShaper SharedShaper => _shaper ??= new TextShaper();

    /// <summary>
    /// Draws shaped glyphs along a baseline with the pen origin at (<paramref name="originX"/>,
    /// <paramref name="baseline"/>). Plain fills under a translation-only matrix blit cached glyph
    /// masks; otherwise the outlines are gathered into one path and drawn once, with color glyphs
    /// drawn through <see cref="ColorGlyphRenderer"/>.
    /// </summary>
    private static void DrawShapedGlyphs(
        DrawingCanvas canvas,
        List<ShapedGlyph> glyphs,
        Font font,
        float originX,
        float baseline,
        Paint paint,
        float tracking = 0f)
    {
        // If any glyph comes from a color-capable typeface, the mask route is turned off for the
        // whole string.
        bool anyColor = false;
        foreach (ShapedGlyph glyph in glyphs)
        {
            if (glyph.Typeface.HasColorGlyphs) { anyColor = true; break; }
        }

        // The mask route needs a plain fill with no mask filter, image filter or path effect,
        // under a translation-only matrix. Only then can each glyph be placed by a device-pixel
        // position alone.
        bool fastPath =
            !anyColor &&
            canvas.TotalMatrix.IsTranslationOnly &&
            paint.MaskFilter is null &&
            paint.ImageFilter is null &&
            paint.PathEffect is null &&
            paint.Style == PaintStyle.Fill;

        if (fastPath)
        {
            // The matrix translation is added here to convert the origin to device pixels.
            // BlitCachedGlyph resets the matrix, so this translation is not applied twice.
            float pixelX = originX + canvas.TotalMatrix.TransX;
            float pixelY = baseline + canvas.TotalMatrix.TransY;
            float penX = pixelX;
            foreach (ShapedGlyph glyph in glyphs)
            {
                BlitCachedGlyph(canvas, font, glyph.Typeface, glyph.GlyphIndex,
                    penX + glyph.OffsetX, pixelY + glyph.OffsetY, paint);
                // The pen also moves after the last glyph, but nothing is drawn after that, so the
                // drawn span matches TotalAdvance.
                penX += glyph.Advance + tracking;
            }
            return;
        }

        // On the outline route, all outlines go into one path and are drawn with a single call.
        // Color glyphs that the renderer accepts are drawn right away, so they end up under the
        // combined outline.
        var outline = new VectorPath();
        float pen = originX;
        foreach (ShapedGlyph glyph in glyphs)
        {
            Font glyphFont = font.WithTypeface(glyph.Typeface);
            float glyphX = pen + glyph.OffsetX;
            float glyphY = baseline + glyph.OffsetY;
            // When TryDraw returns false, the glyph has not been drawn as color, so its outline is
            // appended instead.
            if (!ColorGlyphRenderer.TryDraw(canvas, glyphFont, glyph.GlyphIndex, glyphX, glyphY, paint))
            {
                glyphFont.AppendGlyphPath(outline, glyph.GlyphIndex, glyphX, glyphY);
            }
            pen += glyph.Advance + tracking;
        }

        // An empty outline, for example whitespace only or only color glyphs, skips the draw call.
        if (!outline.IsEmpty) { canvas.DrawPath(outline, Embolden(paint, font)); }
    }

    private static void BlitCachedGlyph(
        DrawingCanvas canvas,
        Font font,
        Typeface typeface,
        int glyphIndex,
        float deviceX,
        float deviceY,
        Paint paint)
    {
        // The cache returns the mask together with its integer left and top placement for this
        // device position. A null mask draws nothing.
        AlphaMask? mask = GlyphMaskCache.Shared.GetMask(font, typeface, glyphIndex, deviceX, deviceY,
            out int left, out int top);
        if (mask is null) { return; }

        int save = canvas.Save();
        // The matrix is reset inside a save because the mask is already in device space. The clip
        // stays in effect.
        canvas.ResetMatrix();
        canvas.DrawAlphaMask(mask.Translated(left, top), paint);
        canvas.RestoreToCount(save);
    }

    private static void DrawRun(
        DrawingCanvas canvas,
        TextLayoutResult layout,
        TextLine line,
        PlacedRun run,
        TextRenderOptions options)
    {
        // A run with no glyphs and no placeholder draws nothing. Placeholder runs still get
        // backgrounds, ruby and decorations, but no glyphs.
        if (run.GlyphCount == 0 && run.Placeholder is null) { return; }

        TextStyle style = run.Style;

        // Backgrounds span the full line height per run (a common simplification).
        if (options.DrawBackgrounds && style.BackgroundColor.HasValue)
        {
            // The background reaches from the line's top to its bottom, between the run's left and
            // right edges.
            Paint backgroundPaint = Paint.CreateFill(ApplyAlpha(style.BackgroundColor.Value, options.Alpha));
            canvas.DrawRect(new RectF(run.Left, line.Top, run.Right, line.Bottom), backgroundPaint);
        }

        // Glyphs are blitted from the mask cache when possible. Otherwise the outline route below
        // draws the shadows, halo, fill, outline stroke and color glyphs.
        if (run.Placeholder is null && run.GlyphCount > 0 && !TryDrawRunFromCache(canvas, layout, run, options))
        {
            var colorGlyphIndices = new List<int>();
            byte revealAlpha;
            // revealAlpha drops below 255 only when the reveal boundary falls inside this run, and
            // then it fades every layer of the run.
            VectorPath outline = BuildRunPath(layout, run, options, out revealAlpha, colorGlyphIndices);

            if (!outline.IsEmpty)
            {
                // Layers are drawn in the order shadows, halo, fill, outline stroke, so each one
                // covers the layers before it.
                DrawShadows(canvas, outline, style, options);
                DrawHalo(canvas, outline, style, options, revealAlpha);

                Paint fillPaint = Embolden(ResolveFillPaint(style, options, revealAlpha), run.Font);
                canvas.DrawPath(outline, fillPaint);

                // Solid outline stroke over the fill.
                if (style.OutlineWidth > 0f)
                {
                    // The outline stroke's alpha combines the global alpha and the reveal fade,
                    // like the fill.
                    var outlinePaint = Paint.CreateStroke(ApplyAlpha(style.OutlineColor, MultiplyAlpha(options.Alpha, revealAlpha)),
                        style.OutlineWidth);
                    outlinePaint.StrokeJoin = StrokeJoin.Round;
                    canvas.DrawPath(outline, outlinePaint);
                }
            }

            // Color glyphs are drawn after the outline layers, so they sit on top of the shadows
            // and halo.
            if (colorGlyphIndices.Count > 0)
            {
                DrawColorGlyphs(canvas, layout, run, options, colorGlyphIndices, revealAlpha);
            }
        }

        // Ruby.
        if (options.DrawRuby && run.RubyGlyphs is { Count: > 0 })
        {
            // Ruby glyphs use the run font at RubyScale times the style size, with a minimum of 1
            // pixel. They are always drawn with reveal alpha 255.
            var rubyPath = new VectorPath();
            foreach (PlacedGlyph glyph in run.RubyGlyphs)
            {
                run.Font.WithTypeface(glyph.Typeface)
                    .WithSize(System.MathF.Max(1f, style.FontSize * style.RubyScale))
                    .AppendGlyphPath(rubyPath, glyph.GlyphIndex, glyph.DrawX, glyph.DrawY);
            }
            if (!rubyPath.IsEmpty)
            {
                canvas.DrawPath(rubyPath, ResolveFillPaint(style, options, 255));
            }
        }

        // Decorations.
        if (options.DrawDecorations && style.Decoration != TextDecoration.None)
        {
            DrawDecorations(canvas, layout, run, style, options);
        }
    }

    /// <summary>
    /// The static-content fast path: blit every glyph of a run from the atlas. Conditions are the
    /// same as <see cref="DrawShapedGlyphs"/>' translation-only path, plus no reveal, glyph effect,
    /// outline, shadows or halo.
    /// </summary>
    private static bool TryDrawRunFromCache(
        DrawingCanvas canvas,
        TextLayoutResult layout,
        PlacedRun run,
        TextRenderOptions options)
    {
        TextStyle style = run.Style;
        // A reveal limit (VisibleCharacters >= 0), a glyph effect, an outline, shadows or a halo
        // all need the outline path, so any of them sends the run down the outline route.
        if (options.VisibleCharacters >= 0 || options.GlyphEffect is not null || style.OutlineWidth > 0f ||
            (style.Shadows is { Count: > 0 }) || (style.HaloColor.HasValue && style.HaloWidth > 0f) ||
            !canvas.TotalMatrix.IsTranslationOnly)
        {
            return false;
        }

        // Shader fills and paint effects stay on the path route.
        Paint fillPaint = ResolveFillPaint(style, options, 255);
        // The paint is checked after resolving it at reveal alpha 255. This matches the draw
        // because reveal has already been ruled out above.
        if (fillPaint.Style != PaintStyle.Fill || fillPaint.Shader is not null ||
            fillPaint.MaskFilter is not null || fillPaint.ImageFilter is not null || fillPaint.PathEffect is not null)
        {
            return false;
        }

        // The glyph range is clamped to the layout's glyph count.
        int end = System.Math.Min(run.GlyphStart + run.GlyphCount, layout.Glyphs.Count);
        // Color typefaces are checked before any blit, so a run is drawn either entirely from the
        // cache or not at all.
        for (int g = run.GlyphStart; g < end; g++)
        {
            if (layout.Glyphs[g].Typeface.HasColorGlyphs) { return false; }
        }

        // Glyph positions are in layout space. Adding the matrix translation gives the device
        // positions the cache expects, as in DrawShapedGlyphs.
        float pixelX = canvas.TotalMatrix.TransX;
        float pixelY = canvas.TotalMatrix.TransY;
        for (int g = run.GlyphStart; g < end; g++)
        {
            PlacedGlyph glyph = layout.Glyphs[g];
            BlitCachedGlyph(canvas, run.Font, glyph.Typeface, glyph.GlyphIndex,
                glyph.DrawX + pixelX, glyph.DrawY + pixelY, fillPaint);
        }
        return true;
    }

    private static void DrawColorGlyphs(
        DrawingCanvas canvas,
        TextLayoutResult layout,
        PlacedRun run,
        TextRenderOptions options,
        List<int> indices,
        byte revealAlpha)
    {
        TextStyle style = run.Style;
        // Global alpha and the reveal fade are multiplied together. The tint uses the forced
        // selection color when it is set.
        byte glyphAlpha = MultiplyAlpha(options.Alpha, revealAlpha);
        var tintPaint = Paint.CreateFill(ApplyAlpha(options.ForcedColor ?? style.Color, glyphAlpha));
        IGlyphEffect? effect = options.GlyphEffect;
        int glyphCount = layout.Glyphs.Count;

        foreach (int glyphIndex in indices)
        {
            PlacedGlyph glyph = layout.Glyphs[glyphIndex];
            Font glyphFont = run.Font.WithTypeface(glyph.Typeface);
            // The effect is queried with the layout-wide index, just as in BuildRunPath, so color
            // glyphs animate in step with outline glyphs.
            GlyphAdjustment adjustment = effect?.GetAdjustment(glyph, glyphIndex, glyphCount) ?? GlyphAdjustment.None;

            int save = canvas.Save();
            // With an adjustment, the canvas is translated, rotated and then scaled, so scale and
            // rotation pivot on the glyph's draw point. This is the same order BuildRunPath uses
            // for outlines.
            if (!adjustment.IsIdentity)
            {
                canvas.Translate(glyph.DrawX + adjustment.Offset.X, glyph.DrawY + adjustment.Offset.Y);
                if (adjustment.RotationRadians != 0f) { canvas.RotateRadians(adjustment.RotationRadians); }
                if (adjustment.Scale != 1f) { canvas.Scale(adjustment.Scale, adjustment.Scale); }
                Paint glyphPaint = tintPaint.Clone();
                // The adjustment alpha is applied to a clone, so the shared tint keeps its alpha
                // for later glyphs.
                glyphPaint.Alpha = MultiplyAlpha(glyphAlpha, adjustment.Alpha);
                ColorGlyphRenderer.TryDraw(canvas, glyphFont, glyph.GlyphIndex, 0f, 0f, glyphPaint);
            }
            else
            {
                ColorGlyphRenderer.TryDraw(canvas, glyphFont, glyph.GlyphIndex, glyph.DrawX, glyph.DrawY, tintPaint);
            }
            canvas.RestoreToCount(save);
        }
    }

    private static void DrawHalo(
        DrawingCanvas canvas,
        VectorPath outline,
        TextStyle style,
        TextRenderOptions options,
        byte revealAlpha)
    {
        if (style.HaloColor is null || style.HaloWidth <= 0f) { return; }
        byte alpha = MultiplyAlpha(options.Alpha, revealAlpha);
        // The stroke is twice HaloWidth because a stroke extends half its width on each side. It
        // is drawn before the fill, so only the outer half remains visible.
        var haloPaint = Paint.CreateStroke(ApplyAlpha(style.HaloColor.Value, alpha), style.HaloWidth * 2f);
        haloPaint.StrokeJoin = StrokeJoin.Round;
        haloPaint.StrokeCap = StrokeCap.Round;
        if (style.HaloBlur > 0f)
        {
            haloPaint.MaskFilter = MaskFilter.CreateBlur(BlurStyle.Normal, style.HaloBlur);
        }
        canvas.DrawPath(outline, haloPaint);
    }

    /// <summary>
    /// Builds one run's outline path (glyph effect adjustments and the reveal window included). Color
    /// glyphs are collected in <paramref name="colorGlyphs"/>, when given, for
    /// <see cref="ColorGlyphRenderer"/> instead.
    /// </summary>
    internal static VectorPath BuildRunPath(
        TextLayoutResult layout,
        PlacedRun run,
        TextRenderOptions options,
        out byte revealAlpha,
        List<int>? colorGlyphs = null)
    {
        // revealAlpha starts at full and is lowered only by the glyph that straddles the reveal
        // boundary.
        revealAlpha = 255;
        colorGlyphs?.Clear();
        var path = new VectorPath();
        int visible = options.VisibleCharacters;
        IGlyphEffect? effect = options.GlyphEffect;
        int glyphCount = layout.Glyphs.Count;

        // The loop bound is also clamped to the layout's glyph count.
        for (int g = run.GlyphStart; g < run.GlyphStart + run.GlyphCount && g < layout.Glyphs.Count; g++)
        {
            PlacedGlyph glyph = layout.Glyphs[g];
            // A negative VisibleCharacters means no reveal limit. Example: with visible 5, a
            // cluster starting at 4 with length 2 straddles the limit and sets BoundaryFade × 255,
            // clamped to 0..255.
            if (visible >= 0)
            {
                if (glyph.ClusterStart >= visible) { break; } // Glyphs are in logical order within a run.
                if (glyph.ClusterStart + glyph.ClusterLength > visible)
                {
                    // The straddling glyph is still added to the path; only the alpha returned to
                    // the caller changes.
                    revealAlpha = (byte)System.Math.Clamp(options.BoundaryFade * 255f, 0f, 255f);
                }
            }

            Font glyphFont = run.Font.WithTypeface(glyph.Typeface);
            GlyphAdjustment adjustment = effect?.GetAdjustment(glyph, g, glyphCount) ?? GlyphAdjustment.None;

            // Color glyphs are diverted only when a list is passed and the renderer accepts the
            // glyph at this size. The decoration ink call passes no list, so there they stay in
            // the outline.
            if (colorGlyphs != null &&
                glyph.Typeface.HasColorGlyphs &&
                ColorGlyphRenderer.IsColorGlyph(glyph.Typeface, glyph.GlyphIndex, glyphFont.Size))
            {
                colorGlyphs.Add(g);
                continue;
            }

            // An identity adjustment appends the font-scaled outline directly at the draw point.
            if (adjustment.IsIdentity)
            {
                glyphFont.AppendGlyphPath(path, glyph.GlyphIndex, glyph.DrawX, glyph.DrawY);
            }
            else
            {
                // Otherwise the unscaled outline gets the font's glyph transform, then scale, then
                // rotation, then translation. Scale and rotation therefore act around the glyph
                // origin before it moves to its draw point plus the effect offset.
                VectorPath glyphPath = glyph.Typeface.GetUnscaledGlyphPath(glyph.GlyphIndex);
                if (glyphPath.IsEmpty) { continue; }
                Matrix3x3 transform = glyphFont.GetGlyphTransform();
                if (adjustment.Scale != 1f)
                {
                    transform = transform.PostConcat(Matrix3x3.CreateScale(adjustment.Scale, adjustment.Scale));
                }
                if (adjustment.RotationRadians != 0f)
                {
                    transform = transform.PostConcat(Matrix3x3.CreateRotationRadians(adjustment.RotationRadians));
                }
                transform = transform.PostConcat(Matrix3x3.CreateTranslation(
                    glyph.DrawX + adjustment.Offset.X, glyph.DrawY + adjustment.Offset.Y));
                path.AddPath(glyphPath, transform);
            }
        }
        return path;
    }

    /// <summary>
    /// The run's paint with faux-bold stroke emboldening merged in.
    /// </summary>
    internal static Paint Embolden(Paint paint, Font font)
    {
        // Only pure fills are emboldened. A stroke paint, or a font with no embolden width, gets
        // back the same instance.
        if (font.EmboldenWidth <= 0f || paint.Style != PaintStyle.Fill) { return paint; }

        // The paint is cloned because the caller's paint can be the style's shared foreground
        // paint. StrokeAndFill adds the stroke around every edge, thickening the glyphs.
        Paint emboldened = paint.Clone();
        emboldened.Style = PaintStyle.StrokeAndFill;
        emboldened.StrokeWidth = font.EmboldenWidth;
        emboldened.StrokeJoin = StrokeJoin.Round;
        emboldened.StrokeCap = StrokeCap.Round;
        return emboldened;
    }

    private static void DrawShadows(
        DrawingCanvas canvas,
        VectorPath outline,
        TextStyle style,
        TextRenderOptions options)
    {
        if (style.Shadows is null || style.Shadows.Count == 0) { return; }

        foreach (TextShadow shadow in style.Shadows)
        {
            // Shadows use their own color times the global alpha; the reveal fade does not reach
            // them.
            var shadowPaint = Paint.CreateFill(ApplyAlpha(shadow.Color, options.Alpha));
            if (shadow.BlurSigma > 0f)
            {
                shadowPaint.MaskFilter = MaskFilter.CreateBlur(BlurStyle.Normal, shadow.BlurSigma);
            }

            // Each shadow draws the same outline shifted inside its own save and restore, in list
            // order, before the halo and fill.
            int save = canvas.Save();
            canvas.Translate(shadow.OffsetX, shadow.OffsetY);
            canvas.DrawPath(outline, shadowPaint);
            canvas.RestoreToCount(save);
        }
    }

    private static void DrawDecorations(
        DrawingCanvas canvas,
        TextLayoutResult layout,
        PlacedRun run,
        TextStyle style,
        TextRenderOptions options)
    {
        FontMetrics metrics = run.Font.Metrics;
        // The decoration color falls back to the style's text color, scaled by the global alpha.
        ColorElement color = ApplyAlpha(style.DecorationColor ?? style.Color, options.Alpha);
        // Thickness is the font's underline thickness times the scale, with a minimum of 1. For
        // example, 0.6 × 1 becomes 1.
        float thickness = System.MathF.Max(1f, metrics.UnderlineThickness * style.DecorationThicknessScale);

        // Gap style needs the ink outline, which the base pass does not keep.
        VectorPath? ink = style.DecorationStyle == TextDecorationStyle.Gap
            ? BuildRunPath(layout, run, TextRenderOptions.Default, out _)
            : null;

        // Decoration is a flag set, so underline, overline and line-through can be combined. All
        // three share the same thickness, style and ink, each placed at the baseline plus its
        // metric offset.
        if ((style.Decoration & TextDecoration.Underline) != 0)
        {
            DrawDecorationLine(canvas, run, style, color, thickness, run.Baseline + metrics.UnderlinePosition, ink);
        }
        if ((style.Decoration & TextDecoration.Overline) != 0)
        {
            DrawDecorationLine(canvas, run, style, color, thickness, run.Baseline + metrics.Ascent, ink);
        }
        if ((style.Decoration & TextDecoration.LineThrough) != 0)
        {
            DrawDecorationLine(canvas, run, style, color, thickness, run.Baseline + metrics.StrikeoutPosition, ink);
        }
    }

    private static void DrawDecorationLine(
        DrawingCanvas canvas,
        PlacedRun run,
        TextStyle style,
        ColorElement color,
        float thickness,
        float y,
        VectorPath? ink)
    {
        // A Gap style with a null ink falls through to the default single bar.
        switch (style.DecorationStyle)
        {
            case TextDecorationStyle.Gap when ink is not null:
                // Clip out a stroke of the ink outline, then draw the line, so every descender
                // crossing gets its little gap.
                int save = canvas.Save();
                // The ink outline is stroked with max(1.5, 2.5 × thickness) and subtracted from
                // the clip, so the bar breaks wherever it passes near glyph ink. Example:
                // thickness 1 gives 2.5.
                float gapHalfWidth = System.MathF.Max(1.5f, thickness * 2.5f);
                VectorPath mask = PathStroker.CreateStrokeOutline(
                    ink, gapHalfWidth, StrokeCap.Round, StrokeJoin.Round, 4f, 0.25f);
                canvas.ClipPath(mask, ClipOperation.Difference, antialias: true);
                canvas.DrawRect(new RectF(run.Left, y, run.Right, y + thickness), Paint.CreateFill(color));
                canvas.RestoreToCount(save);
                break;

            // Double draws two bars of one thickness each, with a gap of one thickness between
            // them. The second bar covers y + 2t to y + 3t.
            case TextDecorationStyle.Double:
                canvas.DrawRect(new RectF(run.Left, y, run.Right, y + thickness), Paint.CreateFill(color));
                canvas.DrawRect(new RectF(run.Left, y + thickness * 2f, run.Right, y + thickness * 3f),
                    Paint.CreateFill(color));
                break;

            case TextDecorationStyle.Dotted:
            case TextDecorationStyle.Dashed:
                Paint dashPaint = Paint.CreateStroke(color, thickness);
                // Dots are one thickness long with round caps, dashes are three thicknesses with
                // butt caps, and gaps are two. For example, thickness 2 gives dashes of 6 on and 4
                // off.
                float onLength = style.DecorationStyle == TextDecorationStyle.Dotted ? thickness : thickness * 3f;
                float offLength = thickness * 2f;
                dashPaint.PathEffect = PathEffect.CreateDash(stackalloc float[] { onLength, offLength }, 0f);
                dashPaint.StrokeCap = style.DecorationStyle == TextDecorationStyle.Dotted ? StrokeCap.Round : StrokeCap.Butt;
                // The stroke centre sits half a thickness below y, so it covers the same band, y
                // to y + thickness, as the bar styles.
                canvas.DrawLine(run.Left, y + thickness / 2f, run.Right, y + thickness / 2f, dashPaint);
                break;

            case TextDecorationStyle.Wavy:
                Paint wavyPaint = Paint.CreateStroke(color, thickness);
                var wave = new VectorPath();
                // Each period is 2 × half = 6 × thickness wide: one quad bump up by 1.5 ×
                // thickness and one down. The loop checks only where a period starts, so the last
                // period can reach past run.Right.
                float amplitude = thickness * 1.5f;
                float half = thickness * 3f;
                wave.MoveTo(run.Left, y);
                for (float wx = run.Left; wx < run.Right; wx += half * 2f)
                {
                    wave.QuadTo(wx + half / 2f, y - amplitude, wx + half, y);
                    wave.QuadTo(wx + half * 1.5f, y + amplitude, wx + half * 2f, y);
                }
                canvas.DrawPath(wave, wavyPaint);
                break;

            default: // Single
                canvas.DrawRect(new RectF(run.Left, y, run.Right, y + thickness), Paint.CreateFill(color));
                break;
        }
    }

    /// <summary>
    /// The paint glyph fills use: the forced color when set, else the style's foreground paint
    /// (cloned only when faded), else the style color; re-alpha'd for reveal boundaries and fades.
    /// </summary>
    internal static Paint ResolveFillPaint(TextStyle style, TextRenderOptions options, byte revealAlpha)
    {
        // Every route scales by global alpha times reveal alpha; at full for both it is 255 and no
        // re-alpha is done.
        byte alpha = MultiplyAlpha(options.Alpha, revealAlpha);

        if (options.ForcedColor is { } forced)
        {
            return Paint.CreateFill(ApplyAlpha(forced, alpha));
        }
        if (style.ForegroundPaint is not null)
        {
            // At full alpha the style's own paint instance is returned, so callers must clone it
            // before changing it, as Embolden does.
            if (alpha == 255) { return style.ForegroundPaint; }
            Paint fade = style.ForegroundPaint.Clone();
            // The fade is multiplied into the clone's existing alpha rather than replacing it.
            fade.Alpha = MultiplyAlpha(fade.Alpha, alpha);
            return fade;
        }
        return Paint.CreateFill(ApplyAlpha(style.Color, alpha));
    }

    /// <summary>
    /// Alpha 255 returns the color unchanged. Otherwise the color's alpha is multiplied, for
    /// example 200 with 128 gives about 200 × 128 / 255 ≈ 100.
    /// </summary>
    internal static ColorElement ApplyAlpha(ColorElement color, byte alpha)
        => alpha == 255 ? color : color.WithAlpha(MultiplyAlpha(color.Alpha, alpha));

    /// <summary>Alpha multiply, delegated to the rasterizer's pixel math.</summary>
    private static byte MultiplyAlpha(byte a, byte b)
        => Solverex.Graphics.Canvas.Rasterization.PixelMath.MultiplyAlpha(a, b);
}
