/*
 * Draws a color swatch with an optional hex label and manages one HSV picker popover anchored
 * below it. A left click or Enter/Space calls Open, which builds a ColorPickerOverlay seeded with
 * the current color and routes its ColorChanged back through the Color setter, so each live edit
 * repaints the field and raises ColorChanged. The _open field is the only record of the popover:
 * while it is set, a click closes the popover instead of opening another, and the Closed handler
 * clears it and raises ColorCommitted with the final color. DrawCheckerboard is public and static
 * so other widgets can show transparency behind their swatches.
 */
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A rounded swatch plus hex text button that opens the HSV <see cref="ColorPickerOverlay"/>.
/// Click toggles the popover; Space / Enter opens it.
/// </summary>
public sealed class ColorField : Widget
{
    /// <summary>
    /// Set only between Open and the overlay's Closed callback; Open and OnPointerDown test it so
    /// popovers never stack.
    /// </summary>
    private ColorPickerOverlay? _open;
    private ColorElement _color = Colors.White;

    protected override AccessibleRole DefaultRole => AccessibleRole.ColorPicker;
    protected override string? DefaultAccessibleValue =>
        _color.ToHex(withAlpha: _color.Alpha != 255).ToUpperInvariant();

    public ColorField(ColorElement initial = default)
    {
        // An all-default argument is treated as no color given and replaced with white, so this
        // constructor cannot start at fully transparent black.
        _color = initial.Alpha == 0 && initial.Red == 0 && initial.Green == 0 && initial.Blue == 0 ? Colors.White : initial;
        Cursor = CursorKind.Hand;
        VerticalAlignment = VerticalAlignment.Middle;
    }

    public ColorElement Color
    {
        get => _color;
        set
        {
            // Equal values return early, so assigning the same color neither repaints nor raises
            // ColorChanged.
            if (_color == value) return;
            _color = value;
            InvalidateVisual();
            ColorChanged?.Invoke(value);
        }
    }

    /// <summary>Fires live while the popover is open: swatch drags, eyedropper samples, text entry.</summary>
    public event Action<ColorElement>? ColorChanged;

    /// <summary>Fires once when the popover closes — the single commit point.</summary>
    public event Action<ColorElement>? ColorCommitted;

    /// <summary>Swatch palette passed to the popover overlay.</summary>
    public ColorPalette? Swatches { get; set; }
    public bool SupportsAlpha { get; set; } = true;
    public bool ShowHex { get; set; } = true;
    public override bool IsInteractive => true;
    public override bool IsFocusable => true;
    // Reserve the focus ring's full width so it is not clipped.
    public override float VisualOverflow => Metrics.FocusWidth + 4f;

    protected override SizeF MeasureCore(SizeF available)
    {
        float scale = Metrics.Scale;
        float swatch = Metrics.ControlHeight + 6f * scale;
        float width = swatch;
        if (ShowHex)
        {
            // Measuring the widest template keeps the width fixed whether or not alpha digits are
            // shown.
            float hexWidth = Fonts.MeasureWidth("#RRGGBBAA",
                Fonts.Get(TextScale.Caption, FontWeight.Normal), 0f);
            width += hexWidth + 12f * scale;
        }
        return new SizeF(MathF.Ceiling(width), Metrics.ControlHeight);
    }

    protected override void DrawCore(ShadowPainter painter)
    {
        var palette = painter.Colors;
        float scale = painter.Metrics.Scale;
        var radius = new CornerRadius(painter.Metrics.RadiusSmall);
        float square = MathF.Min(Bounds.Height, Bounds.Width);
        // With the hex label the square sits at the left edge; without it, the square is centered,
        // e.g. width 40 and height 28 gives a left offset of 6. The 2-pixel deflate leaves room
        // for the stroke.
        var swatch = RectF.FromXYWH(ShowHex ? Bounds.Left : Bounds.Left + MathF.Round((Bounds.Width - square) * 0.5f),
            Bounds.Top, square, square).Deflate(MathF.Round(2f * scale));
        // The checkerboard goes first so a translucent color shows the pattern through it.
        DrawCheckerboard(painter, swatch, radius, cell: 6f);
        painter.FillRoundRect(swatch, radius, _color);
        painter.StrokeRoundRect(swatch, radius, palette.BorderStrong, painter.Metrics.BorderWidth);
        if (ShowHex)
        {
            // Alpha digits appear only when alpha is supported and the color is not fully opaque.
            string hex = _color.ToHex(withAlpha: SupportsAlpha && _color.Alpha != 255);
            painter.DrawText(hex.ToUpperInvariant(),
                RectF.FromLTRB(swatch.Right + 8f * scale, Bounds.Top, Bounds.Right, Bounds.Bottom),
                painter.Fonts.Get(painter.Fonts.SizeFor(TextScale.Caption), FontWeight.Normal, FontRole.Monospace),
                IsEffectivelyEnabled ? palette.TextMuted : palette.DisabledText,
                HorizontalAlignment.Left, VerticalAlignment.Middle);
        }
        if (IsFocused) painter.DrawFocusRing(Bounds, radius);
    }

    /// <summary>
    /// Clips to the rounded area, fills it white, then paints dark cells on every other column,
    /// shifted by row parity to form a checker. For a 20x14 area with 6-unit cells there are 4
    /// columns and 3 rows; row 0 paints columns 0 and 2, row 1 columns 1 and 3, and Intersect trims
    /// the last partial cells.
    /// </summary>
    public static void DrawCheckerboard(ShadowPainter painter, RectF area, CornerRadius radius, float cell = 6f)
    {
        painter.PushClip(area, radius);
        painter.FillRect(area, Colors.Hex("#FFFFFF"));
        var dark = Colors.Hex("#D0D6DC");
        int columns = (int)MathF.Ceiling(area.Width / cell);
        int rows = (int)MathF.Ceiling(area.Height / cell);
        for (int row = 0; row < rows; row++)
            for (int column = row & 1; column < columns; column += 2)
                painter.FillRect(RectF.FromXYWH(area.Left + column * cell, area.Top + row * cell, cell, cell).Intersect(area), dark);
        painter.PopClip();
    }

    public override void OnPointerDown(Vector2 point, PointerButton button, ShadowContext context)
    {
        if (button != PointerButton.Left) return;
        // Closing goes through the overlay so its Closed handler does the cleanup and commit.
        if (_open is not null) _open.Close();
        else Open(context);
    }

    public override void OnKeyDown(KeyStroke key, ShadowContext context)
    {
        if (key.Key is not (ShadowKey.Enter or ShadowKey.Space)) return;
        // The key is consumed even when Open returns early because the popover is already open or
        // the field is disabled.
        context.Input.Consume(key.Key);
        Open(context);
    }

    public void Open(ShadowContext context)
    {
        if (_open is not null || !IsEffectivelyEnabled) return;
        _open = new ColorPickerOverlay(_color, SupportsAlpha)
        {
            Anchor = SurfaceBounds,
            Placement = PopupPlacement.Below,
            Swatches = Swatches
        };
        // Every overlay change passes through the Color setter, so it repaints and notifies only
        // when the value actually differs.
        _open.ColorChanged += color => Color = color;
        _open.Closed += () =>
        {
            // Clearing the field before ColorCommitted lets a handler call Open and get a fresh
            // popover.
            _open = null;
            ColorCommitted?.Invoke(_color);
            InvalidateVisual();
        };
        context.OpenOverlay(_open);
        InvalidateVisual();
    }
}
