/*
 * Shows a popup context menu as an overlay that can extend past the widget it came from.
 * LayoutCore measures every row, sizes the popup, and places it against Anchor, flipping or
 * clamping it to fit the available area. Update runs the fade-in, shows a row tooltip after a 0.55
 * s hover, and opens a submenu after a 0.22 s hover. RouteInput handles keys and the pointer to
 * highlight rows, invoke items or open nested menus. Nested menus are further MenuOverlay
 * instances linked through _parentMenu and _submenu. Closing always walks up to the root, and
 * invoked items bubble up through each level's ItemInvoked.
 */
namespace Solverex.Graphics.ShadowGUI;

using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

/// <summary>
/// A context menu. Opened through <see cref="ContextMenu"/> it becomes an overlay, so it can extend past the
/// widget it came from; a nested menu is a child overlay. The popup draws a soft shadow and fades in.
/// </summary>
public sealed class MenuOverlay : Overlay
{
    /// <summary>
    /// The constructor copies the items into a new list, so later changes to the caller's sequence
    /// do not reach the menu.
    /// </summary>
    private readonly List<MenuItem> _items;
    /// <summary>
    /// Null for a root menu. CloseChain, the Left key and IsInsideAncestor climb through this link.
    /// </summary>
    private readonly MenuOverlay? _parentMenu;
    /// <summary>
    /// At most one child menu is open at a time. _submenuIndex is the row that opened it, or -1
    /// when no child is open, and CloseSubmenu resets both fields together.
    /// </summary>
    private MenuOverlay? _submenu;
    private int _submenuIndex = -1;
    private StateBlend _appear;
    private float _width, _height;
    /// <summary>
    /// Index of the highlighted row, or -1 for none.
    /// </summary>
    private int _highlighted = -1;
    /// <summary>
    /// Time the pointer last moved the highlight. Keyboard moves set it to +∞, so `Time - _hoverAt`
    /// becomes -∞ and neither the tooltip nor the submenu hover delay can fire.
    /// </summary>
    private double _hoverAt = double.PositiveInfinity;
    /// <summary>
    /// The highlight follows the pointer only when it actually moves, so a resting pointer does not
    /// undo a keyboard highlight.
    /// </summary>
    private Vector2 _lastPointer;
    /// <summary>
    /// When any row has a thumbnail, every row gets the wider leading column (see Column).
    /// </summary>
    private bool _anyThumbnail;
    private TooltipOverlay? _itemTooltip;

    /// <summary>Dimensions for a menu opened through <see cref="ContextMenu"/>; defaults to the ambient theme.</summary>
    public MenuMetrics? ItemMetrics { get; set; }
    /// <summary>
    /// Holds the metrics from the last LayoutCore. ItemRect and Draw read them, so they match the
    /// sizes the popup was laid out with.
    /// </summary>
    private MenuMetrics _metrics = MenuMetrics.FromTheme(Metrics.Default());

    /// <summary>
    /// Builds a menu over a snapshot of <paramref name="items"/> — usually called through
    /// <see cref="ContextMenu"/> rather than directly.
    /// </summary>
    public MenuOverlay(IEnumerable<MenuItem> items, MenuOverlay? parentMenu = null)
    {
        _items = items.ToList();
        _parentMenu = parentMenu;
    }

    /// <summary>Wired by <see cref="ContextMenu"/>; positions the menu relative to the thing that asked for it.</summary>
    public RectF Anchor { get; set; }
    /// <summary>Which side of <see cref="Anchor"/> the menu fits on before flipping.</summary>
    public PopupPlacement Placement { get; set; }
    /// <summary>Raised with the item that was invoked, after the whole menu chain has closed.</summary>
    public event Action<MenuItem>? ItemInvoked;
    /// <summary>Raised once the menu has closed.</summary>
    public event Action? Dismissed;

    public override RectF DamageBounds
    {
        get
        {
            // The 48-unit margin covers the soft shadow drawn outside Bounds. An open tooltip adds
            // its own area.
            if (_itemTooltip is not null) return Bounds.Inflate(48).Union(_itemTooltip.DamageBounds);
            return Bounds.Inflate(48);
        }
    }

