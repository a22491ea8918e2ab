using System.Collections.Generic;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// One collapsible panel inside a deck: a titled rule whose content folds away.
    /// </summary>
    public sealed class SidebarPanel
    {
        bool _expanded;

        public SidebarPanel(string title, Widget content, bool expanded = true, Icon icon = Icon.None)
        {
            Title = title;
            Content = content;
            _expanded = expanded;
            Icon = icon;
        }

        public string Title { get; }
        public Widget Content { get; }
        public Icon Icon { get; }

        public bool IsExpanded
        {
            get => _expanded;
            set
            {
                if (_expanded == value) return;
                _expanded = value;
                ExpansionChanged?.Invoke(value);
            }
        }

        /// <summary>
        /// Raised whenever `IsExpanded` changes, whether set by the host or by the
        /// header ribbon the panel renders into.
        /// </summary>
        public event System.Action<bool>? ExpansionChanged;
    }

    /// <summary>
    /// One destination on the activity rail. Inside, a deck is a stack of
    /// collapsible panels, not one monolithic body.
    /// </summary>
    public sealed class SidebarDeck
    {
        readonly List<SidebarPanel> _panels = new();

        internal SidebarDeck(string id, string title, Icon icon)
        {
            Id = id;
            Title = title;
            Icon = icon;
        }

        public string Id { get; }
        public string Title { get; }
        public Icon Icon { get; }
        public IReadOnlyList<SidebarPanel> Panels => _panels;

        /// <summary>Raised when panels are added or removed, so the owning Sidebar rebuilds.</summary>
        public event System.Action? Changed;

        public SidebarPanel AddPanel(string title, Widget content, bool expanded = true, Icon icon = Icon.None)
        {
            var panel = new SidebarPanel(title, content, expanded, icon);
            _panels.Add(panel);
            Changed?.Invoke();
            return panel;
        }

        public bool RemovePanel(SidebarPanel panel)
        {
            if (!_panels.Remove(panel)) return false;
            Changed?.Invoke();
            return true;
        }

        public void ClearPanels()
        {
            if (_panels.Count == 0) return;
            _panels.Clear();
            Changed?.Invoke();
        }
    }

    /// <summary>
    /// A resizable, collapsible side region with its own activity rail of icon tabs.
    /// It is a full DockPanel itself, so an application can dock a stack of Sidebars
    /// around one another or around a Workspace without any special support: the
    /// rail is a fixed-width region and the deck pane carries the rest.
    ///
    /// The sidebar does not own the SplitView that separates it from its neighbour.
    /// Call `Bind(split)` so its resting width drives the split, and so a dragged
    /// divider writes back as the deck's own width.
    /// </summary>
    public class Sidebar : DockPanel
    {
        readonly StackPanel _rail = StackPanel.Vertical(0f);
        readonly StackPanel _body = StackPanel.Vertical();
        readonly Label _title = new Label(string.Empty, TextScale.Body, Canvas.Text.FontWeight.SemiBold) { VerticalAlignment = ShadowGUI.VerticalAlignment.Middle, MarginInUnits = new Thickness(10f, 0f), Dock = Dock.Top, HeightInUnits = 30f };
        readonly DockPanel _deckPane = new();
        readonly ScrollView _scroller;
        readonly IconButton _fold;
        readonly List<SidebarDeck> _decks = new();
        /// <summary>
        /// Each entry undoes one panel-to-ribbon subscription of the decks currently shown.
        /// </summary>
        readonly List<System.Action> _unfollow = new(); // panel-host/header links the live deck holds
        string? _activeDeckId;
        bool _collapsed;
        float _deckWidthUnits = 268f;
        /// <summary>
        /// NaN never equals any width, so resetting to it forces the next measure to announce the
        /// width again.
        /// </summary>
        float _announced = float.NaN;
        bool _built;

        public Sidebar(Dock railSide = Dock.Right)
        {
            Name = "sidebar";
            Role = AccessibleRole.Group;
            AccessibleName = "Sidebar";
            RailSide = railSide;
            _rail.Name = "sidebar-rail";
            _rail.Dock = railSide;
            _rail.SpacingInUnits = 2f;
            _rail.PaddingInUnits = new Thickness(4f);
            _fold = new IconButton(Icon.ChevronRight, ToggleCollapsed, "Hide the sidebar") { Name = "sidebar-fold" };
            _scroller = new ScrollView(_body) { Name = "sidebar-deck" };
            _body.PaddingInUnits = new Thickness(8f, 4f);
            _deckPane.Items.Add(_title);
            _deckPane.Items.Add(_scroller);
            Items.Add(_rail);
            Items.Add(_deckPane);
        }

        public Dock RailSide { get; }
        public IReadOnlyList<SidebarDeck> Decks => _decks;

        /// <summary>Raised when a size the owning SplitView should know about changes.</summary>
        public event System.Action? PreferredWidthChanged;
        public event System.Action<string?>? ActiveDeckChanged;

        /// <summary>Resting width of the deck panel, in logical units, at zoom 1.</summary>
        public float DeckWidthInUnits
        {
            get => _deckWidthUnits;
            set
            {
                // Equals is used so NaN compares equal to itself and a repeated set is a no-op.
                if (_deckWidthUnits.Equals(value)) return;
                _deckWidthUnits = value;
                _announced = float.NaN;
                InvalidateMeasure();
                PreferredWidthChanged?.Invoke();
            }
        }

        /// <summary>
        /// Width of the icon rail alone, in logical units at zoom 1, derived from
        /// what it measures to rather than fixed.
        /// </summary>
        public float RailWidthInUnits
        {
            get
            {
                // Rail width is stored unscaled so it stays constant across zoom; the floor avoids
                // dividing by a zero scale.
                float scale = System.MathF.Max(0.01f, Metrics.Scale);
                // At least 36 logical units even if the rail has briefly measured
                // zero, so there is a sane floor before the first arrange.
                return System.MathF.Max(_rail.DesiredSize.Width / scale, 36f);
            }
        }

        /// <summary>The resting width this widget asks its host to give it, in logical units at zoom 1.</summary>
        public float PreferredWidthInUnits => (_collapsed ? 0f : _deckWidthUnits) + RailWidthInUnits;

        /// <summary>
        /// Total resting width including the zoom factor the shell applies to this
        /// tree — what any caller expressed in physical pixels needs.
        /// </summary>
        public float PreferredWidth => PreferredWidthInUnits * Metrics.Scale;

        public SidebarDeck AddDeck(string id, string title, Icon icon)
        {
            var deck = new SidebarDeck(id, title, icon);
            deck.Changed += OnDeckChanged;
            _decks.Add(deck);
            // The first deck added becomes active.
            _activeDeckId ??= id;
            _built = false;
            InvalidateMeasure();
            return deck;
        }

        public bool RemoveDeck(string id)
        {
            int index = _decks.FindIndex(d => d.Id == id);
            if (index < 0) return false;
            _decks[index].Changed -= OnDeckChanged;
            _decks.RemoveAt(index);
            // The neighbour taking the removed slot becomes active, or the new last deck if the
            // last one was removed.
            if (_activeDeckId == id) ActiveDeckId = _decks.Count > 0 ? _decks[System.Math.Min(index, _decks.Count - 1)].Id : null;
            _built = false;
            InvalidateMeasure();
            return true;
        }

        void OnDeckChanged()
        {
            _built = false;
            InvalidateMeasure();
        }

        public SidebarDeck? Find(string id) => _decks.Find(d => d.Id == id);

        public string? ActiveDeckId
        {
            get => _activeDeckId;
            set
            {
                if (_activeDeckId == value) return;
                _activeDeckId = value;
                _built = false;
                InvalidateMeasure();
                ActiveDeckChanged?.Invoke(value);
            }
        }

        public bool IsCollapsed
        {
            get => _collapsed;
            set
            {
                if (_collapsed == value) return;
                _collapsed = value;
                // The deck pane is hidden rather than removed, so its scroll position and content
                // survive collapsing.
                _deckPane.Visible = !value;
                _fold.Icon = FoldIcon;
                _fold.Tooltip = value ? "Show the sidebar" : "Hide the sidebar";
                _announced = float.NaN;
                InvalidateMeasure();
                PreferredWidthChanged?.Invoke();
            }
        }

        Icon FoldIcon => RailSide == Dock.Right
            ? (_collapsed ? Icon.ChevronLeft : Icon.ChevronRight)
            : (_collapsed ? Icon.ChevronRight : Icon.ChevronLeft);

        void ToggleCollapsed() => IsCollapsed = !_collapsed;

        /// <summary>
        /// Connects this sidebar to the SplitView it lives in, in both directions:
        /// its preferred width drives the split, and a dragged divider updates it.
        /// `sidebarIsSecondPane` says which side of the split the sidebar occupies.
        /// </summary>
        public void Bind(SplitView split, bool sidebarIsSecondPane = true)
        {
            System.ArgumentNullException.ThrowIfNull(split);
            void Apply()
            {
                // Keep the floor no higher than the rail's own width so the SplitView
                // never clamps a collapsed sidebar wider than its rail.
                // The zoom factor is applied at measurement, but `FirstSizeInUnits`
                // is read bare — so scale the rail's own width to match.
                split.MinimumPaneSize = System.MathF.Min(split.MinimumPaneSize, RailWidthInUnits * Metrics.Scale);
                if (sidebarIsSecondPane) split.SecondSizeInUnits = PreferredWidthInUnits;
                else split.FirstSizeInUnits = PreferredWidthInUnits;
            }
            Apply();
            PreferredWidthChanged += Apply;
            split.PaneSizeChanged += () =>
            {
                float dragged = sidebarIsSecondPane ? split.SecondSizeInUnits : split.FirstSizeInUnits;
                // A collapsed sidebar ignores divider drags, so its remembered deck width survives
                // re-expanding.
                if (float.IsNaN(dragged) || _collapsed) return;
                // Chrome is the rail width, so a 300-unit pane with a 36-unit rail stores a
                // 264-unit deck.
                float chrome = PreferredWidthInUnits - _deckWidthUnits;
                // Setting the deck width raises PreferredWidthChanged, which reapplies the same
                // size to the split, so the loop settles without recursing.
                DeckWidthInUnits = System.MathF.Max(0f, dragged - chrome);
            };
        }

        protected override SizeF MeasureCore(SizeF available)
        {
            if (!_built) Rebuild();
            var result = base.MeasureCore(available);
            float preferred = PreferredWidthInUnits;
            // Announcing only on change, and posting it for later, keeps handlers from resizing
            // the split in the middle of this measure.
            if (!_announced.Equals(preferred))
            {
                _announced = preferred;
                App?.Post(() => PreferredWidthChanged?.Invoke());
            }
            return result;
        }

        void Rebuild()
        {
            // Set first so a re-entrant measure during the rebuild does not start another.
            _built = true;
            // Old ribbons are unhooked from their panels before being dropped, since panels
            // outlive rebuilds.
            foreach (var unfollow in _unfollow) unfollow();
            _unfollow.Clear();
            _rail.Items.Clear();
            _fold.Icon = FoldIcon;
            _rail.Items.Add(_fold);
            _rail.Items.Add(new Separator(Orientation.Horizontal) { MarginInUnits = new Thickness(0f, 4f) });
            foreach (var deck in _decks)
            {
                var captured = deck;
                var button = new ToggleButton(string.Empty, deck.Icon)
                {
                    IsChecked = deck.Id == _activeDeckId,
                    AllowUncheck = false,
                    Tooltip = deck.Title,
                    Name = "deck." + deck.Id,
                    AccessibleName = deck.Title,
                };
                button.CheckedChanged += on =>
                {
                    // Unchecking is disallowed, and the uncheck of the previous button is ignored
                    // so only the newly picked deck acts.
                    if (!on) return;
                    ActiveDeckId = captured.Id;
                    // Picking a deck on the rail also reopens a collapsed sidebar.
                    IsCollapsed = false;
                };
                _rail.Items.Add(button);
            }
            _rail.Items.Add(new Spacer());
            _body.Items.Clear();
            var active = Find(_activeDeckId ?? string.Empty);
            _title.Text = active?.Title ?? string.Empty;
            _deckPane.Visible = !_collapsed;
            if (active == null) return;
            foreach (var panel in active.Panels)
            {
                var expander = new Expander(panel.Title, panel.Content, panel.IsExpanded) { Icon = panel.Icon, Name = "panel." + panel.Title };
                var captured = panel;
                // The ribbon drives the panel and the panel can be driven back; the
                // host's own change still lands here, so the ribbon tracks it too.
                // Every link is recorded so a rebuild can sever it — without this a
                // discarded ribbon stays registered on its panel forever, a leak
                // that also hands the panel a dead ribbon to write to.
                expander.ExpandedChanged += expanded => captured.IsExpanded = expanded;
                System.Action<bool> follow = expanded => expander.IsExpanded = expanded;
                captured.ExpansionChanged += follow;
                _unfollow.Add(() => captured.ExpansionChanged -= follow);
                _body.Items.Add(expander);
            }
        }

        /// <summary>
        /// Left empty so hover and press blends cause no redraw or state work for the whole
        /// sidebar.
        /// </summary>
        protected override void OnStateBlendChanged() { }
        protected override void DrawCore(ShadowPainter painter)
        {
            painter.FillRect(Bounds, painter.Colors.SurfaceMuted);
            // The divider hairline is drawn on the edge facing away from the rail.
            if (RailSide == Dock.Right) painter.VerticalRule(Bounds.Left, Bounds.Top, Bounds.Bottom, painter.Colors.Divider, painter.Hairline);
            else painter.VerticalRule(Bounds.Right, Bounds.Top, Bounds.Bottom, painter.Colors.Divider, painter.Hairline);
        }
    }
}
