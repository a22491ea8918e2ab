namespace Solverex.Graphics.ShadowGUI {
    using System;
    using Solverex.Graphics.Canvas.Primitives;
    using Solverex.Multimedia.Image;

    /// <summary>
    /// An overlay that hosts a widget tree — a popup menu, combo-box list or
    /// dialog — over <see cref="Widget"/>'s input, hover, focus and animation
    /// machinery. Subclasses supply the widget tree and the chrome around it.
    /// </summary>
    public abstract class WidgetOverlay : Overlay {
        private Widget? _content;
        private readonly WidgetInputRouter _router = new WidgetInputRouter();
        private StateBlend _appear;

        internal override WidgetInputRouter? Router => _router;

        public Widget? Content {
            get => _content;
            protected set {
                // Re-assigning the same widget is a no-op, so it keeps its App.
                if (ReferenceEquals(_content, value)) {
                    return;
                }

                // The outgoing content loses its App, so it no longer paints with this overlay's
                // theme.
                if (_content is not null) {
                    _content.App = null;
                }

                _content = value;
                _router.Root = value;

                // Before opening, App is null; OnOpen assigns it to the content later.
                if (_content is not null && App is not null) {
                    _content.App = App;
                }
            }
        }

        /// <summary>The control that currently holds focus inside the overlay.</summary>
        public Widget? FocusedControl => _router.Focused;

        /// <summary>How the overlay is positioned against its anchor.</summary>
        public PopupPlacement Placement { get; set; } = PopupPlacement.Center;

        /// <summary>The rect the overlay is attached to (ignored for modals).</summary>
        public RectF Anchor { get; set; }

        /// <summary>Distance between anchor and overlay.</summary>
        public float AnchorGap { get; set; } = 4f;

        /// <summary>
        /// Upper bound on the extent the content is offered. Defaults to
        /// unbounded; the content is still kept within the surface.
        /// </summary>
        public SizeF MaximumSize { get; set; } = new SizeF(float.PositiveInfinity, float.PositiveInfinity);

        /// <summary>Outside clicks close a non-modal overlay.</summary>
        public bool CloseOnClickOutside { get; set; } = true;

        /// <summary>Escape closes an overlay.</summary>
        public bool CloseOnEscape { get; set; } = true;

        /// <summary>
        /// The shadow under the chrome; left unset, the theme's popup or modal
        /// shadow is used once the overlay opens.
        /// </summary>
        public ShadowSpec Shadow { get; set; }

        /// <summary>How far the open animation has run, from 0 to 1.</summary>
        protected float AppearAmount => _appear.Value;

        /// <summary>Fires once the overlay is closed.</summary>
        public event Action? Closed;

        public override void OnOpen(ShadowContext context) {
            if (_content is not null) {
                _content.App = App;
            }

            // A zero or negative strength counts as unset and is replaced by the theme shadow,
            // which must happen before ContentBounds is used.
            Shadow = Shadow.Strength <= 0f ? (IsModal ? context.Metrics.ShadowModal : context.Metrics.ShadowPopup) : Shadow;

            // With motion disabled, the overlay appears fully opaque from its first frame.
            if (!context.Theme.Motion.Enabled) {
                _appear.Snap(true);
            }
        }

        public override void OnClose(ShadowContext context) {
            // Interaction state is cleared before Closed fires, so listeners see a quiet router.
            _router.ClearInteraction();

            if (_content is not null) {
                _content.App = null;
            }

            Closed?.Invoke();
        }

        protected override void LayoutCore(RectF area, ShadowContext context) {
            if (_content is null) {
                return;
            }

            // Keeps 8 units of margin on each side of the surface: for example, an 800-wide area
            // offers at most 784 of width.
            SizeF available = new SizeF(MathF.Min(MaximumSize.Width, area.Width - 16f),
                MathF.Min(MaximumSize.Height, area.Height - 16f));
            SizeF desired = _content.Measure(available);
            float width = MathF.Min(desired.Width, available.Width);
            float height = MathF.Min(desired.Height, available.Height);
            // Content is clamped to what was offered, even if it asked for more.
            RectF bounds = Place(area, new SizeF(width, height));
            Bounds = bounds;
            _content.Arrange(bounds);
        }

        /// <summary>Position of the overlay's bounds inside <paramref name="area"/>.</summary>
        protected virtual RectF Place(RectF area, SizeF size) {
            // Flipping tests and the final clamp use the area less an 8-unit margin, while Center
            // uses the full area.
            RectF safe = area.Deflate(8f);
            float x;
            float y;

            switch (Placement) {
                case PopupPlacement.Center:
                    x = area.MidX - size.Width * 0.5f;
                    y = area.MidY - size.Height * 0.5f;
                    break;
                case PopupPlacement.Above:
                    x = Anchor.Left;
                    y = Anchor.Top - size.Height - AnchorGap;

                    // Flips below the anchor only when it would clip at the top and fits below;
                    // otherwise it stays above and is clamped.
                    if (y < safe.Top && Anchor.Bottom + AnchorGap + size.Height <= safe.Bottom) {
                        y = Anchor.Bottom + AnchorGap;
                    }

                    break;
                case PopupPlacement.Right:
                    x = Anchor.Right + AnchorGap;
                    y = Anchor.Top;

                    if (x + size.Width > safe.Right && Anchor.Left - AnchorGap - size.Width >= safe.Left) {
                        x = Anchor.Left - AnchorGap - size.Width;
                    }

                    break;
                case PopupPlacement.Left:
                    x = Anchor.Left - AnchorGap - size.Width;
                    y = Anchor.Top;

                    if (x < safe.Left && Anchor.Right + AnchorGap + size.Width <= safe.Right) {
                        x = Anchor.Right + AnchorGap;
                    }

                    break;
                case PopupPlacement.AtPoint:
                    x = Anchor.Left;
                    y = Anchor.Top;
                    break;
                default: // Below
                    x = Anchor.Left;
                    y = Anchor.Bottom + AnchorGap;

                    // Flips above only if the menu fits there; otherwise ConstrainWithin pushes it
                    // back inside.
                    if (y + size.Height > safe.Bottom && Anchor.Top - AnchorGap - size.Height >= safe.Top) {
                        y = Anchor.Top - AnchorGap - size.Height;
                    }

                    break;
            }

            // Clamping runs after any flip, so an overlay larger than the safe area can still
            // overlap its anchor.
            return RectF.FromXYWH(x, y, size.Width, size.Height).ConstrainWithin(safe).SnapToPixels();
        }

        /// <summary>
        /// The chrome's damage extent: the bounds inflated by the shadow's blur
        /// reach, its vertical offset and spread, plus a little rasterization
        /// slack. Only meaningful once OnOpen has resolved the Shadow.
        /// </summary>
        protected virtual RectF ContentBounds {
            get {
                RectF chrome = Bounds;
                // For example, blur 8, offset 4 and spread 0 inflate the bounds by 12 + 4 + 0 + 4
                // = 20 on every side.
                return chrome.Inflate(Shadow.Blur * 1.5f + MathF.Abs(Shadow.OffsetY) + Shadow.Spread + 4f);
            }
        }

        public override bool Update(float deltaSeconds, ShadowContext context) {
            bool moving = _appear.Step(true, deltaSeconds, StateBlend.SpeedForSeconds(context.Theme.Motion.PopupSeconds));

            if (moving) {
                Invalidate();
            }

            // The value reports whether the router is still animating, despite the local name;
            // either source keeps frames coming.
            bool steady = _router.Update(deltaSeconds);
            return moving || steady;
        }

        public override void Draw(ShadowPainter painter, ShadowContext context) {
            // The scrim is drawn even with no content, so an empty modal still dims the screen.
            if (IsModal) {
                DrawScrim(painter, context);
            }

            if (_content is null || Bounds.IsEmpty) {
                return;
            }

            float alpha = _appear.Value;
            // The opacity layer covers the shadow as well as the bounds, so the whole chrome fades
            // together.
            painter.PushOpacity(alpha, ContentBounds);
            DrawChrome(painter, context);
            _content.Draw(painter);
            painter.PopOpacity();
        }

        protected virtual void DrawScrim(ShadowPainter painter, ShadowContext context) {
            painter.FillRect(SurfaceArea, Colors.Fade(context.Colors.Scrim, _appear.Value));
        }

        protected virtual void DrawChrome(ShadowPainter painter, ShadowContext context) {
            CornerRadius radius = new CornerRadius(context.Metrics.RadiusLarge);
            painter.DrawShadow(Bounds, radius, Shadow, null, false);
            painter.FillRoundRect(Bounds, radius, context.Colors.SurfaceRaised);
            painter.StrokeRoundRect(Bounds, radius, context.Colors.Border, context.Metrics.BorderWidth);
        }

        public override bool RouteInput(ShadowContext context) {
            InputState input = context.Input;

            if (CloseOnEscape && input.KeyPressed(ShadowKey.Escape)) {
                input.Consume(ShadowKey.Escape);
                Close();
                return true;
            }

            bool overlaySurface = Bounds.Contains(input.PointerPosition);

            // Escape is handled first, so it closes the overlay even while the pointer is outside.
            if (CloseOnClickOutside && !overlaySurface && !IsModal) {
                // A press outside closes a non-modal overlay; the press passes
                // through to whatever lies beneath.
                if (input.PointerPressed(PointerButton.Left) || input.PointerPressed(PointerButton.Right)) {
                    Close();

                    if (Anchor.Contains(input.PointerPosition)) {
                        // A press on the anchor is consumed so the opener does
                        // not react to the same press a second time.
                        input.ConsumePointer();
                    }

                    // Returning false lets the screen's router handle the same press.
                    return false;
                }
            }

            // For a modal, an outside press closes it only when the subclass opts in through
            // CloseOnScrimClick.
            if (CloseOnClickOutside && IsModal && !overlaySurface && input.PointerPressed(PointerButton.Left) && CloseOnScrimClick) {
                Close();
                return true;
            }

            // A modal routes pointer input as though it covered the whole surface, so nothing
            // beneath reacts.
            _router.RoutePointer(context, overlaySurface || IsModal);
            _router.RouteKeyboard(context);

            if (overlaySurface) {
                input.ConsumePointer();
            }

            // A modal consumes the frame even for outside input, blocking everything beneath it.
            return overlaySurface || IsModal;
        }

        /// <summary>Modal overlays close when the scrim itself is clicked.</summary>
        protected virtual bool CloseOnScrimClick => false;

        protected void FocusFirstControl(ShadowContext context) => _router.FocusFirst(context);

        protected void FocusControl(Widget widget, ShadowContext context) => _router.Focus(widget, context);

        public override AccessibleNode? Describe(bool includePresentational = false) {
            AccessibleNode? content = Accessibility.Describe(Content, includePresentational);
            // The overlay wraps its content in one node, with no children when there is no
            // content.
            return new AccessibleNode(OverlayRole, OverlayName, null, AccessibleState.None, Bounds,
                GetType().Name, null, content is null ? Array.Empty<AccessibleNode>() : new[] { content });
        }

        protected virtual AccessibleRole OverlayRole => IsModal ? AccessibleRole.Dialog : AccessibleRole.Group;
        protected virtual string? OverlayName => null;
    }
}
