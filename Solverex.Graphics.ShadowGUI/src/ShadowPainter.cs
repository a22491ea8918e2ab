using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Effects;
using Solverex.Graphics.Canvas.Filters;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Shaders;
using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.Rendering;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A thin, skin-agnostic drawing facade over <see cref="DrawingCanvas"/>.
///
/// <para>Everything speaks in <b>absolute</b>, local-space coordinates: a widget calls
/// <c>painter.FillRoundRect(bounds, style, color)</c> and the facade has ensured the canvas
/// is already translated/scaled/clipped/opacity-offset for that widget. Widgets never push
/// their own transform, remap coordinates, or dispose paints per call.</para>
///
/// <para>The facade owns a handful of reusable <see cref="Paint"/> instances (refreshed in place
/// each call) so the steady-state draw loop allocates nothing but what the canvas itself needs.</para>
/// </summary>
public sealed class ShadowPainter
{
    // Reused, long-lived paints. These are fully (re)initialised at the top of every method
    // that uses them, so their defaults may be overwritten — callers never see them.
    private readonly Paint _fill = new() { Style = PaintStyle.Fill, IsAntialias = true };
    private readonly Paint _stroke = new() { Style = PaintStyle.Stroke, IsAntialias = true };
    private readonly Paint _image = new() { Style = PaintStyle.Fill, IsAntialias = true, Sampling = SamplingMode.Linear };
    private readonly Paint _text = new() { Style = PaintStyle.Fill, IsAntialias = true };

    // The one VectorPath scratch every ad-hoc outline is rebuilt in per call (polygon,
    // polyline, dashed rounded strokes). A widget that repaints at 60 Hz must not allocate
    // one per frame, exactly like the Paints beside it.
    private readonly VectorPath _scratchPath = new();

    /// <summary>
    /// The canvas, theme and fonts can be swapped later through the internal setters, so one
    /// painter can be reused across canvases.
    /// </summary>
    internal ShadowPainter(DrawingCanvas canvas, Theme theme, FontStack fonts)
    {
        Canvas = canvas;
        Theme = theme;
        Fonts = fonts;
    }

    /// <summary>The real canvas. Escape hatch for anything the facade doesn't wrap.</summary>
    public DrawingCanvas Canvas { get; internal set; }

    public Theme Theme { get; internal set; }

    /// <summary>The shared font stack: typefaces, cached <see cref="Font"/>s and metrics.</summary>
    public FontStack Fonts { get; internal set; }

    public Palette Colors => Theme.Colors;

    public Metrics Metrics => Theme.Metrics;

    /// <summary>Current local clip rect, for widgets deciding whether a child is visible.</summary>
    public RectF ClipBounds => Canvas.LocalClipBounds;

    /// <summary>
    /// A true result means the rect lies wholly outside the current clip, so the widget may skip
    /// drawing it.
    /// </summary>
    public bool IsCulled(RectF rect) => Canvas.QuickReject(rect);

    // ------------------------------------------------------------------ state stack

    public int Save() => Canvas.Save();

    public void Restore() => Canvas.Restore();

    /// <summary>Restores to the count returned by a prior <see cref="Save"/>.</summary>
    public void RestoreTo(int count) => Canvas.RestoreToCount(count);

    /// <summary>Clips subsequent drawing to <paramref name="rect"/> until the matching <see cref="PopClip"/>.</summary>
    public void PushClip(RectF rect, bool antialias = false)
    {
        // Every Push* saves first, so the matching Pop/Restore undoes exactly this clip or
        // transform and nothing else.
        Canvas.Save();
        Canvas.ClipRect(rect, ClipOperation.Intersect, antialias);
    }

    /// <summary>Clips subsequent drawing to a rounded rectangle until the matching <see cref="PopClip"/>.</summary>
    public void PushClip(RectF rect, CornerRadius radius)
    {
        Canvas.Save();
        // A zero radius takes the plain rect clip without antialiasing, which keeps straight edges
        // hard. Rounded clips antialias their curves.
        if (radius.IsZero)
        {
            Canvas.ClipRect(rect, ClipOperation.Intersect, antialias: false);
        }
        else
        {
            Canvas.ClipRoundRect(radius.ToRoundRect(rect), ClipOperation.Intersect, antialias: true);
        }
    }

    public void PopClip() => Canvas.Restore();

