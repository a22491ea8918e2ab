using Solverex.Graphics.Canvas.Effects;
using Solverex.Graphics.Canvas.Filters;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Graphics.Canvas.Shaders;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas;

/// <summary>
/// The drawing state for a primitive: the colour or shader, the blend mode, edge antialiasing, the filters, the path effect and the stroke geometry.
/// </summary>
public sealed class Paint
{
    /// <summary>The solid colour of the paint, non-premultiplied; the shader, when present, takes the place of the flat colour; <see cref="Alpha"/> is one channel more conveniently.</summary>
    public ColorElement Color { get; set; } = new ColorElement(Red: 0, Green: 0, Blue: 0, Alpha: 255);

    /// <summary>The alpha of the flat colour in the 0-255 scale.</summary>
    public byte Alpha
    {
        // Reading and writing both go through Color, so Alpha never holds a separate value of its
        // own; setting it rebuilds the colour with the same red, green and blue.
        get => Color.Alpha;
        // Only the alpha changes here, so a later change to Color also replaces whatever alpha was
        // set before.
        set => Color = new ColorElement(Color.Red, Color.Green, Color.Blue, value);
    }

    /// <summary>True when painting with this paint has no effect at all - a fully transparent flat colour with no shader to supply its own alphas, a blend mode for which a transparent source leaves the destination unchanged and no colour filter to introduce colour - so a drawn element may be skipped outright.</summary>
    public bool IsNoOp => Alpha == 0 && Shader is null && Rasterization.Blender.IsTransparentSourceIdentity(BlendMode) && ColorFilter is null;

    /// <summary>True when this paint has an effect on the area <i>inside</i> a path's outline - the fill style; the boundary is the stroke.</summary>
    public bool DrawsFill => Style is PaintStyle.Fill or PaintStyle.StrokeAndFill;

    /// <summary>True when this paint has an effect on the outline within a band around the path's boundary whose width is set by <see cref="StrokeWidth"/>.</summary>
    public bool DrawsStroke => Style is PaintStyle.Stroke or PaintStyle.StrokeAndFill;

    /// <summary>Whether the geometry is filled, stroked or both.</summary>
    public PaintStyle Style { get; set; }

    /// <summary>Whether coverage is antialiased; <i>true</i> is what makes a ragged edge smooth, <i>false</i> is exact coverage-0-or-1 for pixel-art or aliased results.</summary>
    public bool IsAntialias { get; set; } = true;

    /// <summary>The compositing operator applied when this paint's colour lands on existing pixels; the default source-over handles every ordinary case, less usual operators are applied at the rasterizer.</summary>
    public BlendMode BlendMode { get; set; } = BlendMode.SrcOver;

    /// <summary>The sampling mode of the paint; linear by default.</summary>
    public SamplingMode Sampling { get; set; } = SamplingMode.Linear;

    /// <summary>The shader, when present, taking the place of the flat <see cref="Color"/> source; the rasterizer samples it at each covered pixel for the source colour, and an absent shader lets the flat colour reach the blend unchanged.</summary>
    public Shader? Shader { get; set; }

    /// <summary>The colour filter, when present, applied at each source pixel before blending; a paint with no colour filter proceeds unchanged.</summary>
    public ColorFilter? ColorFilter { get; set; }

    /// <summary>The mask filter, when present, applying a coverage pass (e.g. a Gaussian blur) over the geometry's own coverage before the paint lands; a paint with no mask filter leaves coverage unchanged.</summary>
    public MaskFilter? MaskFilter { get; set; }

    /// <summary>The image filter, when present, applied to what this paint draws.</summary>
    public ImageFilter? ImageFilter { get; set; }

    /// <summary>Whether the join between stroke segments is drawn as a sharp miter, a flat bevel or a round.</summary>
    public StrokeJoin StrokeJoin { get; set; }

    /// <summary>Where an open stroke's ends are drawn - on the endpoint (butt), extending past it by half the width (square) or rounded outside it (round).</summary>
    public StrokeCap StrokeCap { get; set; }

    /// <summary>The path effect, when present, applied to the geometry before it is drawn; an absent value draws exact geometry.</summary>
    public PathEffect? PathEffect { get; set; }

    /// <summary>The width, in user units, of the stroke drawn along a path's boundary.</summary>
    public float StrokeWidth { get; set; }

    /// <summary>The maximum ratio of miter length to the stroke width before a miter join collapses to a bevel, as in PostScript and SVG's stroke-miterlimit property; larger values permit pointier miters.</summary>
    public float MiterLimit { get; set; } = 4f;

    /// <summary>A copy of this paint's state.</summary>
    public Paint Clone()
    {
        // This is a shallow copy: the shader, filters and path effect are shared by reference with
        // the original, and only the plain values are copied.
        return new Paint
        {
            Color = this.Color,
            Style = this.Style,
            IsAntialias = this.IsAntialias,
            BlendMode = this.BlendMode,
            Shader = this.Shader,
            ColorFilter = this.ColorFilter,
            MaskFilter = this.MaskFilter,
            ImageFilter = this.ImageFilter,
            PathEffect = this.PathEffect,
            Sampling = this.Sampling,
            StrokeWidth = this.StrokeWidth,
            StrokeCap = this.StrokeCap,
            StrokeJoin = this.StrokeJoin,
            MiterLimit = this.MiterLimit
        };
    }

    /// <summary>The customary fill paint - a solid colour, source-over, antialiased, with no boundary stroke.</summary>
    public static Paint CreateFill(ColorElement color) => new() { Color = color, Style = PaintStyle.Fill };

    /// <summary>The customary stroke paint - a solid colour, source-over, antialiased, along the path's outline only.</summary>
    public static Paint CreateStroke(ColorElement color, float strokeWidth) => new() { Color = color, Style = PaintStyle.Stroke, StrokeWidth = strokeWidth };
}
