/*
 * Lays out a palette's swatches in a fixed column grid, draws them with selection, hover and focus
 * rings, and reports interaction through three events. SwatchBounds is the one geometry source:
 * measuring, hit-testing, damage and drawing all derive from the scaled cell and spacing, so
 * changing CellSize or Spacing only needs a remeasure. Hover and keyboard focus are indices into
 * the palette, with -1 for none; moves damage only the old and new cells and raise ColorPreviewed,
 * while clicks and Enter/Space set SelectedColor and raise ColorPicked. Selection is stored as a
 * color rather than an index, so every swatch with that color gets the ring.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// An inline swatch palette: a set of round-cornered swatches with hover/selected/focused rings.
/// </summary>
public class ColorGrid : Widget
{
    private ColorPalette _palette;
    private ColorElement? _selected;
    /// <summary>
    /// -1 means no swatch; both indices are reset when the palette is replaced because old indices
    /// may fall outside it.
    /// </summary>
    private int _hovered = -1;
    private int _focusedIndex = -1;
    private float _cell = 18f;
    private float _spacing = 3f;

    public ColorGrid(ColorPalette? palette = null)
    {
        _palette = palette ?? ColorPalette.Standard();
        Cursor = CursorKind.Hand;
    }

    public ColorPalette Swatches
    {
        get => _palette;
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            // Reassigning the same instance returns early and keeps the hover and focus indices.
            if (ReferenceEquals(_palette, value)) return;
            _palette = value;
            _hovered = -1;
            _focusedIndex = -1;
            InvalidateMeasure();
        }
    }

    /// <summary>Swatch edge length in DIPs.</summary>
    public float CellSize { get => _cell; set { if (!_cell.Equals(value)) { _cell = value; InvalidateMeasure(); } } }

    /// <summary>Gap between cells in DIPs.</summary>
    public float Spacing { get => _spacing; set { if (!_spacing.Equals(value)) { _spacing = value; InvalidateMeasure(); } } }

    /// <summary>Marks the current color.</summary>
    public ColorElement? SelectedColor
    {
        get => _selected;
        // Setting this raises no events; clicks and Enter/Space use it and raise ColorPicked
        // separately.
        set { if (_selected != value) { _selected = value; InvalidateVisual(); } }
    }

    /// <summary>Fires on hover and arrow-key focus with the highlighted swatch.</summary>
    public event Action<ColorSwatch>? ColorPreviewed;

    /// <summary>Fires when the pointer leaves (preview should revert).</summary>
    public event Action? PreviewEnded;

    /// <summary>Fires on click, Enter, or Space with the chosen swatch.</summary>
    public event Action<ColorSwatch>? ColorPicked;

    protected override AccessibleRole DefaultRole => AccessibleRole.ColorPicker;
    protected override string? DefaultAccessibleName => _palette.Name.Length > 0 ? _palette.Name : null;
    protected override string? DefaultAccessibleValue =>
        _selected is { } color ? color.ToHex(withAlpha: color.Alpha != 255).ToUpperInvariant() : null;

    public override bool IsInteractive => true;
    public override bool IsFocusable => true;
    // A focus ring spills past the cell edge (FocusWidth is resolver-overridable).
    public override float VisualOverflow => Metrics.FocusWidth + 4f;

    /// <summary>Cell and gap in device units: authored DIPs scale with the surface, floored
    /// to whole device pixels so neighbouring swatches and the checkerboard stay crisp.</summary>
    private float ScaledCell => MathF.Round(_cell * MathF.Max(1f, Metrics.Scale));

    /// <summary>
    /// Scale is floored at 1 so cells never shrink below their authored size, and spacing stays at
    /// least one device pixel. At scale 1.5, a cell of 18 becomes 27 and spacing 3 rounds to even,
    /// giving 4.
    /// </summary>
    private float ScaledSpacing =>
        MathF.Max(1f, MathF.Round(_spacing * MathF.Max(1f, Metrics.Scale)));

    protected override SizeF MeasureCore(SizeF available)
    {
        int columns = _palette.Columns;
        // Ceiling division: 20 swatches in 8 columns gives (20 + 7) / 8 = 3 rows. An empty palette
        // gives 0 rows and zero height.
        int rows = (_palette.Swatches.Count + columns - 1) / columns;
        float cell = ScaledCell;
        float spacing = ScaledSpacing;
        // With 8 columns, cell 18 and spacing 3, the width is 8 * 18 + 7 * 3 = 165.
        return new SizeF(
            columns * cell + (columns - 1) * spacing,
            rows * cell + MathF.Max(0f, rows - 1) * spacing);
    }

    public RectF SwatchBounds(int index)
    {
        // Out-of-range indices, including -1, return Empty, which lets callers pass "no swatch"
        // without checking.
        if (index < 0 || index >= _palette.Swatches.Count) return RectF.Empty;
        float cell = ScaledCell;
        float spacing = ScaledSpacing;
        var area = ContentBounds;
        // Row-major: index 10 in 8 columns is column 2, row 1, placed 2 * (18 + 3) = 42 from the
        // left.
        int column = index % _palette.Columns;
        int row = index / _palette.Columns;
        return RectF.FromXYWH(area.Left + column * (cell + spacing), area.Top + row * (cell + spacing), cell, cell);
    }

    private int SwatchAt(Vector2 point)
    {
        // A linear scan; points in the gaps between cells match nothing and return -1.
        for (int i = 0; i < _palette.Swatches.Count; i++)
            if (SwatchBounds(i).Contains(point)) return i;
        return -1;
    }

    protected override void OnStateBlendChanged()
    {
    }

    // Redraw only the rings the index change touches plus their overflow, instead of
    // repainting the whole grid on every hover or focus move.
    private void DamageSwatch(int index)
    {
        var bounds = SwatchBounds(index);
        // An index of -1 or out of range yields an empty rectangle and damages nothing.
        if (!bounds.IsRenderable()) return;
        // Inflating by VisualOverflow covers the focus ring and the outer stroke; App may be null,
        // in which case nothing is damaged.
        var region = RectToSurface(bounds.Inflate(VisualOverflow));
        if (region.IsRenderable()) App?.Damage(region);
    }

    public override void OnPointerMove(Vector2 point, ShadowContext context)
    {
        int index = SwatchAt(PointFromSurface(point));
        // Events and tooltip updates fire only on transitions, so moving from a cell into a gap
        // raises PreviewEnded once.
        if (index == _hovered) return;
        DamageSwatch(_hovered);
        _hovered = index;
        DamageSwatch(_hovered);
        Tooltip = index >= 0 ? _palette.Swatches[index].Name : null;
        if (index >= 0) ColorPreviewed?.Invoke(_palette.Swatches[index]);
        else PreviewEnded?.Invoke();
    }

    public override void OnPointerLeave(ShadowContext context)
    {
        // Leaving always raises PreviewEnded, even if no swatch was hovered.
        DamageSwatch(_hovered);
        _hovered = -1;
        Tooltip = null;
        PreviewEnded?.Invoke();
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left) return;
        int index = SwatchAt(PointFromSurface(point));
        if (index < 0) return;
        // Clicking also moves the keyboard index, so arrow keys continue from the clicked swatch.
        _focusedIndex = index;
        SelectedColor = _palette.Swatches[index].Color;
        ColorPicked?.Invoke(_palette.Swatches[index]);
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        int count = _palette.Swatches.Count;
        // With an empty palette, keys are ignored and left unconsumed.
        if (count == 0) return;
        if (key.Key is ShadowKey.Enter or ShadowKey.Space)
        {
            context.Input.Consume(key.Key);
            // Enter and Space are consumed even when no swatch has keyboard focus yet; nothing is
            // picked until a click or arrow key sets an index.
            if (_focusedIndex < 0) return;
            var swatch = _palette.Swatches[_focusedIndex];
            SelectedColor = swatch.Color;
            ColorPicked?.Invoke(_palette.Swatches[_focusedIndex]);
            return;
        }
        // From -1, Right gives 0 and Down with 8 columns gives 7; Up from 3 gives -5, which is
        // clamped to 0 below. Unhandled keys map to the current index and fall out unconsumed.
        int next = key.Key switch
        {
            ShadowKey.Left => _focusedIndex - 1,
            ShadowKey.Right => _focusedIndex + 1,
            ShadowKey.Up => _focusedIndex - _palette.Columns,
            ShadowKey.Down => _focusedIndex + _palette.Columns,
            ShadowKey.Home => 0,
            ShadowKey.End => count - 1,
            _ => _focusedIndex,
        };
        // This compares before clamping, so Left at index 0 yields -1, is consumed, clamps back to
        // 0 and previews the same swatch again, while Home at 0 returns here.
        if (next == _focusedIndex) return;
        context.Input.Consume(key.Key);
        DamageSwatch(_focusedIndex);
        _focusedIndex = Math.Clamp(next, 0, count - 1);
        DamageSwatch(_focusedIndex);
        ColorPreviewed?.Invoke(_palette.Swatches[_focusedIndex]);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        var palette = painter.Colors;
        var cellRadius = new CornerRadius(2f);
        for (int i = 0; i < _palette.Swatches.Count; i++)
        {
            var area = SwatchBounds(i);
            if (area.IsEmpty || painter.IsCulled(area)) continue;
            var swatch = _palette.Swatches[i];
            // Only translucent swatches get a checkerboard, with smaller 4-unit cells.
            if (swatch.Color.Alpha != 255) ColorField.DrawCheckerboard(painter, area, cellRadius, cell: 4f);
            painter.FillRoundRect(area, cellRadius, swatch.Color);
            bool selected = _selected is { } sel && sel == swatch.Color;
            if (selected || i == _hovered)
            {
                // A dark outer stroke with a white inner stroke keeps the ring visible on both
                // light and dark swatches.
                painter.StrokeRoundRect(area.Inflate(1f), cellRadius, Colors.Fade(Colors.Black, 0.5f), 2f);
                painter.StrokeRoundRect(area, cellRadius, Colors.White, 1.5f);
            }
            else
            {
                painter.StrokeRoundRect(area, cellRadius, palette.Border, 1f);
            }
            // The per-cell focus ring appears only while the grid itself holds focus.
            if (i == _focusedIndex && IsFocused) painter.DrawFocusRing(area, cellRadius);
        }
    }
}