    /// <summary>
    /// Draws subsequent content at <paramref name="opacity"/> (composited as a group, so overlapping
    /// children don't darken each other), until the matching <see cref="PopOpacity"/>.
    ///
    /// <para>At full opacity no layer is created (a cheap save), so widgets can call this
    /// unconditionally.</para>
    /// </summary>
    public void PushOpacity(float opacity, RectF? bounds = null)
    {
        // An opacity at or above 0.999 still pushes a save, so the matching PopOpacity's Restore
        // stays balanced either way.
        if (opacity >= 0.999f)
        {
            Canvas.Save();
            return;
        }

        // Opacity maps to a byte and is clamped to 0–255. For example, 0.5 becomes 128 and values
        // above 1 or below 0 saturate.
        var paint = new Paint { Alpha = (byte)Math.Clamp((int)MathF.Round(opacity * 255f), 0, 255) };
        // A null bounds value leaves the layer extent to the canvas.
        Canvas.SaveLayer(bounds, paint);
    }

    public void PopOpacity() => Canvas.Restore();

    /// <summary>Offsets subsequent drawing by (<paramref name="dx"/>, <paramref name="dy"/>) until <see cref="Restore"/>.</summary>
    public void PushTranslate(float dx, float dy)
    {
        Canvas.Save();
        Canvas.Translate(dx, dy);
    }

    public void PushTransform(Matrix3x3 matrix)
    {
        Canvas.Save();
        Canvas.Concat(matrix);
    }

    // ------------------------------------------------------------------ fills

    public void FillRect(RectF rect, ColorElement color)
    {
        if (color.Alpha == 0 || !rect.IsRenderable()) return;
        _fill.Color = color;
        _fill.Shader = null;
        Canvas.DrawRect(rect, _fill);
    }

    /// <summary>
    /// Solid rounded-rect fill. When <paramref name="radius"/> is zero this is a faster plain rect.
    /// </summary>
    public void FillRoundRect(RectF rect, CornerRadius radius, ColorElement color)
    {
        if (color.Alpha == 0 || !rect.IsRenderable()) return;
        if (radius.IsZero)
        {
            FillRect(rect, color);
            return;
        }

        _fill.Color = color;
        _fill.Shader = null;
        Canvas.DrawRoundRect(radius.ToRoundRect(rect), _fill);
    }

    /// <summary>Rounded fill with a gradient/image shader (track gradients, glossy buttons).</summary>
    public void FillRoundRect(RectF rect, CornerRadius radius, Shader shader)
    {
        if (!rect.IsRenderable()) return;

        // White leaves the shader's colours unchanged when it modulates them.
        _fill.Color = Solverex.Graphics.ShadowGUI.Colors.White; // modulates the shader as-is
        _fill.Shader = shader;
        if (radius.IsZero)
        {
            Canvas.DrawRect(rect, _fill);
        }
        else
        {
            Canvas.DrawRoundRect(radius.ToRoundRect(rect), _fill);
        }
        // The shader is cleared because _fill is shared. A later solid fill would otherwise still
        // paint the gradient.
        _fill.Shader = null;
    }

    public void FillCircle(Vector2 center, float radius, ColorElement color)
    {
        if (color.Alpha == 0 || radius <= 0f) return;
        _fill.Color = color;
        _fill.Shader = null;
        Canvas.DrawCircle(center, radius, _fill);
    }

    /// <summary>Fills the ellipse inscribed in <paramref name="bounds"/>.</summary>
    public void FillEllipse(RectF bounds, ColorElement color)
    {
        if (color.Alpha == 0 || !bounds.IsRenderable()) return;
        _fill.Color = color;
        _fill.Shader = null;
        Canvas.DrawOval(bounds, _fill);
    }

    public void FillPath(VectorPath path, ColorElement color, PathFillType fillType = PathFillType.Winding)
    {
        if (color.Alpha == 0) return;
        // This sets FillType on the caller's path, and the change stays on the path after the
        // call.
        path.FillType = fillType;
        _fill.Color = color;
        _fill.Shader = null;
        Canvas.DrawPath(path, _fill);
    }

    /// <summary>Fills a closed polygon. <paramref name="points"/> needs no duplicate closing point.</summary>
    public void FillPolygon(ReadOnlySpan<Vector2> points, ColorElement color)
    {
        if (points.Length < 3 || color.Alpha == 0) return;
        // Rewind clears the shared scratch path before it is rebuilt. The scratch path is reused
        // by the polygon, polyline and dashed-outline calls, so none of them may hold it across
        // calls.
        _scratchPath.Rewind();
        _scratchPath.AddPoly(points, close: true);
        FillPath(_scratchPath, color);
    }

    // ------------------------------------------------------------------ strokes

    /// <summary>
    /// Strokes the interior of <paramref name="rect"/>. The stroke is inset by half its width so it
    /// lands *inside* the bounds — pixel-crisp 1px focus rings on pixel-aligned widgets.
    /// </summary>
    public void StrokeRect(RectF rect, ColorElement color, float width = 1f)
    {
        if (color.Alpha == 0 || width <= 0f || !rect.IsRenderable()) return;
        _stroke.Color = color;
        _stroke.StrokeWidth = width;
        _stroke.Shader = null;
        // Deflating by half the width keeps the outer edge of the stroke on the rect. For example,
        // a 2px stroke on a 0–20 rect is centred on 1–19.
        Canvas.DrawRect(rect.Deflate(width * 0.5f), _stroke);
    }

