/*
 * Shows a list of items as fixed-height rows that DrawRow paints directly, with a gliding vertical
 * scroll offset and a scrollbar on the right edge when the rows overflow. Selection is a sorted
 * set of indices plus a focused row and a range anchor. Pointer, keyboard and public setters all
 * edit that state through SelectSingle, SelectRange or direct set changes, then call
 * RaiseSelectionChanged, which repaints and reports the indices. All geometry rests on one
 * formula: row i sits at i times the row height minus the scroll value, and IndexAt, VisibleRange,
 * ScrollToIndex and the thumb invert or reuse it.
 */
using System.Numerics;
using Solverex.Multimedia.Image;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>A scrollable, selectable list. Holds no children — rows are painted directly.</summary>
public class ListView<T> : Widget
{
    /// <summary>
    /// Exposed unguarded through Items, so callers who mutate it directly should call Refresh to
    /// re-clamp selection, focus and scroll.
    /// </summary>
    private readonly List<T> _items = new();
    /// <summary>
    /// Sorted so SelectedIndex can take the lowest selected row with Min and SelectedIndices comes
    /// out in ascending order.
    /// </summary>
    private readonly SortedSet<int> _selected = new();
    /// <summary>
    /// Target is what input and ScrollToIndex write; Value is what RowRect and the thumb draw with;
    /// Update steps one toward the other.
    /// </summary>
    private SmoothValue _scroll;
    /// <summary>
    /// Row that keyboard navigation moves from and that gets the focus outline; -1 means none.
    /// </summary>
    private int _focusedIndex = -1;
    private int _hoverIndex = -1;
    /// <summary>
    /// Fixed end of a Shift range. SelectRange leaves it in place, so repeated Shift clicks or
    /// Shift arrows pivot around the same row.
    /// </summary>
    private int _rangeAnchor = -1;
    private bool _draggingBar;
    /// <summary>
    /// Pointer Y at the moment the scrollbar drag began, paired with _dragOffsetStart, the scroll
    /// target at that moment.
    /// </summary>
    private float _dragStart;
    private float _dragOffsetStart;
    /// <summary>
    /// Fade level of the scrollbar, stepped in Update toward visible while hovered or dragging, and
    /// used as an alpha factor when the bar is drawn.
    /// </summary>
    private StateBlend _barFade;

    public ListView() { Cursor = CursorKind.Arrow; }

    // ---- Content ----------------------------------------------------

    public IList<T> Items => _items;

    public void SetItems(IEnumerable<T> items)
    {
        _items.Clear();
        _items.AddRange(items);
        _selected.Clear();
        // Replacing the items drops the selection; focus and anchor start on the
        // first row so keyboard navigation works at once.
        _focusedIndex = _items.Count > 0 ? 0 : -1;
        _rangeAnchor = _focusedIndex;
        // Snaps rather than sets Target, so new content shows from the top at once instead of
        // gliding up from the old offset.
        _scroll.Snap(0);
        Refresh();
    }

    public void Refresh()
    {
        // ClampSelection runs before measuring so selection and focus never point past a shortened
        // list.
        ClampSelection();
        InvalidateMeasure();
        InvalidateVisual();
    }

    // ---- Row rendering ----------------------------------------------

    public Func<T, string> TextSelector { get; set; } = item => item?.ToString() ?? string.Empty;
    public Func<T, Icon>? IconSelector { get; set; }

    /// <summary>Interface color of the row icon; defaults to subdued text (full color when selected).</summary>
    public Func<T, ColorElement>? IconColorSelector { get; set; }
    public Func<T, string>? DetailSelector { get; set; }

    /// <summary>Optional per-row painter (row rect, item, state) replacing default text.</summary>
    public Action<ShadowPainter, RectF, T, RowState>? RowPainter { get; set; }

    /// <summary>Fixed row height; NaN uses the tokenized <see cref="MetricSheet.RowHeight"/>.</summary>
    public float RowHeight { get; set; } = float.NaN;

    /// <summary>
    /// NaN is the sentinel for "use the theme metric", so any real value, even zero, overrides it.
    /// </summary>
    public float EffectiveRowHeight => float.IsNaN(RowHeight) ? Metrics.RowHeight : RowHeight;
    public bool AlternatingRows { get; set; }

    // ---- Selection --------------------------------------------------

    public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;
    public string EmptyMessage { get; set; } = string.Empty;

