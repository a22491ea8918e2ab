using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A linear progress indicator: <see cref="Value"/> in [0, 1] fills a rounded track, or <see cref="IsIndeterminate"/> shows
/// continuous motion instead; clear how much work is done, or that there is an unbounded amount left. For a spinning ring, see
/// <see cref="BusyIndicator"/>.
/// </summary>
public sealed class ProgressBar : Widget
{
    private double _value;
    private float _marchPhase;

    /// <summary>Initializes a new instance of the <see cref="ProgressBar"/> class.</summary>
    public ProgressBar(double value = 0)
    {
        _value = Math.Clamp(value, 0, 1);
        VerticalAlignment = VerticalAlignment.Middle;
    }

    /// <summary>Gets or sets the fill fraction in [0, 1].</summary>
    public double Value
    {
        get => _value;
        set
        {
            double clamped = Math.Clamp(value, 0, 1);
            // Changes smaller than 0.0005 are ignored and not stored, which saves redraws for very
            // small progress updates.
            if (Math.Abs(clamped - _value) >= 0.0005)
            {
                _value = clamped;
                InvalidateVisual();
            }
        }
    }

    /// <summary>Gets or sets a value indicating whether the bar shows indeterminate motion instead of a fraction.</summary>
    public bool IsIndeterminate { get; set; }

    /// <summary>Gets or sets the bar height in physical pixels.</summary>
    public float Thickness { get; set; } = 6f;

    /// <summary>Gets or sets the fill color override, or <see langword="null"/> for the theme's <see cref="Palette.Primary"/>.</summary>
    public System.Nullable<ColorElement> Color { get; set; }
    /// <inheritdoc />
    protected override string? DefaultAccessibleValue => IsIndeterminate ? null : _value.ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <inheritdoc />
    protected override AccessibleRole DefaultRole => AccessibleRole.ProgressBar;

    /// <inheritdoc />
    protected override SizeF MeasureCore(SizeF available) => new(80f, Thickness);

    /// <inheritdoc />
    public override bool Update(float deltaSeconds)
    {
        bool animating = base.Update(deltaSeconds);
        if (IsIndeterminate && Theme.Motion.Enabled)
        {
            // The phase wraps through [0, 1), so one full pass across the track takes about 1.1 s.
            _marchPhase = (_marchPhase + deltaSeconds * 0.9f) % 1f;
            InvalidateVisual();
            animating = true;
        }

        return animating;
    }

    /// <inheritdoc />
    protected override void DrawCore(ShadowPainter painter)
    {
        Palette palette = painter.Colors;
        RectF track = RectF.FromXYWH(Bounds.Left, Bounds.MidY - Thickness * 0.5f, Bounds.Width, Thickness);
        CornerRadius corner = new(Thickness * 0.5f);
        painter.FillRoundRect(track, corner, palette.SurfaceSunken);

        ColorElement fill = Color ?? palette.Primary;
        if (IsIndeterminate)
        {
            // A short segment marches across the track (eased, so the motion reads as travelling, not teleporting).
            float segment = track.Width * 0.35f;
            // The segment travels from fully off the left edge to fully off the right edge, so the
            // distance is track width plus segment width.
            float travel = track.Width + segment;
            RectF sliding = RectF.FromXYWH(track.Left - segment + travel * Easing.SineInOut(_marchPhase), track.Top, segment, track.Height);
            RectF visible = sliding.Intersect(track);
            if (visible.Width > 0)
            {
                painter.FillRoundRect(visible, corner, fill);
            }
        }
        else if (_value > 0)
        {
            // Any nonzero value draws at least Thickness wide, so a small fraction still shows as
            // a round dot rather than a sliver.
            RectF progress = RectF.FromXYWH(track.Left, track.Top, MathF.Max(Thickness, track.Width * (float)_value), track.Height);
            painter.FillRoundRect(progress, corner, fill);
        }
    }
}