    /// <summary>
    /// Strokes a rounded rectangle inset by half its width (focus rings follow the corner radius).
    /// </summary>
    public void StrokeRoundRect(RectF rect, CornerRadius radius, ColorElement color,
        float width = 1f)
    {
        if (color.Alpha == 0 || width <= 0f || !rect.IsRenderable()) return;
        if (radius.IsZero)
        {
            StrokeRect(rect, color, width);
            return;
        }

        _stroke.Color = color;
        _stroke.StrokeWidth = width;
        _stroke.Shader = null;
        var inset = width * 0.5f;
        // The radius shrinks by the same inset, so the stroke's outer curve follows the original
        // corner.
        Canvas.DrawRoundRect(radius.Inflate(-inset).ToRoundRect(rect.Deflate(inset)), _stroke);
    }

    public void StrokeLine(Vector2 from, Vector2 to, ColorElement color, float width = 1f,
        StrokeCap cap = StrokeCap.Butt)
    {
        if (color.Alpha == 0 || width <= 0f) return;
        _stroke.Color = color;
        _stroke.StrokeWidth = width;
        _stroke.StrokeCap = cap;
        _stroke.Shader = null;
        Canvas.DrawLine(from, to, _stroke);
        // The cap is reset because _stroke is shared. Other strokes set their cap only when they
        // need one.
        _stroke.StrokeCap = StrokeCap.Butt;
    }

    /// <summary>
    /// Horizontal rule (divider) snapped to a whole device row, so the 1px stroke lands on one row
    /// rather than straddling two.
    /// </summary>
    public void HorizontalRule(float x0, float x1, float y, ColorElement color, float width = 1f)
        => StrokeLine(new Vector2(x0, SnapLine(y, width)), new Vector2(x1, SnapLine(y, width)), color, width);

    /// <summary>Vertical rule snapped to a whole device column (see <see cref="HorizontalRule"/>).</summary>
    public void VerticalRule(float x, float y0, float y1, ColorElement color, float width = 1f)
        => StrokeLine(new Vector2(SnapLine(x, width), y0), new Vector2(SnapLine(x, width), y1), color, width);

    /// <summary>Hairline thickness for the current screen scale.</summary>
    public float Hairline => Metrics.Hairline;

    /// <summary>Horizontal hairline snapped to a whole device row, at the current scale.</summary>
    public void HorizontalHairline(float x0, float x1, float y, ColorElement color)
        => HorizontalRule(x0, x1, y, color, Hairline);

    /// <summary>Vertical hairline snapped to a whole device column, at the current scale.</summary>
    public void VerticalHairline(float x, float y0, float y1, ColorElement color)
        => VerticalRule(x, y0, y1, color, Hairline);

    /// <summary>
    /// Snaps a stroke centreline so a <paramref name="width"/>-pixel stroke is crisp: a stroke
    /// width covering an <b>even</b> count of whole pixels sits on a <b>whole</b> line; any other
    /// width (odd or fractional) sits on a <b>.5</b> line (half in one row, half in the next) —
    /// that is what makes a 1px rule one crisp row.
    /// </summary>
    public static float SnapLine(float value, float width)
    {
        // Widths below 1 are treated as 1, so a fractional hairline also snaps to a .5 line.
        var w = MathF.Max(1f, width);
        // A width counts as even only when it is within 0.001 of a whole even number. For example,
        // 2 and 4 are even, while 1, 3 and 1.5 are not.
        bool even = MathF.Abs(w - MathF.Round(w)) < 0.001f && ((int)MathF.Round(w) & 1) == 0;
        // With a 1px width, y = 10.3 becomes 10.5 and fills row 10. With a 2px width, y = 10.3
        // becomes 10 and fills rows 9–10.
        return even ? MathF.Round(value) : MathF.Floor(value) + 0.5f;
    }

    /// <summary>
    /// Strokes an arbitrary path — a chevron, an arrowhead, an icon stroke. For a dotted/dashed
    /// outline pass a dash pattern (an even number of lengths, on/off alternating).
    /// </summary>
    public void StrokePath(VectorPath path, ColorElement color, float width = 1f,
        StrokeCap cap = StrokeCap.Butt, StrokeJoin join = StrokeJoin.Miter,
        ReadOnlySpan<float> dash = default, float dashPhase = 0f)
    {
        if (color.Alpha == 0 || width <= 0f) return;
        _stroke.Color = color;
        _stroke.StrokeWidth = width;
        _stroke.StrokeCap = cap;
        _stroke.StrokeJoin = join;
        _stroke.Shader = null;

        // A dash applies only with at least two lengths, and a shorter span draws a solid stroke.
        if (dash.Length >= 2)
        {
            _stroke.PathEffect = PathEffect.CreateDash(dash, dashPhase);
        }

        Canvas.DrawPath(path, _stroke);

        // The paint is reused and per-call — never let an effect leak into the next draw.
        _stroke.PathEffect = null;
        _stroke.StrokeCap = StrokeCap.Butt;
        _stroke.StrokeJoin = StrokeJoin.Miter;
    }

