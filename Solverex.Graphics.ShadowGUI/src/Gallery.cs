using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.ShadowGUI;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
///     One tile of a <see cref="Gallery" />.
/// </summary>
public sealed record GalleryItem(string Text = "", Icon Icon = Icon.None, object? Tag = null)
{
    /// <summary>Whether the tile can be previewed and selected.</summary>
    public bool IsEnabled { get; init; } = true;

    /// <summary>The tile's tooltip; when <c>null</c> the caption is shown instead.</summary>
    public string? Tooltip { get; init; }

    /// <summary>The tile's own size in resolution-independent units, or <c>null</c> for the gallery's cell size.</summary>
    public SizeF? SizeInUnits { get; init; }
}

/// <summary>
///     A grid of large tiles — the "Gallery" family in Word's ribbon: style galleries, the "chart type"
///     gallery, theme galleries. Each tile is supposed to SHOW its
///     result (a mini-render of the style applied to sample content), so the gallery exposes a
///     <see cref="CellPainter" /> seam for the consumer to draw that; the default cell is just a sunken
///     swatch with the icon and the caption — enough to read as a gallery, replaced by the host with a
///     thumbnail recipe.
///     <para>
///         Reflow is to content width: columns fit, rows wrap.
///     </para>
///     <para>
///         The PREVIEW-ON-HOVER behaviour (apply the style transiently, revert on mouse-out) is half of the
///         gallery's reason to exist and must not be flattened into "a grid of buttons" — the host
///         subscribes to <see cref="PreviewStarted" />/<see cref="PreviewEnded" /> to apply/remove it.
///     </para>
/// </summary>
public class Gallery : Widget
{
    /// <summary>
    ///     The default tile, in RESOLUTION-INDEPENDENT UNITS ("click-scale").
    /// </summary>
    public static readonly SizeF DefaultCellUnits = new(72, 56);
    private readonly List<GalleryItem> _items = new();
    private GalleryItem? _previewed;
    private int _columns;
    private SizeF _cell = DefaultCellUnits;
    private SizeF? _cellUnits = DefaultCellUnits;
    private SizeF _contentSize;
    private int _focusedIndex = -1;
    private int _hovered = -1;
    private int _laidOutColumns = 1;
    private int _previewing = -1;
    private int _selected = -1;
    private float _spacing = 6;

    private float _spacingUnits = float.NaN;

    /// <summary>Whether each tile shows its caption under the artwork.</summary>
    public bool ShowCaptions { get; set; } = true;

    private readonly List<RectF> _rects = new();

    public Gallery() => Cursor = CursorKind.Hand;

    /// <summary>The tiles.</summary>
    public IList<GalleryItem> Items => _items;

    /// <summary>Replaces the tiles (ends any preview — its item may be gone — and resets the cursor).</summary>
    public void SetItems(IEnumerable<GalleryItem> items)
    {
        // Ends the preview before the list changes, so PreviewEnded receives the item that was
        // previewed even when the new list no longer holds it.
        EndPreview();
        _items.Clear();
        _items.AddRange(items);
        _hovered = -1;
        // The keyboard cursor restarts on the first tile, or at -1 when the list is empty. The
        // selection index is left for Refresh to check.
        _focusedIndex = _items.Count > 0 ? 0 : -1;
        Refresh();
    }

    /// <summary>
    ///     Re-reads <see cref="Items" /> after the consumer mutated it in place.
    /// </summary>
    public void Refresh()
    {
        // A preview of an item that left the gallery must end.
        if (_previewing >= 0 && (_previewing >= _items.Count || !ReferenceEquals(_items[_previewing], _previewed)))
        {
            EndPreview();
        }

        // Only an index past the end counts as gone. If the list was reordered in place, an
        // in-range index stays and may now point at a different item.
        bool selectionGone = _selected >= _items.Count;
        if (selectionGone)
        {
            _selected = -1;
        }

        if (_hovered >= _items.Count)
        {
            _hovered = -1;
        }

        if (_focusedIndex >= _items.Count)
        {
            // Clamps to the last tile. With an empty list this gives -1, which means no focus.
            _focusedIndex = _items.Count - 1;
        }

        InvalidateMeasure();
        InvalidateVisual();
        // Raised last, after the measure and visual invalidations, so a handler that reads the
        // layout sees the refreshed state.
        if (selectionGone)
        {
            SelectionChanged?.Invoke(-1);
        }
    }

