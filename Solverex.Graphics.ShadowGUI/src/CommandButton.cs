using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A command presented as a row: a coloured swatch with an icon, a bold title and an
/// optional muted subtitle.
/// </summary>
/// <remarks>
/// <para>
/// The swatch can be turned off with <see cref="ShowSwatch"/>, in which case the icon is
/// drawn bare in the accent colour.
/// </para>
/// <para>
/// Given a finite width by its container the button fills it; otherwise it asks for
/// <see cref="NaturalWidthInUnits"/>. Its height is a fixed 46 design units.
/// </para>
/// </remarks>
public class CommandButton : Control
{
    private Icon _icon;
    private string _title = string.Empty;
    private string _subtitle = string.Empty;

    /// <summary>False draws the icon without its coloured swatch.</summary>
    public bool ShowSwatch { get; set; } = true;

    /// <summary>Natural width the command asks for when not given one, in design units.</summary>
    public float NaturalWidthInUnits { get; set; } = 200f;

    public CommandButton(
        string title = "", string subtitle = "", Icon icon = Icon.None, Action? onClick = null)
    {
        Title = title;
        Subtitle = subtitle;
        Icon = icon;
        // The handler is subscribed rather than assigned, so it adds to any handlers the base
        // class already holds.
        if (onClick is not null) Click += onClick;
        HeightInUnits = 46f;
    }

    public string Title
    {
        get => _title;
        set
        {
            string resolved = value ?? string.Empty;
            if (_title == resolved) return;
            _title = resolved;
            // Title and subtitle trigger a remeasure, though the measured size depends only on
            // width and scale; the icon only repaints.
            InvalidateMeasure();
        }
    }

    /// <summary>The line that turns an express verb into something a user can choose:
    /// <c>"Google Colab"</c>, <c>"500 × 500 px · print-ready"</c>, <c>"MOV + MP4 · libraries"</c>.</summary>
    public string Subtitle
    {
        get => _subtitle;
        set
        {
            string resolved = value ?? string.Empty;
            if (_subtitle == resolved) return;
            _subtitle = resolved;
            InvalidateMeasure();
        }
    }

    public Icon Icon
    {
        get => _icon;
        set
        {
            if (_icon == value) return;
            _icon = value;
            // The icon only affects drawing, never size, so only a repaint is needed.
            InvalidateVisual();
        }
    }

    /// <summary>Tints the swatch — lets the commands of a panel stop wearing one tone.
    /// <see langword="null"/> is <c>Primary</c>.</summary>
    public ColorElement? Accent { get; set; }

    protected override AccessibleRole DefaultRole => AccessibleRole.Button;

    protected override string? DefaultAccessibleName =>
        _subtitle.Length > 0 ? _title + " — " + _subtitle : _title.Length > 0 ? _title : null;

    protected override SizeF MeasureCore(SizeF available)
    {
        float s = Metrics.Scale;
        // A finite, positive available width means "fill what you were granted".
        float width = float.IsFinite(available.Width) && available.Width > 0f
            ? available.Width
            : MathF.Round(NaturalWidthInUnits * s); // natural verbatim, as Tile is measured
        return new SizeF(width, MathF.Round(46f * s));
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        Palette palette = painter.Colors;
        Metrics metrics = painter.Metrics;
        float scale = metrics.Scale;
        RectF outer = Bounds;
        CornerRadius radius = new(metrics.Radius);

        // Pressed takes precedence over hover, so only one fill is ever drawn.
        if (IsPressed) painter.FillRoundRect(outer, radius, palette.Pressed);
        else if (IsHovered) painter.FillRoundRect(outer, radius, palette.Hover);

        if (IsFocused) painter.DrawFocusRing(outer, radius);

        float inset = MathF.Round(8f * scale);
        float swatch = MathF.Round(28f * scale);
        // The swatch rect is computed even with ShowSwatch off, so a bare icon sits in the same
        // spot and the labels line up across both styles.
        RectF swatchRect = RectF.FromXYWH(outer.Left + inset, outer.MidY - swatch * 0.5f, swatch, swatch);
        ColorElement accent = Accent ?? palette.Primary;
        if (ShowSwatch)
        {
            painter.FillRoundRect(swatchRect, new CornerRadius(metrics.RadiusSmall),
                IsEffectivelyEnabled ? accent : palette.Disabled);
            if (_icon != Icon.None)
                painter.DrawIcon(_icon, swatchRect.Deflate(MathF.Round(6f * scale)),
                    IsEffectivelyEnabled ? palette.OnPrimary : palette.DisabledText, metrics.IconStroke);
        }
        else if (_icon != Icon.None)
        {
            painter.DrawIcon(_icon, swatchRect, IsEffectivelyEnabled ? accent : palette.DisabledText, metrics.IconStroke);
        }

        // The label starts after the swatch rect whether or not the swatch is drawn.
        RectF labelBounds = RectF.FromLTRB(swatchRect.Right + MathF.Round(10f * scale), outer.Top, outer.Right - inset, outer.Bottom);
        ColorElement titleTone = IsEffectivelyEnabled ? palette.Text : palette.DisabledText;
        ColorElement subtitleTone = IsEffectivelyEnabled ? palette.TextMuted : palette.DisabledText;
        if (_subtitle.Length == 0)
        {
            painter.DrawText(_title, labelBounds, painter.Fonts.Get(TextScale.Body, FontWeight.SemiBold), titleTone);
            return;
        }
        // Title hugging the vertical centre, subtitle inset an equal inset from the bottom edge.
        float subInset = MathF.Round(5f * scale);
        // The title box ends 1 pixel below the middle and the subtitle box starts at the middle;
        // the two overlap by a pixel so the lines sit close together.
        painter.DrawText(_title,
            RectF.FromLTRB(labelBounds.Left, outer.Top + subInset, labelBounds.Right, outer.MidY + 1f),
            painter.Fonts.Get(TextScale.Body, FontWeight.SemiBold), titleTone, HorizontalAlignment.Left, VerticalAlignment.Bottom);
        painter.DrawText(_subtitle,
            RectF.FromLTRB(labelBounds.Left, outer.MidY, labelBounds.Right, outer.Bottom - subInset),
            painter.Fonts.Get(TextScale.Caption), subtitleTone, HorizontalAlignment.Left, VerticalAlignment.Top);
    }
}