    public int SelectedIndex
    {
        // With several rows selected this reports the lowest one, not the most recently clicked.
        get => _selected.Count > 0 ? _selected.Min : -1;
        set
        {
            _selected.Clear();
            // An out-of-range value such as -1 clears the selection, yet focus and anchor still
            // take the value unchanged.
            if (value >= 0 && value < _items.Count) _selected.Add(value);
            _focusedIndex = value;
            _rangeAnchor = value;
            RaiseSelectionChanged();
        }
    }

    public T? SelectedItem
    {
        get { var i = SelectedIndex; return i >= 0 && i < _items.Count ? _items[i] : default; }
        // IndexOf finds the first equal item, so with duplicates the earliest copy is selected;
        // null or a missing item clears the selection.
        set { var i = value is null ? -1 : _items.IndexOf(value); SelectedIndex = i; }
    }

    /// <summary>
    /// Builds a new array on each read, so callers get a snapshot that later selection changes do
    /// not alter.
    /// </summary>
    public IReadOnlyList<int> SelectedIndices => _selected.ToArray();

    public IReadOnlyList<T> SelectedItems
    {
        get
        {
            var result = new List<T>();
            foreach (var i in _selected)
                if (i >= 0 && i < _items.Count) result.Add(_items[i]);
            return result;
        }
    }

    public void ClearSelection()
    {
        // Returns early so an already empty selection raises no SelectionChanged event.
        if (_selected.Count == 0) return;
        _selected.Clear();
        RaiseSelectionChanged();
    }

    /// <summary>Replaces the selection with the given indices (used by drag selection).</summary>
    public void SetSelectedIndices(IEnumerable<int> indices, int focused = -1)
    {
        ArgumentNullException.ThrowIfNull(indices);
        _selected.Clear();
        foreach (var i in indices)
        {
            if (i < 0 || i >= _items.Count) continue;
            // The mode caps how many indices are kept. None keeps nothing, Single keeps the first
            // valid index, and only Extended keeps every index given. Out-of-range indices are
            // skipped before the cap is counted.
            if (SelectionMode == SelectionMode.None) break;
            _selected.Add(i);
            if (SelectionMode != SelectionMode.Extended) break;
        }
        // Focus goes to the requested row if it is valid, otherwise to the lowest selected row.
        // For example, indices {7, 3} with no focus give focus 3.
        var focusIndex = focused >= 0 && focused < _items.Count ? focused
            : _selected.Count > 0 ? _selected.Min : -1;
        _focusedIndex = focusIndex;
        _rangeAnchor = focusIndex;
        if (focusIndex >= 0) ScrollToIndex(focusIndex);
        RaiseSelectionChanged();
    }

    public void SelectAll()
    {
        // Only Extended mode can hold more than one row, so the call is ignored in other modes,
        // including Ctrl+A from OnKeyDown.
        if (SelectionMode != SelectionMode.Extended) return;
        _selected.Clear();
        for (var i = 0; i < _items.Count; i++) _selected.Add(i);
        RaiseSelectionChanged();
    }

    public event Action<IReadOnlyList<int>>? SelectionChanged;
    public event Action<T>? ItemActivated;
    public event Action<T, System.Numerics.Vector2>? ItemContextMenu;

    // ---- Layout & hit-testing ----------------------------------------

    public override bool IsInteractive => true;
    public override bool IsFocusable => true;
    protected override bool IsLayoutBoundary => true;
    protected override AccessibleRole DefaultRole => AccessibleRole.List;

    protected override string? DefaultAccessibleValue
    {
        get
        {
            var i = SelectedIndex;
            // Screen readers get the text of the lowest selected row as the list's value, or null
            // when nothing is selected.
            return i >= 0 && i < _items.Count ? TextSelector(_items[i]) : null;
        }
    }

    private float ContentHeight => _items.Count * EffectiveRowHeight;
    /// <summary>
    /// Scroll range: 50 rows of 24 px give 1200 px of content, and with a 100 px viewport the
    /// offset runs from 0 to 1100.
    /// </summary>
    private float MaximumScroll => MathF.Max(0, ContentHeight - ContentBounds.Height);
    /// <summary>
    /// Zero when everything fits, which gives rows the full width and disables the scrollbar
    /// branches in IndexAt, OnPointerDown and DrawAfterChildren.
    /// </summary>
    private float BarWidth => ContentHeight > ContentBounds.Height ? Metrics.ScrollBarWidth : 0;

