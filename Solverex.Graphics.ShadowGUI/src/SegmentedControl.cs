/*
 * Implements a row of selectable segments with an indicator that glides to the chosen one.
 * Segments sit in an ordered list, and the selection is an index clamped into that list. Pointer
 * clicks, the Left, Right, Home and End keys, and code all go through the SelectedIndex setter,
 * which retargets the indicator and raises SelectionChanged. Update then steps the indicator each
 * frame and asks for a redraw while it moves. Measuring, drawing and hit testing all split the
 * bounds, inset by 3 units, into equal-width cells.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>Navigation-mode selector: a row of segments with a smoothly animating indicator
/// that slides under the chosen one.</summary>
public sealed class SegmentedControl : Widget
{
    public sealed record Segment(string Text, Icon Icon = Icon.None, object? Tag = null);

    private readonly List<Segment> _segments = new();
    private int _selectedIndex;
    /// <summary>
    /// A value of -1 means no segment is under the pointer, matching what IndexAt returns outside
    /// the inner area.
    /// </summary>
    private int _hoveredIndex = -1;
    /// <summary>
    /// DrawCore treats Value as a position in segment units, so 0.5 places the indicator halfway
    /// between segments 0 and 1. Target holds the selected index, and Update advances Value by
    /// calling Step.
    /// </summary>
    private SmoothValue _indicator;

    public ControlSize Size { get; set; } = ControlSize.Normal;

    protected override AccessibleRole DefaultRole => AccessibleRole.TabList;

    protected override string? DefaultAccessibleValue => Selected?.Text;

    public SegmentedControl(params string[] options)
    {
        foreach (var option in options) _segments.Add(new Segment(option));
        HorizontalAlignment = HorizontalAlignment.Left;
        VerticalAlignment = VerticalAlignment.Middle;
        Cursor = CursorKind.Hand;
    }

    public IReadOnlyList<Segment> Segments => _segments;

    public void Add(Segment segment)
    {
        _segments.Add(segment);
        InvalidateMeasure();
    }

    public void Add(string text, Icon icon = Icon.None, object? tag = null)
        => Add(new Segment(text, icon, tag));

    public void Clear()
    {
        _segments.Clear();
        // Writes the field directly, so clearing does not raise SelectionChanged.
        _selectedIndex = 0;
        _indicator.Target = 0;
        InvalidateMeasure();
    }

    public void SetSegments(params string[] options)
    {
        ArgumentNullException.ThrowIfNull(options);
        for (int i = 0; i < options.Length; i++)
        {
            // The with-expression replaces only the text, so existing segments keep their icon and
            // tag.
            if (i < _segments.Count) _segments[i] = _segments[i] with { Text = options[i] };
            else _segments.Add(new Segment(options[i]));
        }

        if (_segments.Count > options.Length)
        {
            _segments.RemoveRange(options.Length, _segments.Count - options.Length);
        }

        // Re-clamps after a shrink, for example index 4 with three options becomes 2, and an empty
        // list gives 0. No SelectionChanged is raised here.
        _selectedIndex = Math.Clamp(_selectedIndex, 0, Math.Max(0, _segments.Count - 1));
        _indicator.Target = _selectedIndex;
        InvalidateMeasure();
    }

    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            // The upper bound Max(0, Count - 1) keeps the clamp range valid on an empty list,
            // which yields 0.
            int clamped = Math.Clamp(value, 0, Math.Max(0, _segments.Count - 1));
            // Returning on an unchanged index avoids a duplicate event, for example pressing Right
            // on the last segment.
            if (_selectedIndex == clamped) return;
            _selectedIndex = clamped;
            _indicator.Target = clamped;
            InvalidateVisual();
            SelectionChanged?.Invoke(clamped);
        }
    }

    public Segment? Selected => _selectedIndex is >= 0 && _selectedIndex < _segments.Count
        ? _segments[_selectedIndex] : null;

    public event Action<int>? SelectionChanged;

    public override bool IsInteractive => true;

    public override bool IsFocusable => true;

    public override float VisualOverflow => Metrics.FocusWidth + 4f;

    private float SegmentHeight => Size switch
    {
        ControlSize.Small => Metrics.ControlHeightSmall,
        ControlSize.Large => Metrics.ControlHeightLarge,
        _ => Metrics.ControlHeight,
    };

    protected override SizeF MeasureCore(SizeF available)
    {
        // An empty control takes no width but keeps its row height.
        if (_segments.Count == 0) return new SizeF(0f, SegmentHeight);
        // Labels are measured at SemiBold, the weight DrawCore uses for the selected label, so the
        // cell fits whichever segment is selected.
        var font = Fonts.Get(Size == ControlSize.Small ? TextScale.Caption : TextScale.Body,
            FontWeight.SemiBold);

        float widest = 0f;
        foreach (var segment in _segments)
        {
            float width = segment.Text.Length > 0 ? Fonts.MeasureWidth(segment.Text, font) : 0f;
            // Adds 15 units for the icon, plus a 5-unit gap only when a label follows it.
            if (segment.Icon != Icon.None) width += 15f + (segment.Text.Length > 0 ? 5f : 0f);
            widest = MathF.Max(widest, width);
        }

        // Every cell is sized to the widest label. For example, widest 60 with three segments
        // gives (60 + 2 × PaddingX) × 3.
        float contentWidth = (widest + Metrics.PaddingX * 2f) * _segments.Count;
        float padding = 3f;
        // The 3-unit padding on each side matches the Deflate(3f) inset used by SegmentRect,
        // DrawCore and IndexAt.
        return new SizeF(MathF.Ceiling(contentWidth) + padding * 2f, SegmentHeight);
    }

    private RectF SegmentRect(int index)
    {
        if (_segments.Count == 0) return RectF.Empty;
        var inner = Bounds.Deflate(3f);
        // With bounds 306 wide and three segments, the inner area is 300, so each cell is 100 wide
        // and index 2 starts at inner.Left + 200.
        float width = inner.Width / _segments.Count;
        return RectF.FromXYWH(inner.Left + width * index, inner.Top, width, inner.Height);
    }

    public override bool Update(float deltaSeconds)
    {
        bool changed = base.Update(deltaSeconds);
        // A true result from Step triggers a redraw and is reported as a change, so frames keep
        // coming while the indicator glides.
        if (_indicator.Step(deltaSeconds, Theme.Motion.GlideSpeed))
        {
            InvalidateVisual();
            changed = true;
        }

        return changed;
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        if (_segments.Count == 0) return;
        var palette = painter.Colors;
        bool enabled = IsEffectivelyEnabled;
        var radius = new CornerRadius(painter.Metrics.Radius + 2f);

        painter.FillRoundRect(Bounds, radius, enabled ? palette.SurfaceSunken : palette.Disabled);
        painter.StrokeRoundRect(Bounds, radius, palette.Border, painter.Metrics.BorderWidth);

        var inner = Bounds.Deflate(3f);
        float width = inner.Width / _segments.Count;
        // Clamping keeps the indicator inside the track even when the smoothed value lies beyond
        // the last segment, for example after segments were removed.
        float position = Math.Clamp(_indicator.Value, 0f, MathF.Max(0f, _segments.Count - 1f));
        var indicator = RectF.FromXYWH(inner.Left + width * position, inner.Top, width, inner.Height);
        if (enabled)
        {
            var ir = new CornerRadius(painter.Metrics.Radius);
            painter.DrawShadow(indicator, ir, painter.Metrics.ShadowCard);
            painter.FillRoundRect(indicator, ir, palette.Surface);
            painter.StrokeRoundRect(indicator, ir, palette.Border, painter.Metrics.BorderWidth);
        }

        var scale = Size == ControlSize.Small ? TextScale.Caption : TextScale.Body;
        var regular = painter.Fonts.Get(scale, FontWeight.Medium);
        var semibold = painter.Fonts.Get(scale, FontWeight.SemiBold);

        for (int i = 0; i < _segments.Count; i++)
        {
            var segment = _segments[i];
            var rect = SegmentRect(i);
            bool selected = i == _selectedIndex;
            // Hovered and selected segments both use the full text colour, other segments are
            // muted, and disabled overrides both.
            var textColor = !enabled ? palette.DisabledText
                : selected ? palette.Text
                : i == _hoveredIndex ? palette.Text : palette.TextMuted;

            float iconSize = MathF.Round(painter.Metrics.IconSize * (15f / 16f));
            // Icon, gap and label widths are summed so the group can be centred in the cell. The
            // label is then drawn left-aligned from that start.
            float contentWidth = (segment.Icon != Icon.None ? iconSize + (segment.Text.Length > 0 ? painter.Metrics.GapSmall : 0f) : 0f)
                                 + (segment.Text.Length > 0 ? painter.Fonts.MeasureWidth(segment.Text, regular) : 0f);
            float x = rect.MidX - contentWidth * 0.5f;

            if (segment.Icon != Icon.None)
            {
                painter.DrawIcon(segment.Icon, RectF.FromXYWH(x, rect.MidY - iconSize * 0.5f, iconSize, iconSize),
                    textColor, 1.5f * painter.Metrics.Scale);
            }

            if (segment.Text.Length > 0)
            {
                painter.DrawText(segment.Text,
                    RectF.FromLTRB(x + (segment.Icon != Icon.None ? iconSize + painter.Metrics.GapSmall : 0f), rect.Top, rect.Right, rect.Bottom),
                    selected ? semibold : regular, textColor, Solverex.Graphics.ShadowGUI.HorizontalAlignment.Left);
            }
        }

        if (IsFocused) painter.DrawFocusRing(Bounds, radius);
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        int index = IndexAt(point);
        if (index == _hoveredIndex) return;
        _hoveredIndex = index;
        InvalidateVisual();
    }

    public override void OnPointerLeave(ShadowContext context)
    {
        // Returns early when nothing was hovered, so leaving does not cause a redraw.
        if (_hoveredIndex < 0) return;
        _hoveredIndex = -1;
        InvalidateVisual();
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left) return;
        int index = IndexAt(point);
        // Clicks on the 3-unit border map to -1 and are ignored.
        if (index >= 0) SelectedIndex = index;
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        switch (key.Key)
        {
            case ShadowKey.Left: SelectedIndex = Math.Max(0, _selectedIndex - 1); break;
            // With no segments, Count - 1 is -1, and the setter clamps it to 0.
            case ShadowKey.Right: SelectedIndex = Math.Min(_segments.Count - 1, _selectedIndex + 1); break;
            case ShadowKey.Home: SelectedIndex = 0; break;
            case ShadowKey.End: SelectedIndex = _segments.Count - 1; break;
            // Unhandled keys return before Consume, so they stay unconsumed.
            default: return;
        }

        // Consumes the key even when the selection did not move, for example Left on the first
        // segment.
        context.Input.Consume(key.Key);
    }

    private int IndexAt(Vector2 point)
    {
        if (_segments.Count == 0) return -1;
        var inner = Bounds.Deflate(3f);
        if (!inner.Contains(point)) return -1;
        float width = inner.Width / _segments.Count;
        // For example, an offset of 250 into cells 100 wide gives index 2. The clamp covers the
        // right edge, where the division can reach Count.
        return Math.Clamp((int)((point.X - inner.Left) / width), 0, _segments.Count - 1);
    }
}

/// <summary>Read-only per-row state snapshot.</summary>
public readonly record struct RowState(int Index, bool IsSelected, bool IsHovered, bool IsFocused, bool IsEnabled);
