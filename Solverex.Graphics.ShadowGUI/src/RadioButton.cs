namespace Solverex.Graphics.ShadowGUI;

using System;
using System.Linq;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

/// <summary>
/// One choice of several: checking a radio button clears the others of its group. Buttons with a
/// <see cref="GroupName"/> form a group across the whole tree they sit in; buttons without one are
/// grouped with their siblings.
/// </summary>
public class RadioButton : Control
{
    private string _text;
    private bool _checked;

    public RadioButton(string text, bool isChecked)
    {
        _text = text ?? string.Empty;
        _checked = isChecked;
        Cursor = CursorKind.Hand;
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Middle;
    }

    protected override AccessibleRole DefaultRole => AccessibleRole.RadioButton;

    protected override string? DefaultAccessibleName => _text.Length > 0 ? _text : (string.IsNullOrEmpty(Tooltip) ? null : Tooltip);

    public override AccessibleState AccessibleState => base.AccessibleState | (_checked ? AccessibleState.Checked : 0);

    public string Text
    {
        get => _text;
        set { if (_text != value) { _text = value ?? string.Empty; InvalidateMeasure(); } }
    }

    public string? GroupName { get; set; }

    /// <summary>
    /// Checking clears the rest of the group first, each raising its own
    /// <see cref="CheckedChanged"/>; a button that is not yet in a tree clears nothing.
    /// </summary>
    public bool IsChecked
    {
        get => _checked;
        set
        {
            if (_checked == value) return;
            _checked = value;
            InvalidateVisual();
            if (value)
            {
                foreach (var other in Group().ToList())
                {
                    other.IsChecked = false;
                }
            }
            CheckedChanged?.Invoke(value);
        }
    }

    public event Action<bool>? CheckedChanged;

    private IEnumerable<RadioButton> Group()
    {
        IEnumerable<Widget> scope = GroupName is null
            ? Parent?.Children ?? Array.Empty<Widget>()
            : (Ancestors().LastOrDefault() ?? this).Descendants();
        return scope.OfType<RadioButton>().Where(other => !ReferenceEquals(other, this) && other.GroupName == GroupName);
    }

    /// <summary>A click checks the button; only another button of the group clears it.</summary>
    protected override void OnActivated() => IsChecked = true;

    private float DotSize => MathF.Round(16f * Metrics.Scale);

    protected override SizeF MeasureCore(SizeF available)
    {
        float textWidth = _text.Length == 0 ? 0 : Fonts.MeasureWidth(_text, Fonts.Get(TextScale.Body)) + Metrics.Gap;
        return new SizeF(MathF.Ceiling(DotSize + textWidth), Metrics.ControlHeight);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        Palette colors = painter.Colors;
        Metrics metrics = painter.Metrics;
        bool enabled = IsEffectivelyEnabled;
        float size = DotSize;
        var center = new Vector2(Bounds.Left + (size * 0.5f), Bounds.MidY);
        float radius = size * 0.5f;
        if (_checked)
        {
            painter.FillCircle(center, radius, !enabled ? colors.Disabled : Colors.Lerp(colors.Primary, colors.PrimaryActive, PressAmount));
            painter.FillCircle(center, radius * 0.4f, enabled ? colors.OnPrimary : colors.DisabledText);
        }
        else
        {
            painter.FillCircle(center, radius, !enabled ? colors.Disabled : Colors.Over(colors.Surface, Colors.Fade(colors.Hover, HoverAmount + (PressAmount * 0.35f))));
            painter.StrokeCircle(center, radius - (metrics.BorderWidth * 0.5f), !enabled ? colors.Border : Colors.Lerp(colors.Border, colors.BorderStrong, HoverAmount), metrics.BorderWidth);
        }
        if (_text.Length > 0)
        {
            painter.DrawText(_text, RectF.FromLTRB(Bounds.Left + size + metrics.Gap, Bounds.Top, Bounds.Right, Bounds.Bottom),
                painter.Fonts.Get(TextScale.Body), enabled ? colors.Text : colors.DisabledText);
        }
        if (IsFocused)
        {
            painter.DrawFocusRing(RectF.FromXYWH(Bounds.Left, center.Y - radius, size, size), new CornerRadius(radius));
        }
    }
}