    protected override SizeF MeasureCore(SizeF available)
    {
        // With unbounded height the list asks for at most twelve rows. For example, 50 rows of 24
        // px request min(1200, 288) = 288 px. Width falls back to 240 and is never below 120.
        var height = float.IsFinite(available.Height)
            ? available.Height - Padding.Vertical
            : MathF.Min(ContentHeight, EffectiveRowHeight * 12);
        var width = float.IsFinite(available.Width) ? available.Width - Padding.Horizontal : 240;
        return new SizeF(MathF.Max(120, width) + Padding.Horizontal,
            MathF.Max(EffectiveRowHeight, height) + Padding.Vertical);
    }

    public RectF RowRect(int index)
    {
        var bounds = ContentBounds;
        var rowHeight = EffectiveRowHeight;
        // Rows stop short of the scrollbar strip. The top is offset by the animated Value, not
        // Target, so drawing follows the glide.
        return RectF.FromXYWH(bounds.Left, bounds.Top + index * rowHeight - _scroll.Value,
            MathF.Max(0, bounds.Width - BarWidth), rowHeight);
    }

    /// <summary>Effective row indices currently intersecting the content area: the visible
    /// range (first index + count), derived from scroll position and viewport height.</summary>
    public (int First, int Count) VisibleRange
    {
        get
        {
            if (_items.Count == 0) return (0, 0);
            var bounds = ContentBounds;
            var rowHeight = EffectiveRowHeight;
            // A list that has not been laid out yet, or that has a zero row height, reports one
            // row rather than dividing by zero.
            if (rowHeight <= 0 || bounds.Height <= 0) return (0, Math.Min(_items.Count, 1));
            var first = Math.Clamp((int)(_scroll.Value / rowHeight), 0, _items.Count - 1);
            // The 0.01 keeps a row that starts exactly at the bottom edge out of the range. With
            // scroll 0, height 96 and 24 px rows this gives (95.99)/24 = 3, so rows 0 to 3 (count
            // 4).
            var last = Math.Clamp((int)((_scroll.Value + bounds.Height - 0.01f) / rowHeight),
                first, _items.Count - 1);
            return (first, last - first + 1);
        }
    }

    protected internal override void DescribeContent(IList<AccessibleNode> into)
    {
        var (first, count) = VisibleRange;
        // Only rows currently on screen become accessibility nodes, so the node list changes as
        // the user scrolls.
        for (var i = first; i < first + count && i < _items.Count; i++)
        {
            var state = AccessibleState.None;
            if (_selected.Contains(i)) state |= AccessibleState.Selected;
            if (i == _focusedIndex && IsFocused) state |= AccessibleState.Focused;
            if (!IsEffectivelyEnabled) state |= AccessibleState.Disabled;
            into.Add(new AccessibleNode(AccessibleRole.ListItem, TextSelector(_items[i]),
                DetailSelector?.Invoke(_items[i]), state, RectToSurface(RowRect(i)), "ListView"));
        }
    }

    public int IndexAt(Vector2 point)
    {
        var bounds = ContentBounds;
        if (!bounds.Contains(point)) return -1;
        if (BarWidth > 0 && point.X > bounds.Right - BarWidth) return -1; // scrollbar strip
        // Converts the Y position back to content space. A point 50 px below the top with scroll
        // 30 and 24 px rows gives (50+30)/24 = 3.
        var index = (int)((point.Y - bounds.Top + _scroll.Value) / EffectiveRowHeight);
        return index < 0 || index >= _items.Count ? -1 : index;
    }

    public void ScrollToIndex(int index, bool center = false)
    {
        if (index < 0 || _items.Count == 0) return;
        var bounds = ContentBounds;
        // Before layout the viewport has no height, so the request is parked in _pendingScroll and
        // DrawCore applies it once bounds exist.
        if (bounds.Height <= 0) { _pendingScroll = index; _pendingScrollCenters = center; return; }
        var rowHeight = EffectiveRowHeight;
        var rowTop = index * rowHeight;
        // Center places the row mid-viewport; otherwise the target moves only as far as needed to
        // reveal the row. Example with 24 px rows, a 100 px viewport and target 0: index 10 has
        // rowTop 240, and its bottom 264 exceeds 100, so target becomes 164; centered it becomes
        // 240 - 38 = 202, then clamped to MaximumScroll.
        var target = center ? rowTop - (bounds.Height - rowHeight) * 0.5f
            : rowTop < _scroll.Target ? rowTop
            : rowTop + rowHeight > _scroll.Target + bounds.Height ? rowTop + rowHeight - bounds.Height
            : _scroll.Target;
        _scroll.Target = Math.Clamp(target, 0, MaximumScroll);
        InvalidateVisual();
    }

