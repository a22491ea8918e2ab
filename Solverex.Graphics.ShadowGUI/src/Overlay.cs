namespace Solverex.Graphics.ShadowGUI {
    using Solverex.Graphics.Canvas.Primitives;

    /// <summary>
    /// Something drawn after — and above — a screen's widget tree: a popup
    /// menu, combo-box list, tooltip, or modal dialog. Overlays are a stack:
    /// the newest is topmost, receives input first, and is drawn last; a modal
    /// one stops everything beneath it from receiving input. Position is
    /// absolute, because an overlay is rarely near its anchor's own parent.
    /// The base class is bare (see <see cref="TooltipOverlay"/>); popups and
    /// dialogs derive from <see cref="WidgetOverlay"/>, which hosts a widget
    /// tree of its own.
    /// </summary>
    public abstract class Overlay {
        /// <summary>Paints the overlay.</summary>
        public abstract void Draw(ShadowPainter painter, ShadowContext context);

        /// <summary>
        /// Routes this frame's input; returns whether the overlay consumed it
        /// (stopping the screen's own router).
        /// </summary>
        public abstract bool RouteInput(ShadowContext context);

        /// <summary>The screen hosting this overlay, or null once closed.</summary>
        public Screen? Screen { get; internal set; }

        /// <summary>
        /// The application whose theme and localization paint this overlay,
        /// assigned when it opens — a screen of a different application must
        /// never see its colors or strings.
        /// </summary>
        public ShadowApplication? App { get; internal set; }

        /// <summary>
        /// A modal overlay owns a full-screen area (<see cref="SurfaceArea"/>):
        /// it may dim the scene, and everything beneath it ignores input until
        /// it closes (see <see cref="RouteInput"/>). A non-modal one floats at
        /// its own <see cref="Bounds"/>.
        /// </summary>
        public virtual bool IsModal => false;

        /// <summary>The area last handed to <see cref="Layout"/>.</summary>
        protected RectF SurfaceArea { get; private set; }

        /// <summary>
        /// The rect an overlay repaints when it changes — what is damaged
        /// whenever the overlay invalidates itself. A modal one owns the whole
        /// surface: it dims everything beneath it, so a change to any part of
        /// it repaints the whole area. A non-modal one repaints its own bounds
        /// plus a shadow margin.
        /// </summary>
        public virtual RectF DamageBounds => IsModal ? SurfaceArea : Bounds.Inflate(32f);

        /// <summary>The overlay's own area, valid after Layout — the chrome's extent.</summary>
        public virtual RectF Bounds { get; protected set; }

        /// <summary>Called when the overlay opens.</summary>
        public virtual void OnOpen(ShadowContext context) {
        }

        /// <summary>
        /// Called when the overlay closes.
        /// </summary>
        public virtual void OnClose(ShadowContext context) {
        }

        /// <summary>
        /// Advances the overlay's own animation; returns true while in motion.
        /// </summary>
        public virtual bool Update(float deltaSeconds, ShadowContext context) {
            return false;
        }

        /// <summary>
        /// Records the surface area and fixes the overlay's geometry within it.
        /// </summary>
        public void Layout(RectF area, ShadowContext context) {
            // Stored before LayoutCore runs, so subclasses and DamageBounds for a modal overlay
            // see the current area.
            SurfaceArea = area;
            LayoutCore(area, context);
        }

        /// <summary>
        /// The bare overlay has no geometry to compute; Bounds stays as it was.
        /// </summary>
        protected virtual void LayoutCore(RectF area, ShadowContext context) {
        }

        /// <summary>Closes this overlay.</summary>
        public void Close() => this.Screen?.CloseOverlay(this);

        /// <summary>
        /// The overlay's input router, when it hosts one — widget overlays do,
        /// the bare base does not.
        /// </summary>
        internal virtual WidgetInputRouter? Router => null;

        /// <summary>
        /// The overlay as an accessibility node; widget-hosting overlays
        /// forward to their content, so a focused overlay control is
        /// enumerated the same way a widget on the screen is.
        /// </summary>
        public virtual AccessibleNode? Describe(bool includePresentational = false) => null;

        /// <summary>Marks the overlay's damage bounds for repaint.</summary>
        protected void Invalidate() => App?.Damage(DamageBounds);

        /// <summary>Localized text for chrome the overlay paints itself.</summary>
        protected Localization Strings => App?.Localization ?? Localization.Shared;

        /// <summary>
        /// Drops both back-references so a closed overlay no longer reaches the screen or the
        /// application's theme.
        /// </summary>
        internal void Detach() {
            this.Screen = null;
            App = null;
        }
    }
}
