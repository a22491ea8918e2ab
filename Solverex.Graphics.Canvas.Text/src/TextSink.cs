using System;
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.Rendering;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Text;

/// <summary>A decorator that adds text rendering to any geometry sink.</summary>
/// <remarks>Every member forwards to <see cref="Geometry"/>. The state stack stays
/// exactly the sink's own, <see cref="Save"/>/<see cref="Restore"/> included.</remarks>
public class TextSink : ITextSink, IGeometrySink
{
	/// <summary>Creates a new instance of the <see cref="TextSink"/> class that wraps
	/// <paramref name="geometry"/>.</summary>
    public TextSink(IGeometrySink geometry) => Geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));

    /// <inheritdoc />
    public IGeometrySink Geometry { get; }

    /// <inheritdoc />
    public bool SupportsPixelEffects => Geometry.SupportsPixelEffects;

    /// <inheritdoc />
    public IReadOnlyList<string> Failures => Geometry.Failures;

    /// <inheritdoc />
    public void Report(string what) => Geometry.Report(what);

    /// <inheritdoc />
    public int Save() => Geometry.Save();

    /// <inheritdoc />
    public void Restore() => Geometry.Restore();

    /// <inheritdoc />
    public void RestoreToCount(int count) => Geometry.RestoreToCount(count);

    /// <inheritdoc />
    public int SaveLayer(RectF? limit = null, Paint? paint = null) => Geometry.SaveLayer(limit, paint);

    /// <inheritdoc />
    public void Translate(float dx, float dy) => Geometry.Translate(dx, dy);

    /// <inheritdoc />
    public void Scale(float sx, float sy) => Geometry.Scale(sx, sy);

    /// <inheritdoc />
    public void Concat(Matrix3x3 matrix) => Geometry.Concat(matrix);

    /// <inheritdoc />
    public void ClipRect(RectF rect, ClipOperation operation = ClipOperation.Intersect, bool antialias = false)
        => Geometry.ClipRect(rect, operation, antialias);

    /// <inheritdoc />
    public void ClipPath(VectorPath path, ClipOperation operation = ClipOperation.Intersect, bool antialias = true)
        => Geometry.ClipPath(path, operation, antialias);

    /// <inheritdoc />
    public void DrawPath(VectorPath path, Paint paint) => Geometry.DrawPath(path, paint);

    /// <inheritdoc />
    public void DrawRect(RectF rect, Paint paint) => Geometry.DrawRect(rect, paint);

    /// <inheritdoc />
    public void DrawLine(float x0, float y0, float x1, float y1, Paint paint) => Geometry.DrawLine(x0, y0, x1, y1, paint);

    /// <inheritdoc />
    public void DrawCircle(Vector2 center, float radius, Paint paint) => Geometry.DrawCircle(center, radius, paint);

    /// <inheritdoc />
    public void DrawImage(PixelImage image, RectF destination, Paint? paint = null)
        => Geometry.DrawImage(image, destination, paint);

    /// <inheritdoc />
    public void DrawImage(PixelImage image, RectF source, RectF destination, Paint? paint = null)
        => Geometry.DrawImage(image, source, destination, paint);

    /// <inheritdoc />
    /// <remarks>Each run is built into a glyph path and filled, with an optional
    /// outline stroke drawn over the fill.</remarks>
    public virtual void DrawTextLayout(TextLayoutResult layout, float x, float y, TextRenderOptions? options = null)
    {
        ArgumentNullException.ThrowIfNull(layout);
		options ??= TextRenderOptions.Default;
		// A fully transparent request draws nothing at all, so the sink's state stack is left
		// untouched.
		if (options.Alpha == 0) { return; }

		// Saving before the translate lets the finally block undo both the offset and anything a
		// draw call pushed, even when a run throws partway through.
		int level = Save();
		Translate(x, y);
        try
        {
            // Backgrounds go first so every run's fill and outline lands on top of them.
            DrawBackgrounds(this, layout, options);

            foreach (TextLine line in layout.Lines)
            {
                foreach (PlacedRun run in line.Runs)
                {
                    // Placeholder runs and runs without glyphs have no outlines to fill, though
                    // their backgrounds were already drawn.
                    if (run.Placeholder is not null || run.GlyphCount == 0) { continue; }

                    TextStyle style = run.Style;
                    // The reveal alpha comes back from the path build and goes into the fill paint, so
                    // the paint cannot be resolved before the path is built.
                    VectorPath glyphs = CanvasTextExtensions.BuildRunPath(
                        layout, run, options, out byte revealAlpha);
                    if (glyphs.IsEmpty) { continue; }

                    DrawPath(glyphs,
                        CanvasTextExtensions.Embolden(
                            CanvasTextExtensions.ResolveFillPaint(style, options, revealAlpha),
                            run.Font));

                    // A zero or negative outline width means no stroke; the outline is drawn after
                    // the fill so it sits over the glyph edges.
                    if (style.OutlineWidth > 0f)
                    {
                        Paint outline = Paint.CreateStroke(
                            CanvasTextExtensions.ApplyAlpha(style.OutlineColor, options.Alpha), style.OutlineWidth);
                        // Round joins keep the outline from spiking at sharp glyph corners.
                        outline.StrokeJoin = StrokeJoin.Round;
                        DrawPath(glyphs, outline);
                    }
                }
            }

            // Strokes after the fills, so they lie on top of the glyphs they belong to.
            DrawDecorations(this, layout, options);
        }
        finally { RestoreToCount(level); }
    }

    /// <summary>Draws the per-run background rectangles on any sink.</summary>
    public static void DrawBackgrounds(IGeometrySink sink, TextLayoutResult layout, TextRenderOptions options)
    {
        // This is static so another sink implementation can draw the same backgrounds without
        // wrapping.
        if (!options.DrawBackgrounds) { return; }
        foreach (TextLine line in layout.Lines)
        {
            foreach (PlacedRun run in line.Runs)
            {
                if (run.Style.BackgroundColor is { } background)
                {
                    // The rectangle spans the run horizontally and the full line vertically, so
                    // runs on one line share top and bottom.
                    sink.DrawRect(new RectF(run.Left, line.Top, run.Right, line.Bottom),
                        Paint.CreateFill(CanvasTextExtensions.ApplyAlpha(background, options.Alpha)));
                }
            }
        }
    }

    /// <summary>Draws the per-run underline, overline and strikethrough rules on any sink.</summary>
    public static void DrawDecorations(IGeometrySink sink, TextLayoutResult layout, TextRenderOptions options)
    {
        if (!options.DrawDecorations) { return; }
        foreach (TextLine line in layout.Lines)
        {
            foreach (PlacedRun run in line.Runs)
            {
                TextStyle style = run.Style;
                // Decoration is a flag set; several rules can be drawn for one run.
                if (style.Decoration is TextDecoration.None) { continue; }
                // The sink stream is solid-rule only: a sink cannot subtract a clip, and a
                // dash pattern is a per-pixel result, so a wavy/dotted request is reported
                // and drawn as its solid approximation.
                if (style.DecorationStyle is not TextDecorationStyle.Solid)
                {
                    sink.Report(
                        $"A {style.DecorationStyle} underline was drawn solid: only the " +
                        $"solid rule is drawn on a sink that cannot subtract a clip.");
                }
                FontMetrics metrics = run.Font.Metrics;
                // The floor of half a unit keeps a rule visible when the font's thickness or the
                // style's scale is tiny or zero; with thickness 0.2 and scale 1, the rule is 0.5
                // thick.
                float thickness = Math.Max(0.5f, metrics.UnderlineThickness * style.DecorationThicknessScale);
                // The decoration colour wins over the forced colour, which wins over the text
                // colour.
                Paint ink = Paint.CreateFill(CanvasTextExtensions.ApplyAlpha(
                    style.DecorationColor ?? options.ForcedColor ?? style.Color, options.Alpha));
                void Rule(float top) => sink.DrawRect(
                    new RectF(run.Left, top, run.Right, top + thickness), ink);

                // Each rule is measured from the run's baseline using the font's positions, so it
                // follows the font's sign convention for above and below.
                if ((style.Decoration & TextDecoration.Underline) != 0)
                { Rule(run.Baseline + metrics.UnderlinePosition); }
                if ((style.Decoration & TextDecoration.Overline) != 0)
                { Rule(run.Baseline + metrics.Ascent); }
                if ((style.Decoration & TextDecoration.LineThrough) != 0)
                { Rule(run.Baseline + metrics.StrikeoutPosition); }
            }
        }
    }
}