    // ---- Animation --------------------------------------------------

    public override bool Update(float deltaSeconds)
    {
        // The returned flag tells the caller that frames are still changing, from the base widget,
        // the scroll glide or the scrollbar fade.
        var animating = base.Update(deltaSeconds);
        if (_scroll.Step(deltaSeconds, Theme.Motion.GlideSpeed)) { InvalidateVisual(); animating = true; }
        animating |= _barFade.Step(IsHovered || _draggingBar, deltaSeconds, 14.0f);
        return animating;
    }

    // ---- Rendering --------------------------------------------------

    protected override void DrawCore(ShadowPainter painter)
    {
        var colors = painter.Colors;
        var bounds = ContentBounds;
        if (bounds.IsEmpty) return;
        // The parked scroll is applied and then snapped so the first visible frame already shows
        // the row instead of gliding from the top.
        if (_pendingScroll >= 0) { var index = _pendingScroll; _pendingScroll = -1; ScrollToIndex(index, _pendingScrollCenters); _scroll.Snap(_scroll.Target); }

        if (_items.Count == 0)
        {
            if (EmptyMessage.Length > 0)
                painter.DrawText(EmptyMessage, bounds, painter.Fonts.Get(TextScale.Body), colors.TextFaint,
                    Graphics.ShadowGUI.HorizontalAlignment.Center, Graphics.ShadowGUI.VerticalAlignment.Middle);
            return;
        }

        var (first, count) = VisibleRange;
        // One extra row is taken on each side of the visible range so partly visible rows at
        // either edge during a glide are not missed. The bounds test below then drops rows that
        // are fully outside.
        var firstIndex = Math.Max(0, first - 1);
        var lastIndex = Math.Min(_items.Count - 1, first + count);

        painter.PushClip(bounds);
        for (var i = firstIndex; i <= lastIndex; i++)
        {
            var row = RowRect(i);
            if (row.Bottom < bounds.Top || row.Top > bounds.Bottom) continue;
            DrawRow(painter, row, i);
        }
        painter.PopClip();
    }

    private void DrawRow(ShadowPainter painter, RectF row, int index)
    {
        var colors = painter.Colors;
        var selected = _selected.Contains(index);
        var hovered = index == _hoverIndex;
        var focused = index == _focusedIndex && IsFocused;
        var item = _items[index];

        // A custom RowPainter replaces all default painting for the row: backgrounds, focus ring,
        // icon and text.
        if (RowPainter is not null)
        {
            RowPainter(painter, row, item, new RowState(index, selected, hovered, focused, IsEffectivelyEnabled));
            return;
        }

        // Striping applies only to odd rows that are not selected, so the selection fill is never
        // mixed with the stripe.
        if (AlternatingRows && (index & 1) == 1 && !selected) painter.FillRect(row, colors.SurfaceMuted);
        if (selected)
            painter.FillRoundRect(row.Deflate(2, 1), new CornerRadius(painter.Metrics.RadiusSmall), colors.PrimarySoft);
        else if (hovered)
            painter.FillRoundRect(row.Deflate(2, 1), new CornerRadius(painter.Metrics.RadiusSmall), colors.Hover);
        if (focused)
            painter.StrokeRoundRect(row.Deflate(2, 1), new CornerRadius(painter.Metrics.RadiusSmall),
                Colors.Fade(colors.Primary, 0.55f), 1);

        // Text is inset 10 px. An icon, then a detail, each narrow the rectangle in turn, so the
        // main text gets what is left between them.
        var textRect = row.Deflate(10, 0);
        if (IconSelector is not null)
        {
            var icon = IconSelector(item);
            if (icon != Icon.None)
            {
                // The icon is a 16 px square centered on the row, and the text then starts 8 px
                // past its right edge.
                var iconRect = RectF.FromXYWH(textRect.Left, row.MidY - 8, 16, 16);
                ColorElement iconColor = IconColorSelector?.Invoke(item) ?? (selected ? colors.Primary : colors.TextMuted);
                painter.DrawIcon(icon, iconRect, iconColor);
                textRect = RectF.FromLTRB(iconRect.Right + 8, textRect.Top, textRect.Right, textRect.Bottom);
            }
        }

        var font = painter.Fonts.Get(TextScale.Body, selected ? FontWeight.Medium : FontWeight.Normal);
        if (DetailSelector is not null)
        {
            var detail = DetailSelector(item);
            // An empty detail string takes no space, so the main text keeps the full width.
            if (detail.Length > 0)
            {
                var detailFont = painter.Fonts.Get(TextScale.Caption);
                var detailWidth = painter.Fonts.MeasureWidth(detail, detailFont);
                // The detail is right-aligned at its measured width, and the main text stops 10 px
                // before it.
                var detailRect = RectF.FromLTRB(textRect.Right - detailWidth, textRect.Top, textRect.Right, textRect.Bottom);
                painter.DrawText(detail, detailRect, detailFont, colors.TextMuted,
                    Graphics.ShadowGUI.HorizontalAlignment.Right, Graphics.ShadowGUI.VerticalAlignment.Middle);
                textRect = RectF.FromLTRB(textRect.Left, textRect.Top, detailRect.Left - 10, textRect.Bottom);
            }
        }
        painter.DrawText(TextSelector(item), textRect, font,
            IsEffectivelyEnabled ? (selected ? colors.Text : colors.Text) : colors.DisabledText,
            Graphics.ShadowGUI.HorizontalAlignment.Left, Graphics.ShadowGUI.VerticalAlignment.Middle);
    }