    /// <summary>
    ///     The number of columns the content is wrapped into, or 0 to fit as many as the width allows.
    /// </summary>
    public int Columns
    {
        get => _columns;
        set
        {
            // Compares before clamping, so setting -3 when the value is already 0 still clears to
            // 0 and triggers one remeasure.
            if (_columns != value)
            {
                _columns = Math.Max(0, value);
                InvalidateMeasure();
            }
        }
    }

    /// <summary>
    ///     The size of every tile's artwork (without the caption strip), in device pixels. Setting it goes to
    ///     pixels and ends the units mode.
    /// </summary>
    public SizeF CellSize
    {
        // In units mode the pixel size follows the current scale. For example, 72x56 units at
        // scale 1.25 gives 90x70 px.
        get => _cellUnits is SizeF v ? new SizeF(MathF.Round(v.Width * Metrics.Scale), MathF.Round(v.Height * Metrics.Scale)) : _cell;
        set
        {
            // Reads the effective size before leaving units mode, so a pixel value equal to the
            // scaled size does not cause a remeasure.
            var old = CellSize;
            _cellUnits = null;
            _cell = value;
            if (old.Width.Equals(CellSize.Width) == false || old.Height.Equals(CellSize.Height) == false)
            {
                InvalidateMeasure();
            }
        }
    }

    /// <summary>
    ///     The tile size in resolution-independent units (click-scale); <c>null</c> means pixels
    ///     (<see cref="CellSize" />).
    /// </summary>
    public SizeF? CellSizeInUnits
    {
        get => _cellUnits;
        set
        {
            var old = CellSize;
            _cellUnits = value;
            // The stored pixel size falls back to the default. Setting null here therefore gives
            // 72x56 px, not the previous pixel size.
            _cell = DefaultCellUnits;
            if (old.Width.Equals(CellSize.Width) == false || old.Height.Equals(CellSize.Height) == false)
            {
                InvalidateMeasure();
            }
        }
    }

    /// <summary>The gap between cells, in pixels — and ending the units mode.</summary>
    public float Spacing
    {
        get => _spacing;
        set
        {
            _spacingUnits = float.NaN;
            if (_spacing.Equals(value) == false)
            {
                _spacing = value;
                InvalidateMeasure();
            }
        }
    }

    /// <summary>
    ///     The gap between cells in resolution-independent units (click-scale); <c>NaN</c> means pixels
    ///     (<see cref="Spacing" />). Setting it retunes <see cref="Spacing" />.
    /// </summary>
    public float SpacingInUnits
    {
        get => _spacingUnits;
        set
        {
            _spacingUnits = value;
            // NaN switches back to pixel mode, but it also resets the gap to 0 px instead of
            // keeping the old pixel gap.
            float px = float.IsNaN(value) ? 0 : MathF.Round(value * Metrics.Scale);
            if (_spacing.Equals(px) == false)
            {
                _spacing = px;
                InvalidateMeasure();
            }
        }
    }

    protected override void OnThemeChanged(Theme theme)
    {
        base.OnThemeChanged(theme);
        // Retune the sizes in units to the new scale; pixel sizes are already-final device pixels.
        if (_cellUnits != null)
        {
            InvalidateMeasure();
        }

        if (float.IsNaN(_spacingUnits) == false)
        {
            // Re-assigning the stored units recomputes _spacing at the new Metrics.Scale.
            SpacingInUnits = _spacingUnits;
        }
    }

    /// <summary>
    ///     Draws one tile's artwork: the rect is the tile MINUS the caption strip. The default paints a sunken
    ///     swatch with the icon; hosts replace it with a result mini-render (the point of a gallery).
    /// </summary>
    public Action<ShadowPainter, RectF, GalleryItem, RowState>? CellPainter { get; set; }

    /// <summary>The selected tile's index, or <c>-1</c>.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            int clamped = _items.Count == 0 ? -1 : Math.Clamp(value, -1, _items.Count - 1);
            if (_selected == clamped)
            {
                return;
            }

