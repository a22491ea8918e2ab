namespace Solverex.Graphics.ShadowGUI;

using System;
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;

/// <summary>A page of a <see cref="TabView"/>: the title on its tab and the widget it shows.</summary>
public sealed record TabPage(string Title, Widget Content);

/// <summary>
/// A strip of tabs over one visible page. A click on a tab, or Left/Right/Home/End while the
/// strip has focus, shows that tab's page; an underline glides to the chosen tab.
/// </summary>
public class TabView : Widget
{
    private readonly List<TabPage> _pages = new();
    private readonly List<Widget> _children = new();
    private readonly List<RectF> _tabRects = new();
    private int _selectedIndex;
    private int _hoveredIndex = -1;
    private SmoothValue _indicator;

    protected override AccessibleRole DefaultRole => AccessibleRole.TabList;

    protected override string? DefaultAccessibleValue => _selectedIndex < _pages.Count ? _pages[_selectedIndex].Title : null;

    public override IReadOnlyList<Widget> Children => _children;

    public override bool IsInteractive => true;

    public override bool IsFocusable => true;

    public override float VisualOverflow => Metrics.FocusWidth + 4f;

    /// <summary>Adds a page; the first page added is the one shown.</summary>
    public void Add(TabPage page)
    {
        ArgumentNullException.ThrowIfNull(page);
        _pages.Add(page);
        _children.Add(page.Content);
        Adopt(page.Content);
        // Only the chosen page takes part in layout, drawing and hit testing.
        page.Content.Visible = _pages.Count - 1 == _selectedIndex;
        InvalidateMeasure();
    }

    /// <summary>Out-of-range values are clamped.</summary>
    public int SelectedIndex
    {
        get => _selectedIndex;
        set
        {
            int clamped = Math.Clamp(value, 0, Math.Max(0, _pages.Count - 1));
            if (_selectedIndex == clamped) return;
            if (_selectedIndex < _pages.Count) _pages[_selectedIndex].Content.Visible = false;
            _selectedIndex = clamped;
            if (clamped < _pages.Count) _pages[clamped].Content.Visible = true;
            _indicator.Target = clamped;
            InvalidateMeasure();
        }
    }

    private float StripHeight => Metrics.ControlHeight;

    private Font TabFont(bool selected) => Fonts.Get(TextScale.Body, selected ? FontWeight.SemiBold : FontWeight.Medium);

    protected override SizeF MeasureCore(SizeF available)
    {
        float strip = 0f;
        for (int i = 0; i < _pages.Count; i++)
        {
            strip += TabWidth(i);
        }
        var inner = new SizeF(MathF.Max(0f, available.Width - Padding.Horizontal), MathF.Max(0f, available.Height - Padding.Vertical - StripHeight));
        SizeF page = _selectedIndex < _pages.Count ? _pages[_selectedIndex].Content.Measure(inner) : SizeF.Empty;
        return new SizeF(MathF.Max(strip, page.Width) + Padding.Horizontal, StripHeight + page.Height + Padding.Vertical);
    }

    /// <summary>
    /// Measured with the semibold face every tab wears when chosen, so a tab keeps its width as the
    /// choice moves.
    /// </summary>
    private float TabWidth(int index)
        => MathF.Ceiling(Fonts.MeasureWidth(_pages[index].Title, TabFont(true)) + (Metrics.PaddingX * 2f));

    protected override void ArrangeCore(RectF content)
    {
        _tabRects.Clear();
        float x = content.Left;
        for (int i = 0; i < _pages.Count; i++)
        {
            float width = TabWidth(i);
            _tabRects.Add(RectF.FromXYWH(x, content.Top, width, StripHeight));
            x += width;
        }
        content.CutTop(StripHeight, out var body);
        if (_selectedIndex < _pages.Count) _pages[_selectedIndex].Content.Arrange(body);
    }

    public override Widget? Pick(Vector2 point)
    {
        // The page area belongs to the page: a press on its background neither focuses the strip
        // nor reaches it.
        Widget? hit = base.Pick(point);
        return ReferenceEquals(hit, this) && TabAt(point) < 0 ? null : hit;
    }