    private void ClearItemTooltip()
    {
        if (_itemTooltip is null) return;
        // Runs while _itemTooltip is still set, when DamageBounds still includes the tooltip's
        // area.
        Invalidate();
        _itemTooltip = null;
    }

    protected override void LayoutCore(RectF area, ShadowContext context)
    {
        // An explicit ItemMetrics wins; otherwise the metrics come from the current theme.
        _metrics = ItemMetrics ?? MenuMetrics.FromTheme(context.Theme.Metrics);
        var metrics = _metrics;
        var body = context.Fonts.Get(TextScale.Body);
        var caption = context.Fonts.Get(TextScale.Caption);
        float minimum = metrics.MinimumWidth;
        float height = metrics.VerticalPadding;
        bool anyLeading = false;
        _anyThumbnail = false;
        // The first pass only finds whether any thumbnail exists. It must finish before Column is
        // used for the width below.
        foreach (var item in _items)
        {
            if (item.Thumbnail is not null)
            {
                _anyThumbnail = true;
                break;
            }
        }

        // Separators and headers add their fixed heights, and other rows add RowHeight. Width is
        // the body text plus, if present, a gap and the caption-sized shortcut, plus a gutter for
        // a submenu chevron. Header text also counts toward width.
        foreach (var item in _items)
        {
            if (item.IsSeparatorItem) { height += metrics.SeparatorHeight; continue; }
            height += item.IsHeaderItem ? metrics.HeaderHeight : RowHeight(item, metrics);
            if ((item.Icon != Icon.None) || item.IsChecked.HasValue || item.Thumbnail is not null) anyLeading = true;
            float width = context.Fonts.MeasureWidth(item.Text, body);
            if (item.Shortcut.Length > 0) width += metrics.ShortcutGap + context.Fonts.MeasureWidth(item.Shortcut, caption);
            if (item.HasSubMenu) width += metrics.Gutter;
            minimum = MathF.Max(minimum, width);
        }
        height += metrics.VerticalPadding;
        // Example: widest row 120, leading column 28, Gutter 16, RowInset 4 → 120 + 28 + 16 + 8 =
        // 172, rounded up.
        _width = MathF.Ceiling(minimum + (anyLeading ? Column(metrics) : metrics.TextColumn) + metrics.Gutter + metrics.RowInset * 2);
        // Height is capped at the area height minus EdgeGap. Rows past the cap are hidden by the
        // clip in Draw.
        _height = MathF.Min(height, area.Height - metrics.EdgeGap);

        // Submenus sit 2 units right of their row and 4 up. AtPoint uses the anchor's top-left
        // corner. Any other placement opens 2 units below the anchor.
        RectF proposed = Placement switch
        {
            PopupPlacement.Right => RectF.FromXYWH(Anchor.Right + 2, Anchor.Top - 4, _width, _height),
            PopupPlacement.AtPoint => RectF.FromXYWH(Anchor.Left, Anchor.Top, _width, _height),
            _ => RectF.FromXYWH(Anchor.Left, Anchor.Bottom + 2, _width, _height),
        };
        var constrain = area.Deflate(6);
        // On right overflow a submenu flips to the left of its parent row. Other menus slide left
        // until their right edge meets the limit.
        if (proposed.Right > constrain.Right)
            proposed = Placement == PopupPlacement.Right ? RectF.FromXYWH(Anchor.Left - _width - 2, proposed.Top, _width, _height) : RectF.FromXYWH(constrain.Right - _width, proposed.Top, _width, _height);
        // On bottom overflow the menu moves up so its bottom fits, but never above the top limit.
        if (proposed.Bottom > constrain.Bottom) proposed = RectF.FromXYWH(proposed.Left, MathF.Max(constrain.Top, constrain.Bottom - _height), _width, _height);
        Bounds = proposed.ConstrainWithin(constrain).SnapToPixels();
    }

    /// <summary>
    /// Thumbnail rows grow to fit the thumbnail with RowInset on both sides, but never below
    /// ItemHeight.
    /// </summary>
    private static float RowHeight(MenuItem item, MenuMetrics m)
        => item.Thumbnail is not null ? MathF.Max(m.ItemHeight, m.EffectiveThumbnailSize + m.RowInset * 2) : m.ItemHeight;

