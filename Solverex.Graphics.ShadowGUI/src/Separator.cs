/*
 * Draws a 1-unit divider across its bounds, horizontal or vertical, in its own Color or else the
 * painter's divider color.
 */
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>A single hairline rule between sections.</summary>
public sealed class Separator : Widget
{
    public Separator(Orientation orientation = Orientation.Horizontal)
    {
        Orientation = orientation;
        // Pins only the thickness across the rule's axis; its length comes from the bounds the
        // parent arranges.
        if (orientation == Orientation.Horizontal) Height = 1;
        else Width = 1;
    }

    public Orientation Orientation { get; }
    public ColorElement? Color { get; set; }
    public float Inset { get; set; }

    protected override AccessibleRole DefaultRole => AccessibleRole.Separator;
    /// <summary>
    /// Asks for nothing along the axis, so the rule never forces its parent wider or taller.
    /// </summary>
    protected override SizeF MeasureCore(SizeF available) =>
        Orientation == Orientation.Horizontal ? new SizeF(0, 1) : new SizeF(1, 0);

    protected override void DrawCore(ShadowPainter painter)
    {
        var color = Color ?? painter.Colors.Divider;
        // Inset trims both ends: with Inset 8 and bounds 0 to 200, the line runs 8 to 192,
        // centered on MidY.
        if (Orientation == Orientation.Horizontal)
            painter.HorizontalRule(Bounds.Left + Inset, Bounds.Right - Inset, Bounds.MidY, color, 1f);
        else
            painter.VerticalRule(Bounds.MidX, Bounds.Top + Inset, Bounds.Bottom - Inset, color, 1f);
    }
}
