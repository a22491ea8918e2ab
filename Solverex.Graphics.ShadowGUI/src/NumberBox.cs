/*
 * Provides two compact input controls: a numeric field and a button with a dropdown part.
 * NumberBox wraps an inner TextBox. Typed text is parsed on submit or when editing ends, a
 * left-button drag scrubs the value, and clicks on the right-hand stepper strip add or subtract
 * Step. Each of these paths goes through the Value setter, which clamps, rewrites the text and
 * raises ValueChanged, while ValueCommitted fires only when an edit is finished. SplitButton
 * splits one rounded face with a rule, leaves presses on its main part to the base control and
 * opens a ContextMenu below itself from its arrow part, keeping the open menu until it is
 * dismissed.
 */
namespace Solverex.Graphics.ShadowGUI;

using System;
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Multimedia.Image;

/// <summary>
/// A numeric field: type a number, drag to scrub, or click the steppers to nudge.
/// </summary>
public sealed class NumberBox : Widget
{
    /// <summary>
    /// The only child: it holds the shown text and takes focus for typing after a click that did
    /// not scrub.
    /// </summary>
    private readonly TextBox _editor;
    private double _value;
    /// <summary>
    /// _pressed marks a left press that began outside the steppers, and _dragging is that same
    /// press when DragToChange allows scrubbing.
    /// </summary>
    private bool _dragging;
    private bool _pressed;
    /// <summary>
    /// The scrub anchor: each move recomputes the value from the total offset since the press
    /// instead of adding up per-move deltas.
    /// </summary>
    private float _dragStartX;
    private double _dragStartValue;
    /// <summary>
    /// Turns true once the pointer leaves the 3-pixel dead zone, which separates a scrub from a
    /// click.
    /// </summary>
    private bool _dragMoved;

    public double Step { get; set; } = 1;
    private double _minimum = double.NegativeInfinity;
    private double _maximum = double.PositiveInfinity;
    /// <summary>
    /// -1 means up to six decimals with trailing zeros dropped; 0 or more fixes the count, as the F
    /// format does.
    /// </summary>
    private int _decimals = -1;
    private string _suffix = string.Empty;
    public bool ShowSteppers { get; set; } = true;
    public bool DragToChange { get; set; } = true;

    private Widget[] _children;
    /// <summary>
    /// The text last written by Show; CommitText compares against it so that an unedited field does
    /// not re-quantize the value.
    /// </summary>
    private string? _shownText;

    protected override AccessibleRole DefaultRole => AccessibleRole.SpinBox;

    protected override string? DefaultAccessibleValue => _editor.Text;

    public NumberBox(double value = 0)
    {
        _value = value;
        // Formats with the default _decimals and an empty _suffix, because properties set in an
        // object initializer are applied only after the constructor returns.
        _editor = new TextBox(Format(value))
        {
            Width = float.NaN,
            Margin = Thickness.Zero
        };
        _shownText = _editor.Text;
        // Both Submitted and EditingFinished commit; when the text is unchanged since the last
        // Show, CommitText leaves Value alone and only raises ValueCommitted.
        _editor.Submitted += text => CommitText();
        _editor.EditingFinished += text => CommitText();
        _children = new Widget[] { _editor };
        Adopt(_editor);
        Cursor = CursorKind.SizeHorizontal;
        VerticalAlignment = VerticalAlignment.Middle;
    }

    public override System.Collections.Generic.IReadOnlyList<Widget> Children => _children;

    public double Value
    {
        get => _value;
        set
        {
            // Math.Clamp throws when Minimum is above Maximum. With double.Epsilon as the
            // tolerance, only an exactly equal value counts as unchanged, and then no text rewrite
            // or event happens.
            double clamped = Clamp(value);
            if (Math.Abs(clamped - _value) < double.Epsilon)
            {
                return;
            }
            _value = clamped;
            // Show runs before ValueChanged, so a handler that reads the editor already sees the
            // formatted new value.
            Show();
            ValueChanged?.Invoke(clamped);
            InvalidateVisual();
        }
    }

    /// <summary>
    /// Reassigning Value re-clamps the current value against the new bound and raises ValueChanged
    /// if it moves; for example, 12 becomes 10 when Maximum is set to 10.
    /// </summary>
    public double Minimum { get => _minimum; set { _minimum = value; Value = _value; } }

    public double Maximum { get => _maximum; set { _maximum = value; Value = _value; } }