    /// <summary>
    /// Thumbnails widen the leading column to the thumbnail size plus text padding, if that exceeds
    /// IconColumn.
    /// </summary>
    private float Column(MenuMetrics m)
        => _anyThumbnail ? MathF.Max(m.IconColumn, m.EffectiveThumbnailSize + m.TextPadding) : m.IconColumn;

    /// <summary>The screen-space rect of the row at <paramref name="index"/>.</summary>
    public RectF ItemRect(int index)
    {
        var metrics = _metrics;
        float cx = metrics.RowInset;
        float cy = Bounds.Top + metrics.VerticalPadding;
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            float h = item.IsSeparatorItem ? metrics.SeparatorHeight : item.IsHeaderItem ? metrics.HeaderHeight : RowHeight(item, metrics);
            if (i == index) return RectF.FromXYWH(Bounds.Left + cx, cy, Bounds.Width - cx * 2, h);
            cy += h;
        }
        return RectF.Empty;
    }

    /// <summary>
    /// Separators and headers are skipped, so they can never be hovered or clicked. Returns -1 when
    /// no row is hit.
    /// </summary>
    private int ItemAt(Vector2 point)
    {
        for (int i = 0; i < _items.Count; i++)
            if (!_items[i].IsSeparatorItem && !_items[i].IsHeaderItem && ItemRect(i).Contains(point)) return i;
        return -1;
    }

    public override bool Update(float deltaSeconds, ShadowContext context)
    {
        if (_highlighted >= 0 && Bounds.Contains(context.Input.PointerPosition)
            && context.Time - _hoverAt > 0.55
            && !_items[_highlighted].HasSubMenu
            && !string.IsNullOrWhiteSpace(_items[_highlighted].Tooltip))
        {
            if (_itemTooltip is null)
            {
                // The tooltip is anchored to the highlighted row and laid out once, when it is
                // created.
                _itemTooltip = new TooltipOverlay(_items[_highlighted].Tooltip!, ItemRect(_highlighted), true) { App = App, Screen = Screen };
                _itemTooltip.Layout(SurfaceArea, context);
                Invalidate();
            }
        }
        else
        {
            ClearItemTooltip();
        }

        // The fade rate is 1 / PopupSeconds. The 0.001 floor keeps a zero duration from dividing
        // by zero; it completes in about one millisecond instead.
        bool changed = _appear.Step(true, deltaSeconds, 1f / MathF.Max(0.001f, context.Theme.Motion.PopupSeconds));
        if (_itemTooltip is not null) changed |= _itemTooltip.Update(deltaSeconds, context);
        else if (_highlighted >= 0 && Bounds.Contains(context.Input.PointerPosition)
                 && double.IsFinite(_hoverAt)
                 && !_items[_highlighted].HasSubMenu
                 && !string.IsNullOrWhiteSpace(_items[_highlighted].Tooltip))
        {
            // Wake when this hover delay has elapsed.
            context.App.RequestFrameIn((float)Math.Max(0, 0.55 - (context.Time - _hoverAt)));
        }
        if (changed) Invalidate();
        // Auto-opens the submenu of an enabled row after a 0.22 s pointer hover. A keyboard
        // highlight never qualifies, because its _hoverAt is infinite.
        if (_highlighted >= 0 && _highlighted < _items.Count && _items[_highlighted].HasSubMenu && _items[_highlighted].IsEnabled
            && _submenuIndex != _highlighted && context.Time - _hoverAt > 0.22) OpenSubmenu(_highlighted, context);
        return changed;
    }

    public override void Draw(ShadowPainter painter, ShadowContext context)
    {
        // Nothing is drawn before the first layout gives Bounds a size.
        if (Bounds.IsEmpty) return;
        var palette = painter.Colors;
        var metrics = painter.Metrics;
        // Every colour is faded by the same appear value, so the shadow, surface and text fade in
        // together.
        float a = _appear.Value;
        var shape = new CornerRadius(metrics.Radius + 2);
        painter.DrawShadow(Bounds, shape, metrics.ShadowPopup, Colors.Fade(palette.Shadow, a));
        painter.FillRoundRect(Bounds, shape, Colors.Fade(palette.SurfaceRaised, a));
        painter.StrokeRoundRect(Bounds, shape, Colors.Fade(palette.Border, a), metrics.BorderWidth);

        var body = painter.Fonts.Get(TextScale.Body);
        var caption = painter.Fonts.Get(TextScale.Caption);
        var strong = painter.Fonts.Get(TextScale.Caption, FontWeight.SemiBold);
        var menuMetrics = _metrics;
        // The clip keeps rows beyond the capped height, and highlights, inside the rounded shape.
        painter.PushClip(Bounds, shape);
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            var rect = ItemRect(i);
            if (rect.IsEmpty) continue;
            if (item.IsSeparatorItem)
            {
                painter.HorizontalRule(rect.Left + menuMetrics.TextPadding * 0.8f, rect.Right - menuMetrics.TextPadding * 0.8f, rect.MidY, Colors.Fade(palette.Divider, a), painter.Hairline);
                continue;
            }
            if (item.IsHeaderItem)
            {
                painter.DrawText(item.Text, rect.Deflate(menuMetrics.TextPadding, 0), strong, Colors.Fade(palette.TextFaint, a), HorizontalAlignment.Left, VerticalAlignment.Middle, 0.4f);
                continue;
            }
            // A disabled row under the pointer can still be _highlighted, but it is never painted
            // as highlighted.
            bool isHighlighted = (i == _highlighted) && item.IsEnabled;
            if (isHighlighted) painter.FillRoundRect(rect, new CornerRadius(metrics.RadiusSmall), Colors.Fade(palette.PrimarySoft, a));
            var textColor = !item.IsEnabled ? palette.DisabledText : item.IsDestructive ? palette.Danger : palette.Text;
            textColor = Colors.Fade(textColor, a);
            var text = rect.Deflate(menuMetrics.TextPadding, 0);
            // The leading slot shows the thumbnail first, then the check state, then the icon. If
            // none applies but thumbnails exist, an empty column keeps the text aligned. IsChecked
            // == false draws no mark but still indents.
            float column = Column(menuMetrics);
            if (item.Thumbnail is { } thumbnail)
            {
                float size = menuMetrics.EffectiveThumbnailSize;
                var thumbRect = RectF.FromXYWH(text.Left, rect.MidY - size * 0.5f, size, size);
                painter.FillRoundRect(thumbRect, new CornerRadius(metrics.RadiusSmall), Colors.Fade(palette.SurfaceSunken, a));
                painter.DrawImageContained(thumbnail, thumbRect.Deflate(1), a, SamplingMode.Nearest);
                // Text starts one column in, pulled back by 0.6 × TextPadding because the rect was
                // already deflated by TextPadding.
                text = RectF.FromLTRB(text.Left + column - menuMetrics.TextPadding * 0.6f, text.Top, text.Right, text.Bottom);
            }
            else if (item.IsChecked is { } check)
            {
                if (check) painter.DrawIcon(Icon.Check, RectF.FromXYWH(text.Left, rect.MidY - menuMetrics.IconSize * 0.5f, menuMetrics.IconSize, menuMetrics.IconSize), Colors.Fade(palette.Primary, a), metrics.IconStroke * 1.125f);
                text = RectF.FromLTRB(text.Left + column - menuMetrics.TextPadding * 0.6f, text.Top, text.Right, text.Bottom);
            }
            else if (item.Icon != Icon.None)
            {
                painter.DrawIcon(item.Icon, RectF.FromXYWH(text.Left, rect.MidY - menuMetrics.IconSize * 0.5f, menuMetrics.IconSize, menuMetrics.IconSize), textColor, metrics.IconStroke);
                text = RectF.FromLTRB(text.Left + column - menuMetrics.TextPadding * 0.6f, text.Top, text.Right, text.Bottom);
            }
            else if (_anyThumbnail)
            {
                text = RectF.FromLTRB(text.Left + column - menuMetrics.TextPadding * 0.6f, text.Top, text.Right, text.Bottom);
            }
            // A submenu row shows a chevron instead of its shortcut. Text is narrowed so it stops
            // before the chevron.
            if (item.HasSubMenu)
            {
                float size = menuMetrics.IconSize * 0.86f;
                painter.DrawIcon(Icon.ChevronRight, RectF.FromXYWH(rect.Right - menuMetrics.Gutter * 0.9f, rect.MidY - size * 0.5f, size, size), Colors.Fade(palette.TextMuted, a), metrics.IconStroke * 0.875f);
                text = RectF.FromLTRB(text.Left, text.Top, rect.Right - menuMetrics.Gutter * 1.1f, text.Bottom);
            }
            else if (item.Shortcut.Length > 0)
            {
                float shortcutWidth = painter.Fonts.MeasureWidth(item.Shortcut, caption);
                // The shortcut is right-aligned. The label's right edge stops 0.8 × TextPadding
                // before it.
                painter.DrawText(item.Shortcut, RectF.FromLTRB(rect.Right - menuMetrics.TextPadding - shortcutWidth, rect.Top, rect.Right - menuMetrics.TextPadding, rect.Bottom), caption, Colors.Fade(palette.TextFaint, a), HorizontalAlignment.Right, VerticalAlignment.Middle);
                text = RectF.FromLTRB(text.Left, text.Top, rect.Right - menuMetrics.TextPadding * 1.8f - shortcutWidth, text.Bottom);
            }
            painter.DrawText(item.Text, text, body, textColor, HorizontalAlignment.Left, VerticalAlignment.Middle);
        }
        painter.PopClip();
        _itemTooltip?.Draw(painter, context);
    }

    public override bool RouteInput(ShadowContext context)
    {
        var input = context.Input;
        // Escape is checked before anything else and closes the whole chain, even from a nested
        // menu.
        if (input.KeyPressed(ShadowKey.Escape)) { input.Consume(ShadowKey.Escape); CloseChain(); return true; }
        // HandleKeys returns at once while a child menu is open, so keys other than Escape are
        // left for the child.
        HandleKeys(context);

        bool inThisMenu = Bounds.Contains(input.PointerPosition);
        bool inChild = _submenu is not null && _submenu.ContainsPointDeep(input.PointerPosition);
        if (inThisMenu)
        {
            int hit = ItemAt(input.PointerPosition);
            bool pointerMoved = input.PointerPosition != _lastPointer;
            _lastPointer = input.PointerPosition;
            if (hit != _highlighted && pointerMoved)
            {
                ClearItemTooltip();
                _highlighted = hit;
                _hoverAt = context.Time;
                // Moving to a different row closes a submenu opened from another row.
                if (_submenu is not null && _submenuIndex != hit && !inChild) CloseSubmenu();
                Invalidate();
            }
            // Both presses and releases inside the menu are consumed. Only a non-cancelled release
            // on an enabled row acts, so a click is swallowed without closing the menu until
            // release.
            if (input.PointerReleased() || input.PointerPressed(PointerButton.Left))
            {
                if (input.PointerReleased() && !input.PointerWasCancelled && hit >= 0 && _items[hit].IsEnabled)
                {
                    var chosen = _items[hit];
                    if (chosen.HasSubMenu) OpenSubmenu(hit, context);
                    else Invoke(chosen, context);
                }
                input.ConsumePointer();
            }
            return true;
        }
        if (inChild) return true;
        // A click outside the whole menu chain closes it, and still swallows the click.
        if ((input.PointerPressed(PointerButton.Left) || input.PointerPressed(PointerButton.Right)) && !IsInsideAncestor(input.PointerPosition))
        {
            CloseChain();
            return true;
        }
        // Reached only when the pointer is outside this menu and its children and no outside press
        // happened. inChild is false here, so the input is not claimed.
        return inChild;
    }

    /// <summary>
    /// Clicks on a parent menu do not count as outside, so the parent can handle them instead of
    /// the chain closing.
    /// </summary>
    private bool IsInsideAncestor(Vector2 point)
    {
        for (var menu = _parentMenu; menu is not null; menu = menu._parentMenu)
            if (menu.Bounds.Contains(point)) return true;
        return false;
    }

    private void HandleKeys(ShadowContext context)
    {
        var input = context.Input;
        if (_submenu is not null) return;
        if (input.KeyPressed(ShadowKey.Down)) { MoveHighlight(1); input.Consume(ShadowKey.Down); return; }
        if (input.KeyPressed(ShadowKey.Up)) { MoveHighlight(-1); input.Consume(ShadowKey.Up); return; }
        if (input.KeyPressed(ShadowKey.Right) && _highlighted >= 0 && _items[_highlighted].HasSubMenu)
        {
            OpenSubmenu(_highlighted, context, highlightFirst: true);
            input.Consume(ShadowKey.Right);
            return;
        }
        // Left closes this menu through its parent, returning focus to the parent's rows. A root
        // menu ignores Left.
        if (input.KeyPressed(ShadowKey.Left) && _parentMenu is not null) { _parentMenu.CloseSubmenu(); input.Consume(ShadowKey.Left); return; }
        if (input.KeyPressed(ShadowKey.Enter) && _highlighted >= 0)
        {
            var item = _items[_highlighted];
            if (item.IsEnabled)
            {
                if (item.HasSubMenu) OpenSubmenu(_highlighted, context, highlightFirst: true);
                else Invoke(item, context);
            }
            input.Consume(ShadowKey.Enter);
        }
    }

    /// <summary>
    /// Wraps around and skips separators, headers and disabled rows. With 5 items and nothing
    /// highlighted, Down gives (-1+1+5)%5 = 0 and Up starts from 0, giving (0-1+5)%5 = 4. The loop
    /// runs at most Count steps, so if no row qualifies the highlight is left unchanged.
    /// </summary>
    private void MoveHighlight(int direction)
    {
        _hoverAt = double.PositiveInfinity;
        if (_items.Count == 0) return;
        int i = _highlighted < 0 && direction < 0 ? 0 : _highlighted;
        for (int _ = 0; _ < _items.Count; _++)
        {
            i = (i + direction + _items.Count) % _items.Count;
            var item = _items[i];
            if (item.IsSeparatorItem || item.IsHeaderItem || !item.IsEnabled) continue;
            _highlighted = i;
            Invalidate();
            return;
        }
    }

    /// <summary>
    /// Does nothing if this row's submenu is already open. Otherwise it replaces any other open
    /// child with a new menu anchored to the row, placed to the right.
    /// </summary>
    private void OpenSubmenu(int index, ShadowContext context, bool highlightFirst = false)
    {
        if (_submenuIndex == index && _submenu is not null) return;
        CloseSubmenu();
        var item = _items[index];
        if (!item.HasSubMenu) return;
        _submenuIndex = index;
        _submenu = new MenuOverlay(item.SubItems!, parentMenu: this) { Anchor = ItemRect(index), Placement = PopupPlacement.Right };
        // Each level re-raises the child's invocation and closes its own chain. A choice several
        // levels deep therefore reaches the root's ItemInvoked.
        _submenu.ItemInvoked += invoked => { ItemInvoked?.Invoke(invoked); CloseChain(); };
        if (highlightFirst) _submenu.MoveHighlight(1);
        // Open the submenu in the owning screen.
        Screen.OpenOverlay(_submenu);
    }

    /// <summary>
    /// The fields are cleared before the child is closed, so this menu no longer points at it once
    /// Close runs.
    /// </summary>
    private void CloseSubmenu()
    {
        if (_submenu is null) return;
        var child = _submenu;
        _submenu = null;
        _submenuIndex = -1;
        child.Close();
    }

    /// <summary>
    /// Recurses through every open nested menu, so the pointer counts as inside the chain anywhere
    /// below this menu.
    /// </summary>
    private bool ContainsPointDeep(Vector2 point)
        => Bounds.Contains(point) || (_submenu is not null && _submenu.ContainsPointDeep(point));

    /// <summary>
    /// The chain closes first. The item's Action and ItemInvoked are posted to run later through
    /// context.Post, after the menus are gone.
    /// </summary>
    private void Invoke(MenuItem item, ShadowContext context)
    {
        CloseChain();
        context.Post(() => { item.Action?.Invoke(); ItemInvoked?.Invoke(item); });
    }

    /// <summary>Closes this menu and every submenu leading to it.</summary>
    public void CloseChain()
    {
        // Each level closes its own child, then defers to its parent. Only the root calls Close
        // itself.
        CloseSubmenu();
        if (_parentMenu is not null) _parentMenu.CloseChain();
        else Close();
    }
    public override void OnClose(ShadowContext context)
    {
        // Closing also drops the tooltip and any open child before Dismissed is raised.
        ClearItemTooltip();
        CloseSubmenu();
        Dismissed?.Invoke();
    }

    /// <summary>
    /// Separators appear only when presentational nodes are requested, and headers become Heading
    /// nodes. The hint joins shortcut and tooltip, e.g. "Ctrl+S · Save". An open submenu is nested
    /// under the row that opened it.
    /// </summary>
    public override AccessibleNode Describe(bool includePresentational = false)
    {
        var children = new List<AccessibleNode>();
        for (int i = 0; i < _items.Count; i++)
        {
            var item = _items[i];
            if (item.IsSeparatorItem) { if (includePresentational) children.Add(new AccessibleNode(AccessibleRole.Separator, widgetType: "MenuItem", bounds: ItemRect(i))); continue; }
            var state = AccessibleState.None;
            if (!item.IsEnabled) state |= AccessibleState.Disabled;
            if (item.IsChecked == true) state |= AccessibleState.Checked;
            if (i == _highlighted) state |= AccessibleState.Selected;
            if (item.HasSubMenu && _submenuIndex == i) state |= AccessibleState.Expanded;
            var subtree = (item.HasSubMenu && _submenuIndex == i && _submenu?.Describe(includePresentational) is { } sub)
                ? (IReadOnlyList<AccessibleNode>)new[] { sub } : Array.Empty<AccessibleNode>();
            children.Add(new AccessibleNode(item.IsHeaderItem ? AccessibleRole.Heading : AccessibleRole.MenuItem, item.Text.Length > 0 ? item.Text : null, hint: item.Tooltip is { Length: > 0 } t ? (item.Shortcut.Length > 0 ? item.Shortcut + " · " + t : t) : (item.Shortcut.Length > 0 ? item.Shortcut : null), state: state,
                bounds: ItemRect(i), widgetType: "MenuItem", children: subtree));
        }
        return new AccessibleNode(AccessibleRole.Menu, bounds: Bounds, widgetType: "MenuOverlay", children: children);
    }

    internal bool IsSubMenu => _parentMenu is not null;
}

