using System;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The primitive decoration container: paints a background/border/shadow behind (or clipped
/// around) its single child. <see cref="Card"/>, buttons and dialogs are all built on it.
/// </summary>
public class Border : Decorator
{
    private ColorElement? _background;
    private ColorElement? _borderColor;
    private float _borderThickness = 1f;
    private CornerRadius _radius;

    public Border(Widget? child = null) : base(child) { }

    /// <summary>Fill color; <c>null</c> leaves the container transparent (chrome-only border).</summary>
    public ColorElement? Background
    {
        get => _background;
        set { _background = value; InvalidateVisual(); }
    }

    /// <summary>Stroke color; <c>null</c> draws no outline.</summary>
    public ColorElement? BorderColor
    {
        get => _borderColor;
        set { _borderColor = value; InvalidateVisual(); }
    }

    public float BorderThickness
    {
        get => _borderThickness;
        // Negative thickness clamps to zero, which turns the stroke off in DrawCore.
        set { _borderThickness = MathF.Max(0, value); InvalidateVisual(); }
    }

    public CornerRadius CornerRadius
    {
        get => _radius;
        set { _radius = value; InvalidateVisual(); }
    }

    /// <summary>Explicit elevation painted behind the border.</summary>
    public ShadowSpec Shadow { get; set; }

    /// <summary>
    /// When true, children are composited inside the rounded rect (clipped), e.g. so a
    /// <see cref="VirtualList"/> can't scroll its rows past the card's corners.
    /// </summary>
    public bool ClipContent { get; set; }

    /// <summary>How far a visible shadow reaches beyond the bounds.</summary>
    public override float VisualOverflow
    {
        get
        {
            var s = EffectiveShadow;
            // Example: blur 6, offset Y -3 gives 6*2 + 3 + 4 = 19 beyond the bounds.
            return s.IsVisible ? s.Blur * 2f + MathF.Abs(s.OffsetY) + 4f : 0f;
        }
    }

    /// <summary>
    /// Subclasses override these to supply defaults while keeping the explicit setters as
    /// overrides.
    /// </summary>
    protected virtual ColorElement? EffectiveBackground => _background;
    protected virtual ColorElement? EffectiveBorderColor => _borderColor;

    protected virtual ShadowSpec EffectiveShadow => Shadow;

    protected override void DrawCore(ShadowPainter painter)
    {
        // Order matters: shadow first, then fill, then stroke, so each paints over the previous.
        var shadow = EffectiveShadow;
        var background = EffectiveBackground;
        if (shadow.IsVisible)
            painter.DrawShadow(Bounds, _radius, shadow, null, background.HasValue && background.Value.Alpha == 255);

        if (background is { } bg)
            painter.FillRoundRect(Bounds, _radius, bg);

        if (EffectiveBorderColor is { } border && _borderThickness > 0)
            painter.StrokeRoundRect(Bounds, _radius, border, _borderThickness);
    }

    // Children are composited clipped (ClipContent) to the rounded corners — otherwise a
    // VirtualList/ScrollViewer's bounds-clipped scroll viewport lets rows spill past the
    // corners.
    protected override void DrawChildren(ShadowPainter painter)
    {
        if (!ClipContent) { base.DrawChildren(painter); return; }
        // Each PushClip must be matched by PopClip, so the child draw sits between them.
        painter.PushClip(Bounds, _radius);
        base.DrawChildren(painter);
        painter.PopClip();
    }
}