    /// <summary>Builds a path through <paramref name="points"/> and strokes it.</summary>
    public void StrokePolyline(ReadOnlySpan<Vector2> points, ColorElement color,
        float width = 1f, bool closed = false, ReadOnlySpan<float> dash = default)
    {
        if (points.Length < 2 || color.Alpha == 0) return;

        _scratchPath.Rewind();
        _scratchPath.AddPoly(points, closed);
        // Polylines always use round caps and joins, so the vertices look continuous.
        StrokePath(_scratchPath, color, width, StrokeCap.Round, StrokeJoin.Round, dash);
    }

    /// <summary>Dashed outline of a rounded rect — the widget-merge drop target.</summary>
    public void StrokeRoundRectDashed(RectF rect, CornerRadius radius, ColorElement color,
        float width, ReadOnlySpan<float> dash)
    {
        if (color.Alpha == 0 || width <= 0f || !rect.IsRenderable()) return;

        var inset = width * 0.5f;
        _scratchPath.Rewind();
        // The dashed outline uses the same half-width inset as StrokeRoundRect, so it lines up
        // with a solid ring on the same rect.
        _scratchPath.AddRoundRect(radius.Inflate(-inset).ToRoundRect(rect.Deflate(inset)));
        StrokePath(_scratchPath, color, width, dash: dash);
    }

    /// <summary>Circle outline, inset by half the width so it stays inside the radius.</summary>
    public void StrokeCircle(Vector2 center, float radius, ColorElement color, float width = 1f)
    {
        if (color.Alpha == 0 || radius <= 0f || width <= 0f) return;
        _stroke.Color = color;
        _stroke.StrokeWidth = width;
        _stroke.Shader = null;
        // The radius is reduced by half the width and clamped at zero, so a stroke wider than the
        // circle does not get a negative radius.
        Canvas.DrawCircle(center, MathF.Max(0f, radius - width * 0.5f), _stroke);
    }

    /// <summary>
    /// Strokes the arc of a circle (<paramref name="startDegrees"/>, 0 = east, clockwise in screen
    /// space) without closing to the centre — the dial progress and the ring-menu active segment.
    /// </summary>
    public void StrokeArc(Vector2 center, float radius, float startDegrees, float sweepDegrees,
        ColorElement color, float width, StrokeCap cap = StrokeCap.Round)
    {
        // Sweeps below 0.01° in either direction are dropped as invisible. A negative sweep draws
        // anticlockwise.
        if (color.Alpha == 0 || radius <= 0f || width <= 0f || MathF.Abs(sweepDegrees) < 0.01f) return;
        _stroke.Color = color;
        _stroke.StrokeWidth = width;
        _stroke.StrokeCap = cap;
        _stroke.Shader = null;
        var oval = RectF.FromCenter(center, radius * 2f, radius * 2f);
        // useCenter is false, so the arc stays open instead of closing into a wedge.
        Canvas.DrawArc(oval, startDegrees, sweepDegrees, useCenter: false, _stroke);
        _stroke.StrokeCap = StrokeCap.Butt;
    }

    /// <summary>Filled pie wedge of a circle — a ring-menu segment.</summary>
    public void FillPie(Vector2 center, float radius, float startDegrees, float sweepDegrees, ColorElement color)
    {
        if (color.Alpha == 0 || radius <= 0f || MathF.Abs(sweepDegrees) < 0.01f) return;
        _fill.Color = color;
        _fill.Shader = null;
        Canvas.DrawArc(RectF.FromCenter(center, radius * 2f, radius * 2f),
            startDegrees, sweepDegrees, useCenter: true, _fill);
    }

    // ------------------------------------------------------------------ elevation / chrome

