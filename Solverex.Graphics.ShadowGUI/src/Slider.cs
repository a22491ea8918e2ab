#pragma warning disable CS0067

using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A horizontal or vertical slider for a continuous or stepped <see cref="Value"/> over [<see cref="Minimum"/>, <see cref="Maximum"/>]: a fill-progress track and a
/// white shadowed knob that grows on hover, focus, or drag. <see cref="ValueChanged"/> streams during the drag (snapped to <see cref="Step"/> when set);
/// <see cref="ValueCommitted"/> fires once when the drag ends. Arrows, Home/End, and PageUp/PageDown on the focused slider.
/// </summary>
public class Slider : Widget
{
    private double _value;
    private double _maximum = 1.0;
    private double _minimum;
    private double _step;
    private bool _dragging;
    private StateBlend _knobGrow;

    /// <summary>Initializes a new instance of the <see cref="Slider"/> class.</summary>
    public Slider(double minimum = 0, double maximum = 1, double value = 0)
    {
        _minimum = minimum;
        _maximum = maximum;
        // The starting value is clamped but not snapped, since no step has been set yet.
        _value = Math.Clamp(value, minimum, maximum);
        Cursor = CursorKind.Hand;
        VerticalAlignment = VerticalAlignment.Middle;
    }

    /// <summary>Gets or sets the current value, clamped into range (and snapped to <see cref="Step"/> when set).</summary>
    public double Value { get => _value; set { double clamped = Quantize(Math.Max(_minimum, Math.Min(value, _maximum))); if (Math.Abs(clamped - _value) < double.Epsilon) { return; } _value = clamped; InvalidateVisual(); ValueChanged?.Invoke(clamped); } }

    /// <summary>Gets or sets the lower bound.</summary>
    public double Minimum { get => _minimum; set { _minimum = value; Value = _value; InvalidateVisual(); } }

    /// <summary>Gets or sets the upper bound.</summary>
    public double Maximum { get => _maximum; set { _maximum = value; Value = _value; InvalidateVisual(); } }

    /// <summary>Gets or sets the snap step (0 for continuous).</summary>
    public double Step { get => _step; set { _step = Math.Max(0d, value); Value = _value; } }

    /// <summary>Gets or sets the number of evenly spaced ticks to draw along the track (0 for none; e.g., 8 for a 1/2/4/8 detail scale). Independent of <see cref="Step"/>.</summary>
    public int TickCount { get; set; }

    /// <summary>Gets or sets the orientation.</summary>
    public Orientation Orientation { get; set; }

    /// <summary>Raised when the value changes (during a drag and on scrolls and key steps).</summary>
    public event Action<double>? ValueChanged;

    /// <summary>Gets a value indicating whether a drag is in progress.</summary>
    public bool IsDragging => _dragging;

    /// <summary>Raised once when a drag ends (pointer up) and after each key step.</summary>
    public event Action<double>? ValueCommitted;

    /// <inheritdoc />
    public override bool IsInteractive => true;

    /// <inheritdoc />
    public override bool IsFocusable => true;

    /// <inheritdoc />
    public override float VisualOverflow => Metrics.FocusWidth + 6f;

    /// <summary>Gets the normalized [0, 1] position of the value.</summary>
    public float Normalized => _maximum <= _minimum ? 0f : (float)((_value - _minimum) / (_maximum - _minimum));

    /// <summary>
    /// Snapping counts steps from Minimum, not from zero: with min 1, step 2 and max 6, the value
    /// 4.2 snaps to 5. A grid that overshoots Maximum is clamped back to it.
    /// </summary>
    private double Quantize(double value) => _step <= 0 ? value : Math.Max(_minimum, Math.Min(_minimum + Math.Round((value - _minimum) / _step) * _step, _maximum));

    private float TrackThickness => 4f;
    private float KnobRadius => 8f;

    /// <inheritdoc />
    protected override string DefaultAccessibleValue => _value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <inheritdoc />
    protected override AccessibleRole DefaultRole => AccessibleRole.Slider;

    /// <inheritdoc />
    protected override SizeF MeasureCore(SizeF available) => Orientation == Orientation.Horizontal
        ? new SizeF(120f, Metrics.ControlHeight)
        : new SizeF(Metrics.ControlHeight, 120f);

    private RectF Track()
    {
        RectF b = Bounds;
        return Orientation == Orientation.Horizontal
            ? RectF.FromXYWH(b.Left + KnobRadius, b.MidY - TrackThickness * 0.5f, MathF.Max(1f, b.Width - KnobRadius * 2f), TrackThickness)
            : RectF.FromXYWH(b.MidX - TrackThickness * 0.5f, b.Top + KnobRadius, TrackThickness, MathF.Max(1f, b.Height - KnobRadius * 2f));
    }

    /// <summary>
    /// Gets the knob center: slid along the track for the value.
    /// </summary>
    private Vector2 KnobCenter()
    {
        RectF track = Track();
        float fraction = Normalized;
        return Orientation == Orientation.Horizontal
            ? new Vector2(track.Left + track.Width * fraction, track.MidY)
            : new Vector2(track.MidX, track.Bottom - track.Height * fraction);
    }