    public int Decimals
    {
        get => _decimals;
        // Only reformats the text; the stored value keeps its extra digits until the next
        // Quantize.
        set { if (_decimals != value) { _decimals = value; Show(); } }
    }

    public string Suffix
    {
        get => _suffix;
        // A null suffix is stored as empty, which Format and CommitText both treat as no suffix.
        set { string v = value ?? string.Empty; if (_suffix != v) { _suffix = v; Show(); } }
    }

    /// <summary>
    /// Snapshots the text, not the value, so ValueChangedFromSaved compares formatted strings and
    /// reports true before any SaveValue call.
    /// </summary>
    public void SaveValue() => _savedText = _editor.Text;

    public bool ValueChangedFromSaved => _savedText is null || _editor.Text != _savedText;

    public event System.Action<double>? ValueChanged;

    public event System.Action<double>? ValueCommitted;

    public bool IsDragging => _dragging;

    public override bool IsInteractive => true;

    /// <summary>
    /// Keyboard focus goes to the inner editor instead, which OnPointerUp focuses directly.
    /// </summary>
    public override bool IsFocusable => false;

    /// <summary>
    /// Picking stops at this widget rather than descending into the editor, so presses land in the
    /// handlers below.
    /// </summary>
    public override Widget? Pick(Vector2 point) => HitTest(point) ? this : null;

    private string? _savedText;

    /// <summary>
    /// A fixed 18 pixels, not multiplied by the theme scale. ArrangeCore, DrawAfterChildren and the
    /// pointer handlers all use this same strip at the right edge.
    /// </summary>
    private float StepperWidth => ShowSteppers ? 18f : 0;

    protected override Solverex.Graphics.Canvas.Primitives.SizeF MeasureCore(Solverex.Graphics.Canvas.Primitives.SizeF available)
    {
        _editor.Measure(new Solverex.Graphics.Canvas.Primitives.SizeF(Math.Max(0, available.Width - StepperWidth), available.Height));
        // Asks for 90 pixels of width and the theme's control height, whatever the editor
        // measured.
        return new Solverex.Graphics.Canvas.Primitives.SizeF(Math.Max(90f, 0), Metrics.ControlHeight);
    }

    protected override void ArrangeCore(Solverex.Graphics.Canvas.Primitives.RectF content)
    {
        _editor.Arrange(Solverex.Graphics.Canvas.Primitives.RectF.FromLTRB(content.Left, content.Top, content.Right - StepperWidth, content.Bottom));
    }

