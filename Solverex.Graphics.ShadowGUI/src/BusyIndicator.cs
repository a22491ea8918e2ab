using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// An indeterminate progress ring: a faint full circle with a sweeping brighter arc, phase driven by the frame timer and
/// frozen while motion is off, so a screenshot shows a static ring. For bounded work, prefer <see cref="ProgressBar"/>.
/// </summary>
public sealed class BusyIndicator : Widget
{
    private float _phase;

    /// <summary>Initializes a new instance of the <see cref="BusyIndicator"/> class at the given diameter (24 pt default).</summary>
    public BusyIndicator(float size = 24f)
    {
        Width = size;
        Height = size;
        HorizontalAlignment = HorizontalAlignment.Center;
        VerticalAlignment = VerticalAlignment.Middle;
    }

    /// <summary>Gets or sets the ring color, or <see langword="null"/> for the theme's <see cref="Palette.Primary"/>.</summary>
    public System.Nullable<ColorElement> Color { get; set; }

    /// <summary>Gets or sets the ring stroke width in physical pixels.</summary>
    public float StrokeWidth { get; set; } = 2.5f;

    /// <inheritdoc />
    protected override AccessibleRole DefaultRole => AccessibleRole.BusyIndicator;

    /// <inheritdoc />
    protected override SizeF MeasureCore(SizeF available) => new(24f, 24f);

    /// <inheritdoc />
    public override bool Update(float deltaSeconds)
    {
        bool animating = base.Update(deltaSeconds);
        // With motion off the phase is not advanced, so the ring stays still and no redraw is
        // requested.
        if (!Theme.Motion.Enabled)
        {
            return animating;
        }

        _phase += deltaSeconds * 1.6f;
        InvalidateVisual();
        return true;
    }

    /// <inheritdoc />
    protected override void DrawCore(ShadowPainter painter)
    {
        ColorElement color = Color ?? painter.Colors.Primary;
        // Keeping the radius one stroke width inside half the smaller side leaves the stroke
        // within the bounds; too small a size draws nothing.
        float radius = MathF.Min(Bounds.Width, Bounds.Height) * 0.5f - StrokeWidth;
        if (radius <= 0)
        {
            return;
        }

        Vector2 center = Bounds.Center;
        painter.StrokeCircle(center, radius, Colors.Fade(color, 0.2f), StrokeWidth);
        // The arc length swings between 60° and 180°, at a different rate from the rotation, so
        // the arc appears to stretch and shrink as it turns.
        float sweep = 60f + 120f * (0.5f + 0.5f * MathF.Sin(_phase * 1.7f));
        painter.StrokeArc(center, radius, (_phase * 220f) % 360f, sweep, color, StrokeWidth, StrokeCap.Round);
    }
}
