/*
 * Implements a generic grid widget that turns a list of rows and a list of column definitions into
 * a scrolling, sortable, selectable table. Column widths are resolved into a parallel array that
 * all hit-testing and painting read. Painting walks only the rows that meet the scrolled body, and
 * draws the header strip over them. Selection, focus and the range anchor are stored as row
 * indices, so every reorder (ApplySort, UpdateRows) must remap them. Pointer and key input decide
 * in turn between column resize, header sort, scrollbar drag and row selection, and then raise the
 * selection, activation, context-menu or sort events.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A columnar grid with a fixed header, alternating rows, sortable and resizable columns,
/// and a virtualized body (only visible rows are described).
/// </summary>
public class DataTable<T> : Widget
{
    /// <summary>
    /// Backing store for Rows; every index in _selected, _focusedRow and _rangeAnchor points into
    /// this list.
    /// </summary>
    private readonly List<T> _rows = new();
    private readonly List<TableColumn<T>> _columns = new();
    /// <summary>
    /// Sorted so that SelectedIndex can take Min and SelectionChanged reports indices in ascending
    /// order.
    /// </summary>
    private readonly SortedSet<int> _selected = new();

    /// <summary>
    /// Parallel to _columns: hidden columns hold 0, and an array of a different length is rebuilt
    /// by DrawCore before painting.
    /// </summary>
    private float[] _columnWidths = Array.Empty<float>();
    protected override AccessibleRole DefaultRole => AccessibleRole.Table;


    /// <summary>
    /// Exposes the backing list itself; SetRows and UpdateRows are the paths that also reset or
    /// remap the selection.
    /// </summary>
    public IList<T> Rows => _rows;
    public IReadOnlyList<TableColumn<T>> Columns => _columns;

    /// <summary>
    /// NaN means "follow the theme"; see EffectiveHeaderHeight.
    /// </summary>
    public float HeaderHeight { get; set; } = float.NaN;
    public float RowHeight { get; set; } = float.NaN;
    public bool AlternatingRows { get; set; } = true;
    public bool ShowGridLines { get; set; }
    public string? EmptyMessage { get; set; }

    public event Action<IReadOnlyList<int>>? SelectionChanged;
    public event Action<T>? RowActivated;
    public event Action<T, Vector2>? RowContextMenu;
    public event Action<int, bool>? SortChanged;
    public Comparison<T>? GroupComparison { get; set; }

    public int SortColumnIndex => _sortColumn;
    public bool SortDescending => _sortDescending;
    public int HoveredRowIndex => _hoverRow;
    /// <summary>
    /// A NaN RowHeight falls back to the theme's row height, so setting it back to NaN restores the
    /// default.
    /// </summary>
    public float EffectiveRowHeight => float.IsNaN(RowHeight) ? Metrics.RowHeight : RowHeight;
    /// <summary>
    /// The default header is one theme row plus two scaled units, rounded; at a row height of 28
    /// and scale 1 that gives 30.
    /// </summary>
    public float EffectiveHeaderHeight => float.IsNaN(HeaderHeight) ? MathF.Round(Metrics.RowHeight + 2 * Metrics.Scale) : HeaderHeight;
    private float DefaultMinimumColumnWidth => MathF.Round(48 * Metrics.Scale);
    private float MinimumWidthOf(TableColumn<T> column) =>
        float.IsNaN(column.MinimumWidth) ? DefaultMinimumColumnWidth : column.MinimumWidth;
    private float CellInset => Metrics.Gap;

    /// <summary>
    /// -1 means no row or header is under the pointer.
    /// </summary>
    private int _hoverRow = -1, _hoverHeader = -1;
    private int _sortColumn = -1;
    private bool _sortDescending;
    /// <summary>
    /// Index of the column whose right edge is being dragged, or -1; _resizeStartX and
    /// _resizeStartWidth hold the pointer X and the column width at press time.
    /// </summary>
    private int _resizingColumn = -1;
    private float _resizeStartX, _resizeStartWidth;
    private SmoothValue _scroll;
    private bool _draggingBar;
    /// <summary>
    /// Pointer Y and scroll target captured when a scrollbar drag begins, so each move is measured
    /// from the press and errors don't build up.
    /// </summary>
    private float _dragStart, _dragOffsetStart;
    StateBlend _barFade;

    // ---- columns -------------------------------------------------------------------

    public TableColumn<T> AddColumn(TableColumn<T> column)
    {
        // Stored as given, so a column added twice is two columns that share one object.
        _columns.Add(column);
        // The resolved widths are disposable state; recompute them now rather than on
        // the next paint so anything that reads widths right after is not stale.
        InvalidateColumns();
        InvalidateMeasure();
        return column;
    }

    /// <summary>
    /// Re-resolves <see cref="TableColumn{T}.Width"/> against the available space.
    /// Call this after widening things that affect the available width
    /// (a scrollbar appearing, the card growing) rather than assuming the old
    /// distribution still applies.
    /// </summary>
    public void InvalidateColumns()
    {
        ResolveColumnWidths();
        InvalidateVisual();
    }

    /// <summary>
    /// Width is a share of the leftover space in Proportional mode and a size in Fixed mode, so the
    /// default of 1 means "one equal share".
    /// </summary>
    public TableColumn<T> AddColumn(string header, Func<T, string> text, float width = 1,
        ColumnWidthMode mode = ColumnWidthMode.Proportional) =>
        AddColumn(new TableColumn<T>(header, text) { Width = width, WidthMode = mode });

    public void SetRows(IEnumerable<T> rows)
    {
        // Selection is cleared without raising SelectionChanged.
        _rows.Clear();
        _rows.AddRange(rows);
        _selected.Clear();
        // Focus moves to the first row, or to -1 when there are no rows, and the scroll jumps to
        // the top without gliding.
        _focusedRow = _rows.Count > 0 ? 0 : -1;
        _scroll.Snap(0);
        // An active sort is reapplied so that the new data shows up in the order the header
        // indicates.
        if (_sortColumn >= 0)
            ApplySort();
        InvalidateVisual();
    }

    public int SelectedIndex
    {
        // The smallest selected index, or -1 when nothing is selected.
        get => _selected.Count > 0 ? _selected.Min : -1;
        set
        {
            // Setting this replaces the whole selection. An out-of-range value leaves it empty,
            // but it still becomes the focus and anchor, and the event is still raised.
            _selected.Clear();
            if (value >= 0 && value < _rows.Count)
                _selected.Add(value);
            _focusedRow = value;
            _rangeAnchor = value;
            RaiseSelectionChanged();
        }
    }

    public T? SelectedRow
    {
        get => SelectedIndex is var i && i >= 0 && i < _rows.Count ? _rows[i] : default;
    }

    /// <summary>
    /// Indices that have gone stale (for example after Rows was edited directly) are filtered out
    /// instead of throwing.
    /// </summary>
    public IReadOnlyList<T> SelectedRows =>
        _selected.Where(i => i >= 0 && i < _rows.Count).Select(i => _rows[i]).ToList();

    /// <summary>
    /// Replaces <see cref="Rows"/> while keeping what the user has picked: the same
    /// rows, sort order, focus, and scroll position, matched by identity instead of by
    /// index. This is what lets data refresh under a selected row without the grid
    /// scrolling home or losing its place; <see cref="SetRows"/> answers a different
    /// question (a genuinely different dataset) and throws all of that away.
    /// </summary>
    /// <remarks>
    /// A selected row that is no longer present is dropped, and focus follows the same
    /// row: <see cref="Widget.IsFocused"/> has to keep referring to something real, and
    /// silently pointing at row 0 afterwards would read as "focus moved" when nothing did.
    /// </remarks>
    public void UpdateRows<TKey>(IEnumerable<T> rows, Func<T, TKey> key)
    {
        ArgumentNullException.ThrowIfNull(rows);
        ArgumentNullException.ThrowIfNull(key);

        // Rows are captured by key before the list is replaced, because afterwards the old indices
        // mean nothing.
        var selectedKeys = new HashSet<TKey>();
        foreach (var i in _selected)
            if (i >= 0 && i < _rows.Count)
                selectedKeys.Add(key(_rows[i]));

        bool hadFocus = _focusedRow >= 0 && _focusedRow < _rows.Count;
        TKey? focusedKey = hadFocus ? key(_rows[_focusedRow]) : default;

        // Target is the glide destination and Value is the position currently drawn; both are kept
        // so that a refresh in the middle of a glide can restore each.
        float scroll = _scroll.Target;
        float position = _scroll.Value;

        _rows.Clear();
        _rows.AddRange(rows);
        // The new rows arrive unsorted; without this the selection indices below would
        // point somewhere the caller never saw (see SortRows).
        SortRows();

        _selected.Clear();
        _focusedRow = -1;
        int restored = 0;
        var comparer = EqualityComparer<TKey>.Default;
        // A null key for the focused row is never searched for, so focus ends up at -1.
        bool seekFocus = hadFocus && focusedKey is not null;
        for (int i = 0; i < _rows.Count; i++)
        {
            var k = key(_rows[i]);
            if (selectedKeys.Contains(k))
            {
                _selected.Add(i);
                restored++;
            }
            // The first new row whose key matches takes focus, and later duplicates are ignored.
            if (seekFocus && comparer.Equals(k, focusedKey!))
            {
                _focusedRow = i;
                seekFocus = false;
            }
        }
        // Shift-click ranges start again from the restored focus row, or from nowhere if it has
        // gone.
        _rangeAnchor = _focusedRow;

        // Re-clamp rather than trust the old position: the list may have shrunk under it,
        // and scrolling past the end is how a user ends up lost on an empty screen.
        float maximum = MathF.Max(0, _rows.Count * EffectiveRowHeight - BodyBounds.Height);
        _scroll.Target = Math.Clamp(scroll, 0, maximum);
        // Snap the drawn position, or the table visibly glides to the old offset for a
        // few frames after every refresh.
        _scroll.Snap(Math.Clamp(position, 0, maximum));
        _scroll.Target = Math.Clamp(scroll, 0, maximum);

        InvalidateVisual();
        // The event fires only when some selected key did not come back: with keys {A, B} selected
        // and only A present in the new rows, restored is 1 against 2, so listeners hear about it.
        if (restored != selectedKeys.Count)
            RaiseSelectionChanged();
    }
    public SelectionMode SelectionMode { get; set; } = SelectionMode.Single;

    public void SortBy(int columnIndex)
    {
        if (columnIndex < 0 || columnIndex >= _columns.Count || !_columns[columnIndex].IsSortable)
            return;
        // Clicking the active column flips its direction, and any other column starts ascending.
        SortBy(columnIndex, _sortColumn == columnIndex ? !_sortDescending : false);
    }

    public void SortBy(int columnIndex, bool descending)
    {
        if (columnIndex < 0 || columnIndex >= _columns.Count || !_columns[columnIndex].IsSortable)
            return;
        // Sort state is recorded even when the column has no Comparison; ApplySort then leaves the
        // rows as they are, but the header still shows this column as sorted.
        _sortColumn = columnIndex;
        _sortDescending = descending;
        ApplySort();
        InvalidateVisual();
        SortChanged?.Invoke(_sortColumn, _sortDescending);
    }

    private void ApplySort()
    {
        if (_sortColumn < 0 || _sortColumn >= _columns.Count || _columns[_sortColumn].Comparison is null)
            return;

        // With nothing selected there is nothing to remap, so the cheaper SortRows path is taken;
        // focus and anchor indices are not moved on that path.
        if (_selected.Count == 0)
        {
            SortRows();
            return;
        }

        int count = _rows.Count;
        // A flag array indexed by old position, so the loop below can test membership in O(1)
        // while the rows move.
        var selected = new bool[count];
        foreach (int i in _selected)
            if (i >= 0 && i < count) selected[i] = true;

        var rows = _rows.ToArray();
        var order = new int[count];
        for (int i = 0; i < count; i++) order[i] = i;
        // Indices are sorted instead of rows, so order[target] gives the old position of each
        // row's new slot, and the same permutation can carry selection, focus and anchor along.
        var comparison = Ordering(rows, _columns[_sortColumn].Comparison!);
        Array.Sort(order, comparison);

        _selected.Clear();
        int focused = _focusedRow, anchor = _rangeAnchor;
        for (int target = 0; target < count; target++)
        {
            // Example: rows [c, a, b] with {0} selected sort to order [1, 2, 0]; old row 0 lands
            // at target 2, so the selection becomes {2}.
            _rows[target] = rows[order[target]];
            if (selected[order[target]]) _selected.Add(target);
            if (order[target] == focused) _focusedRow = target;
            if (order[target] == anchor) _rangeAnchor = target;
        }
    }

    /// <summary>
    /// Reorders <see cref="Rows"/> by the active sort, without touching the selection.
    /// <see cref="UpdateRows{TKey}"/> depends on this: it restores the selection itself
    /// after the data has been moved.
    /// </summary>
    private void SortRows()
    {
        if (_sortColumn < 0 || _sortColumn >= _columns.Count)
            return;
        var comparison = _columns[_sortColumn].Comparison;
        if (comparison is null)
            return;
        int count = _rows.Count;
        if (count < 2)
            return;

        var rows = _rows.ToArray();
        var order = new int[count];
        for (int i = 0; i < count; i++) order[i] = i;
        // Same permutation as ApplySort, but selection indices are left untouched for the caller
        // to rebuild.
        Array.Sort(order, Ordering(rows, comparison));
        for (int target = 0; target < count; target++)
            _rows[target] = rows[order[target]];
    }

    /// <summary>
    /// Index order for a sort: the group first, then the column. The group owns groups, the
    /// column orders within one, and neither looks at the other, so a descending sort
    /// reorders rows inside each group without the groups reordering with it.
    /// </summary>
    private Comparison<int> Ordering(T[] rows, Comparison<T> comparison)
    {
        // Both the group comparison and the direction are read once here, so a comparer already
        // handed to Array.Sort is not affected if they change.
        var group = GroupComparison;
        var descending = _sortDescending;
        return (a, b) =>
        {
            if (group is not null)
            {
                // Groups are compared before the direction is applied, so groups keep ascending
                // group order even in a descending sort.
                var partitioned = group(rows[a], rows[b]);
                if (partitioned != 0)
                    return partitioned;
            }
            // For descending, the arguments are swapped instead of the result being negated.
            var compared = descending
                ? comparison(rows[b], rows[a])
                : comparison(rows[a], rows[b]);
            // Stable: equal cells keep their original relative order.
            return compared != 0 ? compared : a.CompareTo(b);
        };
    }

    /// <summary>
    /// Layout boundary: changes inside the table are not meant to force the parent to lay itself
    /// out again.
    /// </summary>
    public override bool IsInteractive => true;
    public override bool IsFocusable => true;
    protected override bool IsLayoutBoundary => true;

    // ---- layout ---------------------------------------------------------------------

    private float ContentHeight => _rows.Count * EffectiveRowHeight;
    /// <summary>
    /// The content area less the header strip at the top; rows scroll inside this rectangle.
    /// </summary>
    private RectF BodyBounds
    {
        get { var c = ContentBounds; return RectF.FromLTRB(c.Left, c.Top + EffectiveHeaderHeight, c.Right, c.Bottom); }
    }
    /// <summary>
    /// Never negative: when all rows fit, scrolling is disabled (OnScroll returns false).
    /// </summary>
    private float MaximumScroll => MathF.Max(0, ContentHeight - BodyBounds.Height);
    /// <summary>
    /// The scrollbar takes width only when the rows overflow the body. Because ResolveColumnWidths
    /// subtracts it, the bar appearing or disappearing is a reason to call InvalidateColumns.
    /// </summary>
    private float BarWidth => ContentHeight > BodyBounds.Height ? Metrics.ScrollBarWidth : 0;

    protected override SizeF MeasureCore(SizeF available)
    {
        // With an unbounded width the table asks for 480; in every case it asks for at least 200
        // plus padding.
        float width = float.IsFinite(available.Width) ? available.Width - Padding.Horizontal : 480;
        // With an unbounded height it asks for its content, capped at 12 rows: 20 rows of 28 under
        // a 30 header gives min(590, 366) = 366.
        float height = float.IsFinite(available.Height) ? available.Height - Padding.Vertical
            : MathF.Min(ContentHeight + EffectiveHeaderHeight, EffectiveRowHeight * 12 + EffectiveHeaderHeight);
        // At least one header and one row are always requested.
        return new SizeF(MathF.Max(width, 200) + Padding.Horizontal, MathF.Max(EffectiveHeaderHeight + EffectiveRowHeight, height) + Padding.Vertical);
    }

    protected override void OnBoundsChanged() => ResolveColumnWidths();

    private void ResolveColumnWidths()
    {
        // With no columns an empty array is stored, and DrawCore then skips painting.
        if (_columns.Count == 0) { _columnWidths = Array.Empty<float>(); return; }
        float available = MathF.Max(0, ContentBounds.Width - BarWidth);
        _columnWidths = new float[_columns.Count];

        float fixedTotal = 0, proportionalTotal = 0;
        for (int i = 0; i < _columns.Count; i++)
        {
            if (!_columns[i].IsVisible) { _columnWidths[i] = 0; continue; }
            if (_columns[i].WidthMode == ColumnWidthMode.Fixed)
            {
                // Fixed columns are placed first, at their own width but never below their
                // minimum.
                _columnWidths[i] = MathF.Max(MinimumWidthOf(_columns[i]), _columns[i].Width);
                fixedTotal += _columnWidths[i];
            }
            else proportionalTotal += MathF.Max(0.0001f, _columns[i].Width);
        }
        // Example: 600 available and a fixed column of 100 leave 500 for proportional weights 1
        // and 2; the first gets round(500 × 1/3) = 167, and the last gets 500 − 167 = 333.
        float remaining = MathF.Max(0, available - fixedTotal);
        float assigned = 0;
        // Found ahead of the sizing loop so that the column taking the remainder is known while
        // the others are sized.
        int lastProportional = -1;
        for (int i = 0; i < _columns.Count; i++)
            if (_columns[i].IsVisible && _columns[i].WidthMode == ColumnWidthMode.Proportional)
                lastProportional = i;
        for (int i = 0; i < _columns.Count; i++)
        {
            if (_columns[i].IsVisible && _columns[i].WidthMode == ColumnWidthMode.Proportional)
            {
                float minimum = MinimumWidthOf(_columns[i]);
                // The last proportional column absorbs rounding slack so columns never
                // leave a sliver of background at the right edge.
                float w = i == lastProportional
                    ? MathF.Max(minimum, remaining - assigned)
                    : MathF.Max(minimum, MathF.Round(remaining * (_columns[i].Width / proportionalTotal)));
                _columnWidths[i] = w;
                assigned += w;
            }
        }
    }

    /// <summary>
    /// X sums the widths of every earlier column; hidden ones add 0. Y subtracts the scroll, so
    /// rows above the view get a Top above the body.
    /// </summary>
    private RectF CellRect(int rowIndex, int columnIndex)
    {
        if (columnIndex < 0 || columnIndex >= _columnWidths.Length) return RectF.Empty;
        var body = BodyBounds;
        float x = body.Left;
        for (int i = 0; i < columnIndex; i++) x += _columnWidths[i];
        float y = body.Top + rowIndex * EffectiveRowHeight - _scroll.Value;
        return RectF.FromXYWH(x, y, _columnWidths[columnIndex], EffectiveRowHeight);
    }

    private RectF HeaderRect(int columnIndex)
    {
        // Header cells use the same horizontal layout as body cells but are fixed to the top and
        // ignore scroll.
        if (columnIndex < 0 || columnIndex >= _columnWidths.Length) return RectF.Empty;
        var c = ContentBounds;
        float x = c.Left;
        for (int i = 0; i < columnIndex; i++) x += _columnWidths[i];
        return RectF.FromXYWH(x, c.Top, _columnWidths[columnIndex], EffectiveHeaderHeight);
    }

    private int RowAt(Vector2 point)
    {
        var body = BodyBounds;
        if (!body.Contains(point)) return -1;
        // The scrollbar strip is not part of any row, so a click there never selects.
        if (BarWidth > 0 && point.X > body.Right - BarWidth) return -1;
        // Adding the scroll converts the pointer to content space: 45 px below the body top, with
        // a scroll of 100 and rows of 20, gives row 7.
        int row = (int)((point.Y - body.Top + _scroll.Value) / EffectiveRowHeight);
        return row >= 0 && row < _rows.Count ? row : -1;
    }

    private int HeaderAt(Vector2 point)
    {
        // Only points inside the header strip's vertical extent can hit a header.
        if (point.Y < ContentBounds.Top || point.Y > ContentBounds.Top + EffectiveHeaderHeight)
            return -1;
        for (int i = 0; i < _columns.Count; i++)
            if (HeaderRect(i).Contains(point))
                return i;
        return -1;
    }

    /// <summary>
    /// Returns the column whose right border is within GapSmall of the pointer, in the header strip
    /// only; hidden columns are skipped so that a zero-width column can't catch a drag.
    /// </summary>
    private int ColumnEdgeAt(Vector2 point)
    {
        if (point.Y < ContentBounds.Top || point.Y > ContentBounds.Top + EffectiveHeaderHeight)
            return -1;
        float x = ContentBounds.Left;
        for (int i = 0; i < _columns.Count; i++)
        {
            if (!_columns[i].IsVisible) continue;
            x += _columnWidths[i];
            if (MathF.Abs(point.X - x) <= Metrics.GapSmall)
                return i;
        }
        return -1;
    }

    // ---- behavior -------------------------------------------------------------------

    public override bool Update(float deltaSeconds)
    {
        bool animating = base.Update(deltaSeconds);
        // Returns true while the scroll glides toward its target or the scrollbar fade changes,
        // which asks for more frames.
        if (_scroll.Step(deltaSeconds, Theme.Motion.GlideSpeed))
        {
            InvalidateVisual(); animating = true;
        }
        // The bar brightens while hovered or dragged and fades otherwise.
        animating |= _barFade.Step(IsHovered || _draggingBar, deltaSeconds, 14);
        return animating;
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        // Covers columns added or removed since the last resolve, without waiting for a bounds
        // change.
        if (_columnWidths.Length != _columns.Count) ResolveColumnWidths();
        if (ContentBounds.IsEmpty || _columns.Count == 0) return;
        // The body is drawn first so that the opaque header paints over rows that scroll under it.
        DrawBody(painter);
        DrawHeader(painter);
    }

    private void DrawHeader(ShadowPainter painter)
    {
        var colors = painter.Colors;
        var content = ContentBounds;
        var header = RectF.FromXYWH(content.Left, content.Top, content.Width, EffectiveHeaderHeight);
        painter.FillRect(header, colors.SurfaceMuted);
        // The half-pixel offset places the one-pixel rule inside the header's bottom edge.
        painter.HorizontalRule(header.Left, header.Right, header.Bottom - 0.5f, colors.Border);

        var headerFont = painter.Fonts.Get(TextScale.Caption, FontWeight.SemiBold);
        for (int i = 0; i < _columns.Count; i++)
        {
            if (!_columns[i].IsVisible) continue;
            var cell = HeaderRect(i);
            if (cell.Width <= 0 || cell.Right < header.Left || cell.Left > header.Right) continue;
            if (i == _hoverHeader && _columns[i].IsSortable) painter.FillRect(cell, colors.Hover);

            var textRect = RectExtensions.Deflate(cell, CellInset, 0);
            // The sort arrow takes the right end of the text area, and the text rectangle is
            // narrowed so the caption ends a small gap before it.
            if (i == _sortColumn)
            {
                float icon = MathF.Round(painter.Metrics.IconSize * 0.75f);
                var iconRect = RectF.FromXYWH(textRect.Right - icon, cell.MidY - icon / 2, icon, icon);
                painter.DrawIcon(_sortDescending ? Icon.SortDescending : Icon.SortAscending, iconRect, colors.Primary, 1.5f * painter.Metrics.Scale);
                textRect = RectF.FromLTRB(textRect.Left, textRect.Top, iconRect.Left - painter.Metrics.GapSmall, textRect.Bottom);
            }

            painter.DrawText(_columns[i].Header, textRect, headerFont,
                i == _sortColumn ? colors.Primary : colors.TextMuted, _columns[i].Alignment, VerticalAlignment.Middle, tracking: headerFont.Size * 0.2f);
            // No separator is drawn after a column that reaches the header's right edge, so there
            // is no double line against the border.
            if (cell.Right < header.Right - 0.5f)
                painter.VerticalRule(cell.Right, header.Top + painter.Metrics.GapSmall * 1.5f, header.Bottom - painter.Metrics.GapSmall * 1.5f, colors.Border);
        }
    }

    private void DrawBody(ShadowPainter painter)
    {
        var colors = painter.Colors;
        var body = BodyBounds;
        if (body.IsEmpty) return;

        // With no rows, EmptyMessage or the localized default is centered in the body, with no
        // grid or scrollbar.
        if (_rows.Count == 0)
        {
            painter.DrawText(EmptyMessage ?? Strings["shadow.control.tableEmpty"], body, painter.Fonts.Get(TextScale.Body),
                colors.TextFaint, HorizontalAlignment.Center, VerticalAlignment.Middle);
            return;
        }

        float step = EffectiveRowHeight;
        // One extra row is included on each side of the visible range, then filtered below. With a
        // scroll of 100, rows of 20 and a 200 body, rows 4 to 16 are looped over.
        int first = Math.Max(0, (int)((_scroll.Value - step) / step));
        int last = Math.Min(_rows.Count - 1, (int)((_scroll.Value + body.Height + step) / step));

        painter.PushClip(body, antialias: false);
        for (int i = first; i <= last; i++)
        {
            float y = body.Top + i * step - _scroll.Value;
            if (y + step < body.Top || y > body.Bottom) continue;
            var rowRect = RectF.FromXYWH(body.Left, y, body.Width - BarWidth, step);
            bool selected = _selected.Contains(i);
            // Background priority: selected over hovered over odd striped rows.
            if (selected) painter.FillRect(rowRect, colors.PrimarySoft);
            else if (i == _hoverRow) painter.FillRect(rowRect, colors.Hover);
            else if (AlternatingRows && (i & 1) == 1) painter.FillRect(rowRect, colors.SurfaceMuted);

            // Keyboard focus is shown only while the table itself holds focus.
            var state = new RowState(i, selected, i == _hoverRow, i == _focusedRow && IsFocused, IsEffectivelyEnabled);
            for (int c = 0; c < _columns.Count; c++)
            {
                if (!_columns[c].IsVisible) continue;
                var cell = CellRect(i, c);
                if (cell.Width <= 0 || cell.Right < body.Left || cell.Left > body.Right) continue;
                DrawCell(painter, cell, _rows[i], _columns[c], state);
                // No vertical gridline follows the last column.
                if (ShowGridLines && c < _columns.Count - 1)
                    painter.VerticalRule(cell.Right, cell.Top, cell.Bottom, colors.Divider);
            }
            if (ShowGridLines)
                painter.HorizontalRule(rowRect.Left, rowRect.Right, rowRect.Bottom, colors.Divider);
        }
        painter.PopClip();

        float barWidth = BarWidth;
        if (barWidth > 0)
        {
            var track = RectF.FromLTRB(body.Right - barWidth, body.Top, body.Right, body.Bottom);
            // The track is almost transparent when the fade is 0; the thumb keeps at least 45%
            // opacity so it stays visible.
            painter.FillRect(track, Colors.Fade(colors.SurfaceSunken, 0.35f * _barFade.Value));
            var thumb = ThumbRect(track);
            painter.FillRoundRect(RectExtensions.Deflate(thumb, 2, 1), new CornerRadius(barWidth / 2),
                Colors.Fade(_draggingBar ? colors.Primary : colors.BorderStrong, 0.45f + 0.55f * _barFade.Value));
        }
    }

    private void DrawCell(ShadowPainter painter, RectF cell, T row, TableColumn<T> column, RowState state)
    {
        // A custom painter replaces the default icon and text drawing entirely.
        if (column.CellPainter is not null)
        {
            column.CellPainter(painter, cell, row, state);
            return;
        }
        var metrics = painter.Metrics;
        var textRect = RectExtensions.Deflate(cell, CellInset, 0);
        if (column.Icon is { } iconSelector && iconSelector(row) is { } icon && icon != Icon.None)
        {
            float size = MathF.Round(metrics.IconSize * 0.875f);
            painter.DrawIcon(icon, RectF.FromXYWH(textRect.Left, cell.MidY - size / 2, size, size),
                column.IconColor?.Invoke(row) ?? painter.Colors.TextMuted);
            // The text is shifted by the full IconSize even though the icon is drawn at 7/8 of it,
            // which leaves a small extra gap.
            textRect = RectF.FromLTRB(textRect.Left + metrics.IconSize + metrics.GapSmall, textRect.Top, textRect.Right, textRect.Bottom);
        }
        var color = column.Color?.Invoke(row) ?? (IsEffectivelyEnabled ? painter.Colors.Text : painter.Colors.DisabledText);
        var font = column.Monospace
            ? painter.Fonts.Get(painter.Fonts.SizeFor(TextScale.Code), FontWeight.Normal, FontRole.Monospace)
            : painter.Fonts.Get(TextScale.Body);
        painter.DrawText(column.Text(row), textRect, font, color, column.Alignment, VerticalAlignment.Middle);
    }

    private RectF ThumbRect(RectF track)
    {
        float minimum = Metrics.ScrollBarMinThumb;
        float content = ContentHeight;
        // With a 200 track over 800 of content, the thumb is 50 tall unless the theme minimum is
        // larger.
        float ratio = content <= 0 ? 1 : Math.Clamp(track.Height / content, 0, 1);
        float height = MathF.Max(minimum, track.Height * ratio);
        float maximum = MaximumScroll;
        // At scroll 300 of a maximum of 600, progress is 0.5, so the thumb top sits (200 − 50) ×
        // 0.5 = 75 down the track.
        float progress = maximum <= 0 ? 0 : Math.Clamp(_scroll.Value / maximum, 0, 1);
        return RectF.FromXYWH(track.Left, track.Top + (track.Height - height) * progress, track.Width, height);
    }

    // ---- input ------------------------------------------------------------------------

    public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context)
    {
        // Returning false when nothing can scroll lets the caller hand the wheel to something
        // else.
        if (MaximumScroll <= 0) return false;
        float before = _scroll.Target;
        // A positive delta moves the target toward the top, and the target is clamped to the
        // scroll range.
        _scroll.Target = Math.Clamp(_scroll.Target - delta * context.Metrics.ScrollStep, 0, MaximumScroll);
        InvalidateVisual();
        // Reports whether the target actually moved, so a wheel at either end returns false.
        return MathF.Abs(_scroll.Target - before) > 0.01f;
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        if (_resizingColumn >= 0)
        {
            var column = _columns[_resizingColumn];
            // Dragging a border permanently turns the column into a Fixed one, even if it was
            // proportional.
            column.WidthMode = ColumnWidthMode.Fixed;
            // Width is the press-time width plus the pointer's travel: from 120, moving 100 left
            // clamps to the column's minimum.
            column.Width = MathF.Max(MinimumWidthOf(column), _resizeStartWidth + (point.X - _resizeStartX));
            ResolveColumnWidths();
            InvalidateVisual();
            return;
        }
        if (_draggingBar)
        {
            var body = BodyBounds;
            var track = RectF.FromLTRB(body.Right - BarWidth, body.Top, body.Right, body.Bottom);
            float travel = MathF.Max(1, track.Height - ThumbRect(track).Height);
            // Pointer travel is scaled by the scroll range over the thumb's free travel: with 150
            // of free travel and a maximum of 600, each pixel is 4 units of scroll.
            _scroll.Target = Math.Clamp(_dragOffsetStart + (point.Y - _dragStart) * (MaximumScroll / travel), 0, MaximumScroll);
            // Snapping makes the rows follow the thumb exactly instead of gliding behind it.
            _scroll.Snap(_scroll.Target);
            InvalidateVisual();
            return;
        }
        int row = RowAt(point), header = HeaderAt(point);
        // Repaint only when the hovered row or header actually changes.
        if (row == _hoverRow && header == _hoverHeader) return;
        _hoverRow = row; _hoverHeader = header;
        InvalidateVisual();
    }

    public override void OnPointerLeave(ShadowContext context)
    {
        if (_hoverRow < 0 && _hoverHeader < 0) return;
        _hoverRow = _hoverHeader = -1;
        InvalidateVisual();
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button == PointerButton.Left)
        {
            // Column borders are tested before headers, so a click close to a border starts a
            // resize instead of sorting.
            int edge = ColumnEdgeAt(point);
            if (edge >= 0)
            {
                _resizingColumn = edge;
                _resizeStartX = point.X;
                _resizeStartWidth = _columnWidths[edge];
                return;
            }
            int header = HeaderAt(point);
            if (header >= 0)
            {
                SortBy(header);
                return;
            }
            // Scrollbar track / thumb.
            var body = BodyBounds;
            float bar = BarWidth;
            // The strip is checked before row hit-testing; RowAt would reject it anyway.
            if (bar > 0 && point.X > body.Right - bar && body.Contains(point))
            {
                var track = RectF.FromLTRB(body.Right - bar, body.Top, body.Right, body.Bottom);
                var thumb = ThumbRect(track);
                if (!thumb.Contains(point))
                    _scroll.Target = Math.Clamp(_scroll.Target + (point.Y < thumb.Top ? -body.Height : body.Height), 0, MaximumScroll);
                _draggingBar = true;
                _dragStart = point.Y;
                _dragOffsetStart = _scroll.Target;
                return;
            }
        }

        int row = RowAt(point);
        if (row < 0) return;
        if (button == PointerButton.Right)
        {
            // A right-click inside an existing multi-selection keeps it, so the context menu
            // applies to the whole selection.
            if (!_selected.Contains(row)) SelectedIndex = row;
            RowContextMenu?.Invoke(_rows[row], point);
            return;
        }
        if (button != PointerButton.Left) return;

        // A double-click activates only a row that is already selected; otherwise it falls through
        // to selection.
        if (context.Input.ClickCount >= 2 && _selected.Contains(row))
        {
            RowActivated?.Invoke(_rows[row]);
            return;
        }
        // Shift replaces the selection with the run from the anchor to the clicked row; the anchor
        // stays put so repeated Shift-clicks pivot around it.
        if (SelectionMode == SelectionMode.Extended && context.Input.Shift && _rangeAnchor >= 0)
        {
            _selected.Clear();
            int from = Math.Min(_rangeAnchor, row), to = Math.Max(_rangeAnchor, row);
            for (int i = from; i <= to; i++) _selected.Add(i);
            _focusedRow = row;
            RaiseSelectionChanged();
        }
        else if (SelectionMode == SelectionMode.Extended && context.Input.CommandModifier)
        {
            // Toggles membership, and the clicked row becomes the new anchor.
            if (!_selected.Remove(row)) _selected.Add(row);
            _focusedRow = row;
            _rangeAnchor = row;
            RaiseSelectionChanged();
        }
        else if (SelectionMode != SelectionMode.None)
            SelectedIndex = row;
    }

    public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
    {
        // Any button release ends both a resize and a scrollbar drag.
        _resizingColumn = -1;
        _draggingBar = false;
    }

    public override CursorSpec CursorAt(Vector2 point)
    {
        if (_resizingColumn >= 0 || ColumnEdgeAt(point) >= 0)
            return CursorKind.SizeHorizontal;
        // Every other point shows the hand cursor, since the whole table reacts to clicks.
        return CursorKind.Hand;
    }

    /// <summary>
    /// Keyboard cursor row, or -1; it can differ from the selection after Ctrl-click.
    /// </summary>
    private int _focusedRow = -1;
    /// <summary>
    /// Start of Shift-click ranges; it moves with focus except during a Shift extension.
    /// </summary>
    private int _rangeAnchor = -1;

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        if (_rows.Count == 0) return;
        // One page is the number of whole rows that fit in the body, and at least one.
        int pageSize = Math.Max(1, (int)(BodyBounds.Height / EffectiveRowHeight));
        int next = _focusedRow;
        switch (key.Key)
        {
            case ShadowKey.Up: next = Math.Max(0, _focusedRow - 1); break;
            case ShadowKey.Down: next = Math.Min(_rows.Count - 1, _focusedRow + 1); break;
            case ShadowKey.PageUp: next = Math.Max(0, _focusedRow - pageSize); break;
            case ShadowKey.PageDown: next = Math.Min(_rows.Count - 1, _focusedRow + pageSize); break;
            case ShadowKey.Home: next = 0; break;
            case ShadowKey.End: next = _rows.Count - 1; break;
            case ShadowKey.Enter:
                if (_focusedRow >= 0 && _focusedRow < _rows.Count) RowActivated?.Invoke(_rows[_focusedRow]);
                context.Input.Consume(key.Key); return;
            // Select-all is handled only in Extended mode; otherwise the key falls to the default
            // case and is left unconsumed.
            case ShadowKey.A when key.Command && SelectionMode == SelectionMode.Extended:
                _selected.Clear();
                for (int i = 0; i < _rows.Count; i++) _selected.Add(i);
                RaiseSelectionChanged();
                context.Input.Consume(key.Key); return;
            // Keys that aren't handled return unconsumed so that other handlers can see them.
            default: return;
        }
        context.Input.Consume(key.Key);
        // Navigation replaces the selection with the single focused row; Math.Max guards against a
        // focus of -1.
        SelectedIndex = Math.Max(0, next);
        ScrollToRow(SelectedIndex);
    }

    public void ScrollToRow(int index)
    {
        var body = BodyBounds;
        float step = EffectiveRowHeight;
        float top = index * step;
        // Scrolls as little as possible. Example: rows of 20, a 200 body, target 0 and row 12 (top
        // 240): its bottom at 260 is past 200, so the target becomes 60.
        float target = top < _scroll.Target ? top
            : top + step > _scroll.Target + body.Height ? top + step - body.Height
            : _scroll.Target;
        _scroll.Target = Math.Clamp(target, 0, MaximumScroll);
        InvalidateVisual();
    }

    private void RaiseSelectionChanged()
    {
        InvalidateVisual();
        // Listeners get a copy of the indices in ascending order, not the live set.
        SelectionChanged?.Invoke(_selected.ToArray());
    }

    protected internal override void AdoptStateFrom(Widget previous)
    {
        base.AdoptStateFrom(previous);
        if (previous is DataTable<T> from)
        {
            // Scroll and sort state are carried over from a previous table of the same row type;
            // the rows, selection and focus are not.
            _scroll = from._scroll;
            _sortColumn = from._sortColumn;
            _sortDescending = from._sortDescending;
        }
    }
}
