/*
 * Places children by peeling strips off the edges of a shrinking rectangle, in child order.
 * MeasureCore offers each visible child the space earlier edge children left, tracking width used
 * by Left/Right and height used by Top/Bottom. ArrangeCore repeats the walk, cutting each slot
 * from what remains using the DesiredSize that measure stored, so measure must run first. Both
 * walks must choose the fill child by the same test.
 */
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Docks children to the edges of the remaining space. Each non-fill child takes its
/// desired size along its dock edge; the last child (or any <see cref="Dock.Fill"/> child)
/// takes the rest.
/// </summary>
public class DockPanel : Panel
{
    /// <summary>When true (default), the last child always fills the remaining space.</summary>
    public bool LastChildFills { get; set; } = true;

    protected override SizeF MeasureCore(SizeF available)
    {
        // Padding is taken off before measuring children and added back on return; the clamp keeps
        // padding larger than the offer from going negative.
        float availableWidth = MathF.Max(0f, available.Width - Padding.Horizontal);
        float availableHeight = MathF.Max(0f, available.Height - Padding.Vertical);

        float usedWidth = 0f;
        float usedHeight = 0f;
        float maxWidth = 0f;
        float maxHeight = 0f;

        var children = VisibleChildren().ToList();
        for (int i = 0; i < children.Count; i++)
        {
            Widget child = children[i];
            // The last child fills when LastChildFills is set, and a Dock.Fill child fills
            // wherever it sits; ArrangeCore uses the same test.
            bool isFill = (LastChildFills && i == children.Count - 1) || child.Dock == Dock.Fill;

            SizeF measured = child.Measure(new SizeF(
                MathF.Max(0f, availableWidth - usedWidth),
                MathF.Max(0f, availableHeight - usedHeight)));

            if (isFill)
            {
                // A fill child sits inside the strips already used, so its extent stacks on top of
                // them.
                maxWidth = MathF.Max(maxWidth, usedWidth + measured.Width);
                maxHeight = MathF.Max(maxHeight, usedHeight + measured.Height);
                continue;
            }

            switch (child.Dock)
            {
                case Dock.Left:
                case Dock.Right:
                    maxHeight = MathF.Max(maxHeight, usedHeight + measured.Height);
                    usedWidth += measured.Width;
                    break;
                default: // Top / Bottom
                    maxWidth = MathF.Max(maxWidth, usedWidth + measured.Width);
                    usedHeight += measured.Height;
                    break;
            }
        }

        // Example: a Top child of 200x20 then a Left child of 100x30 give maxWidth 200, usedHeight
        // 20, maxHeight 20+30 = 50 and usedWidth 100, so the result is 200x50 plus padding.
        maxWidth = MathF.Max(maxWidth, usedWidth);
        maxHeight = MathF.Max(maxHeight, usedHeight);

        return new SizeF(maxWidth + Padding.Horizontal, maxHeight + Padding.Vertical);
    }

    protected override void ArrangeCore(RectF content)
    {
        RectF remaining = content;
        var children = VisibleChildren().ToList();

        for (int i = 0; i < children.Count; i++)
        {
            Widget child = children[i];
            bool isFill = (LastChildFills && i == children.Count - 1) || child.Dock == Dock.Fill;

            if (isFill)
            {
                child.Arrange(remaining);
                // Returning here means children after the first fill child get no Arrange call.
                return;
            }

            RectF slot;
            switch (child.Dock)
            {
                case Dock.Left:
                    // The strip is capped at what remains, so later edge children shrink toward
                    // zero rather than reaching past the content rect.
                    slot = remaining.CutLeft(MathF.Min(child.DesiredSize.Width, remaining.Width), out remaining);
                    break;
                case Dock.Right:
                    slot = remaining.CutRight(MathF.Min(child.DesiredSize.Width, remaining.Width), out remaining);
                    break;
                case Dock.Top:
                    slot = remaining.CutTop(MathF.Min(child.DesiredSize.Height, remaining.Height), out remaining);
                    break;
                default: // Bottom
                    slot = remaining.CutBottom(MathF.Min(child.DesiredSize.Height, remaining.Height), out remaining);
                    break;
            }

            child.Arrange(slot);
        }
    }
}
