/*
 * A two-pane container with a draggable splitter, laid out side by side or stacked. FirstExtentFor
 * places the splitter along the split axis from a fixed first size, else the space left after a
 * fixed second size, else the ratio, clamped so each pane keeps MinimumPaneSize. Fixed sizes are
 * stored in device-independent units, scaled by Metrics.Scale when read, or in pixels. Giving any
 * of the four size setters a number clears the other pane's sizes, so at most one pane is fixed.
 * Measure, arrange, drawing, hit-testing and the cursor each recompute the splitter from
 * FirstExtentFor. Pointer-down records the drag start, and each move updates whichever mode is
 * active.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Math = System.Math;
using static System.MathF;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Two panes separated by a dragged splitter. The first pane's extent follows
/// a ratio or a fixed size, clamped to the minimum pane sizes.
/// </summary>
public class SplitView : Widget
{
    private Widget? _first, _second;
    private Widget[] _children = Array.Empty<Widget>();
    /// <summary>
    /// Fraction of the whole extent at which the splitter's centre sits when neither pane is fixed;
    /// kept within 0 to 1 by the Ratio setter.
    /// </summary>
    private float _ratio = 0.5f;
    private bool _dragging;
    /// <summary>
    /// Drag anchors captured on pointer-down and read on every pointer move.
    /// </summary>
    private float _dragStart, _ratioStart;
    private float _sizeStart;
    /// <summary>
    /// Hover blend from 0 to 1 that drives the splitter's colour and line width.
    /// </summary>
    private StateBlend _splitterHover;

    public float MinimumPaneSize { get; set; } = 80;
    public float SplitterThickness { get; set; } = 6;

    public SplitView(Widget? first = null, Widget? second = null)
    {
        First = first;
        Second = second;
    }

    public Widget? First
    {
        get => _first;
        // Unlike Expander.Content there is no same-reference check; the old pane is orphaned
        // before the new one is adopted.
        set { Orphan(_first); _first = value; Adopt(value); RebuildChildren(); }
    }

    public Widget? Second
    {
        get => _second;
        set { Orphan(_second); _second = value; Adopt(value); RebuildChildren(); }
    }

    private void RebuildChildren()
    {
        var list = new List<Widget>();
        if (_first is not null) list.Add(_first);
        if (_second is not null) list.Add(_second);
        // Children holds only the non-null panes, first before second.
        _children = list.ToArray();
        InvalidateMeasure();
    }

    public override IReadOnlyList<Widget> Children => _children;

    public Orientation Orientation { get; set; } = Orientation.Horizontal;

    public float Ratio
    {
        get => _ratio;
        set
        {
            var clampedRatio = Math.Clamp(value, 0, 1);
            // After clamping, changes under 0.0005 are ignored, so tiny drag movements neither
            // invalidate layout nor raise RatioChanged.
            if (MathF.Abs(clampedRatio - _ratio) < 0.0005f) return;
            _ratio = clampedRatio;
            InvalidateArrange();
            RatioChanged?.Invoke(clampedRatio);
        }
    }

    /// <summary>Fixed size of the first pane in device-independent units;
    /// NaN while unset.</summary>
    private float _firstUnits = float.NaN;
    /// <summary>
    /// For each pane at most one of its units and pixels fields holds a number; each setter clears
    /// the other form.
    /// </summary>
    private float _firstPixels = float.NaN;
    private float _secondUnits = float.NaN;
    private float _secondPixels = float.NaN;

    public float FirstSizeInUnits
    {
        get => _firstUnits;
        set
        {
            // Returns early only when the units value is unchanged, with Same counting two NaNs as
            // equal, and the pane is not currently in pixels; otherwise the pane switches to
            // units.
            if (Same(_firstUnits, value) && float.IsNaN(_firstPixels)) return;
            _firstUnits = value;
            _firstPixels = float.NaN;
            if (!float.IsNaN(value))
            {
                _secondUnits = float.NaN;
                _secondPixels = float.NaN;
            }
            InvalidateArrange();
            PaneSizeChanged?.Invoke();
        }
    }

    public float SecondSizeInUnits
    {
        get => _secondUnits;
        set
        {
            if (Same(_secondUnits, value) && float.IsNaN(_secondPixels)) return;
            _secondUnits = value;
            _secondPixels = float.NaN;
            if (!float.IsNaN(value))
            {
                _firstUnits = float.NaN;
                _firstPixels = float.NaN;
            }
            InvalidateArrange();
            PaneSizeChanged?.Invoke();
        }
    }

    /// <summary>Fixed size of the first pane in pixels; NaN while the pane
    /// follows the ratio.</summary>
    public float FirstSize
    {
        // Units are converted on read, e.g. 200 units at scale 1.25 give 250 pixels.
        get => float.IsNaN(_firstUnits) ? _firstPixels : _firstUnits * Metrics.Scale;
        set
        {
            if (Same(_firstPixels, value) && float.IsNaN(_firstUnits)) return;
            _firstPixels = value;
            _firstUnits = float.NaN;
            if (!float.IsNaN(value))
            {
                _secondUnits = float.NaN;
                _secondPixels = float.NaN;
            }
            InvalidateArrange();
            PaneSizeChanged?.Invoke();
        }
    }

    public float SecondSize
    {
        get => float.IsNaN(_secondUnits) ? _secondPixels : _secondUnits * Metrics.Scale;
        set
        {
            if (Same(_secondPixels, value) && float.IsNaN(_secondUnits)) return;
            _secondPixels = value;
            _secondUnits = float.NaN;
            if (!float.IsNaN(value))
            {
                _firstUnits = float.NaN;
                _firstPixels = float.NaN;
            }
            InvalidateArrange();
            PaneSizeChanged?.Invoke();
        }
    }

    /// <summary>True while the pane uses an explicit fixed pixel size.</summary>
    public bool IsFirstFixed => !float.IsNaN(FirstSize);
    public bool IsSecondFixed => !float.IsNaN(SecondSize);

    private void SetFixedPane(bool first, float pixels)
    {
        // Scale is floored at 0.01 so the conversion below never divides by zero.
        float scale = MathF.Max(1e-2f, Metrics.Scale);
        if (first)
        {
            // Writes back in the form the pane already uses, so a pane sized in units stays in
            // units and keeps following scale changes.
            if (!float.IsNaN(_firstUnits)) FirstSizeInUnits = pixels / scale;
            else FirstSize = pixels;
        }
        else
        {
            if (!float.IsNaN(_secondUnits)) SecondSizeInUnits = pixels / scale;
            else SecondSize = pixels;
        }
    }

    private static bool Same(float a, float b) => a.Equals(b) || (float.IsNaN(a) && float.IsNaN(b));

    public float FirstExtentFor(float extent)
    {
        float usable = MathF.Max(0, extent - SplitterThickness);
        float fixedFirst = FirstSize;
        float fixedSecond = SecondSize;
        // In ratio mode the splitter is centred on the ratio point. With extent 606, thickness 6
        // and ratio 0.5: usable is 600 and first is 303 - 3 = 300, leaving 606 - 300 - 6 = 300 for
        // the second pane.
        float first = !float.IsNaN(fixedFirst)
                      ? fixedFirst
                      : (!float.IsNaN(fixedSecond) ? usable - fixedSecond : extent * _ratio - SplitterThickness * 0.5f);
        // When the usable space cannot hold two minimum panes, both halves are equal whatever the
        // mode, e.g. usable 100 gives 50 each, below the minimum.
        if (usable < MinimumPaneSize * 2) return usable * 0.5f;
        // With minimum 80 and usable 600, the first extent is held between 80 and 520.
        return Math.Clamp(first, MinimumPaneSize, usable - MinimumPaneSize);
    }

    /// <summary>The second pane takes zero space while set.</summary>
    public bool SecondCollapsed
    {
        get => _secondCollapsed;
        set
        {
            if (_secondCollapsed == value) return;
            _secondCollapsed = value;
            // Collapsing decides whether the second pane takes space at all, so a full re-measure
            // is requested.
            InvalidateMeasure();
        }
    }
    private bool _secondCollapsed;

    public event Action<float>? RatioChanged;
    public event Action? PaneSizeChanged;

    public override bool IsInteractive => true;

    protected override bool IsLayoutBoundary => true;

    protected override SizeF MeasureCore(SizeF available)
    {
        bool horizontal = Orientation == Orientation.Horizontal;
        float availableWidth = MathF.Max(0, available.Width - Padding.Horizontal);
        float availableHeight = MathF.Max(0, available.Height - Padding.Vertical);
        // Collapsed: the first pane gets all the space and the second is not measured.
        if (_secondCollapsed)
        {
            _first?.Measure(new SizeF(availableWidth, availableHeight));
            // The view always reports the whole available size, not its panes' desired sizes.
            return new SizeF(availableWidth + Padding.Horizontal, availableHeight + Padding.Vertical);
        }
        float extent = horizontal ? availableWidth : availableHeight;
        float firstExtent = FirstExtentFor(extent);
        // The second pane gets what remains after the first pane and the splitter.
        float secondExtent = extent - firstExtent - SplitterThickness;
        _first?.Measure(horizontal
            ? new SizeF(MathF.Max(0, firstExtent), availableHeight)
            : new SizeF(availableWidth, MathF.Max(0, firstExtent)));
        _second?.Measure(horizontal
            ? new SizeF(MathF.Max(0, secondExtent), availableHeight)
            : new SizeF(availableWidth, MathF.Max(0, secondExtent)));
        return new SizeF(availableWidth + Padding.Horizontal, availableHeight + Padding.Vertical);
    }

    protected override void ArrangeCore(RectF content)
    {
        if (_secondCollapsed)
        {
            // The first pane is measured again at its final size before arranging; the second is
            // arranged into an empty rectangle so it takes no space.
            _first?.Measure(new SizeF(content.Width, content.Height));
            _first?.Arrange(content);
            if (_second is not null) _second.Arrange(RectF.Empty);
            return;
        }
        bool horizontal = Orientation == Orientation.Horizontal;
        float extent = horizontal ? content.Width : content.Height;
        float firstExtent = FirstExtentFor(extent);
        if (horizontal)
        {
            // The first slice goes to the first pane; the splitter thickness is cut from the rest
            // and the remainder becomes the second pane. Panes are re-measured at their exact
            // slots before Arrange.
            var firstRect = content.CutLeft(firstExtent, out var rest);
            rest.CutLeft(SplitterThickness, out var secondRect);
            _first?.Measure(new SizeF(firstRect.Width, firstRect.Height));
            _second?.Measure(new SizeF(secondRect.Width, secondRect.Height));
            _first?.Arrange(firstRect);
            _second?.Arrange(secondRect);
        }
        else
        {
            var firstRect = content.CutTop(firstExtent, out var rest);
            rest.CutTop(SplitterThickness, out var secondRect);
            _first?.Measure(new SizeF(firstRect.Width, firstRect.Height));
            _second?.Measure(new SizeF(secondRect.Width, secondRect.Height));
            _first?.Arrange(firstRect);
            _second?.Arrange(secondRect);
        }
    }

    private RectF SplitterRect()
    {
        var content = ContentBounds;
        // Empty while collapsed, which turns off splitter drawing, hover, dragging, cursor and
        // picking.
        if (_secondCollapsed) return RectF.Empty;
        bool horizontal = Orientation == Orientation.Horizontal;
        float extent = horizontal ? content.Width : content.Height;
        float firstExtent = FirstExtentFor(extent);
        return horizontal
            ? RectF.FromXYWH(content.Left + firstExtent, content.Top, SplitterThickness, content.Height)
            : RectF.FromXYWH(content.Left, content.Top + firstExtent, content.Width, SplitterThickness);
    }

    public override bool Update(float deltaSeconds)
    {
        bool animating = base.Update(deltaSeconds);
        // Hover stays on for the whole drag, even if the pointer leaves the splitter band.
        bool hover = _dragging || (IsHovered && App is not null && SplitterRect().Contains(App.Input.PointerPosition));
        // The non-short-circuit | keeps the hover blend stepping on every frame.
        return animating | _splitterHover.Step(hover, deltaSeconds, Theme.Motion.StateSpeed);
    }

    protected override void DrawAfterChildren(ShadowPainter painter)
    {
        var splitter = SplitterRect();
        if (splitter.IsEmpty) return;
        var color = Colors.Lerp(painter.Colors.Divider, painter.Colors.Primary, _splitterHover.Value);
        // Rounding the hover blend gives one hairline when idle and two once the blend rounds to
        // 1.
        float width = painter.Hairline * (1 + Round(_splitterHover.Value));
        if (Orientation == Orientation.Horizontal)
            painter.VerticalRule(splitter.MidX, splitter.Top, splitter.Bottom, color, width);
        else
            painter.HorizontalRule(splitter.Left, splitter.Right, splitter.MidY, color, width);
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left) return;
        // Widened by 3 so the thin splitter is easy to grab; CursorAt and Pick use the same
        // widening.
        var splitter = SplitterRect().Inflate(3);
        if (!splitter.Contains(point)) return;
        _dragging = true;
        _dragStart = Orientation == Orientation.Horizontal ? point.X : point.Y;
        _ratioStart = _ratio;
        var content = ContentBounds;
        // Records the clamped first extent currently shown, so fixed-size drags start from the
        // on-screen position rather than the stored value.
        _sizeStart = FirstExtentFor(Orientation == Orientation.Horizontal ? content.Width : content.Height);
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        if (!_dragging) return;
        var content = ContentBounds;
        float extent = Orientation == Orientation.Horizontal ? content.Width : content.Height;
        if (extent <= 0) return;
        float start = Orientation == Orientation.Horizontal ? point.X : point.Y;
        float delta = start - _dragStart;
        if (IsFirstFixed)
        {
            // The new first size is the start extent plus the pointer delta, floored at 0;
            // FirstExtentFor applies the pane minimums afterwards.
            SetFixedPane(first: true, pixels: MathF.Max(0, _sizeStart + delta));
        }
        else if (IsSecondFixed)
        {
            // The second size is the usable space minus the dragged first extent, e.g. extent 606,
            // thickness 6, start 300 and delta +50 give 606 - 6 - 350 = 250.
            SetFixedPane(first: false, pixels: MathF.Max(0, extent - SplitterThickness - (_sizeStart + delta)));
        }
        else
        {
            // A 60-pixel drag over an extent of 600 adds 0.1 to the starting ratio; the Ratio
            // setter clamps the result to 0..1.
            Ratio = _ratioStart + delta / extent;
        }
    }

    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
        => _dragging = false;

    public override CursorSpec CursorAt(Vector2 point)
    {
        bool overSplitter = _dragging || SplitterRect().Inflate(3).Contains(point);
        return overSplitter ? Orientation == Orientation.Horizontal ? CursorKind.SizeHorizontal : CursorKind.SizeVertical : CursorKind.Arrow;
    }

    public override Widget? Pick(Vector2 point)
    {
        // The splitter band returns this widget before the panes are tested, so presses there
        // reach the drag handlers rather than a pane.
        if (Visible && SplitterRect().Inflate(3).Contains(point)) return this;
        return base.Pick(point);
    }

    protected internal override void AdoptStateFrom(Widget previous)
    {
        base.AdoptStateFrom(previous);
        // Only the ratio is carried over from the replaced view; fixed sizes, collapse and drag
        // state are not.
        if (previous is SplitView old) _ratio = old._ratio;
    }
}
