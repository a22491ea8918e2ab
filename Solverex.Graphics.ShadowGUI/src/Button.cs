namespace Solverex.Graphics.ShadowGUI;

using System;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

/// <summary>
/// A push button: a caption and an optional icon on a face whose colours come from its
/// <see cref="ButtonVariant"/>. Pointer release, Enter and Space all report <see cref="Control.Click"/>.
/// </summary>
public class Button : Control
{
    private string _text = string.Empty;
    private Icon _icon;
    private ButtonVariant _variant = ButtonVariant.Default;
    private ControlSize _size = ControlSize.Normal;

    public Button(string text = "", Action? onClick = null)
    {
        _text = text ?? string.Empty;
        if (onClick != null)
        {
            Click += onClick;
        }
        Cursor = CursorKind.Hand;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Middle;
    }

    protected override AccessibleRole DefaultRole => AccessibleRole.Button;

    /// <summary>
    /// An icon-only button is named by its tooltip.
    /// </summary>
    protected override string? DefaultAccessibleName => _text.Length > 0 ? _text : (string.IsNullOrEmpty(Tooltip) ? null : Tooltip);

    public string Text
    {
        get => _text;
        set { if (_text != value) { _text = value ?? string.Empty; InvalidateMeasure(); } }
    }

    public Icon Icon
    {
        get => _icon;
        set { if (_icon != value) { _icon = value; InvalidateMeasure(); } }
    }

    public ButtonVariant Variant
    {
        get => _variant;
        set { if (_variant != value) { _variant = value; InvalidateVisual(); } }
    }

    public ControlSize Size
    {
        get => _size;
        set { if (_size != value) { _size = value; InvalidateMeasure(); } }
    }

    protected float HeightForSize => HeightFor(_size);

    protected float IconSize()
    {
        float basis = Metrics.IconSize;
        float ratio = _size switch
        {
            ControlSize.Small => 13f / 16f,
            ControlSize.Large => 18f / 16f,
            _ => 15f / 16f
        };
        return MathF.Round(basis * ratio);
    }

    protected override SizeF MeasureCore(SizeF available)
    {
        var font = Fonts.Get(ScaleFor(_size), FontWeight.Medium);
        float textWidth = _text.Length == 0 ? 0 : Fonts.MeasureWidth(_text, font);
        // The 6 pixel gap between icon and text is only added when both are present; DrawCore uses
        // the same rule.
        float iconWidth = _icon != Icon.None ? IconSize() + (_text.Length > 0 ? 6 : 0) : 0;
        float padX = _size == ControlSize.Small ? Metrics.PaddingX - 3 : Metrics.PaddingX;
        float width = MathF.Ceiling((padX * 2) + textWidth + iconWidth);
        return new SizeF(width, HeightForSize);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        Palette colors = painter.Colors;
        Metrics metrics = painter.Metrics;
        var radius = new CornerRadius(metrics.Radius);
        bool enabled = IsEffectivelyEnabled;
        var (face, edge, labels) = Resolve(colors, enabled);
        if (face.Alpha > 0)
        {
            painter.FillRoundRect(Bounds, radius, face);
        }
        // Hover and press fade in through their blends; a press over a hovered face darkens it
        // further, to the same 0.9 the split button uses.
        float wash = (HoverAmount * 0.55f) + (PressAmount * 0.35f);
        if (enabled && wash > 0.01f)
        {
            painter.FillRoundRect(Bounds, radius, Colors.Fade(colors.Hover, wash));
        }
        if (edge.Alpha > 0)
        {
            painter.StrokeRoundRect(Bounds, radius, edge, metrics.BorderWidth);
        }

        float padX = _size == ControlSize.Small ? metrics.PaddingX - 3 : metrics.PaddingX;
        var content = RectF.FromLTRB(Bounds.Left + padX, Bounds.Top, Bounds.Right - padX, Bounds.Bottom);
        var font = painter.Fonts.Get(ScaleFor(_size), FontWeight.Medium);
        float iconSize = IconSize();
        float iconWidth = _icon != Icon.None ? iconSize + (_text.Length > 0 ? 6 : 0) : 0;
        float textWidth = _text.Length == 0 ? 0 : painter.Fonts.MeasureWidth(_text, font);
        // Icon and text are centred as one block; a caption wider than the face starts at the
        // padding and is ellipsised, and a lone icon centres on the whole face.
        float x = _text.Length == 0
            ? Bounds.MidX - (iconSize * 0.5f)
            : MathF.Max(content.Left, content.MidX - ((iconWidth + textWidth) * 0.5f));
        if (_icon != Icon.None)
        {
            var iconBounds = RectF.FromXYWH(x, content.MidY - (iconSize * 0.5f), iconSize, iconSize);
            painter.DrawIcon(_icon, iconBounds, labels, _size == ControlSize.Small ? 1.5f : -1f);
            x += iconWidth;
        }
        if (_text.Length > 0)
        {
            painter.DrawText(_text, RectF.FromLTRB(x, content.Top, content.Right, content.Bottom), font, labels, HorizontalAlignment.Left, VerticalAlignment.Middle, 0f, true);
        }
        if (IsFocused)
        {
            painter.DrawFocusRing(Bounds, radius);
        }
    }

    /// <summary>
    /// Face, edge and label colours for the variant; a transparent face or edge is not drawn.
    /// </summary>
    protected virtual (ColorElement Face, ColorElement Edge, ColorElement Labels) Resolve(Palette colors, bool enabled)
    {
        if (!enabled)
        {
            return _variant == ButtonVariant.Subtle ? (Colors.Transparent, Colors.Transparent, colors.DisabledText) : (colors.Disabled, colors.Border, colors.DisabledText);
        }
        switch (_variant)
        {
            case ButtonVariant.Primary: return (colors.Primary, Colors.Transparent, colors.OnPrimary);
            case ButtonVariant.Danger: return (colors.Danger, Colors.Transparent, colors.TextInverse);
            case ButtonVariant.DangerOutline: return (colors.Surface, colors.Danger, colors.Danger);
            case ButtonVariant.Subtle: return (Colors.Transparent, Colors.Transparent, colors.Text);
            default: return (colors.Surface, colors.Border, colors.Text);
        }
    }
}
