namespace Solverex.Graphics.ShadowGUI;

using System;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

/// <summary>
/// A check box with a label beside it. <see cref="IsChecked"/> is null for the mixed state, shown
/// as a dash; a click, Enter or Space checks a clear or mixed box and clears a checked one.
/// </summary>
public class CheckBox : Control
{
    private string _text;
    private bool? _checked;

    /// <summary>
    /// <paramref name="changed"/> hears each change as a plain bool, the mixed state reading as
    /// false.
    /// </summary>
    public CheckBox(string text, bool? isChecked, Action<bool>? changed = null)
    {
        _text = text ?? string.Empty;
        _checked = isChecked;
        if (changed != null)
        {
            CheckedChanged += value => changed(value == true);
        }
        Cursor = CursorKind.Hand;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Middle;
    }

    protected override AccessibleRole DefaultRole => AccessibleRole.CheckBox;

    protected override string? DefaultAccessibleName => _text.Length > 0 ? _text : (string.IsNullOrEmpty(Tooltip) ? null : Tooltip);

    public override AccessibleState AccessibleState => base.AccessibleState
        | (_checked == true ? AccessibleState.Checked : _checked is null ? AccessibleState.Mixed : 0);

    public string Text
    {
        get => _text;
        set { if (_text != value) { _text = value ?? string.Empty; InvalidateMeasure(); } }
    }

    /// <summary>
    /// Setting it in code raises <see cref="CheckedChanged"/> as a click does, whenever the value
    /// actually changes.
    /// </summary>
    public bool? IsChecked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            InvalidateVisual();
            CheckedChanged?.Invoke(value);
        }
    }

    public event Action<bool?>? CheckedChanged;

    protected override void OnActivated() => IsChecked = _checked != true;

    private float BoxSize => MathF.Round(16f * Metrics.Scale);

    protected override SizeF MeasureCore(SizeF available)
    {
        float textWidth = _text.Length == 0 ? 0 : Fonts.MeasureWidth(_text, Fonts.Get(TextScale.Body)) + Metrics.Gap;
        return new SizeF(MathF.Ceiling(BoxSize + textWidth), Metrics.ControlHeight);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        Palette colors = painter.Colors;
        Metrics metrics = painter.Metrics;
        bool enabled = IsEffectivelyEnabled;
        float size = BoxSize;
        var box = RectF.FromXYWH(Bounds.Left, Bounds.MidY - (size * 0.5f), size, size);
        var radius = new CornerRadius(metrics.RadiusSmall);
        if (_checked != false)
        {
            // Checked and mixed share the filled face; only the mark differs.
            ColorElement face = !enabled ? colors.Disabled : Colors.Lerp(colors.Primary, colors.PrimaryActive, PressAmount);
            painter.FillRoundRect(box, radius, face);
            painter.DrawIcon(_checked == true ? Icon.Check : Icon.Minus, box.Deflate(MathF.Round(2f * metrics.Scale)),
                enabled ? colors.OnPrimary : colors.DisabledText, metrics.IconStroke * 1.25f);
        }
        else
        {
            ColorElement fill = !enabled ? colors.Disabled : Colors.Over(colors.Surface, Colors.Fade(colors.Hover, HoverAmount + (PressAmount * 0.35f)));
            ColorElement border = !enabled ? colors.Border : Colors.Lerp(colors.Border, colors.BorderStrong, HoverAmount);
            painter.FillRoundRect(box, radius, fill);
            painter.StrokeRoundRect(box, radius, border, metrics.BorderWidth);
        }
        if (_text.Length > 0)
        {
            painter.DrawText(_text, RectF.FromLTRB(box.Right + metrics.Gap, Bounds.Top, Bounds.Right, Bounds.Bottom),
                painter.Fonts.Get(TextScale.Body), enabled ? colors.Text : colors.DisabledText);
        }
        if (IsFocused)
        {
            painter.DrawFocusRing(box, radius);
        }
    }
}