    protected override void DrawAfterChildren(ShadowPainter painter)
    {
        if (!ShowSteppers)
        {
            return;
        }
        Palette colors = painter.Colors;
        var area = Solverex.Graphics.Canvas.Primitives.RectF.FromLTRB(Bounds.Right - StepperWidth, Bounds.Top, Bounds.Right, Bounds.Bottom);
        // The upper half holds the up chevron and the lower half the down one, matching the Y test
        // in OnPointerDown.
        var up = Solverex.Graphics.Canvas.Primitives.RectF.FromLTRB(area.Left, area.Top + 2, area.Right - 3, area.MidY);
        var down = Solverex.Graphics.Canvas.Primitives.RectF.FromLTRB(area.Left, area.MidY, area.Right - 3, area.Bottom - 2);
        ColorElement tint = IsEffectivelyEnabled ? colors.TextMuted : colors.DisabledText;
        painter.DrawIcon(Icon.ChevronUp, up, tint, 1.4f);
        painter.DrawIcon(Icon.ChevronDown, down, tint, 1.4f);
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left)
        {
            return;
        }
        // A stepper click changes Value and commits at once without setting _pressed, so the
        // matching OnPointerUp returns early.
        if (ShowSteppers && point.X >= Bounds.Right - StepperWidth)
        {
            // With Step 0.1 and Decimals -1, adding 0.1 to 0.2 gives 0.30000000000000004, which
            // Quantize formats as 0.3 and parses back.
            Value = Quantize(_value + (point.Y < Bounds.MidY ? Step : -Step));
            ValueCommitted?.Invoke(_value);
            return;
        }
        _pressed = true;
        _dragging = DragToChange;
        _dragMoved = false;
        _dragStartX = point.X;
        _dragStartValue = _value;
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        if (!_dragging)
        {
            return;
        }
        float dx = point.X - _dragStartX;
        // Once past the dead zone, the offset is still measured from the press point, so the first
        // move jumps by those first pixels as well.
        if (!_dragMoved && MathF.Abs(dx) < 3)
        {
            return;
        }
        _dragMoved = true;
        // Shift scales the rate by 0.1 and Control by 10, and Shift wins when both are held. At
        // Step 1 each pixel adds 0.25, so a 40-pixel drag adds 10, or 1 with Shift.
        double factor = context.Input.Shift ? 0.1 : context.Input.Control ? 10 : 1;
        Value = Quantize(_dragStartValue + (dx * Step * 0.25 * factor));
    }

    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
    {
        if (!_pressed)
        {
            return;
        }
        _pressed = false;
        _dragging = false;
        // A press released inside without scrubbing switches to typing, with the editor focused
        // and its text selected; one released outside without moving does nothing.
        if (!_dragMoved & inside)
        {
            context.Focus(_editor);
            _editor.SelectAll();
            return;
        }
        // Only a scrub commits here; ValueChanged has already fired on each move.
        if (_dragMoved)
        {
            ValueCommitted?.Invoke(_value);
        }
    }

    public override CursorSpec CursorAt(Vector2 point)
        => (ShowSteppers && point.X >= Bounds.Right - StepperWidth ? CursorKind.Arrow : DragToChange ? CursorKind.SizeHorizontal : CursorKind.Text);

    private void CommitText()
    {
        string text = _editor.Text;
        string trimmed = text.Trim();
        // The suffix is matched case-insensitively and removed along with any space before it, so
        // "5 px" and "5PX" both parse as 5.
        if (_suffix.Length > 0 && trimmed.EndsWith(_suffix, StringComparison.OrdinalIgnoreCase))
        {
            trimmed = trimmed[..^_suffix.Length].TrimEnd();
        }
        // Parses with the invariant culture, as Format writes, so the decimal separator is a dot.
        // Text that does not parse is dropped, and Show restores the current value.
        if (double.TryParse(trimmed, System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed))
        {
            // Unchanged text commits the existing value without quantizing it again.
            if (!string.Equals(text, _shownText, StringComparison.Ordinal))
            {
                Value = Quantize(parsed);
            }
            ValueCommitted?.Invoke(_value);
        }
        // Runs whether or not the parse succeeded, which normalises what was typed: with Decimals
        // -1, "3.50" shows as "3.5".
        Show();
    }

    private void Show()
    {
        _editor.Text = Format(_value);
        _shownText = _editor.Text;
    }

    private double Clamp(double value) => Math.Clamp(value, _minimum, _maximum);

    private string Format(double value)
    {
        string number = FormatNumber(value);
        return _suffix.Length > 0 ? number + " " + _suffix : number;
    }

    private string FormatNumber(double value)
        => _decimals < 0
            ? value.ToString("0.######", System.Globalization.CultureInfo.InvariantCulture)
            : value.ToString("F" + _decimals, System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// Rounds to what the field can display by formatting and then parsing back; with Decimals 2,
    /// 1.2345 becomes 1.23. If the parse fails, the unrounded value is kept.
    /// </summary>
    private double Quantize(double value)
    {
        double rounded = double.TryParse(FormatNumber(value), System.Globalization.NumberStyles.Float, System.Globalization.CultureInfo.InvariantCulture, out double parsed) ? parsed : value;
        // A parsed negative zero is returned as plain 0, so a small negative value rounded away
        // does not show as -0.
        return rounded == 0 ? 0 : rounded;
    }
}


/// <summary>A button face with a dropdown half: the main face reports <see cref="Control.Click"/>; the arrow half opens a list.</summary>
public class SplitButton : Control
{
    /// <summary>
    /// PrepareMenu and ContextMenu.ShowBelow receive this same list object, so whatever PrepareMenu
    /// edits is what the menu shows.
    /// </summary>
    public List<MenuItem> MenuItems { get; } = [];

    /// <summary>Refreshes <see cref="MenuItems"/> just before the list opens (for example to mark the current choice).</summary>
    public Action<List<MenuItem>>? PrepareMenu { get; set; }

    /// <summary>Raised just before the list appears.</summary>
    public event Action? DropDownOpening;

    public bool IsDropDownOpen => _open != null;

    private string _text = string.Empty;
    private Icon _icon;
    private ButtonVariant _variant = ButtonVariant.Default;
    private ControlSize _size = ControlSize.Normal;
    /// <summary>
    /// The menu currently shown; it is reset to null on dismissal and gates both IsDropDownOpen and
    /// reopening.
    /// </summary>
    private MenuOverlay? _open;
    /// <summary>
    /// Set when a press lands on the arrow part, so that the following release is not handed to the
    /// base control.
    /// </summary>
    private bool _pressedArrow;

