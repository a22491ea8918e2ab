/*
 * Scrolls one child inside a clipped viewport. Measure gives each scrolling axis unbounded space
 * and records the child's size, and arrange shifts the child by the rounded current offset inside
 * a viewport that shrinks by the bar width when a bar shows. Each axis keeps a target and a
 * current value. ScrollBy, the Offset setter, the wheel, keys and thumb drags set the target, and
 * Update glides the value toward it, re-arranging while it moves. ClampTargets holds both within
 * zero and MaximumOffset after every arrange. Bars are drawn over the children, faded in while
 * hovered or dragged, and AdoptStateFrom carries the scroll position to a replacement instance.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// Virtualized viewport over one child of unbounded extent.
    ///
    /// Layout (measure): every axis that scrolls is measured with infinite space
    /// so the child reports its true extent.
    /// Layout (arrange): the child is placed at `viewport - offset` and clipped to
    /// the viewport.
    /// </summary>
    public class ScrollView : Decorator
    {
        /// <summary>
        /// Each axis holds a Target, where scrolling is heading, and a Value, which layout and
        /// drawing use; Update steps Value toward Target unless Snap is called.
        /// </summary>
        SmoothValue _offsetX, _offsetY;
        /// <summary>
        /// Holds the child's measured size, then after arrange its arranged size, which is at least
        /// the viewport on each scrolling axis; MaximumOffset and both thumb sizes read it.
        /// </summary>
        SizeF _contentSize;
        /// <summary>
        /// The rect the child is clipped to: the arranged content rect minus the width of each
        /// visible bar, and empty until the first arrange.
        /// </summary>
        RectF _viewport;
        bool _draggingVertical;
        bool _draggingHorizontal;
        /// <summary>
        /// Pointer coordinate on the drag axis at pointer down; OnPointerMove scales the distance
        /// from it into an offset added to _dragOffsetStart.
        /// </summary>
        float _dragStart;
        float _dragOffsetStart;
        /// <summary>
        /// Blends toward visible while hovered or dragging, and sets the alpha of both track and
        /// thumb.
        /// </summary>
        StateBlend _barFade;
        /// <summary>
        /// Target waiting for the next arrange, set only by ScrollIntoViewWhenArranged.
        /// </summary>
        Widget? _pendingReveal;

        protected override AccessibleRole DefaultRole => AccessibleRole.ScrollView;

        public ScrollMode HorizontalScroll { get; set; } = ScrollMode.Disabled;
        public bool SmoothScrolling { get; set; } = true;

        /// <summary>Fires when a scroll actually moves the scroll target.</summary>
        public event System.Action<Vector2>? Scrolled;

        public ScrollView(Widget? content = null) : base(content)
        {
        }

        public Widget? Content
        {
            get => Child;
            set => Child = value;
        }

        /// <summary>Vertical bar policy.</summary>
        public ScrollMode VerticalScroll { get; set; } = ScrollMode.Auto;

        /// <summary>Wheel step in logical units. Null reads `Metrics.ScrollStep`.</summary>
        public float? ScrollStep { get; set; }

        public Vector2 Offset
        {
            // Reports the animated Value, so reading it during a glide gives an in-between
            // position rather than the target.
            get => new(_offsetX.Value, _offsetY.Value);
            set
            {
                // Captured as targets so RaiseScrolledIfMoved compares the old target with the new
                // one.
                Vector2 before = new(_offsetX.Target, _offsetY.Target);
                _offsetX.Target = value.X;
                _offsetY.Target = value.Y;
                // Clamps before snapping, so setting Y to 500 when MaximumOffset.Y is 300 stores
                // 300.
                ClampTargets();
                if (!SmoothScrolling)
                {
                    _offsetX.Snap(_offsetX.Target);
                    _offsetY.Snap(_offsetY.Target);
                }
                InvalidateArrange();
                RaiseScrolledIfMoved(before);
            }
        }

        public SizeF ContentSize => _contentSize;
        public RectF Viewport => _viewport;

        /// <summary>
        /// For example, content 800 tall in a 300 tall viewport gives a maximum Y of 500, and
        /// content shorter than the viewport gives 0.
        /// </summary>
        public Vector2 MaximumOffset => new(System.MathF.Max(0, _contentSize.Width - _viewport.Width), System.MathF.Max(0, _contentSize.Height - _viewport.Height));
        /// <summary>
        /// The 0.5 tolerance keeps sub-unit overflow from counting as scrollable.
        /// </summary>
        public bool CanScrollVertically => VerticalScroll != ScrollMode.Disabled && MaximumOffset.Y > 0.5f;
        public bool CanScrollHorizontally => HorizontalScroll != ScrollMode.Disabled && MaximumOffset.X > 0.5f;
        protected override bool IsLayoutBoundary => true;
        public override bool IsInteractive => true;
        public override bool ConsumesPointer => _draggingVertical || _draggingHorizontal;

        // ---- layout ----------------------------------------------------------

        protected override SizeF MeasureCore(SizeF available)
        {
            // With no child the view measures to zero.
            if (Child == null) return SizeF.Empty;
            float barWidth = ScrollBarWidth();
            float innerW = System.MathF.Max(0f, available.Width - Padding.Horizontal);
            float innerH = System.MathF.Max(0f, available.Height - Padding.Vertical);
            // With horizontal scrolling disabled the child gets the inner width minus a bar when a
            // vertical bar would show; otherwise its width is unbounded.
            float childW = HorizontalScroll == ScrollMode.Disabled ? System.MathF.Max(0f, innerW - (ShowsVerticalBar(available) ? barWidth : 0f)) : float.PositiveInfinity;
            float childH = VerticalScroll == ScrollMode.Disabled ? innerH : float.PositiveInfinity;
            _contentSize = Child.Measure(new SizeF(childW, childH));
            // With finite space the view takes all of it; with infinite space it sizes to the
            // child, so inside an unbounded parent it grows to the content.
            float width = float.IsFinite(available.Width) ? innerW : _contentSize.Width;
            float height = float.IsFinite(available.Height) ? innerH : _contentSize.Height;
            return new SizeF(width + Padding.Horizontal, height + Padding.Vertical);
        }

        /// <summary>
        /// Reads _contentSize from the previous measure, as this pass's size is not known yet; with
        /// 400 available and 20 vertical padding, Auto shows once content exceeds 380.5.
        /// </summary>
        bool ShowsVerticalBar(SizeF available) => VerticalScroll switch
        {
            ScrollMode.Always => true,
            ScrollMode.Auto => _contentSize.Height > available.Height - Padding.Vertical + 0.5f,
            _ => false,
        };

        protected override void ArrangeCore(RectF content)
        {
            // Recorded before the child check so a childless view still has viewport geometry.
            _viewport = content;
            if (Child == null) return;
            float barWidth = ScrollBarWidth();
            // First pass: measure so scroll-bar visibility is computed, then lay out.
            MeasureChild(content, barWidth);
            // Both decisions compare the freshly measured size with the full content rect, before
            // any bar width is taken away.
            bool showV = VerticalScroll == ScrollMode.Always || (VerticalScroll == ScrollMode.Auto && _contentSize.Height > content.Height + 0.5f);
            bool showH = HorizontalScroll == ScrollMode.Always || (HorizontalScroll == ScrollMode.Auto && _contentSize.Width > content.Width + 0.5f);
            // For example, a 300 by 200 content rect with a 10 wide vertical bar only leaves a 290
            // by 200 viewport.
            _viewport = RectF.FromLTRB(content.Left, content.Top, content.Right - (showV ? barWidth : 0f), content.Bottom - (showH ? barWidth : 0f));
            // On a scrolling axis the child is at least as large as the viewport, so short content
            // still fills it; on a disabled axis it is forced to the viewport size.
            float childW = HorizontalScroll == ScrollMode.Disabled ? _viewport.Width : System.MathF.Max(_viewport.Width, _contentSize.Width);
            float childH = VerticalScroll == ScrollMode.Disabled ? _viewport.Height : System.MathF.Max(_viewport.Height, _contentSize.Height);
            _contentSize = new SizeF(childW, childH);
            // Re-clamps after the content may have shrunk, so a shortened list does not leave the
            // view scrolled past its end.
            ClampTargets();
            // Offsets are rounded so the child's origin lands on whole units while Value glides
            // through fractions.
            Child.Arrange(RectF.FromXYWH(_viewport.Left - System.MathF.Round(_offsetX.Value), _viewport.Top - System.MathF.Round(_offsetY.Value), childW, childH));
            if (_pendingReveal is { } target)
            {
                // Cleared before scrolling so the reveal runs once, even though ScrollBy can
                // request another arrange.
                _pendingReveal = null;
                ScrollIntoView(target, margin: 8f);
            }
        }

        /// <summary>
        /// Repeats the measure logic against the arranged rect; the vertical bar decision again
        /// uses the previous content size.
        /// </summary>
        void MeasureChild(RectF content, float barWidth)
        {
            if (Child == null) return;
            bool showV = VerticalScroll == ScrollMode.Always || (VerticalScroll == ScrollMode.Auto && _contentSize.Height > content.Height + 0.5f);
            float childW = HorizontalScroll == ScrollMode.Disabled ? System.MathF.Max(0f, content.Width - (showV ? barWidth : 0f)) : float.PositiveInfinity;
            float childH = VerticalScroll == ScrollMode.Disabled ? content.Height : float.PositiveInfinity;
            _contentSize = Child.Measure(new SizeF(childW, childH));
        }

        /// <summary>
        /// Falls back to 10 when the view is not attached to an App.
        /// </summary>
        float ScrollBarWidth() => App?.Theme.Metrics.ScrollBarWidth ?? 10f;

        /// <summary>
        /// Clamps Value as well as Target so a shrink takes effect at once instead of gliding back
        /// from beyond the end.
        /// </summary>
        void ClampTargets()
        {
            Vector2 maximum = MaximumOffset;
            _offsetX.Target = System.Math.Clamp(_offsetX.Target, 0f, maximum.X);
            _offsetY.Target = System.Math.Clamp(_offsetY.Target, 0f, maximum.Y);
            _offsetX.Value = System.Math.Clamp(_offsetX.Value, 0f, maximum.X);
            _offsetY.Value = System.Math.Clamp(_offsetY.Value, 0f, maximum.Y);
        }

        // ---- scrolling -------------------------------------------------------

        /// <summary>Scroll by a logical-unit delta, gliding toward the target.</summary>
        public void ScrollBy(float dx, float dy)
        {
            Vector2 maximum = MaximumOffset;
            // For example, a target Y of 480 with a maximum of 500 and dy of 40 becomes 500; a
            // further dy then returns early and raises nothing.
            float targetX = System.Math.Clamp(_offsetX.Target + dx, 0f, maximum.X);
            float targetY = System.Math.Clamp(_offsetY.Target + dy, 0f, maximum.Y);
            if (System.MathF.Abs(targetX - _offsetX.Target) < 0.01f && System.MathF.Abs(targetY - _offsetY.Target) < 0.01f) return;
            _offsetX.Target = targetX;
            _offsetY.Target = targetY;
            // Snaps when smoothing is off, motion is disabled or there is no App; otherwise Value
            // is left for Update to glide, and Update re-arranges on each step.
            if (!SmoothScrolling || App?.Theme.Motion.Enabled != true)
            {
                _offsetX.Snap(targetX);
                _offsetY.Snap(targetY);
                InvalidateArrange();
            }
            // Reports the target position, not the current animated one.
            Scrolled?.Invoke(new Vector2(targetX, targetY));
            InvalidateVisual();
        }

        /// <summary>Raises Scrolled with the target when it moved from <paramref name="before"/> by 0.01 or more in either axis, the same threshold as ScrollBy.</summary>
        private void RaiseScrolledIfMoved(Vector2 before)
        {
            if (System.MathF.Abs(_offsetX.Target - before.X) >= 0.01f || System.MathF.Abs(_offsetY.Target - before.Y) >= 0.01f)
                Scrolled?.Invoke(new Vector2(_offsetX.Target, _offsetY.Target));
        }

        /// <summary>
        /// Keeps the horizontal target and goes through the Offset setter, which clamps, snaps when
        /// needed and raises Scrolled.
        /// </summary>
        public void ScrollToTop() => Offset = new Vector2(_offsetX.Target, 0f);
        public void ScrollToBottom() => Offset = new Vector2(_offsetX.Target, MaximumOffset.Y);

        /// <summary>Scrolls the minimum amount needed to bring `target` into view.</summary>
        public void ScrollIntoView(Widget target, float margin = 8f)
        {
            // Does nothing before the first arrange or without a child; ScrollIntoViewWhenArranged
            // covers that case.
            if (Child == null || _viewport.IsEmpty) return;
            RectF bounds = target.Bounds;
            if (bounds.IsEmpty) return;
            float dx = 0f, dy = 0f;
            // Bounds are compared directly with the viewport; with a viewport from 0 to 300, a
            // target from 320 to 360 and margin 8, dy is 368 minus 300, which is 68.
            if (bounds.Top - margin < _viewport.Top) dy = bounds.Top - margin - _viewport.Top;
            else if (bounds.Bottom + margin > _viewport.Bottom) dy = bounds.Bottom + margin - _viewport.Bottom;
            if (bounds.Left - margin < _viewport.Left) dx = bounds.Left - margin - _viewport.Left;
            else if (bounds.Right + margin > _viewport.Right) dx = bounds.Right + margin - _viewport.Right;
            // When the target is taller than the viewport the top check wins, so its top edge is
            // shown.
            if (dx != 0f || dy != 0f) ScrollBy(dx, dy);
        }

        /// <summary>
        /// Scrolls `target` into view, deferring until after the next arrange when
        /// the viewport has no geometry yet (e.g. a card revealed on the same
        /// synchronous path). Calling `ScrollIntoView` directly before the first
        /// arrange is a silent no-op against an empty `Viewport`.
        /// </summary>
        public void ScrollIntoViewWhenArranged(Widget target)
        {
            System.ArgumentNullException.ThrowIfNull(target);
            // Scrolls at once when both the target and the viewport already have geometry.
            if (!target.Bounds.IsEmpty && !_viewport.IsEmpty)
            {
                ScrollIntoView(target, margin: 8f);
                return;
            }
            // Only one reveal is kept; a later call replaces an earlier one that has not run.
            _pendingReveal = target;
            InvalidateArrange();
        }

        public override bool OnScroll(float delta, float deltaHorizontal, ShadowContext context)
        {
            float step = ScrollStep ?? context.Metrics.ScrollStep;
            bool handled = false;
            // Shift turns the vertical wheel horizontal only when horizontal scrolling is
            // possible; otherwise Shift and wheel still scroll vertically.
            bool horizontal = context.Input.Shift && CanScrollHorizontally;
            if (!horizontal && delta != 0f && CanScrollVertically)
            {
                float before = _offsetY.Target;
                // Positive wheel delta moves toward the top: a delta of 1 with a step of 40
                // scrolls by minus 40.
                ScrollBy(0, -delta * step);
                // Counts as handled only if the target moved, so at either end the method returns
                // false.
                handled |= System.MathF.Abs(_offsetY.Target - before) > 0.01f;
            }
            if ((horizontal || deltaHorizontal != 0f) && CanScrollHorizontally)
            {
                float before = _offsetX.Target;
                // In Shift mode the vertical delta drives X; otherwise the horizontal wheel delta
                // does.
                ScrollBy(-(horizontal ? delta : deltaHorizontal) * step, 0);
                handled |= System.MathF.Abs(_offsetX.Target - before) > 0.01f;
            }
            return handled;
        }

        public override bool Update(float deltaSeconds)
        {
            bool changed = base.Update(deltaSeconds);
            float speed = App?.Theme.Motion.GlideSpeed ?? 18f;
            // Non-short-circuit | so both axes step every frame.
            bool moved = _offsetX.Step(deltaSeconds, speed) | _offsetY.Step(deltaSeconds, speed);
            if (moved)
            {
                // Each frame with movement re-arranges so the child follows the animated Value.
                InvalidateArrange();
                changed = true;
            }
            bool visible = IsHovered || _draggingVertical || _draggingHorizontal;
            // Fades the bars in while hovered or dragging and out otherwise, at rate 14.
            changed |= _barFade.Step(visible, deltaSeconds, 14f);
            return changed;
        }

        protected override void DrawChildren(ShadowPainter painter)
        {
            // Clipping to the viewport keeps content scrolled out of view, and content under the
            // bars, from being drawn.
            painter.PushClip(_viewport);
            base.DrawChildren(painter);
            painter.PopClip();
        }

        protected override void DrawAfterChildren(ShadowPainter painter)
        {
            // Bars are painted after the children, over the content.
            if (Bounds.IsEmpty) return;
            DrawScrollBars(painter);
        }

        void DrawScrollBars(ShadowPainter painter)
        {
            var colors = painter.Colors;
            var metrics = painter.Metrics;
            // Thumb alpha runs from 0.45 when idle to 1.0 when fully faded in; the track runs from
            // 0 to 0.35.
            float alpha = 0.45f + 0.55f * _barFade.Value;
            if (ShouldDrawVerticalBar())
            {
                RectF track = VerticalTrack();
                painter.FillRect(track, Colors.Fade(colors.SurfaceSunken, 0.35f * _barFade.Value));
                RectF thumb = VerticalThumb(track);
                painter.FillRoundRect(thumb.Deflate(2f, 1f), new CornerRadius(metrics.ScrollBarWidth * 0.5f), Colors.Fade(ThumbColor(colors, _draggingVertical), alpha));
            }
            if (ShouldDrawHorizontalBar())
            {
                RectF track = HorizontalTrack();
                painter.FillRect(track, Colors.Fade(colors.SurfaceSunken, 0.35f * _barFade.Value));
                RectF thumb = HorizontalThumb(track);
                painter.FillRoundRect(thumb.Deflate(1f, 2f), new CornerRadius(metrics.ScrollBarWidth * 0.5f), Colors.Fade(ThumbColor(colors, _draggingHorizontal), alpha));
            }
        }

        Solverex.Multimedia.Image.ColorElement ThumbColor(Palette colors, bool dragging) => dragging ? colors.Primary : colors.BorderStrong;

        /// <summary>
        /// Unlike CanScrollVertically, Always draws a bar even when nothing overflows.
        /// </summary>
        bool ShouldDrawVerticalBar() => VerticalScroll == ScrollMode.Always || (VerticalScroll == ScrollMode.Auto && MaximumOffset.Y > 0.5f);
        bool ShouldDrawHorizontalBar() => HorizontalScroll == ScrollMode.Always || (HorizontalScroll == ScrollMode.Auto && MaximumOffset.X > 0.5f);

        RectF VerticalTrack()
        {
            float barWidth = ScrollBarWidth();
            RectF area = ContentBounds;
            // The track hugs the right edge but spans only the viewport's height, so it stops
            // short of the horizontal track.
            return RectF.FromLTRB(area.Right - barWidth, _viewport.Top, area.Right, _viewport.Bottom);
        }

        RectF HorizontalTrack()
        {
            float barWidth = ScrollBarWidth();
            RectF area = ContentBounds;
            return RectF.FromLTRB(_viewport.Left, area.Bottom - barWidth, _viewport.Right, area.Bottom);
        }

        RectF VerticalThumb(RectF track)
        {
            float minThumb = App?.Theme.Metrics.ScrollBarMinThumb ?? 24f;
            // With viewport 300, content 1200 and a 300 track, ratio is 0.25 and the thumb is 75;
            // an offset of 450 out of 900 gives position 0.5 and a top 112.5 below the track's
            // top.
            float ratio = _contentSize.Height <= 0 ? 1f : System.Math.Clamp(_viewport.Height / _contentSize.Height, 0f, 1f);
            float thumbHeight = System.MathF.Max(minThumb, track.Height * ratio);
            float maximumOffset = MaximumOffset.Y;
            // Uses the animated Value, so the thumb follows a glide.
            float position = maximumOffset <= 0 ? 0f : System.Math.Clamp(_offsetY.Value / maximumOffset, 0f, 1f);
            float top = track.Top + (track.Height - thumbHeight) * position;
            return RectF.FromXYWH(track.Left, top, track.Width, thumbHeight);
        }

        RectF HorizontalThumb(RectF track)
        {
            float minThumb = App?.Theme.Metrics.ScrollBarMinThumb ?? 24f;
            float ratio = _contentSize.Width <= 0 ? 1f : System.Math.Clamp(_viewport.Width / _contentSize.Width, 0f, 1f);
            float thumbWidth = System.MathF.Max(minThumb, track.Width * ratio);
            float maximumOffset = MaximumOffset.X;
            float position = maximumOffset <= 0 ? 0f : System.Math.Clamp(_offsetX.Value / maximumOffset, 0f, 1f);
            float left = track.Left + (track.Width - thumbWidth) * position;
            return RectF.FromXYWH(left, track.Top, thumbWidth, track.Height);
        }

        // ---- drag ------------------------------------------------------------

        public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
        {
            // Only the left button pages or starts a drag.
            if (button != PointerButton.Left) return;
            if (ShouldDrawVerticalBar())
            {
                RectF track = VerticalTrack();
                if (track.Contains(point))
                {
                    RectF thumb = VerticalThumb(track);
                    if (!thumb.Contains(point))
                    {
                        // A click on the track outside the thumb pages one viewport toward the
                        // click; a drag then begins from there.
                        ScrollBy(0, point.Y < thumb.Top ? -_viewport.Height : _viewport.Height);
                        thumb = VerticalThumb(track); // ScrollBy snaps when smoothing is off.
                    }
                    _draggingVertical = true;
                    _dragStart = point.Y;
                    // The drag is relative to the target recorded here, which already includes any
                    // page just taken.
                    _dragOffsetStart = _offsetY.Target;
                    InvalidateVisual();
                    // Returning keeps a hit on the vertical track from also starting a horizontal
                    // drag.
                    return;
                }
            }
            if (ShouldDrawHorizontalBar())
            {
                RectF track = HorizontalTrack();
                if (track.Contains(point))
                {
                    RectF thumb = HorizontalThumb(track);
                    if (!thumb.Contains(point))
                    {
                        ScrollBy(point.X < thumb.Left ? -_viewport.Width : _viewport.Width, 0);
                        thumb = HorizontalThumb(track);
                    }
                    _draggingHorizontal = true;
                    _dragStart = point.X;
                    _dragOffsetStart = _offsetX.Target;
                    InvalidateVisual();
                }
            }
        }

        public override void OnPointerMove(Vector2 point, ShadowContext context)
        {
            if (_draggingVertical)
            {
                RectF track = VerticalTrack();
                float thumbHeight = VerticalThumb(track).Height;
                // The floor of 1 avoids dividing by zero when the thumb fills the track; with a
                // maximum of 900 and 225 of travel, each unit of pointer motion moves the content
                // 4 units.
                float travel = System.MathF.Max(1f, track.Height - thumbHeight);
                float contentTravel = MaximumOffset.Y / travel;
                Vector2 before = new(_offsetX.Target, _offsetY.Target);
                _offsetY.Target = System.Math.Clamp(_dragOffsetStart + (point.Y - _dragStart) * contentTravel, 0f, MaximumOffset.Y);
                // Both Target and Value move together, so SmoothScrolling has no effect during a
                // drag.
                _offsetY.Snap(_offsetY.Target); // Dragging is immediate, never gliding.
                RaiseScrolledIfMoved(before);
                InvalidateArrange();
                InvalidateVisual();
            }
            else if (_draggingHorizontal)
            {
                RectF track = HorizontalTrack();
                float thumbWidth = HorizontalThumb(track).Width;
                float travel = System.MathF.Max(1f, track.Width - thumbWidth);
                float contentTravel = MaximumOffset.X / travel;
                Vector2 before = new(_offsetX.Target, _offsetY.Target);
                _offsetX.Target = System.Math.Clamp(_dragOffsetStart + (point.X - _dragStart) * contentTravel, 0f, MaximumOffset.X);
                _offsetX.Snap(_offsetX.Target);
                RaiseScrolledIfMoved(before);
                InvalidateArrange();
                InvalidateVisual();
            }
        }

        public override void OnPointerUp(Vector2 point, PointerButton button, bool inside, ShadowContext context)
        {
            // Releases that do not end a thumb drag are ignored.
            if (!_draggingVertical && !_draggingHorizontal) return;
            _draggingVertical = false;
            _draggingHorizontal = false;
            InvalidateVisual();
        }

        public override void OnKeyDown(KeyStroke key, ShadowContext context)
        {
            float step = ScrollStep ?? context.Metrics.ScrollStep;
            switch (key.Key)
            {
                case ShadowKey.PageUp:
                    ScrollBy(0, -_viewport.Height);
                    break;
                case ShadowKey.PageDown:
                    ScrollBy(0, _viewport.Height);
                    break;
                // Home and End act only with Control; plain Home and End fall to the default case.
                case ShadowKey.Home when key.Control:
                    ScrollToTop();
                    break;
                case ShadowKey.End when key.Control:
                    ScrollToBottom();
                    break;
                case ShadowKey.Up:
                    ScrollBy(0, -step);
                    break;
                case ShadowKey.Down:
                    ScrollBy(0, step);
                    break;
                default:
                    // Unhandled keys return before Consume, so they stay available to others.
                    return;
            }
            // Handled keys are consumed even when the view is already at the end and nothing
            // moved.
            context.Input.Consume(key.Key);
        }

        protected internal override void AdoptStateFrom(Widget previous)
        {
            base.AdoptStateFrom(previous);
            // Carries offsets, content size and viewport across so the scroll position survives
            // and ScrollIntoView works before a new arrange; drag flags, the fade and any pending
            // reveal start afresh.
            if (previous is ScrollView view)
            {
                _offsetX = view._offsetX;
                _offsetY = view._offsetY;
                _contentSize = view._contentSize;
                _viewport = view._viewport;
            }
        }
    }
}