    /// <summary>
    /// Draws a two-layer shadow for <paramref name="spec"/>: a wide, soft ambient layer close under
    /// the shape, then the tighter key layer at the full offset on top. Both take
    /// <paramref name="tint"/> when given, otherwise the palette's shadow colours.
    ///
    /// <para>Pass <paramref name="interiorCovered"/> when the caller paints an opaque shape over
    /// the rect anyway, so the shadow's interior need not be filled.</para>
    /// </summary>
    public void DrawShadow(RectF rect, CornerRadius radius, ShadowSpec spec,
        ColorElement? tint = null, bool interiorCovered = false)
    {
        if (!spec.IsVisible || !rect.IsRenderable()) return;

        // The key layer uses the full strength. The ambient layer uses 80 % of it and the
        // palette's ambient colour, unless a tint overrides both.
        var color = Solverex.Graphics.ShadowGUI.Colors.Fade(tint ?? Colors.Shadow, spec.Strength);
        var ambient = Solverex.Graphics.ShadowGUI.Colors.Fade(tint ?? Colors.ShadowAmbient, spec.Strength * 0.8f);
        // The ambient layer sits at 35 % of the offset with half the spread and a wide blur. For
        // example, Blur 10 gives an ambient sigma of 8.5 and a key sigma of 4. The key sigma never
        // drops below 0.5, so the key layer always stays blurred.
        DrawShadowLayer(rect.Offset(0f, spec.OffsetY * 0.35f).Inflate(spec.Spread * 0.5f),
            radius.Inflate(spec.Spread * 0.5f), spec.Blur * 0.85f, ambient, interiorCovered);
        // The key layer is drawn second so it lands on top of the ambient layer.
        DrawShadowLayer(rect.Offset(0f, spec.OffsetY).Inflate(spec.Spread),
            radius.Inflate(spec.Spread), MathF.Max(0.5f, spec.Blur * 0.4f), color, interiorCovered);
    }

    private void DrawShadowLayer(RectF shape, CornerRadius radius, float sigma, ColorElement color,
        bool interiorCovered)
    {
        if (color.Alpha == 0 || !shape.IsRenderable()) return;

        // A blurred layer first tries the cached nine-slice tile. The masked blur is used only
        // when no tile exists or the shape is smaller than the tile's corners.
        if (sigma > 0f)
        {
            var tile = ShadowTile.For(radius, sigma, color);
            if (tile != null && shape.Width >= tile.MinimumSide && shape.Height >= tile.MinimumSide)
            {
                DrawShadowTile(tile, shape, color, interiorCovered);
                return;
            }
        }

        // Degenerate masses (or a tile that did not fit): the exact masked path, never a guess.
        _fill.Color = color;
        _fill.Shader = null;
        if (sigma > 0f)
        {
            // The blur mask is set only for sigma > 0. It is cleared right after the draw so that
            // later fills on _fill stay sharp.
            _fill.MaskFilter = MaskFilter.CreateBlur(BlurStyle.Normal, sigma);
        }

        Canvas.DrawRoundRect(radius.ToRoundRect(shape), _fill);
        _fill.MaskFilter = null;
    }

    /// <summary>
    /// Blits the cached 3x3 tile slices as <b>eight plain rect blits</b> (no masked rounded-rect fill),
    /// stretching only the uniform bands. The four edge bands between the corners are sampled at a
    /// single pixel and stretched, so the shadow stays smooth along the panel's sides. The blits
    /// sample with no antialias/filtering, so neighbouring slices meet seamlessly. Unless the
    /// interior is covered, it is then filled with the solid shadow colour.
    /// </summary>
    private void DrawShadowTile(ShadowTile tile, RectF shape, ColorElement color, bool interiorCovered)
    {
        // The tile's Margin is how far the blur spills past the shape. Snapping the inflated area
        // to whole pixels keeps the nearest-sampled slices from landing on fractional edges.
        // Fractional edges would leave seams between neighbouring blits.
        var area = shape.Inflate(tile.Margin).SnapToPixels();
        float b = tile.Border;
        float sw = tile.Sampled.Width, sh = tile.Sampled.Height;

        // Destination column/row boundaries: no-stretch corner bands meeting one stretched band that
        // spans the rest of the shadow area. The stretched bands are the uniformly-sampled ones.
        Span<float> cols = [0f, b, b + 1f, sw];
        Span<float> rows = [0f, b, b + 1f, sh];
        // Destination bands keep both corners at b wide, so only the middle band stretches. This
        // assumes the area is at least 2·b across, which the MinimumSide check in DrawShadowLayer
        // is relied on to give.
        Span<float> dl = [area.Left, area.Left + b, area.Right - b, area.Right];
        Span<float> dt = [area.Top, area.Top + b, area.Bottom - b, area.Bottom];

        // Only the alpha of the colour is applied here, so the tint has to be baked into the tile
        // itself. ShadowTile.For receives the colour for that reason.
        _image.Alpha = color.Alpha;
        _image.Sampling = SamplingMode.Nearest;   // stretched slices: no per-destination-pixel filtering
        _image.IsAntialias = false;

        for (int row = 0; row < 3; row++)
        {
            for (int col = 0; col < 3; col++)
            {
                // The centre cell is skipped so that a covered interior costs nothing. Otherwise
                // the interior is painted below as one solid rect instead of a stretched slice.
                if (row == 1 && col == 1) continue;   // the interior is filled separately below
                var source = RectF.FromLTRB(cols[col], rows[row], cols[col + 1], rows[row + 1]);
                var target = RectF.FromLTRB(dl[col], dt[row], dl[col + 1], dt[row + 1]);
                // Zero-width bands are skipped, which happens when a corner band meets the edge
                // exactly.
                if (!source.IsEmpty && !target.IsEmpty)
                {
                    Canvas.DrawSampledImage(tile.Sampled, source, target, _image);
                }
            }
        }

        // These values restore the constructor defaults of _image. Other image draws only set
        // Alpha and Sampling, so they depend on this antialias value.
        _image.Alpha = (byte)255;
        _image.Sampling = SamplingMode.Linear;
        _image.IsAntialias = true;

        if (interiorCovered) return;

        var interior = RectF.FromLTRB(dl[1], dt[1], dl[2], dt[2]);
        if (interior.IsRenderable())
        {
            FillRect(interior, color);
        }
    }