    public SplitButton(string text = "", Action? onClick = null)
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

    protected override AccessibleRole DefaultRole => AccessibleRole.SplitButton;

    /// <summary>
    /// Falls back to the tooltip when there is no text, so an icon-only split button still has a
    /// name.
    /// </summary>
    protected override string? DefaultAccessibleName => _text.Length > 0 ? _text : (string.IsNullOrEmpty(Tooltip) ? null : Tooltip);

    public override AccessibleState AccessibleState => base.AccessibleState | (IsDropDownOpen ? AccessibleState.Expanded : 0);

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

    /// <summary>
    /// The icon size plus a small gap on each side, rounded; with default metrics at scale 1 that
    /// is 16 + 4 × 2 = 24 pixels.
    /// </summary>
    private float ArrowWidth => MathF.Round(Metrics.IconSize + (Metrics.GapSmall * 2));

    public Solverex.Graphics.Canvas.Primitives.RectF ArrowBounds => Solverex.Graphics.Canvas.Primitives.RectF.FromLTRB(Bounds.Right - ArrowWidth, Bounds.Top, Bounds.Right, Bounds.Bottom);

    public Solverex.Graphics.Canvas.Primitives.RectF MainBounds => Solverex.Graphics.Canvas.Primitives.RectF.FromLTRB(Bounds.Left, Bounds.Top, Bounds.Right - ArrowWidth, Bounds.Bottom);

    private float HeightForSize => HeightFor(_size);

    /// <summary>
    /// Scales the theme icon size by the control size: with default metrics, 13, 15 or 18 pixels
    /// for small, normal and large.
    /// </summary>
    private float IconSize()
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

    protected override Solverex.Graphics.Canvas.Primitives.SizeF MeasureCore(Solverex.Graphics.Canvas.Primitives.SizeF available)
    {
        var font = Fonts.Get(ScaleFor(_size), FontWeight.Medium);
        float textWidth = _text.Length == 0 ? 0 : Fonts.MeasureWidth(_text, font);
        float iconWidth = _icon != Icon.None ? IconSize() + (_text.Length > 0 ? 6 : 0) : 0;
        float padX = _size == ControlSize.Small ? Metrics.PaddingX - 3 : Metrics.PaddingX;
        // Rounded up to whole pixels; a normal button with default metrics, no icon and no text
        // comes to 12 × 2 + 24 = 48.
        float width = MathF.Ceiling((padX * 2) + textWidth + iconWidth + ArrowWidth);
        return new Solverex.Graphics.Canvas.Primitives.SizeF(width, HeightForSize);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        Palette colors = painter.Colors;
        Metrics metrics = painter.Metrics;
        var radius = new CornerRadius(metrics.Radius);
        bool enabled = IsEffectivelyEnabled;
        var main = MainBounds;
        var arrow = ArrowBounds;
        bool onArrow = enabled && IsHovered && arrow.Contains(HoverPoint);
        var (face, edge, labels) = Resolve(colors, enabled);
        if (face.Alpha > 0)
        {
            painter.FillRoundRect(Bounds, radius, face);
        }
        if (enabled && IsHovered)
        {
            var target = onArrow ? arrow : main;
            // The hover tint is a plain rectangle over one part, clipped to the rounded face so
            // that its corners follow the button's.
            painter.PushClip(Bounds, radius);
            painter.FillRect(target, Colors.Fade(colors.Hover, IsPressed ? 0.9f : 0.55f));
            painter.PopClip();
        }
        if (edge.Alpha > 0)
        {
            painter.StrokeRoundRect(Bounds, radius, edge, metrics.BorderWidth);
        }
        // The divider uses the edge colour, or the border colour for variants without an edge, at
        // half strength when disabled, and stops 4 pixels short of the top and bottom.
        painter.VerticalRule(arrow.Left, Bounds.Top + 4, Bounds.Bottom - 4, Colors.Fade(edge.Alpha > 0 ? edge : colors.Border, enabled ? 1f : 0.5f));

        float padX = _size == ControlSize.Small ? metrics.PaddingX - 3 : metrics.PaddingX;
        // The full padding is kept on the left but only half on the right, next to the divider.
        var content = Solverex.Graphics.Canvas.Primitives.RectF.FromLTRB(main.Left + padX, main.Top, main.Right - (padX * 0.5f), main.Bottom);
        float iconSize = IconSize();
        float x = 0;
        if (_icon != Icon.None)
        {
            var iconBounds = Solverex.Graphics.Canvas.Primitives.RectF.FromXYWH(content.Left, content.MidY - (iconSize * 0.5f), iconSize, iconSize);
            painter.DrawIcon(_icon, iconBounds, labels, _size == ControlSize.Small ? 1.5f : -1f);
            x = iconSize + (_text.Length > 0 ? 6 : 0);
        }
        if (_text.Length > 0)
        {
            painter.DrawText(_text, Solverex.Graphics.Canvas.Primitives.RectF.FromLTRB(content.Left + x, content.Top, content.Right, content.Bottom), painter.Fonts.Get(ScaleFor(_size), FontWeight.Medium), labels, HorizontalAlignment.Left, VerticalAlignment.Middle, 0f, true);
        }
        float arrowIcon = MathF.Round(metrics.IconSize * 0.75f);
        painter.DrawIcon(Icon.ChevronDown, Solverex.Graphics.Canvas.Primitives.RectF.FromXYWH(arrow.MidX - (arrowIcon * 0.5f), arrow.MidY - (arrowIcon * 0.5f), arrowIcon, arrowIcon), labels, 1.5f);
        if (IsFocused)
        {
            painter.DrawFocusRing(Bounds, radius);
        }
    }

