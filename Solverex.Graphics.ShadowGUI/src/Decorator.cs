using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
///     A widget with ONE child that changes how that child is placed or drawn — card chrome, a fixed size, a
///     row height.
/// </summary>
public abstract class Decorator : Widget
{
    private Widget? _child;
    private Widget[] _children = Array.Empty<Widget>();

    protected Decorator(Widget? child = null) => Child = child;

    /// <summary>The wrapped child (its padding is the decorator's own work).</summary>
    public Widget? Child
    {
        get => _child;
        set
        {
            // Assigning the current child does nothing, so that child is never orphaned and then
            // re-adopted.
            if (ReferenceEquals(_child, value))
            {
                return;
            }

            // Orphan and Adopt receive null when there is no old or new child.
            Orphan(_child);
            _child = value;
            // A one-element array is cached so Children does not allocate on every read.
            _children = value == null ? Array.Empty<Widget>() : new Widget[] { value };
            Adopt(value);
            InvalidateMeasure();
        }
    }

    public override IReadOnlyList<Widget> Children => _children;

    protected override SizeF MeasureCore(SizeF available)
    {
        // A missing or hidden child still leaves the padding as the decorator's size.
        if (_child == null || _child.Visible == false)
        {
            return new SizeF(Padding.Horizontal, Padding.Vertical);
        }

        var inner = new SizeF(MathF.Max(0, available.Width - Padding.Horizontal),
            MathF.Max(0, available.Height - Padding.Vertical));
        var measured = _child.Measure(inner);
        return new SizeF(measured.Width + Padding.Horizontal, measured.Height + Padding.Vertical);
    }

    /// <summary>
    /// The child fills the whole content rect, whatever size it measured.
    /// </summary>
    protected override void ArrangeCore(RectF content) => _child?.Arrange(content);
}