    /// <summary>
    /// Strokes the platform focus ring around an already-laid-out rect, offset outside it so the
    /// control's own border isn't painted over. Color and thickness come from the theme/metrics.
    /// </summary>
    public void DrawFocusRing(RectF rect, CornerRadius radius, ColorElement? color = null,
        float width = -1f)
    {
        // A negative width means "use the theme's value". A theme value of zero disables the ring.
        if (width < 0f) width = Metrics.FocusWidth;
        if (width <= 0f) return;
        const float ringOffset = 1.5f;
        // Outset by the ring offset plus half the stroke, so the ring sits clear of the control.
        var ring = rect.Inflate(ringOffset + width * 0.5f);
        var ringRadius = radius.Inflate(ringOffset + width * 0.5f);
        StrokeRoundRect(ring, ringRadius, color ?? Colors.FocusRing, width);
    }

    /// <summary>
    /// Signal-coloured drop target chrome for the widget tool-drag and drop-connection feedback.
    /// </summary>
    public void DrawDropTargetRing(RectF rect, CornerRadius? radius = null)
    {
        if (!rect.IsRenderable()) return;
        // The drop ring is never thinner than 2px, even when the theme's focus width is 1.
        float width = MathF.Max(2f, Metrics.FocusWidth);             // at least 2 pixels
        var r = radius ?? new CornerRadius(Metrics.Radius);

        // The soft fill goes down before the stroke, so the outline stays on top at full colour.
        FillRoundRect(rect, r, Solverex.Graphics.ShadowGUI.Colors.WithOpacity(Colors.PrimarySoft, 0.42f));
        StrokeRoundRect(rect.Deflate(width * 0.5f), r, Colors.Primary, width);
    }

    // ------------------------------------------------------------------ icons

    /// <summary>
    /// Draws an <see cref="Icon"/> vector asset into <paramref name="box"/> as a stroke in
    /// <paramref name="color"/>, using the theme's icon stroke width unless one is given.
    /// </summary>
    public void DrawIcon(Icon icon, RectF box, ColorElement color, float strokeWidth = -1f)
    {
        if (icon == Icon.None || color.Alpha == 0) return;
        // A negative stroke width falls back to the theme's icon stroke.
        Icons.Draw(Canvas, icon, box, color, strokeWidth < 0f ? Metrics.IconStroke : strokeWidth);
    }

    /// <summary>Draws the solid variant of an <see cref="Icon"/>.</summary>
    public void DrawIconFilled(Icon icon, RectF box, ColorElement color)
    {
        if (icon == Icon.None || color.Alpha == 0) return;
        Icons.DrawFilled(Canvas, icon, box, color);
    }

    // ------------------------------------------------------------------ images

    public void DrawImage(PixelImage image, RectF destination, float opacity = 1f,
        SamplingMode sampling = SamplingMode.Linear)
    {
        if (!destination.IsRenderable() || opacity <= 0f) return;
        // Alpha is reset to 255 after the draw so later image draws start opaque. Sampling is left
        // as set, and each image draw sets it again.
        _image.Alpha = (byte)Math.Clamp((int)MathF.Round(opacity * 255f), 0, 255);
        _image.Sampling = sampling;
        Canvas.DrawImage(image, destination, _image);
        _image.Alpha = (byte)255;
    }

    public void DrawImage(PixelImage image, RectF source, RectF destination, float opacity = 1f,
        SamplingMode sampling = SamplingMode.Linear)
    {
        if (!destination.IsRenderable() || opacity <= 0f) return;
        _image.Alpha = (byte)Math.Clamp((int)MathF.Round(opacity * 255f), 0, 255);
        _image.Sampling = sampling;
        Canvas.DrawImage(image, source, destination, _image);
        _image.Alpha = (byte)255;
    }

