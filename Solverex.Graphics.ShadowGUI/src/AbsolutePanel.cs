using System;
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>Pure fixed positioning: children at explicit offsets, never laid out by the panel.</summary>
public class AbsolutePanel : Panel
{
    /// <summary>
    /// Keyed by reference so two widgets that compare equal still keep separate offsets.
    /// </summary>
    private readonly Dictionary<Widget, Vector2> _positions =
        new(ReferenceEqualityComparer.Instance);

    /// <summary>Adds a child at a fixed offset relative to the panel's content origin.</summary>
    public AbsolutePanel Place(Widget child, float x, float y)
    {
        // Placing the same child twice overwrites its offset but adds it to Items again.
        _positions[child] = new Vector2(x, y);
        Items.Add(child);
        return this;
    }

    /// <summary>Moves an already-placed child to a new offset.</summary>
    public void MoveTo(Widget child, float x, float y)
    {
        // A child that was never placed still gets an entry here; it only takes effect if the
        // child is also in Items.
        _positions[child] = new Vector2(x, y);
        InvalidateArrange();
    }

    /// <summary>The offset a child is placed at (zero if never placed).</summary>
    public Vector2 PositionOf(Widget child) => _positions.TryGetValue(child, out var p) ? p : default;

    // Extent is the farthest child edge — the panel never stretches to accommodate children.
    protected override SizeF MeasureCore(SizeF available)
    {
        float maxRight = 0, maxBottom = 0;
        foreach (var child in VisibleChildren())
        {
            // Children are measured unconstrained, so a child's natural size is never clipped by
            // the panel's available space.
            var size = child.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity));
            var pos = PositionOf(child);
            maxRight = MathF.Max(maxRight, pos.X + size.Width);
            maxBottom = MathF.Max(maxBottom, pos.Y + size.Height);
        }
        // Negative offsets are ignored for extent: a child at x = -20 with width 50 counts as
        // reaching 30.
        return new SizeF(maxRight + Padding.Horizontal, maxBottom + Padding.Vertical);
    }

    protected override void ArrangeCore(RectF content)
    {
        foreach (var child in VisibleChildren())
        {
            var pos = PositionOf(child);
            // Children get exactly their desired size from the last measure pass, never the
            // content size.
            child.Arrange(RectF.FromXYWH(
                content.Left + pos.X, content.Top + pos.Y,
                child.DesiredSize.Width, child.DesiredSize.Height));
        }
    }
}