    /// <inheritdoc />
    public override bool Update(float deltaSeconds) =>
        base.Update(deltaSeconds) | _knobGrow.Step(IsHovered || _dragging || IsFocused, deltaSeconds, Theme.Motion.StateSpeed);

    /// <inheritdoc />
    protected override void DrawCore(ShadowPainter painter)
    {
        Palette palette = painter.Colors;
        bool enabled = IsEffectivelyEnabled;
        RectF track = Track();
        CornerRadius trackCorner = new(TrackThickness * 0.5f);
        Vector2 knobCenter = KnobCenter();

        painter.FillRoundRect(track, trackCorner, enabled ? palette.SurfaceSunken : palette.Disabled);
        RectF fill = Orientation == Orientation.Horizontal
            ? RectF.FromLTRB(track.Left, track.Top, knobCenter.X, track.Bottom)
            : RectF.FromLTRB(track.Left, knobCenter.Y, track.Right, track.Bottom);
        if (fill.Width > 0 && fill.Height > 0)
        {
            painter.FillRoundRect(fill, trackCorner, enabled ? palette.Primary : palette.DisabledText);
        }

        // Ticks are drawn only for two or more, so the divisor TickCount - 1 is never zero; with 5
        // ticks they fall at 0, 0.25, 0.5, 0.75 and 1.
        if (TickCount > 1)
        {
            for (int i = 0; i < TickCount; i++)
            {
                float fraction = (float)i / (TickCount - 1);
                Vector2 tick = Orientation == Orientation.Horizontal
                    ? new Vector2(track.Left + track.Width * fraction, track.Bottom + 5f)
                    : new Vector2(track.Right + 5f, track.Bottom - track.Height * fraction);
                painter.FillCircle(tick, 1.2f, palette.TextFaint);
            }
        }

        float radius = KnobRadius * (1f + 0.12f * _knobGrow.Value);
        painter.FillCircle(knobCenter, radius + 1f, Colors.Fade(palette.Shadow, enabled ? 0.22f : 0f));
        painter.FillCircle(knobCenter, radius, enabled ? Colors.White : palette.SurfaceMuted);
        painter.StrokeCircle(knobCenter, radius, enabled ? palette.Primary : palette.Border, 2f);

        if (IsFocused)
        {
            painter.DrawFocusRing(RectF.FromCenter(knobCenter, radius * 2f, radius * 2f), new CornerRadius(radius));
        }
    }

    /// <inheritdoc />
    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left)
        {
            return;
        }

        _dragging = true;
        // Pressing jumps the value to the pointer right away, not only once dragging starts.
        SetFromPoint(point);
    }

    /// <inheritdoc />
    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        if (_dragging)
        {
            SetFromPoint(point);
        }
    }

    /// <inheritdoc />
    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
    {
        if (!_dragging)
        {
            return;
        }

        _dragging = false;
        ValueCommitted?.Invoke(_value);
        InvalidateVisual();
    }

    private void SetFromPoint(Vector2 point)
    {
        RectF track = Track();
        float fraction = Orientation == Orientation.Horizontal
            ? (track.Width <= 0 ? 0 : (point.X - track.Left) / track.Width)
            : (track.Height <= 0 ? 0 : (track.Bottom - point.Y) / track.Height);
        // Through the Value setter, so a drag value is snapped to Step and raises ValueChanged.
        Value = _minimum + Math.Clamp(fraction, 0f, 1f) * (_maximum - _minimum);
    }

    /// <inheritdoc />
    public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context)
    {
        if (!IsHovered)
        {
            return false;
        }

        // Each scroll notch moves one step, or 1% of the range with no step; scrolling does not
        // raise ValueCommitted.
        Value += delta * EffectiveStep();
        return true;
    }

    /// <inheritdoc />
    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        // Shift multiplies the step by 10, and PageUp/PageDown add another 10, so Shift+PageUp
        // moves 100 steps.
        double increment = EffectiveStep() * (key.Shift ? 10 : 1);
        switch (key.Key)
        {
            case ShadowKey.Left or ShadowKey.Down:
                Value -= increment;
                break;
            case ShadowKey.Right or ShadowKey.Up:
                Value += increment;
                break;
            case ShadowKey.Home:
                Value = _minimum;
                break;
            case ShadowKey.End:
                Value = _maximum;
                break;
            case ShadowKey.PageUp:
                Value += increment * 10;
                break;
            case ShadowKey.PageDown:
                Value -= increment * 10;
                break;
            default:
                return;
        }

        context.Input.Consume(key.Key);
        // ValueCommitted fires for each handled key, even when the value is already at a bound and
        // has not changed.
        ValueCommitted?.Invoke(_value);
    }

    /// <summary>
    /// With no step set, a key press moves 1% of the range: 0.01 for the default range from 0 to 1.
    /// </summary>
    private double EffectiveStep() => _step > 0 ? _step : (_maximum - _minimum) / 100.0;
}
