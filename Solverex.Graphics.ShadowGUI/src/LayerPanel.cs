using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Overlays every child on the same rectangle (z-ordered, last on top). Useful for stacking
/// a background behind content, or for floating overlays like popups/tooltips.
/// </summary>
public class LayerPanel : Panel
{
    protected override SizeF MeasureCore(SizeF available)
    {
        // Every layer is offered the same inner space, so no child limits another.
        SizeF innerAvailable = new(
            MathF.Max(0f, available.Width - Padding.Horizontal),
            MathF.Max(0f, available.Height - Padding.Vertical));

        float maxWidth = 0f, maxHeight = 0f;
        foreach (Widget child in VisibleChildren())
        {
            SizeF measured = child.Measure(innerAvailable);
            maxWidth = MathF.Max(maxWidth, measured.Width);
            maxHeight = MathF.Max(maxHeight, measured.Height);
        }

        // The panel is as big as its largest layer in each axis.
        return new SizeF(maxWidth + Padding.Horizontal, maxHeight + Padding.Vertical);
    }

    protected override void ArrangeCore(RectF content)
    {
        // Each child gets the whole content rect; later children are drawn above earlier ones.
        foreach (Widget child in VisibleChildren())
            child.Arrange(content);
    }
}
