/*
 * Keeps a list of root nodes and turns the visible part of the tree into one cached flat row list
 * that drives drawing, hit testing, scrolling and keyboard moves alike. Any structural change
 * calls Invalidate, which only marks that list stale; Flattened rebuilds it on the next use. Row
 * positions come from row index times EffectiveRowHeight minus a smoothed scroll offset, whose
 * target is clamped and stepped each Update. Selection changes go through SelectedNode, which
 * expands the node's path and raises SelectionChanged, while expansion changes go through Expand
 * and Collapse, which raise NodeExpandedChanged.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>A tree of items.</summary>
    public class TreeView<T> : Widget
    {
        /// <summary>
        /// AddRoot sets each added node's Parent to null; adding the same node twice lists it
        /// twice.
        /// </summary>
        private readonly List<TreeNode<T>> _roots = new();
        /// <summary>
        /// Rows in display order, so a row's index here is also its position on screen; it is only
        /// current while _flattenedValid is true.
        /// </summary>
        private readonly List<TreeNode<T>> _flattened = new();
        /// <summary>
        /// Scroll offset in pixels from the top of the content: Target is where scrolling is
        /// heading, Value is what is drawn and hit-tested.
        /// </summary>
        private SmoothValue _scroll;
        private TreeNode<T>? _selected;
        /// <summary>
        /// -1 means no row is hovered; IndexAt also returns -1 for points off the rows or over the
        /// bar.
        /// </summary>
        private int _hoverIndex = -1;
        private bool _flattenedValid;
        private bool _draggingBar;
        /// <summary>
        /// Pointer Y and scroll target captured when a bar press starts, so each move computes
        /// scroll from the press rather than accumulating deltas.
        /// </summary>
        private float _dragStart, _dragOffsetStart;
        /// <summary>
        /// Scrollbar emphasis, stepped toward full while hovered or dragging and read as a 0 to 1
        /// blend when drawing.
        /// </summary>
        private StateBlend _barFade;

        /// <inheritdoc/>
        protected override AccessibleRole DefaultRole => AccessibleRole.Tree;

        /// <summary>Overrides the theme's row height.</summary>
        public float RowHeight { get; set; } = float.NaN;

        /// <summary>Indentation per depth level.</summary>
        public float IndentWidth { get; set; } = 16f;

        /// <summary>Shown when the tree has no visible nodes.</summary>
        public string EmptyMessage { get; set; } = string.Empty;

        /// <summary>Root items.</summary>
        public IReadOnlyList<TreeNode<T>> Roots => _roots;

        /// <summary>Raised when the selection changes.</summary>
        public event Action<TreeNode<T>?>? SelectionChanged;

        /// <summary>Raised when a node is activated with Enter or a double click.</summary>
        public event Action<TreeNode<T>>? NodeActivated;

        /// <summary>Raised on a right click of a node.</summary>
        public event Action<TreeNode<T>, Vector2>? NodeContextMenu;

        /// <summary>Raised when a node expands or collapses.</summary>
        public event Action<TreeNode<T>, bool>? NodeExpandedChanged;

        /// <summary>Effective row height.</summary>
        public float EffectiveRowHeight => float.IsNaN(RowHeight) ? Metrics.RowHeight : RowHeight;

        /// <summary>The selected node.</summary>
        public TreeNode<T>? SelectedNode
        {
            get => _selected;
            set
            {
                // Setting the current node again does nothing, so SelectionChanged fires only on a
                // real change.
                if (ReferenceEquals(_selected, value))
                {
                    return;
                }
                _selected = value;
                // A null value clears the selection and skips path expansion; Invalidate follows
                // so the next flatten sees the expanded path.
                value?.ExpandPath();
                Invalidate();
                SelectionChanged?.Invoke(value);
            }
        }

        /// <summary>The selected node's value.</summary>
        public T? SelectedValue => _selected is null ? default : _selected.Value;

        /// <summary>Adds a root node.</summary>
        public TreeNode<T> AddRoot(TreeNode<T> node)
        {
            // The list is appended to without a duplicate check.
            _roots.Add(node);
            node.Parent = null;
            Invalidate();
            return node;
        }

        /// <summary>Adds a root node from its parts.</summary>
        public TreeNode<T> AddRoot(T value, string text, Icon icon = Icon.None)
            => AddRoot(new TreeNode<T>(value, text) { Icon = icon });

        /// <summary>Removes every root.</summary>
        public void ClearRoots()
        {
            // The field is cleared directly rather than through SelectedNode, so SelectionChanged
            // is not raised here.
            _roots.Clear();
            _selected = null;
            Invalidate();
        }

        /// <summary>Re-flattens after external changes to the tree.</summary>
        public void Invalidate()
        {
            // The rebuild is deferred: nothing is flattened until Flattened is next called by
            // drawing, input or layout.
            _flattenedValid = false;
            InvalidateVisual();
        }

        /// <summary>Expands a node.</summary>
        public void Expand(TreeNode<T> node)
        {
            // Early returns keep NodeExpandedChanged from firing when the state would not change.
            if (node.IsExpanded)
            {
                return;
            }
            node.SetExpanded(true);
            Invalidate();
            NodeExpandedChanged?.Invoke(node, true);
        }

        /// <summary>Collapses a node.</summary>
        public void Collapse(TreeNode<T> node)
        {
            if (!node.IsExpanded)
            {
                return;
            }
            node.SetExpanded(false);
            Invalidate();
            NodeExpandedChanged?.Invoke(node, false);
        }

        /// <summary>Toggles a node.</summary>
        public void Toggle(TreeNode<T> node)
        {
            if (node.IsExpanded)
            {
                Collapse(node);
            }
            else
            {
                Expand(node);
            }
        }

        /// <summary>Expands every node down to a depth.</summary>
        public void ExpandAll(int maximumDepth = 3)
        {
            // Roots count as depth 1, so the default of 3 expands roots, children and
            // grandchildren; 0 expands nothing. No NodeExpandedChanged events are raised, since
            // SetExpanded is called directly.
            foreach (TreeNode<T> root in _roots)
            {
                ExpandAll(root, 1, maximumDepth);
            }
            Invalidate();
        }

        private static void ExpandAll(TreeNode<T> node, int depth, int maximumDepth)
        {
            // Recursion stops past the limit, so deeper nodes keep whatever expansion state they
            // had.
            if (depth > maximumDepth)
            {
                return;
            }
            node.SetExpanded(true);
            foreach (TreeNode<T> child in node.Children)
            {
                ExpandAll(child, depth + 1, maximumDepth);
            }
        }

        /// <inheritdoc/>
        public override bool IsInteractive => true;

        /// <inheritdoc/>
        public override bool IsFocusable => true;

        /// <inheritdoc/>
        protected override bool IsLayoutBoundary => true;

        /// <summary>
        /// Rebuilds in place into the same list, which callers then hold; a caller keeping it
        /// across an Invalidate sees it rebuilt on the next call.
        /// </summary>
        private List<TreeNode<T>> Flattened()
        {
            if (_flattenedValid)
            {
                return _flattened;
            }
            _flattened.Clear();
            foreach (TreeNode<T> root in _roots)
            {
                _flattened.Add(root);
                // Each root is followed by what its VisibleDescendants yields, giving the
                // depth-first order in which rows are drawn.
                foreach (TreeNode<T> descendant in root.VisibleDescendants())
                {
                    _flattened.Add(descendant);
                }
            }
            _flattenedValid = true;
            return _flattened;
        }

        /// <summary>Total content height.</summary>
        private float ContentHeight => Flattened().Count * EffectiveRowHeight;

        /// <summary>
        /// For 50 rows of 24 pixels (1200) in a 300-pixel content area, scrolling ranges from 0 to
        /// 900; content that fits gives 0.
        /// </summary>
        private float MaximumScroll => MathF.Max(0f, ContentHeight - ContentBounds.Height);

        /// <summary>
        /// The bar takes width only when rows overflow; RowRect and IndexAt subtract this width
        /// from the row area.
        /// </summary>
        private float BarWidth => ContentHeight > ContentBounds.Height ? Metrics.ScrollBarWidth : 0f;

        /// <inheritdoc/>
        protected override SizeF MeasureCore(SizeF available)
        {
            // An unbounded width falls back to 240; an unbounded height to the content height
            // capped at 12 rows. The result is then floored at 140 wide and one row high.
            float width = float.IsFinite(available.Width) ? available.Width - Padding.Horizontal : 240f;
            float height = float.IsFinite(available.Height) ? available.Height - Padding.Vertical : MathF.Min(ContentHeight, EffectiveRowHeight * 12f);
            return new SizeF(MathF.Max(140f, width) + Padding.Horizontal, MathF.Max(EffectiveRowHeight, height) + Padding.Vertical);
        }

        private RectF RowRect(int index)
        {
            RectF content = ContentBounds;
            float rowHeight = EffectiveRowHeight;
            // Row top is content top plus index times row height minus scroll: with 24-pixel rows
            // and scroll 30, row 2 starts 18 pixels below the content top.
            return RectF.FromXYWH(content.Left, content.Top + index * rowHeight - _scroll.Value, MathF.Max(0f, content.Width - BarWidth), rowHeight);
        }

        private int IndexAt(Vector2 point)
        {
            RectF content = ContentBounds;
            if (!content.Contains(point))
            {
                return -1;
            }
            // Points over the scrollbar hit no row, so the bar never selects or hovers rows.
            if (BarWidth > 0f && point.X > content.Right - BarWidth)
            {
                return -1;
            }
            // With 24-pixel rows, a point 100 pixels below the content top at scroll 30 gives 130
            // / 24 = row 5.
            int index = (int)((point.Y - content.Top + _scroll.Value) / EffectiveRowHeight);
            return index < 0 || index >= Flattened().Count ? -1 : index;
        }

        /// <inheritdoc/>
        public override bool Update(float deltaSeconds)
        {
            bool activity = base.Update(deltaSeconds);
            // Rows or size may have shrunk since the target was set, so keep it in range.
            float clampedTarget = Math.Clamp(_scroll.Target, 0f, MaximumScroll);
            if (clampedTarget != _scroll.Target)
            {
                _scroll.Target = clampedTarget;
                activity = true;
            }
            // Step reports true while the value is still moving toward Target, which keeps frames
            // coming until the glide settles.
            if (_scroll.Step(deltaSeconds, Theme.Motion.GlideSpeed))
            {
                InvalidateVisual();
                activity = true;
            }
            // 14 is the fade rate passed to the blend; the result joins the activity flag so the
            // fade also requests frames.
            activity |= _barFade.Step(IsHovered || _draggingBar, deltaSeconds, 14f);
            return activity;
        }

        /// <inheritdoc/>
        protected override void DrawCore(ShadowPainter painter)
        {
            RectF content = ContentBounds;
            if (content.IsEmpty)
            {
                return;
            }
            List<TreeNode<T>> rows = Flattened();
            if (rows.Count == 0)
            {
                if (EmptyMessage.Length > 0)
                {
                    painter.DrawText(EmptyMessage, content, painter.Fonts.Get(TextScale.Body), painter.Colors.TextFaint, HorizontalAlignment.Center, VerticalAlignment.Middle);
                }
                return;
            }
            float rowHeight = EffectiveRowHeight;
            // Only rows near the viewport are drawn, with one row of margin each way: scroll 100,
            // 24-pixel rows and 300 pixels of height give rows 3 through 17.
            int first = Math.Max(0, (int)((_scroll.Value - rowHeight) / rowHeight));
            int last = Math.Min(rows.Count - 1, (int)((_scroll.Value + content.Height + rowHeight) / rowHeight));
            painter.PushClip(content);
            for (int index = first; index <= last; index++)
            {
                RectF row = RowRect(index);
                // Rows in the margin that lie fully outside the content are skipped; the clip
                // handles the partly visible ones.
                if (row.Bottom < content.Top || row.Top > content.Bottom)
                {
                    continue;
                }
                DrawRow(painter, row, rows[index], index);
            }
            painter.PopClip();
        }

        private void DrawRow(ShadowPainter painter, RectF row, TreeNode<T> node, int index)
        {
            Palette colors = painter.Colors;
            bool selected = ReferenceEquals(node, _selected);
            bool hovered = index == _hoverIndex;
            if (selected)
            {
                // Selection takes precedence over hover, and both fills are inset 2 by 1 pixels so
                // adjacent highlights don't touch.
                painter.FillRoundRect(row.Deflate(2f, 1f), new CornerRadius(painter.Metrics.RadiusSmall), colors.PrimarySoft);
            }
            else if (hovered)
            {
                painter.FillRoundRect(row.Deflate(2f, 1f), new CornerRadius(painter.Metrics.RadiusSmall), colors.Hover);
            }

            // Indentation: at depth 2 with the default 16-pixel indent, the chevron starts 38
            // pixels into the row.
            float x = 6f + node.Depth * IndentWidth;
            RectF toggle = RectF.FromXYWH(row.Left + x, row.MidY - 7f, 14f, 14f);
            if (node.HasChildren)
            {
                painter.Save();
                // Translating to the chevron's centre, rotating, and translating back turns it in
                // place, pointing down when expanded; Save and Restore undo the transform for the
                // rest of the row.
                painter.Canvas.Translate(toggle.MidX, toggle.MidY);
                painter.Canvas.RotateDegrees(node.IsExpanded ? 90f : 0f);
                painter.Canvas.Translate(-toggle.MidX, -toggle.MidY);
                painter.DrawIcon(Icon.ChevronRight, toggle, colors.TextMuted, 1.5f);
                painter.Restore();
            }
            RectF content = RectF.FromLTRB(toggle.Right + 4f, row.Top, row.Right - 8f, row.Bottom);
            // ExpandedIcon replaces Icon only while expanded and only if one is set.
            Icon shown = node.IsExpanded && node.ExpandedIcon != Icon.None ? node.ExpandedIcon : node.Icon;
            if (shown != Icon.None)
            {
                // A node's own IconColor wins; otherwise selected rows tint the icon with the
                // primary color.
                ColorElement iconColor = node.IconColor ?? (selected ? colors.Primary : colors.TextMuted);
                painter.DrawIcon(shown, RectF.FromXYWH(content.Left, row.MidY - 8f, 16f, 16f), iconColor);
                // The text area moves right past the 16-pixel icon plus a 6-pixel gap.
                content = RectF.FromLTRB(content.Left + 22f, content.Top, content.Right, content.Bottom);
            }
            if (node.Detail.Length > 0)
            {
                Font detailFont = painter.Fonts.Get(TextScale.Caption);
                // Detail text is measured and drawn flush right, and the main text area then
                // shrinks by that width plus a 10-pixel gap.
                float width = painter.Fonts.MeasureWidth(node.Detail, detailFont);
                painter.DrawText(node.Detail, RectF.FromLTRB(content.Right - width, content.Top, content.Right, content.Bottom), detailFont, colors.TextMuted, HorizontalAlignment.Right, VerticalAlignment.Middle);
                content = RectF.FromLTRB(content.Left, content.Top, content.Right - width - 10f, content.Bottom);
            }
            painter.DrawText(
                node.Text,
                content,
                painter.Fonts.Get(TextScale.Body, selected ? FontWeight.Medium : FontWeight.Normal),
                node.IsEnabled ? colors.Text : colors.DisabledText,
                HorizontalAlignment.Left,
                VerticalAlignment.Middle);
        }

        /// <inheritdoc/>
        protected override void DrawAfterChildren(ShadowPainter painter)
        {
            // No bar is drawn when the rows fit.
            float width = BarWidth;
            if (width <= 0f)
            {
                return;
            }
            RectF content = ContentBounds;
            RectF track = RectF.FromLTRB(content.Right - width, content.Top, content.Right, content.Bottom);
            // The track's opacity goes from 0 to 0.35 as the fade blends in.
            painter.FillRect(track, Colors.Fade(painter.Colors.SurfaceSunken, 0.35f * _barFade.Value));
            RectF thumb = ThumbRect(track);
            // The thumb stays at least 45% opaque and reaches full opacity at full fade; while
            // dragging it takes the primary color.
            painter.FillRoundRect(
                thumb.Deflate(2f, 1f),
                new CornerRadius(width * 0.5f),
                Colors.Fade(_draggingBar ? painter.Colors.Primary : painter.Colors.BorderStrong, 0.45f + (0.55f * _barFade.Value)));
        }

        private RectF ThumbRect(RectF track)
        {
            float minimum = Metrics.ScrollBarMinThumb;
            float viewport = ContentHeight;
            // Thumb size follows the visible share: a 300-pixel track over 1200 pixels of rows
            // gives 0.25, a 75-pixel thumb, never less than ScrollBarMinThumb.
            float fraction = viewport <= 0f ? 1f : Math.Clamp(track.Height / viewport, 0f, 1f);
            float thumbHeight = MathF.Max(minimum, track.Height * fraction);
            float maximum = MaximumScroll;
            // Progress places the thumb in the track space left over after its height: scroll 450
            // of 900 puts it halfway.
            float progress = maximum <= 0f ? 0f : Math.Clamp(_scroll.Value / maximum, 0f, 1f);
            return RectF.FromXYWH(track.Left, track.Top + ((track.Height - thumbHeight) * progress), track.Width, thumbHeight);
        }

        /// <inheritdoc/>
        public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context)
        {
            // With nothing to scroll, the wheel is reported as unhandled.
            if (MaximumScroll <= 0f)
            {
                return false;
            }
            float previous = _scroll.Target;
            // A positive delta lowers the target, moving the view toward the first row.
            _scroll.Target = Math.Clamp(_scroll.Target - (delta * context.Metrics.ScrollStep), 0f, MaximumScroll);
            InvalidateVisual();
            // Reports handled only if the target actually moved, so the wheel at either end
            // returns false.
            return MathF.Abs(_scroll.Target - previous) > 0.01f;
        }

        /// <inheritdoc/>
        public override void OnPointerMove(Vector2 point, ShadowContext context)
        {
            if (_draggingBar)
            {
                RectF content = ContentBounds;
                RectF track = RectF.FromLTRB(content.Right - BarWidth, content.Top, content.Right, content.Bottom);
                // Maps thumb travel to scroll range: with 225 pixels of free track and a maximum
                // of 900, each pixel dragged scrolls 4; the floor of 1 avoids dividing by zero.
                float grab = MathF.Max(1f, track.Height - ThumbRect(track).Height);
                _scroll.Target = Math.Clamp(_dragOffsetStart + ((point.Y - _dragStart) * (MaximumScroll / grab)), 0f, MaximumScroll);
                // Snapping makes the drawn offset follow the thumb at once, with no glide.
                _scroll.Snap(_scroll.Target);
                InvalidateVisual();
                return;
            }
            int index = IndexAt(point);
            if (index == _hoverIndex)
            {
                return;
            }
            _hoverIndex = index;
            InvalidateVisual();
        }

        /// <inheritdoc/>
        public override void OnPointerLeave(ShadowContext context)
        {
            if (_hoverIndex < 0)
            {
                return;
            }
            _hoverIndex = -1;
            InvalidateVisual();
        }

        /// <inheritdoc/>
        public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
        {
            RectF content = ContentBounds;
            float barWidth = BarWidth;
            // A left press on the bar pages by one content height toward the click when it misses
            // the thumb, then starts a drag from the new target either way.
            if (button == PointerButton.Left && barWidth > 0f && point.X > content.Right - barWidth)
            {
                RectF track = RectF.FromLTRB(content.Right - barWidth, content.Top, content.Right, content.Bottom);
                RectF thumb = ThumbRect(track);
                if (!thumb.Contains(point))
                {
                    _scroll.Target = Math.Clamp(_scroll.Target + (point.Y < thumb.Top ? -content.Height : content.Height), 0f, MaximumScroll);
                }
                _draggingBar = true;
                _dragStart = point.Y;
                _dragOffsetStart = _scroll.Target;
                return;
            }
            int index = IndexAt(point);
            if (index < 0)
            {
                return;
            }
            var rows = Flattened();
            TreeNode<T> node = rows[index];
            // A right click selects the row before raising NodeContextMenu with the press point.
            if (button == PointerButton.Right)
            {
                SelectedNode = node;
                NodeContextMenu?.Invoke(node, point);
                return;
            }
            if (button != PointerButton.Left)
            {
                return;
            }
            RectF row = RowRect(index);
            float x = 6f + node.Depth * IndentWidth;
            // The toggle hit area is 20 pixels wide and the full row height, starting 3 pixels
            // left of the 14-pixel chevron, so it is easier to hit than the drawn icon.
            RectF toggle = RectF.FromXYWH(row.Left + x - 3f, row.Top, 20f, row.Height);
            if (node.HasChildren && toggle.Contains(point))
            {
                Toggle(node);
                return;
            }
            // A double click acts only on the already selected node, which the first click
            // selected; parents toggle and leaves raise NodeActivated.
            if (context.Input.ClickCount >= 2 && ReferenceEquals(node, _selected))
            {
                if (node.HasChildren)
                {
                    Toggle(node);
                }
                else
                {
                    NodeActivated?.Invoke(node);
                }
                return;
            }
            SelectedNode = node;
        }

        /// <inheritdoc/>
        public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
            => _draggingBar = false;

        /// <inheritdoc/>
        public override void OnKeyDown(KeyStroke key, ShadowContext context)
        {
            var rows = Flattened();
            if (rows.Count == 0)
            {
                return;
            }
            // With no selection, current is -1: Down then selects row 0 and Up clamps to row 0.
            int current = _selected is null ? -1 : rows.IndexOf(_selected);
            switch (key.Key)
            {
                case ShadowKey.Up:
                    Select(rows, Math.Max(0, current - 1));
                    break;
                case ShadowKey.Down:
                    Select(rows, Math.Min(rows.Count - 1, current + 1));
                    break;
                case ShadowKey.Home:
                    Select(rows, 0);
                    break;
                case ShadowKey.End:
                    Select(rows, rows.Count - 1);
                    break;
                case ShadowKey.Right:
                    if (_selected is not null)
                    {
                        // Right expands a collapsed parent; otherwise it steps to the next row,
                        // which is the first child when the node is expanded.
                        if (_selected.HasChildren && !_selected.IsExpanded)
                        {
                            Expand(_selected);
                        }
                        else if (current >= 0 && current + 1 < rows.Count)
                        {
                            Select(Flattened(), current + 1);
                        }
                    }
                    break;
                case ShadowKey.Left:
                    if (_selected is not null)
                    {
                        // Left collapses an expanded node; otherwise it moves to the parent,
                        // through SelectedNode and without ScrollToIndex.
                        if (_selected.IsExpanded)
                        {
                            Collapse(_selected);
                        }
                        else if (_selected.Parent is not null)
                        {
                            SelectedNode = _selected.Parent;
                        }
                    }
                    break;
                case ShadowKey.Enter:
                    if (_selected is not null)
                    {
                        NodeActivated?.Invoke(_selected);
                    }
                    break;
                case ShadowKey.Space:
                    if (_selected is not null && _selected.HasChildren)
                    {
                        Toggle(_selected);
                    }
                    break;
                // Unhandled keys return before Consume so they can be handled elsewhere.
                default:
                    return;
            }
            context.Input.Consume(key.Key);
        }

        private void Select(List<TreeNode<T>> rows, int index)
        {
            // Out-of-range indexes are ignored, leaving the selection unchanged.
            if (index < 0 || index >= rows.Count)
            {
                return;
            }
            SelectedNode = rows[index];
            ScrollToIndex(index);
        }

        private void ScrollToIndex(int index)
        {
            RectF content = ContentBounds;
            float rowHeight = EffectiveRowHeight;
            float top = index * rowHeight;
            // Scrolls just enough to show the row: with 24-pixel rows, a 300-pixel view and target
            // 0, row 15 (360 to 384) sets the target to 84; a visible row keeps the current
            // target.
            float target = top < _scroll.Target ? top : top + rowHeight > _scroll.Target + content.Height ? top + rowHeight - content.Height : _scroll.Target;
            _scroll.Target = Math.Clamp(target, 0f, MaximumScroll);
            InvalidateVisual();
        }

        /// <inheritdoc/>
        protected internal override void AdoptStateFrom(Widget previous)
        {
            // Only the scroll state is carried over from the previous instance; selection, hover
            // and drag state start fresh.
            base.AdoptStateFrom(previous);
            if (previous is TreeView<T> old)
            {
                _scroll = old._scroll;
            }
        }
    }
}
