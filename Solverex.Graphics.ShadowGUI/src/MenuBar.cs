namespace Solverex.Graphics.ShadowGUI {
    using System;
    using System.Collections.Generic;
    using System.Globalization;
    using System.Linq;
    using System.Numerics;
    using Solverex.Graphics.Canvas.Primitives;
    using Solverex.Graphics.Canvas.Text;
    using Solverex.Multimedia.Image;

    /// <summary>
    /// The classic menu bar: a row of titles at the top of the window, each
    /// opening a dropdown of menu rows. While one menu is open, hovering
    /// another title swaps to it.
    /// </summary>
    public class MenuBar : Widget {
        /// <summary>
        /// Setting the same value again skips the measure pass; NaN means unset, but
        /// NaN.Equals(NaN) is true, so resetting to NaN from NaN is also a no-op.
        /// </summary>
        public float BarHeight {
            get { return _barHeight; }
            set {
                if (_barHeight.Equals(value)) {
                    return;
                }

                _barHeight = value;
                InvalidateMeasure();
            }
        }

        /// <summary>
        /// Titles are not checked for uniqueness; with duplicates, SetItems and ItemsOf only ever
        /// reach the first match. Returns the bar so calls can be chained.
        /// </summary>
        public MenuBar Add(string title, params MenuItem[] items) {
            _menus.Add((title, items.ToList()));
            InvalidateMeasure();
            return this;
        }

        /// <summary>
        /// Replace a menu's rows in place — for dropdowns whose contents change
        /// over the app's life.
        /// </summary>
        public void SetItems(string title, IEnumerable<MenuItem> items) {
            // Matches the first menu with this title; an unknown title changes nothing. An open
            // dropdown keeps the rows it was built with until it is reopened.
            for (int index = 0; index < _menus.Count; index++) {
                if (_menus[index].Title != title) {
                    continue;
                }

                _menus[index] = (title, items.ToList());
                return;
            }
        }

        /// <summary>
        /// Maps a stored title to the text shown and described; the raw title stays the lookup key
        /// for SetItems and ItemsOf.
        /// </summary>
        public Func<string, string>? TitleText { get; set; }

        private string Display(string title) {
            return TitleText is null ? title : TitleText(title);
        }

        public override bool IsInteractive => true;
        public override bool IsFocusable => false;

        protected override AccessibleRole DefaultRole => AccessibleRole.MenuBar;

        protected override SizeF MeasureCore(SizeF available) {
            return new SizeF(available.Width, EffectiveBarHeight);
        }

        /// <summary>
        /// The height the bar actually takes: set explicitly, or the control
        /// height less a small margin.
        /// </summary>
        public float EffectiveBarHeight {
            get {
                if (!float.IsNaN(_barHeight)) {
                    return _barHeight;
                }

                // Unset height: for example, at scale 1.5 with a control height of 36, this gives
                // 36 - round(3) = 33.
                return Metrics.ControlHeight - MathF.Round(2f * Metrics.Scale);
            }
        }

        /// <summary>
        /// How the open dropdowns are drawn, or null for the host's default
        /// metrics.
        /// </summary>
        public MenuMetrics? ItemMetrics { get; set; }

        /// <summary>
        /// Title rects are rebuilt from scratch each arrange, so their indexes line up with _menus
        /// only after arranging; drawing and description guard against a shorter list.
        /// </summary>
        protected override void ArrangeCore(RectF content) {
            _titleRects.Clear();

            Font font = Fonts.Get(TextScale.Body);
            float scale = Metrics.Scale;
            float inset = MathF.Round(3f * scale);
            float x = content.Left + MathF.Round(4f * scale);

            foreach ((string title, List<MenuItem> _) in _menus) {
                // Each title is as wide as its displayed text plus padding and a small gap on both
                // sides; titles are packed left to right with no gap between them.
                float width = Fonts.MeasureWidth(Display(title), font) + Metrics.PaddingX + Metrics.GapSmall * 2f;
                _titleRects.Add(RectF.FromXYWH(x, content.Top + inset, width, content.Height - inset * 2f));
                x += width;
            }
        }

        /// <summary>
        /// Each menu title is described as a menu node; the open one is expanded.
        /// </summary>
        protected internal override void DescribeContent(IList<AccessibleNode> into) {
            for (int index = 0; index < _menus.Count; index++) {
                AccessibleState state = index == _openIndex ? AccessibleState.Expanded : AccessibleState.None;
                // A menu added since the last arrange has no rect yet and is described with empty
                // bounds.
                RectF bounds = index < _titleRects.Count ? RectToSurface(_titleRects[index]) : RectF.Empty;
                into.Add(new AccessibleNode(AccessibleRole.Menu, Display(_menus[index].Title),
                    _menus[index].Items.Count.ToString(CultureInfo.InvariantCulture) + " items", state, bounds,
                    "MenuBar", null, Array.Empty<AccessibleNode>()));
            }
        }

        protected override void DrawCore(ShadowPainter painter) {
            Palette colors = painter.Colors;
            painter.FillRect(Bounds, colors.Surface);
            painter.HorizontalRule(Bounds.Left, Bounds.Right, Bounds.Bottom - 0.5f, colors.Border, 1f);

            Font font = painter.Fonts.Get(TextScale.Body);

            // Bounded by both lists because a menu added after the last arrange has no rect to
            // draw in.
            for (int index = 0; index < _titleRects.Count && index < _menus.Count; index++) {
                RectF title = _titleRects[index];
                bool open = index == _openIndex;
                bool hovered = index == _hoverIndex;

                if (open || hovered) {
                    painter.FillRoundRect(title, new CornerRadius(painter.Metrics.RadiusSmall), open ? colors.PrimarySoft : colors.Hover);
                }

                painter.DrawText(Display(_menus[index].Title), title, font, colors.Text, HorizontalAlignment.Center, VerticalAlignment.Middle);
            }
        }

        public override void OnPointerMove(Vector2 point, ShadowContext context) {
            int index = TitleAt(point);

            if (index != _hoverIndex) {
                _hoverIndex = index;
                InvalidateVisual();
            }

            // Tracking: once one menu is open, pointing at another title swaps
            // it — the behaviour that makes a menu bar feel like a menu bar.
            if (_openIndex >= 0 && index >= 0 && index != _openIndex) {
                OpenMenu(index, context);
            }
        }

        public override void OnPointerLeave(ShadowContext context) {
            if (_hoverIndex < 0) {
                return;
            }

            _hoverIndex = -1;
            InvalidateVisual();
        }

        public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context) {
            if (button != PointerButton.Left) {
                return;
            }

            int index = TitleAt(point);

            if (index < 0) {
                return;
            }

            // Pressing the open menu's own title toggles it shut.
            if (index == _openIndex) {
                CloseMenu();
                return;
            }

            OpenMenu(index, context);
        }

        private int TitleAt(Vector2 point) {
            for (int index = 0; index < _titleRects.Count; index++) {
                if (_titleRects[index].Contains(point)) {
                    return index;
                }
            }

            return -1;
        }

        private void OpenMenu(int index, ShadowContext context) {
            // Any current dropdown is closed first, so at most one is ever open.
            CloseMenu();

            (string title, List<MenuItem> items) = _menus[index];
            // The host's hook runs before the empty check, so it can fill a menu that starts out
            // with no rows.
            PrepareMenu?.Invoke(title, items);

            // A menu with no rows opens nothing; _openIndex stays -1, so hover-tracking does not
            // begin.
            if (items.Count == 0) {
                return;
            }

            _openIndex = index;
            _open = new MenuOverlay(items) {
                Anchor = _titleRects[index],
                Placement = PopupPlacement.Below,
                ItemMetrics = ItemMetrics,
            };
            // Resets the bar when the overlay is dismissed from its own side, for example by
            // Escape or an outside click.
            _open.Dismissed += () => {
                _openIndex = -1;
                _open = null;
                InvalidateVisual();
            };
            context.OpenOverlay(_open);
            InvalidateVisual();
        }

        private void CloseMenu() {
            if (_open is null) {
                return;
            }

            // Fields are cleared before CloseChain, so a Dismissed callback raised during the
            // close finds the bar already reset.
            MenuOverlay open = _open;
            _open = null;
            _openIndex = -1;
            open.CloseChain();
            InvalidateVisual();
        }

        /// <summary>
        /// Tells a host which menus are about to open, so it can bring their
        /// rows up to date — enabled and checked states read from live state.
        /// </summary>
        public Action<string, List<MenuItem>>? PrepareMenu { get; set; }

        /// <summary>
        /// The rows of a menu, in order — the stable handle when a menu's
        /// contents depend on live state rather than being written out once.
        /// Mutating a row's label, enabled state or checked state in place is
        /// the normal update.
        /// </summary>
        public IReadOnlyList<MenuItem> ItemsOf(string title) {
            foreach ((string titleText, List<MenuItem> items) in _menus) {
                if (string.Equals(titleText, title, StringComparison.Ordinal)) {
                    // Returns a copy of the list: adding or removing entries does not reach the
                    // menu (use SetItems), but the rows it holds are the same objects, so in-place
                    // edits do.
                    return items.ToArray();
                }
            }

            return Array.Empty<MenuItem>();
        }

        public override CursorSpec CursorAt(Vector2 point) {
            // Only titles show the hand cursor; the rest of the bar shows the arrow.
            return TitleAt(point) < 0 ? CursorKind.Arrow : CursorKind.Hand;
        }

        private readonly List<(string Title, List<MenuItem> Items)> _menus = new List<(string, List<MenuItem>)>();
        private readonly List<RectF> _titleRects = new List<RectF>();
        private int _openIndex = -1;
        private int _hoverIndex = -1;
        private MenuOverlay? _open;
        /// <summary>
        /// NaN marks "not set" and lets EffectiveBarHeight fall back to the metrics.
        /// </summary>
        private float _barHeight = float.NaN;
    }
}