    protected override void DrawAfterChildren(ShadowPainter painter)
    {
        var bar = BarWidth;
        if (bar <= 0) return;
        var bounds = ContentBounds;
        var track = RectF.FromLTRB(bounds.Right - bar, bounds.Top, bounds.Right, bounds.Bottom);
        // Track alpha runs from 0 to 0.35 with the fade, so the track disappears when the bar is
        // idle.
        painter.FillRect(track, Colors.Fade(painter.Colors.SurfaceSunken, 0.35f * _barFade.Value));
        var thumb = ThumbRect(track);
        // The thumb stays partly visible at rest (alpha 0.45) and reaches full alpha when faded
        // in. It takes the primary color while being dragged.
        painter.FillRoundRect(thumb.Deflate(2, 1), new CornerRadius(bar * 0.5f),
            Colors.Fade(_draggingBar ? painter.Colors.Primary : painter.Colors.BorderStrong, 0.45f + 0.55f * _barFade.Value));
    }

    private RectF ThumbRect(RectF track)
    {
        var minThumb = Metrics.ScrollBarMinThumb; // px
        var contentHeight = ContentHeight;
        // Thumb height is the viewport share of the content, but never below the theme minimum. A
        // 100 px track over 400 px of content gives a 25 px thumb.
        var viewportFraction = contentHeight <= 0 ? 1.0f : Math.Clamp(track.Height / contentHeight, 0, 1);
        var thumbHeight = MathF.Max(minThumb, track.Height * viewportFraction);
        var maximum = MaximumScroll;
        // Position follows the animated Value. With a max scroll of 300 and Value 150 the thumb
        // sits halfway: (100-25)*0.5 = 37.5 px down.
        var fraction = maximum <= 0 ? 0 : Math.Clamp(_scroll.Value / maximum, 0, 1);
        return RectF.FromXYWH(track.Left, track.Top + (track.Height - thumbHeight) * fraction, track.Width, thumbHeight);
    }