    /// <summary>
    /// Draws a whole <see cref="SampledImage"/> stretched to <paramref name="destination"/>.
    /// </summary>
    public void DrawImage(SampledImage image, RectF destination, float opacity = 1f,
        SamplingMode sampling = SamplingMode.Linear)
    {
        // Null is rejected before the destination check. A null image therefore throws even when
        // nothing would be drawn.
        if (image is null) throw new ArgumentNullException(nameof(image));
        if (!destination.IsRenderable() || opacity <= 0f) return;
        _image.Alpha = (byte)Math.Clamp((int)MathF.Round(opacity * 255f), 0, 255);
        _image.Sampling = sampling;
        Canvas.DrawSampledImage(image, RectF.FromXYWH(0f, 0f, image.Width, image.Height), destination, _image);
        _image.Alpha = (byte)255;
    }

    public void DrawImage(SampledImage image, RectF source, RectF destination, float opacity = 1f,
        SamplingMode sampling = SamplingMode.Linear)
    {
        if (image is null) throw new ArgumentNullException(nameof(image));
        if (!destination.IsRenderable() || opacity <= 0f) return;
        _image.Alpha = (byte)Math.Clamp((int)MathF.Round(opacity * 255f), 0, 255);
        _image.Sampling = sampling;
        Canvas.DrawSampledImage(image, source, destination, _image);
        _image.Alpha = (byte)255;
    }

    /// <summary>
    /// Draws <paramref name="image"/> contained (aspect-fit, centred) inside <paramref name="box"/>, returning where it landed.
    /// </summary>
    public RectF DrawImageContained(PixelImage image, RectF box, float opacity = 1f,
        SamplingMode sampling = SamplingMode.Linear)
    {
        // The image is fitted into the box by its pixel columns and rows.
        var destination = FitInside(image.Columns, image.Rows, box);
        DrawImage(image, destination, opacity, sampling);
        return destination;
    }

    public RectF DrawImageContained(SampledImage image, RectF box, float opacity = 1f,
        SamplingMode sampling = SamplingMode.Linear)
    {
        if (image is null) throw new ArgumentNullException(nameof(image));
        var destination = FitInside(image.Width, image.Height, box);
        DrawImage(image, destination, opacity, sampling);
        return destination;
    }

    /// <summary>The largest rect with the given aspect ratio that fits inside <paramref name="box"/>, centred.</summary>
    public static RectF FitInside(float sourceWidth, float sourceHeight, RectF box)
    {
        // A zero or negative source size, or an empty box, returns the box unchanged instead of
        // dividing by zero.
        if (sourceWidth <= 0f || sourceHeight <= 0f || box.IsEmpty) return box;
        // The smaller scale wins. For example, 200×100 into a 100×100 box gives a scale of 0.5, so
        // the image becomes 100×50 at a y offset of 25.
        float scale = MathF.Min(box.Width / sourceWidth, box.Height / sourceHeight);
        float width = sourceWidth * scale, height = sourceHeight * scale;
        return RectF.FromXYWH(box.MidX - width * 0.5f, box.MidY - height * 0.5f, width, height);
    }

    /// <summary>The smallest rect with the given aspect ratio that covers <paramref name="box"/>, centred (overflows it).</summary>
    public static RectF FitCover(float sourceWidth, float sourceHeight, RectF box)
    {
        if (sourceWidth <= 0f || sourceHeight <= 0f || box.IsEmpty) return box;
        // The larger scale wins. For example, 200×100 over 100×100 gives a scale of 1, so the
        // image becomes 200×100 at x = −50 and overflows the box.
        float scale = MathF.Max(box.Width / sourceWidth, box.Height / sourceHeight);
        float width = sourceWidth * scale, height = sourceHeight * scale;
        return RectF.FromXYWH(box.MidX - width * 0.5f, box.MidY - height * 0.5f, width, height);
    }

    // ------------------------------------------------------------------ text

    /// <summary>Width of <paramref name="text"/> at <paramref name="font"/> (plus tracking).</summary>
    public float MeasureText(string text, Font font, float tracking = 0f) =>
        Fonts.MeasureWidth(text, font, tracking);

    /// <summary>
    /// Draws <paramref name="text"/> with its (left, baseline) at (<paramref name="x"/>,
    /// <paramref name="baseline"/>) and returns its advance width.
    /// </summary>
    public float DrawTextBaseline(string text, float x, float baseline, Font font,
        ColorElement color, float tracking = 0f)
    {
        if (string.IsNullOrEmpty(text) || color.Alpha == 0) return 0f;
        _text.Color = color;
        _text.Shader = null;
        Canvas.DrawText(text, x, baseline, font, _text, tracking);
        // The advance of the whole string is returned, including tracking, even when part of it is
        // clipped.
        return Fonts.MeasureWidth(text, font, tracking);
    }