            _selected = clamped;
            _focusedIndex = clamped >= 0 ? clamped : _focusedIndex;
            InvalidateVisual();
            SelectionChanged?.Invoke(clamped);
        }
    }

    /// <summary>The selected tile, or <c>null</c>.</summary>
    public GalleryItem? SelectedItem => _selected < 0 || _selected >= _items.Count ? null : _items[_selected];

    /// <summary>The tile currently being PREVIEWED (transient, hover-driven) — distinct from the selection.</summary>
    public GalleryItem? PreviewItem => _previewed;

    /// <summary>Raised when the selected index changes (keyboard, click, or host code).</summary>
    public event Action<int>? SelectionChanged;

    /// <summary>
    ///     Raised when hover/focus MOVES to another tile — the host should apply that tile's style transiently
    ///     (and revert on <see cref="PreviewEnded" />).
    /// </summary>
    public event Action<GalleryItem>? PreviewStarted;

    /// <summary>
    ///     Raised when the transient preview ends (mouse left the gallery, or focus moved to a selection) — the
    ///     host must revert the style this tile was showing.
    /// </summary>
    public event Action<GalleryItem>? PreviewEnded;

    /// <inheritdoc />
    protected override AccessibleRole DefaultRole => AccessibleRole.Gallery;

    /// <inheritdoc />
    protected override string? DefaultAccessibleValue => SelectedItem?.Text;

    /// <inheritdoc />
    protected internal override void DescribeContent(IList<AccessibleNode> into)
    {
        for (int i = 0; i < _items.Count; i++)
        {
            GalleryItem item = _items[i];
            AccessibleState state = AccessibleState.Focusable;
            if (item.IsEnabled == false || IsEffectivelyEnabled == false)
            {
                state |= AccessibleState.Disabled;
            }

            if (i == _selected)
            {
                state |= AccessibleState.Selected;
            }

            if (i == _focusedIndex && IsFocused)
            {
                state |= AccessibleState.Focused;
            }

            // A tile with no caption is named by its tooltip. The name may be null when both are
            // missing.
            into.Add(new AccessibleNode(AccessibleRole.GalleryItem, item.Text.Length > 0 ? item.Text : item.Tooltip, null,
                state, RectToSurface(CellBounds(i)), "GalleryItem"));
        }
    }

    public override bool IsInteractive => true;
    public override bool IsFocusable => true;

    /// <summary>The px bleed reserved around a tile for its focus ring (and accent stroke) to land in.</summary>
    public override float VisualOverflow => Metrics.FocusWidth + 4;

    /// <summary>
    /// The caption strip is the caption font size plus a small gap above and below. It is 0 when
    /// captions are hidden.
    /// </summary>
    private float CaptionStrip => ShowCaptions ? Fonts.SizeFor(TextScale.Caption) + Metrics.GapSmall * 2 : 0;

    /// <summary>A tile's own size (artwork plus caption strip), in device pixels at the CURRENT scale.</summary>
    private SizeF CellSizeOf(GalleryItem item)
    {
        SizeF v = item.SizeInUnits is SizeF vs
            ? new SizeF(MathF.Round(vs.Width * Metrics.Scale), MathF.Round(vs.Height * Metrics.Scale))
            : CellSize;
        // Each side is at least 1 px, so a zero or negative size still takes room and the wrap
        // logic always moves forward.
        return new SizeF(MathF.Max(1, v.Width), MathF.Max(1, v.Height) + CaptionStrip);
    }

    private void Reflow(float availableWidth)
    {
        _rects.Clear();
        _contentSize = SizeF.Empty;
        if (_items.Count == 0)
        {
            _laidOutColumns = 1;
            return;
        }

        // A width that is infinite, NaN or not positive means there is no limit, so every tile
        // fits on a single row.
        float available = float.IsFinite(availableWidth) && availableWidth > 0 ? availableWidth : float.PositiveInfinity;
        int fixedColumns = _columns > 0 ? _columns : 0;
        float x = 0;
        float y = 0;
        float rowHeight = 0;
        float maxX = 0;
        int inRow = 0;
        int firstRowCount = 0;
        for (int i = 0; i < _items.Count; i++)
        {
            SizeF size = CellSizeOf(_items[i]);
            // The first tile of a row never wraps, so a tile wider than the available width still
            // gets a row of its own. The 0.5 px tolerance absorbs rounding.
            bool wrap = inRow > 0 && (fixedColumns > 0 ? inRow >= fixedColumns : x + size.Width > available + 0.5f);
            if (wrap)
            {
                if (firstRowCount == 0)
                {
                    firstRowCount = inRow;
                }

                y += rowHeight + _spacing;
                x = 0;
                rowHeight = 0;
                inRow = 0;
            }

            _rects.Add(RectF.FromXYWH(x, y, size.Width, size.Height));
            x += size.Width + _spacing;
            // Subtracts the trailing gap that was just added, so the content width ends at the
            // right edge of the last tile.
            maxX = MathF.Max(maxX, x - _spacing);
            rowHeight = MathF.Max(rowHeight, size.Height);
            inRow++;
        }

        // Up/Down stepping uses the first row's count as its stride. With mixed tile widths, later
        // rows can hold a different number of tiles.
        _laidOutColumns = Math.Max(1, firstRowCount == 0 ? inRow : firstRowCount);
        _contentSize = new SizeF(maxX, y + rowHeight);
    }

    protected override SizeF MeasureCore(SizeF available)
    {
        if (_items.Count == 0)
        {
            _rects.Clear();
            _laidOutColumns = 1;
            // An empty gallery still reserves one tile's size, caption included, without padding.
            return new SizeF(CellSize.Width, CellSize.Height + CaptionStrip);
        }

        // Measure and arrange both reflow. The arranged width, not the measured one, decides the
        // final columns and rects.
        Reflow(available.Width - Padding.Horizontal);
        return new SizeF(_contentSize.Width + Padding.Horizontal, _contentSize.Height + Padding.Vertical);
    }

    /// <summary>
    /// ArrangeCore receives the content rect, so padding is already removed. CellBounds adds
    /// ContentBounds back in.
    /// </summary>
    protected override void ArrangeCore(RectF content) => Reflow(content.Width);

    /// <summary>A cell's box (artwork + caption strip) in gallery coordinates.</summary>
    public RectF CellBounds(int index)
    {
        // _rects can lag behind _items until the next reflow. Any index that has no rect yet
        // yields an empty box.
        if (index < 0 || index >= _rects.Count)
        {
            return RectF.Empty;
        }

        RectF content = ContentBounds;
        RectF rect = _rects[index];
        return RectF.FromXYWH(content.Left + rect.Left, content.Top + rect.Top, rect.Width, rect.Height);
    }

    private int CellAt(Vector2 point)
    {
        // Layout is small (dozens) — a linear scan beats a grid index here.
        for (int i = 0; i < _items.Count; i++)
        {
            if (CellBounds(i).Contains(point))
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Left empty on purpose, replacing the base behaviour.
    /// </summary>
    protected override void OnStateBlendChanged()
    {
    }

    private void DamageCell(int index)
    {
        RectF cell = CellBounds(index);
        if (cell.IsRenderable() == false)
        {
            return;
        }

        // Inflated by VisualOverflow so the focus ring and the thicker selection stroke outside
        // the tile are repainted too.
        RectF damage = RectToSurface(cell.Inflate(VisualOverflow));
        if (damage.IsRenderable())
        {
            App?.Damage(damage);
        }
    }

    /// <summary>Moves the preview to <paramref name="index" />'s item (or to nothing when <c>-1</c>).</summary>
    private void BeginPreview(int index)
    {
        if (index == _previewing)
        {
            return;
        }

        EndPreview();
        // A disabled tile ends any running preview without starting a new one, so hovering over it
        // reverts the host's style.
        if (index < 0 || index >= _items.Count || _items[index].IsEnabled == false)
        {
            return;
        }

        _previewing = index;
        _previewed = _items[index];
        PreviewStarted?.Invoke(_previewed);
    }

    /// <summary>Ends the transient preview (reverts the style the consumer applied on hover).</summary>
    public void EndPreview()
    {
        if (_previewing < 0)
        {
            return;
        }

        // Clears the state before raising the event, so a handler that calls back into the gallery
        // sees that no preview is active.
        var previewed = _previewed;
        _previewing = -1;
        _previewed = null;
        if (previewed != null)
        {
            PreviewEnded?.Invoke(previewed);
        }
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        int index = CellAt(PointFromSurface(point));
        if (index == _hovered)
        {
            return;
        }

        DamageCell(_hovered);
        _hovered = index;
        DamageCell(_hovered);
        // The tooltip prefers the item's Tooltip and falls back to its caption. An empty caption
        // gives no tooltip.
        Tooltip = index < 0 ? null : _items[index].Tooltip ?? NullIfEmpty(_items[index].Text);
        BeginPreview(index);
    }

    public override void OnPointerLeave(ShadowContext context)
    {
        DamageCell(_hovered);
        _hovered = -1;
        Tooltip = null;
        EndPreview();
    }

    private static string? NullIfEmpty(string text) => text.Length > 0 ? text : null;

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left)
        {
            return;
        }

        int index = CellAt(PointFromSurface(point));
        if (index < 0 || _items[index].IsEnabled == false)
        {
            return;
        }

        _focusedIndex = index;
        // Ends the preview before selecting, so the host reverts the transient style before it
        // applies the committed one in SelectionChanged.
        EndPreview();
        SelectedIndex = index;
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        if (_items.Count == 0)
        {
            return;
        }

        int columns = Math.Max(1, _laidOutColumns);
        int next = key.Key switch
        {
            ShadowKey.Left => _focusedIndex - 1,
            ShadowKey.Right => _focusedIndex + 1,
            ShadowKey.Up => _focusedIndex - columns,
            ShadowKey.Down => _focusedIndex + columns,
            ShadowKey.Home => 0,
            ShadowKey.End => _items.Count - 1,
            _ => _focusedIndex,
        };
        // Enter and Space are consumed even on a disabled tile, so they never reach other
        // handlers.
        if (key.Key is ShadowKey.Enter or ShadowKey.Space)
        {
            context.Input.Consume(key.Key);
            if (_focusedIndex >= 0 && _items[_focusedIndex].IsEnabled)
            {
                EndPreview();
                SelectedIndex = _focusedIndex;
            }

            return;
        }

        // Unhandled keys, and moves that land on the current index, return without consuming the
        // key so it can bubble up.
        if (next == _focusedIndex)
        {
            return;
        }

        context.Input.Consume(key.Key);
        DamageCell(_focusedIndex);
        // Clamping means Up on the first row lands on tile 0 and Down on the last row lands on the
        // final tile. From -1, Right goes to 0.
        _focusedIndex = Math.Clamp(next, 0, _items.Count - 1);
        DamageCell(_focusedIndex);
        BeginPreview(_focusedIndex);
    }

    public override void OnFocusChanged(bool focused)
    {
        if (focused == false)
        {
            EndPreview();
        }

        base.OnFocusChanged(focused);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        Palette palette = painter.Colors;
        Metrics metrics = painter.Metrics;
        CornerRadius radius = new(metrics.RadiusSmall);
        Font captionFont = painter.Fonts.Get(TextScale.Caption);
        float strip = CaptionStrip;
        for (int i = 0; i < _items.Count; i++)
        {
            RectF cell = CellBounds(i);
            if (cell.IsEmpty || painter.IsCulled(cell))
            {
                continue;
            }

            GalleryItem item = _items[i];
            bool selected = i == _selected;
            // A tile looks active when hovered or when keyboard-previewed. The preview index stays
            // set after the pointer leaves only while focus drives it.
            bool active = i == _hovered || i == _previewing;
            RowState state = new(i, selected, active, i == _focusedIndex && IsFocused, item.IsEnabled);

            // The artwork is the tile minus the caption strip.
            RectF art = ShowCaptions ? RectF.FromLTRB(cell.Left, cell.Top, cell.Right, cell.Bottom - strip) : cell;
            if (selected)
            {
                painter.FillRoundRect(cell, radius, palette.PrimarySoft);
            }
            else if (active && item.IsEnabled)
            {
                painter.FillRoundRect(cell, radius, palette.Hover);
            }

            // Clipping to the artwork keeps a host CellPainter from drawing over the caption strip
            // or the rounded corners.
            painter.PushClip(art, radius);
            if (CellPainter != null)
            {
                CellPainter(painter, art, item, state);
            }
            else
            {
                DrawDefaultCell(painter, art, item, state);
            }

            painter.PopClip();
            // The border is drawn after the clip is removed, so it sits on top of the artwork.
            painter.StrokeRoundRect(cell, radius, selected ? palette.Primary : palette.Border.Fade(active ? 1 : 0.6f),
                selected ? metrics.BorderWidth + 1 : metrics.BorderWidth);
            if (ShowCaptions && item.Text.Length > 0)
            {
                painter.DrawText(item.Text, RectF.FromLTRB(cell.Left + metrics.GapSmall * 0.5f, art.Bottom, cell.Right - metrics.GapSmall * 0.5f, cell.Bottom),
                    captionFont, item.IsEnabled ? palette.Text : palette.DisabledText, HorizontalAlignment.Center, VerticalAlignment.Middle);
            }

            if (state.IsFocused)
            {
                painter.DrawFocusRing(cell, radius);
            }
        }
    }

    private static void DrawDefaultCell(ShadowPainter painter, RectF box, GalleryItem item, RowState state)
    {
        Palette palette = painter.Colors;
        painter.FillRect(box, palette.SurfaceSunken);
        if (item.Icon == Icon.None)
        {
            return;
        }

        float size = MathF.Min(box.Width, box.Height) * 0.5f;
        painter.DrawIcon(item.Icon, box.CenteredSquare(size), state.IsEnabled ? palette.TextMuted : palette.DisabledText);
    }
}