    private Vector2 HoverPoint { get; set; }

    private (ColorElement Face, ColorElement Edge, ColorElement Labels) Resolve(Palette colors, bool enabled)
    {
        if (!enabled)
        {
            // Disabled Subtle stays borderless; every other disabled variant gets the disabled
            // face and a border.
            return _variant == ButtonVariant.Subtle ? (Colors.Transparent, Colors.Transparent, colors.DisabledText) : (colors.Disabled, colors.Border, colors.DisabledText);
        }
        switch (_variant)
        {
            case ButtonVariant.Primary: return (colors.Primary, Colors.Transparent, colors.OnPrimary);
            case ButtonVariant.Danger: return (colors.Danger, Colors.Transparent, colors.TextInverse);
            case ButtonVariant.Subtle: return (Colors.Transparent, Colors.Transparent, colors.Text);
            default: return (colors.Surface, colors.Border, colors.Text);
        }
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        var surfacePoint = PointFromSurface(point);
        // Redraw only when the highlighted half changes.
        bool wasOnArrow = ArrowBounds.Contains(HoverPoint);
        HoverPoint = surfacePoint;
        if (wasOnArrow != ArrowBounds.Contains(surfacePoint))
        {
            InvalidateVisual();
        }
    }

    public override void OnPointerEnter(ShadowContext context) => InvalidateVisual();

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left)
        {
            return;
        }
        HoverPoint = PointFromSurface(point);
        // A press on the arrow part opens the list on the way down rather than on release.
        _pressedArrow = ArrowBounds.Contains(HoverPoint);
        if (_pressedArrow)
        {
            OpenDropDown(context);
        }
    }

    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
    {
        // The release that follows an arrow press is consumed here and never reaches the base
        // release handling.
        if (_pressedArrow)
        {
            _pressedArrow = false;
            return;
        }
        base.OnPointerUp(point, button, inside, context);
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        // Down opens the list from the keyboard while enabled; other keys fall through to the base
        // handling.
        if (key.Key == ShadowKey.Down && IsEffectivelyEnabled)
        {
            context.Input.Consume(ShadowKey.Down);
            OpenDropDown(context);
            return;
        }
        base.OnKeyDown(key, context);
    }

    public virtual void OpenDropDown(ShadowContext context)
    {
        // Does nothing while a list is already open or the button is disabled.
        if (_open != null || !IsEffectivelyEnabled)
        {
            return;
        }
        // DropDownOpening and PrepareMenu both run before the emptiness check, so either can fill
        // the list; if it is still empty, nothing opens and _open stays null.
        DropDownOpening?.Invoke();
        PrepareMenu?.Invoke(MenuItems);
        if (MenuItems.Count == 0)
        {
            return;
        }
        _open = ContextMenu.ShowBelow(context, this, MenuItems);
        // Clearing _open on dismissal permits the next OpenDropDown and removes the Expanded
        // accessible state.
        _open.Dismissed += () =>
        {
            _open = null;
            InvalidateVisual();
        };
        InvalidateVisual();
    }

    public override CursorSpec CursorAt(Vector2 point) => CursorKind.Hand;
}