/// <summary>
/// Opens a <see cref="MenuOverlay"/> positioned at a point or under a widget.
/// The menu belongs to the screen that is active when it is opened.
/// </summary>
public static class ContextMenu
{
    /// <summary>Opens the menu with its top-left corner at a screen point.</summary>
    public static MenuOverlay Show(ShadowContext context, Vector2 at, params MenuItem[] items) => Show(context, at, (IEnumerable<MenuItem>)items);
    /// <inheritdoc cref="Show(ShadowContext, Vector2, MenuItem[])"/>
    public static MenuOverlay Show(ShadowContext context, Vector2 at, IEnumerable<MenuItem> items)
    {
        // A zero-size anchor at the point. AtPoint placement puts the menu's top-left corner
        // there.
        var menu = new MenuOverlay(items) { Anchor = RectF.FromXYWH(at.X, at.Y, 0, 0), Placement = PopupPlacement.AtPoint };
        context.OpenOverlay(menu);
        return menu;
    }
    /// <summary>Opens the menu just below a widget, e.g. from a button.</summary>
    public static MenuOverlay ShowBelow(ShadowContext context, Widget anchor, IEnumerable<MenuItem> items)
    {
        // Anchors to the widget's surface bounds. The default placement branch opens the menu 2
        // units below it.
        var menu = new MenuOverlay(items) { Anchor = anchor.SurfaceBounds, Placement = PopupPlacement.Below };
        context.OpenOverlay(menu);
        return menu;
    }
}