    /// <summary>
    /// Draws a single line inside <paramref name="box"/>, aligned horizontally and vertically, and
    /// returns the advance width. Overflow is ellipsised by default.
    /// </summary>
    public float DrawText(string text, RectF box, Font font, ColorElement color,
        HorizontalAlignment horizontal = HorizontalAlignment.Left,
        VerticalAlignment vertical = VerticalAlignment.Middle,
        float tracking = 0f, bool ellipsize = true)
    {
        if (string.IsNullOrEmpty(text) || color.Alpha == 0 || box.IsEmpty) return 0f;

        // The advance is measured on the shortened string, so centring and right alignment use
        // what is actually drawn.
        var shown = ellipsize ? Ellipsize(text, box.Width, font, tracking) : text;
        float advance = Fonts.MeasureWidth(shown, font, tracking);

        // Top and Bottom anchor on the font's ascent/descent; Middle uses the font stack's
        // shared baseline-in-box formula.
        float baseline = vertical switch
        {
            VerticalAlignment.Top    => box.Top - font.Metrics.Ascent,
            VerticalAlignment.Bottom => box.Bottom - font.Metrics.Descent,
            _ => box.Top + FontStack.BaselineInBox(font, box.Height),
        };

        float x = horizontal switch
        {
            HorizontalAlignment.Center => box.Left + (box.Width - advance) * 0.5f,
            HorizontalAlignment.Right => box.Right - advance,
            _ => box.Left,
        };

        _text.Color = color;
        _text.Shader = null;
        // Position and baseline are rounded to whole pixels so glyphs start on the pixel grid.
        Canvas.DrawText(shown, MathF.Round(x), MathF.Round(baseline), font, _text, tracking);
        return advance;
    }

    /// <summary>
    /// Width-fits <paramref name="text"/> to <paramref name="maxWidth"/> with a trailing ellipsis.
    /// Text that already fits is returned unchanged.
    /// </summary>
    public string Ellipsize(string text, float maxWidth, Font font, float tracking = 0f)
    {
        if (string.IsNullOrEmpty(text)) return string.Empty;
        // Text that already fits is returned as-is, so the common case avoids the ellipsis search.
        if (Fonts.MeasureWidth(text, font, tracking) <= maxWidth) return text;

        return font.Ellipsize(text, maxWidth, tracking, "…");
    }

    /// <summary>
    /// Lays <paramref name="text"/> out as a wrapped paragraph within
    /// <paramref name="box"/> and draws it, returning the block's height.
    /// </summary>
    public float DrawTextWrapped(string text, RectF box, Font font, ColorElement color,
        ParagraphAlignment alignment = ParagraphAlignment.Left, int maxLines = 0)
    {
        if (string.IsNullOrEmpty(text) || color.Alpha == 0 || box.IsEmpty) return 0f;

        // The paragraph is laid out at the box width. Its height is not limited to the box, so the
        // returned height can exceed it.
        var layout = LayoutParagraph(text, box.Width, font, color, alignment, maxLines);
        Canvas.DrawTextLayout(layout, box.Left, box.Top);
        return layout.Height;
    }

    /// <summary>
    /// Lays out a wrapped paragraph for a known <paramref name="maxWidth"/> (so a tooltip or a
    /// text-fit column can measure before placing it) and returns the ready layout.
    /// </summary>
    public TextLayoutResult LayoutParagraph(string text, float maxWidth, Font font,
        ColorElement color, ParagraphAlignment alignment = ParagraphAlignment.Left,
        int maxLines = 0)
    {
        var block = new TextBlock
        {
            DefaultStyle = StyleFor(font, color),
            MaxWidth = MathF.Max(1f, maxWidth),
            Alignment = alignment,
            MaxLines = maxLines <= 0 ? 0 : maxLines,
        };
        block.Append(text);
        return block.Layout();
    }

    /// <summary>Draws a previously built <see cref="TextLayoutResult"/> at (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public void DrawTextLayout(TextLayoutResult layout, float x, float y,
        TextRenderOptions? options = null) => Canvas.DrawTextLayout(layout, x, y, options);

    public TextStyle StyleFor(Font font, ColorElement color) => new()
    {
        Typeface = font.Typeface,
        // All text in a run shapes with the font's own typeface family.
        FontFamilies = [font.Typeface.FamilyName],
        FontSize = font.Size,
        Weight = font.Typeface.Style.Weight,
        Slant = font.Typeface.Style.Slant,
        Color = color,
        // The font stack's line spacing, so a laid-out paragraph advances like single-line text.
        LineHeightMultiplier = Fonts.Typography.LineSpacing,
    };
}