    public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context)
    {
        // Returns false when nothing can scroll, and otherwise true only if the target moved, so a
        // wheel turn at either end is reported as having no effect.
        if (MaximumScroll <= 0) return false;
        var before = _scroll.Target;
        _scroll.Target = Math.Clamp(_scroll.Target - delta * context.Metrics.ScrollStep, 0, MaximumScroll);
        InvalidateVisual();
        return MathF.Abs(_scroll.Target - before) > 0.01f;
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        if (_draggingBar)
        {
            var bounds = ContentBounds;
            var track = RectF.FromLTRB(bounds.Right - BarWidth, bounds.Top, bounds.Right, bounds.Bottom);
            var thumb = ThumbRect(track);
            // Maps pointer travel onto scroll range. With 75 px of track travel and 300 px max
            // scroll, each pointer pixel scrolls 4 px. The max with 1 avoids dividing by zero when
            // the thumb fills the track.
            var travel = MathF.Max(1, track.Height - thumb.Height);
            _scroll.Target = Math.Clamp(_dragOffsetStart + (point.Y - _dragStart) * (MaximumScroll / travel),
                0, MaximumScroll);
            // Drag scrolling snaps with no glide so the thumb stays under the pointer.
            _scroll.Snap(_scroll.Target);
            InvalidateVisual();
            return;
        }
        var index = IndexAt(point);
        // Redraws only when the hovered row actually changes. A point over the scrollbar or below
        // the last row counts as -1.
        if (index == _hoverIndex) return;
        _hoverIndex = index;
        InvalidateVisual();
    }

    public override void OnPointerLeave(ShadowContext context)
    {
        if (_hoverIndex < 0) return;
        _hoverIndex = -1;
        InvalidateVisual();
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        var bounds = ContentBounds;
        var bar = BarWidth;
        // A left press in the scrollbar strip is handled here and never reaches row selection.
        if (button == PointerButton.Left && bar > 0 && point.X > bounds.Right - bar)
        {
            var track = RectF.FromLTRB(bounds.Right - bar, bounds.Top, bounds.Right, bounds.Bottom);
            var thumb = ThumbRect(track);
            if (!thumb.Contains(point)) // page-jump toward the click point
            {
                // A press outside the thumb moves the target by one viewport height toward the
                // press. The drag below then starts from that new target.
                _scroll.Target = Math.Clamp(_scroll.Target + (point.Y < thumb.Top ? -bounds.Height : bounds.Height),
                    0, MaximumScroll);
                thumb = ThumbRect(track);
            }
            _draggingBar = true;
            _dragStart = point.Y;
            _dragOffsetStart = _scroll.Target;
            return;
        }
        var index = IndexAt(point);
        if (index < 0) return;
        if (button == PointerButton.Right)
        {
            // Right-clicking a row that is already selected keeps a multi-row selection for the
            // context menu; otherwise the row becomes the only selection first.
            if (!_selected.Contains(index)) SelectSingle(index);
            ItemContextMenu?.Invoke(_items[index], point);
            return;
        }
        if (button != PointerButton.Left) return;
        // Activation needs the row to already be selected, which normally means the first click of
        // the double click selected it.
        if (context.Input.ClickCount >= 2 && _selected.Contains(index))
        {
            ItemActivated?.Invoke(_items[index]);
            return;
        }
        ApplyClickSelection(index, context.Input);
    }

    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
    {
        _draggingBar = false;
    }

    private void ApplyClickSelection(int index, InputState input)
    {
        switch (SelectionMode)
        {
            // None mode moves only the focus outline; no selection is stored and no event is
            // raised.
            case SelectionMode.None:
                _focusedIndex = index;
                InvalidateVisual();
                break;
            case SelectionMode.Single:
                SelectSingle(index);
                break;
            default:
                // Shift extends from the anchor only if one exists; otherwise the click falls
                // through to Ctrl toggling or a single selection.
                if (input.Shift && _rangeAnchor >= 0)
                {
                    SelectRange(_rangeAnchor, index);
                }
                else if (input.CommandModifier)
                {
                    // Remove returns false when the row was not selected, so one call toggles the
                    // row either way. The toggled row becomes the new anchor.
                    if (!_selected.Remove(index)) _selected.Add(index);
                    _focusedIndex = index;
                    _rangeAnchor = index;
                    RaiseSelectionChanged();
                }
                else SelectSingle(index);
                break;
        }
    }

    private void SelectSingle(int index)
    {
        _selected.Clear();
        if (index >= 0 && index < _items.Count) _selected.Add(index);
        _focusedIndex = index;
        _rangeAnchor = index;
        // Every single selection also scrolls the row into view, including when SelectedIndex,
        // SetItems and clicks lead here.
        ScrollToIndex(index);
        RaiseSelectionChanged();
    }

    private void SelectRange(int from, int to)
    {
        _selected.Clear();
        var low = Math.Min(from, to);
        var high = Math.Max(from, to);
        for (var i = low; i <= high; i++) if (i >= 0 && i < _items.Count) _selected.Add(i);
        // Focus moves to the far end, but the anchor is left alone so the next Shift move still
        // extends from the original row.
        _focusedIndex = to;
        ScrollToIndex(to);
        RaiseSelectionChanged();
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        if (_items.Count == 0) return;
        // A page is the number of whole rows that fit, never less than one. A 100 px viewport with
        // 24 px rows pages by 4.
        var pageRows = Math.Max(1, (int)(ContentBounds.Height / EffectiveRowHeight));
        var target = _focusedIndex;
        switch (key.Key)
        {
            // With no focused row (-1), Up and Down both land on row 0.
            case ShadowKey.Up: target = Math.Max(0, _focusedIndex - 1); break;
            case ShadowKey.Down: target = Math.Min(_items.Count - 1, _focusedIndex + 1); break;
            case ShadowKey.PageUp: target = Math.Max(0, _focusedIndex - pageRows); break;
            case ShadowKey.PageDown: target = Math.Min(_items.Count - 1, _focusedIndex + pageRows); break;
            case ShadowKey.Home: target = 0; break;
            case ShadowKey.End: target = _items.Count - 1; break;
            case ShadowKey.Enter:
                if (_focusedIndex >= 0 && _focusedIndex < _items.Count) ItemActivated?.Invoke(_items[_focusedIndex]);
                context.Input.Consume(key.Key);
                return;
            // Ctrl+A selects all only in Extended mode, but the key is consumed in every mode.
            case ShadowKey.A when key.Command:
                SelectAll();
                context.Input.Consume(key.Key);
                return;
            case ShadowKey.Space:
                // Space acts like a click on the focused row, so Ctrl and Shift held with it
                // toggle or extend in Extended mode.
                if (_focusedIndex >= 0) ApplyClickSelection(_focusedIndex, context.Input);
                context.Input.Consume(key.Key);
                return;
            default:
                return;
        }
        context.Input.Consume(key.Key);
        // Keeps the target non-negative before it is used as a row index below.
        target = Math.Max(0, target);
        if (SelectionMode == SelectionMode.Extended && key.Shift && _rangeAnchor >= 0)
        {
            SelectRange(_rangeAnchor, target);
        }
        else if (SelectionMode == SelectionMode.None)
        {
            _focusedIndex = target;
            ScrollToIndex(target);
            InvalidateVisual();
        }
        else SelectSingle(target);
    }

    protected override void OnBoundsChanged()
    {
        base.OnBoundsChanged();
        var maximum = MaximumScroll;
        // Only acts when the viewport grew enough to shrink the scroll range below the current
        // offset; the offset then snaps to the new maximum.
        if (_scroll.Target <= maximum && _scroll.Value <= maximum) return;
        _scroll.Snap(Math.Clamp(_scroll.Target, 0, maximum));
        InvalidateVisual();
    }

    private void ClampSelection()
    {
        // Drops indices past the end of the list after items are removed. Focus is pulled back to
        // the last row, or -1 when the list is empty.
        _selected.RemoveWhere(i => i < 0 || i >= _items.Count);
        if (_focusedIndex >= _items.Count) _focusedIndex = _items.Count - 1;
        _scroll.Target = Math.Clamp(_scroll.Target, 0, MaximumScroll);
    }

    private void RaiseSelectionChanged()
    {
        InvalidateVisual();
        // Handlers receive a fresh ascending copy of the selected indices.
        SelectionChanged?.Invoke(SelectedIndices);
    }

    protected internal override void AdoptStateFrom(Widget previous)
    {
        base.AdoptStateFrom(previous);
        // Only scroll position and focus carry over from a replaced instance of the same element
        // type; items, selection, anchor and hover are not copied.
        if (previous is ListView<T> old)
        {
            _scroll = old._scroll;
            _focusedIndex = old._focusedIndex;
        }
    }

    /// <summary>
    /// Index waiting for a scroll-into-view once the list has height; -1 means nothing is pending.
    /// _pendingScrollCenters holds the center flag of that request.
    /// </summary>
    private int _pendingScroll = -1;
    private bool _pendingScrollCenters;
}

/// <summary>String convenience over <see cref="ListView{T}"/>.</summary>
public sealed class ListBox : ListView<string>
{
    /// <summary>
    /// Passing no strings gives an empty list with no focused row.
    /// </summary>
    public ListBox(params string[] items) { SetItems(items); }
}