    public override bool Update(float deltaSeconds)
    {
        bool changed = base.Update(deltaSeconds);
        if (_indicator.Step(deltaSeconds, Theme.Motion.GlideSpeed))
        {
            InvalidateVisual();
            changed = true;
        }
        return changed;
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        Palette colors = painter.Colors;
        Metrics metrics = painter.Metrics;
        bool enabled = IsEffectivelyEnabled;
        var content = ContentBounds;
        float stripBottom = content.Top + StripHeight;
        painter.HorizontalRule(content.Left, content.Right, stripBottom - 0.5f, colors.Divider, painter.Hairline);
        for (int i = 0; i < _tabRects.Count && i < _pages.Count; i++)
        {
            var rect = _tabRects[i];
            bool selected = i == _selectedIndex;
            if (enabled && i == _hoveredIndex && !selected)
            {
                painter.FillRoundRect(rect.Deflate(0f, 3f), new CornerRadius(metrics.RadiusSmall), colors.Hover);
            }
            var textColor = !enabled ? colors.DisabledText : selected ? colors.Text : colors.TextMuted;
            painter.DrawText(_pages[i].Title, rect, TabFont(selected), textColor, HorizontalAlignment.Center, VerticalAlignment.Middle);
        }
        if (_tabRects.Count > 0 && _tabRects.Count == _pages.Count)
        {
            // The underline glides as a fractional index between two tabs of different widths.
            float position = Math.Clamp(_indicator.Value, 0f, _tabRects.Count - 1f);
            int from = (int)MathF.Floor(position);
            int to = Math.Min(from + 1, _tabRects.Count - 1);
            float t = position - from;
            float left = _tabRects[from].Left + ((_tabRects[to].Left - _tabRects[from].Left) * t);
            float right = _tabRects[from].Right + ((_tabRects[to].Right - _tabRects[from].Right) * t);
            float thickness = MathF.Max(2f, MathF.Round(2f * metrics.Scale));
            painter.FillRect(RectF.FromLTRB(left + metrics.GapSmall, stripBottom - thickness, right - metrics.GapSmall, stripBottom),
                enabled ? colors.Primary : colors.DisabledText);
        }
        if (IsFocused && _selectedIndex < _tabRects.Count)
        {
            // Drawn inside the tab, so a scrolling parent that clips at the strip's edge keeps it.
            painter.DrawFocusRing(_tabRects[_selectedIndex].Deflate(3f), new CornerRadius(metrics.RadiusSmall));
        }
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        int index = TabAt(point);
        if (index == _hoveredIndex) return;
        _hoveredIndex = index;
        InvalidateVisual();
    }

    public override void OnPointerLeave(ShadowContext context)
    {
        if (_hoveredIndex < 0) return;
        _hoveredIndex = -1;
        InvalidateVisual();
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left) return;
        int index = TabAt(point);
        if (index >= 0) SelectedIndex = index;
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        switch (key.Key)
        {
            case ShadowKey.Left: SelectedIndex = _selectedIndex - 1; break;
            case ShadowKey.Right: SelectedIndex = _selectedIndex + 1; break;
            case ShadowKey.Home: SelectedIndex = 0; break;
            case ShadowKey.End: SelectedIndex = _pages.Count - 1; break;
            default: return;
        }
        context.Input.Consume(key.Key);
    }

    public override CursorSpec CursorAt(Vector2 point) => (TabAt(point) >= 0 ? CursorKind.Hand : CursorKind.Arrow);

    private int TabAt(Vector2 point)
    {
        for (int i = 0; i < _tabRects.Count; i++)
        {
            if (_tabRects[i].Contains(point)) return i;
        }
        return -1;
    }

    /// <summary>Each tab is described as a tab node; the chosen one is selected.</summary>
    protected internal override void DescribeContent(IList<AccessibleNode> into)
    {
        for (int i = 0; i < _pages.Count; i++)
        {
            RectF bounds = i < _tabRects.Count ? RectToSurface(_tabRects[i]) : RectF.Empty;
            into.Add(new AccessibleNode(AccessibleRole.Tab, _pages[i].Title, null,
                i == _selectedIndex ? AccessibleState.Selected : AccessibleState.None, bounds,
                "TabView", null, Array.Empty<AccessibleNode>()));
        }
    }
}
