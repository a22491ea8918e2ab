/*
 * Implements a color picker popup whose whole selection is four floats: hue in degrees, and
 * saturation, value and alpha in the 0 to 1 range. The saturation/value square and the hue and
 * alpha strips write these floats, and so do the hex box, the RGB and HSL number boxes, the
 * palette swatches and the recent swatches. Each of these paths then calls InvalidateVisuals,
 * directly or through Publish. InvalidateVisuals repaints the canvases and rewrites the hex text
 * and channel boxes under re-entrancy flags, then raises ColorChanged. The content is built on the
 * first OnOpen and reused after that. Each OnClose pushes the final color into a static list that
 * is shared by every picker and capped at ten entries.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Shaders;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>An HSV color picker popup with a palette, hue/alpha strips, hex and numeric channel entry.
/// Reports the chosen color through <see cref="ColorChanged"/>.</summary>
public sealed class ColorPickerOverlay : WidgetOverlay
{
    /// <summary>Most recently chosen colors, shared by every picker.</summary>
    private static readonly List<ColorElement> RecentColors = new();

    /// <summary>
    /// Values are in layout units. The maximum size, width, padding and recent-swatch spacing are
    /// multiplied by the live scale in code; the other values are handed to the *InUnits
    /// properties.
    /// </summary>
    public const float MaximumWidthUnits = 268f;
    public const float MaximumHeightUnits = 584f;
    public const float WidthUnits = 244f;
    public const float PaddingUnits = 12f;
    public const float SpacingUnits = 10f;
    public const float SquareHeightUnits = 150f;
    public const float StripHeightUnits = 14f;
    public const float PreviewWidthUnits = 32f;
    public const float PreviewHeightUnits = 30f;
    public const float RecentSwatchUnits = 18f;
    public const float RecentSpacingUnits = 4f;

    /// <summary>
    /// When false, the alpha strip is built but hidden, and the hex text never carries alpha.
    /// _alpha still starts from the initial color.
    /// </summary>
    private readonly bool _supportsAlpha;

    /// <summary>
    /// Color is derived from these fields on every read. Because of that, the hue stored here
    /// survives while saturation or value sits at zero.
    /// </summary>
    private float _hue;
    private float _saturation;
    private float _value;
    private float _alpha;

    private TextBox _hexField = null!;
    private CanvasWidget _square = null!;
    private CanvasWidget _hueStrip = null!;
    private CanvasWidget _alphaStrip = null!;
    private CanvasWidget _preview = null!;
    private StackPanel _column = null!;
    private ColorGrid? _grid;

    /// <summary>
    /// Set while InvalidateVisuals writes the hex box, so OnHexChanged ignores the echo of its own
    /// text instead of parsing it again.
    /// </summary>
    private bool _updatingHex;

    /// <summary>
    /// Splits the initial color into HSV and an alpha fraction. For example, Alpha 128 becomes 128
    /// / 255 ≈ 0.502.
    /// </summary>
    public ColorPickerOverlay(ColorElement initial, bool supportsAlpha = true)
    {
        _supportsAlpha = supportsAlpha;
        (_hue, _saturation, _value) = Colors.ToHsv(initial);
        _alpha = initial.Alpha / 255f;
        CloseOnClickOutside = true;
    }

    /// <summary>Raised whenever the chosen color changes.</summary>
    public event Action<ColorElement>? ColorChanged;

    /// <summary>The currently chosen color.</summary>
    public ColorElement Color => Colors.FromHsv(_hue, _saturation, _value, (byte)Math.Clamp((int)MathF.Round(_alpha * 255f), 0, 255));

    protected override AccessibleRole OverlayRole => AccessibleRole.ColorPicker;

    /// <summary>Optional palette offered as swatches above the picker; its colors drive the sizing mode.</summary>
    public ColorPalette? Swatches { get; init; }

    /// <summary>When set, a "none" button with this text is shown below the swatches (for example "Apply without color").</summary>
    public string? NoneText { get; init; }

    /// <summary>Raised when the "none" button is chosen.</summary>
    public event Action? NoneChosen;

    public override void OnOpen(ShadowContext context)
    {
        // The scale is floored at 0.1 so that sizes never collapse. At scale 0.05, the maximum
        // width is still 268 × 0.1 = 26.8, which rounds to 27.
        float unit = MathF.Max(0.1f, context.Metrics.Scale);
        // Built once per overlay lifetime; controls keep their interaction state across re-shows.
        Content ??= BuildContent(unit);
        // Rounded to whole pixels. At scale 1.5 this gives 402 × 876.
        MaximumSize = new SizeF(MathF.Round(MaximumWidthUnits * unit), MathF.Round(MaximumHeightUnits * unit));
        base.OnOpen(context);
        // The width is recomputed on every open and not only at build, so the column follows the
        // scale current at this open.
        FitToSwatches(unit);
    }

    /// <summary>The column widens to the widest palette row on each open, at the live scale.</summary>
    private void FitToSwatches(float unit)
    {
        // _column is assigned only by BuildContent. This returns when that has not run.
        if (_column == null) return;
        float wanted = _grid == null ? 0f : _grid.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity)).Width;
        // Worked example at unit 1 with a grid measuring 300: max(244, 300 + 24) = 324. Without a
        // grid the width is 244.
        _column.Width = MathF.Round(MathF.Max(WidthUnits * unit, wanted + PaddingUnits * 2f * unit));
    }

    public override void OnClose(ShadowContext context)
    {
        base.OnClose(context);
        // Records the final Color on every close, including a color that was never changed.
        Remember(Color);
    }

    private static void Remember(ColorElement color)
    {
        // An existing equal entry is removed first, so a repeated color moves to the front rather
        // than appearing twice. The loop below then trims the list to the ten newest.
        RecentColors.RemoveAll(existing => existing == color);
        RecentColors.Insert(0, color);
        while (RecentColors.Count > 10) RecentColors.RemoveAt(RecentColors.Count - 1);
    }

    private Widget BuildContent(float unit)
    {
        var column = new StackPanel(Orientation.Vertical)
        {
            SpacingInUnits = SpacingUnits,
            PaddingInUnits = new Thickness(PaddingUnits),
            Width = MathF.Round(WidthUnits * unit),
        };

        _column = column;
        if (Swatches is not null)
        {
            var grid = new ColorGrid(Swatches)
            {
                SelectedColor = Color,
                HorizontalAlignment = HorizontalAlignment.Left,
            };
            _grid = grid;
            // Hovering a swatch temporarily replaces the selection, and PreviewEnded restores what
            // was saved in _previewFrom.
            grid.ColorPreviewed += swatch => Preview(swatch.Color);
            grid.PreviewEnded += RevertPreview;
            grid.ColorPicked += swatch =>
            {
                // A pick both previews and commits; when it arrives no hover is left to revert.
                _previewFrom = null;
                (_hue, _saturation, _value) = Colors.ToHsv(swatch.Color);
                _alpha = swatch.Color.Alpha / 255f;
                // Publish rewrites the hex box and channel boxes and raises ColorChanged with the
                // picked color.
                Publish();
            };
            column.Items.Add(new Label(Swatches.Name) { Scale = TextScale.Caption, IsMuted = true });
            column.Items.Add(grid);
            // When NoneText is null or empty, no "none" button is added.
            string? noneText = NoneText;
            if (!string.IsNullOrEmpty(noneText))
            {
                // A stacked action below the swatches; picking it raises NoneChosen.
                var none = new Button(noneText, () => NoneChosen?.Invoke()) { Name = "color.none", Variant = ButtonVariant.Subtle, Size = ControlSize.Small };
                column.Items.Add(none);
            }
            column.Items.Add(new Separator(Orientation.Horizontal) { MarginInUnits = new Thickness(0f, 2f) });
            // Same formula as FitToSwatches but unrounded here. FitToSwatches rounds it right
            // after base.OnOpen.
            column.Width = MathF.Max(WidthUnits * unit, grid.Measure(new SizeF(float.PositiveInfinity, float.PositiveInfinity)).Width + PaddingUnits * 2f * unit);
        }

        _square = new CanvasWidget(DrawSquare)
        {
            HeightInUnits = SquareHeightUnits,
            Interactive = true,
            Name = "color.square",
        };
        // _dragging records which control owns the drag: 0 is the square, 1 the hue strip, 2 the
        // alpha strip and -1 none. A move only updates the control whose left-button press started
        // the drag, so sliding off the square onto a strip leaves the hue alone.
        _square.PointerDown = (point, button, _) => { if (button == PointerButton.Left) { _dragging = 0; SetFromSquare(point); } };
        _square.PointerMove = (point, _) => { if (_dragging == 0) SetFromSquare(point); };
        _square.PointerUp = (_, _, _, _) => _dragging = -1;
        column.Items.Add(_square);

        _hueStrip = new CanvasWidget(DrawHue) { HeightInUnits = StripHeightUnits, Interactive = true, Name = "color.hue" };
        _hueStrip.PointerDown = (point, button, _) => { if (button == PointerButton.Left) { _dragging = 1; SetFromHue(point); } };
        _hueStrip.PointerMove = (point, _) => { if (_dragging == 1) SetFromHue(point); };
        _hueStrip.PointerUp = (_, _, _, _) => _dragging = -1;
        column.Items.Add(_hueStrip);

        // Always created even when hidden, so InvalidateVisuals can invalidate it without a null
        // check.
        _alphaStrip = new CanvasWidget(DrawAlpha) { HeightInUnits = StripHeightUnits, Interactive = true, Visible = _supportsAlpha, Name = "color.alpha" };
        _alphaStrip.PointerDown = (point, button, _) => { if (button == PointerButton.Left) { _dragging = 2; SetFromAlpha(point); } };
        _alphaStrip.PointerMove = (point, _) => { if (_dragging == 2) SetFromAlpha(point); };
        _alphaStrip.PointerUp = (_, _, _, _) => _dragging = -1;
        column.Items.Add(_alphaStrip);

        // Preview and hex entry share a row.
        var hexRow = new StackPanel(Orientation.Horizontal) { SpacingInUnits = 8f };
        _preview = new CanvasWidget(DrawPreview) { WidthInUnits = PreviewWidthUnits, HeightInUnits = PreviewHeightUnits, Interactive = false };
        hexRow.Items.Add(_preview);
        // Seeded from the constructor's color. After that, OnHexChanged parses user edits back
        // into the selection.
        _hexField = new TextBox(HexText()) { Weight = 1f, Monospace = true, Name = "color.hex", AccessibleName = "Hexadecimal" };
        _hexField.TextChanged += OnHexChanged;
        hexRow.Items.Add(_hexField);
        column.Items.Add(hexRow);

        // Numeric channel entry in RGB and HSL.
        column.Items.Add(new Label("RGB") { Scale = TextScale.Caption, IsMuted = true });
        // Whole numbers in 0 to 255. The zero seeds are replaced by WriteFields at the end of the
        // build.
        _red = Channel("color.rgb.red", "Red", 0, 255, 0);
        _green = Channel("color.rgb.green", "Green", 0, 255, 0);
        _blue = Channel("color.rgb.blue", "Blue", 0, 255, 0);
        var rgbRow = StackPanel.Horizontal(6f);
        rgbRow.Items.Add(_red);
        rgbRow.Items.Add(_green);
        rgbRow.Items.Add(_blue);
        column.Items.Add(rgbRow);
        column.Items.Add(new Label("HSL") { Scale = TextScale.Caption, IsMuted = true });
        // Hue in degrees and saturation and lightness in percent. FromHslFields divides the
        // percentages by 100.
        _hslHue = Channel("color.hsl.hue", "Hue", 0, 360, 0, "°");
        _hslSaturation = Channel("color.hsl.saturation", "Saturation", 0, 100, 0, "%");
        _hslLightness = Channel("color.hsl.lightness", "Lightness", 0, 100, 0, "%");
        var hslRow = StackPanel.Horizontal(6f);
        hslRow.Items.Add(_hslHue);
        hslRow.Items.Add(_hslSaturation);
        hslRow.Items.Add(_hslLightness);
        column.Items.Add(hslRow);

        // Attached before WriteFields seeds the boxes. WriteFields raises _updatingFields, so the
        // seed values do not feed back into the selection.
        _red.ValueChanged += _ => FromRgbFields();
        _green.ValueChanged += _ => FromRgbFields();
        _blue.ValueChanged += _ => FromRgbFields();
        _hslHue.ValueChanged += _ => FromHslFields();
        _hslSaturation.ValueChanged += _ => FromHslFields();
        _hslLightness.ValueChanged += _ => FromHslFields();
        WriteFields();

        // A row of the most recent picks; clicking one selects it.
        if (RecentColors.Count > 0)
        {
            // Rounded to whole pixels at the scale current when the content is built.
            float spacing = MathF.Round(RecentSpacingUnits * unit);
            var recents = new WrapPanel { Spacing = spacing, LineSpacing = spacing };
            // Each swatch closure holds its own color. The row reflects RecentColors as it stood
            // when this content was built, and because the content is reused, later closes do not
            // add to it.
            foreach (ColorElement captured in RecentColors)
            {
                var recent = new CanvasWidget((painter, area) =>
                {
                    CornerRadius corners = new(3f * painter.Metrics.Scale);
                    // The checkerboard under the fill makes a translucent recent color visible as
                    // such.
                    ColorField.DrawCheckerboard(painter, area, corners, 4f);
                    painter.FillRoundRect(area, corners, captured);
                    painter.StrokeRoundRect(area, corners, painter.Colors.Border, 1f);
                })
                { WidthInUnits = RecentSwatchUnits, HeightInUnits = RecentSwatchUnits, Interactive = true };
                recent.PointerDown = (_, button, _) =>
                {
                    // Only a left-button press selects the recent color. Its alpha is taken over
                    // along with its hue, saturation and value.
                    if (button != PointerButton.Left) return;
                    (_hue, _saturation, _value) = Colors.ToHsv(captured);
                    _alpha = captured.Alpha / 255f;
                    Publish();
                };
                recents.Items.Add(recent);
            }
            column.Items.Add(new Separator(Orientation.Horizontal) { MarginInUnits = new Thickness(0f, 2f) });
            column.Items.Add(recents);
        }

        return column;
    }

    private bool _updatingFields;
    private NumberBox _red = null!;
    private NumberBox _green = null!;
    private NumberBox _blue = null!;
    private NumberBox _hslHue = null!;
    private NumberBox _hslSaturation = null!;
    private NumberBox _hslLightness = null!;

    private static NumberBox Channel(string name, string accessible, double minimum, double maximum, int decimals, string suffix = "")
    {
        return new NumberBox(0d)
        {
            Name = name,
            AccessibleName = accessible,
            Minimum = minimum,
            Maximum = maximum,
            Decimals = decimals,
            Suffix = suffix,
            Step = 1d,
            ShowSteppers = false,
            Weight = 1f,
        };
    }

    /// <summary>RGB entry drives the selection; the HSV model keeps the current hue through
    /// grays, the same way the strips behave.</summary>
    private void FromRgbFields()
    {
        // Ignores the ValueChanged events raised by WriteFields itself.
        if (_updatingFields) return;
        (float hue, float saturation, float value) = Colors.ToHsv(new ColorElement((byte)Math.Clamp((int)Math.Round(_red.Value), 0, 255), (byte)Math.Clamp((int)Math.Round(_green.Value), 0, 255), (byte)Math.Clamp((int)Math.Round(_blue.Value), 0, 255), 255));
        // A gray has zero saturation and keeps the previous hue. For example, entering 128, 128,
        // 128 keeps hue 200 instead of dropping to 0, which would move the hue marker.
        _hue = saturation <= 0f ? _hue : hue;
        _saturation = saturation;
        _value = value;
        Publish();
    }

    private void FromHslFields()
    {
        if (_updatingFields) return;
        // HSL is converted to RGB and then to HSV. For example, 50% is passed as 0.5.
        var (hue, saturation, value) = Colors.ToHsv(Colors.FromHsl((float)_hslHue.Value, (float)(_hslSaturation.Value / 100.0), (float)(_hslLightness.Value / 100.0)));
        // For a gray, the hue is taken from the HSL hue box itself rather than from the previous
        // _hue.
        _hue = saturation <= 0f ? (float)_hslHue.Value : hue;
        _saturation = saturation;
        _value = value;
        Publish();
    }

    /// <summary>Refreshes the channel fields from the committed selection, keeping the hue of
    /// grays.</summary>
    private void WriteFields()
    {
        // Returns until BuildContent has created the number boxes.
        if (_red == null) return;
        // The finally block clears the flag even if a setter throws, so later user edits are not
        // ignored.
        _updatingFields = true;
        try
        {
            ColorElement color = Color;
            _red.Value = color.Red;
            _green.Value = color.Green;
            _blue.Value = color.Blue;
            var (hue, saturation, lightness) = Colors.ToHsl(color);
            // A gray reports the stored _hue rather than the hue computed by ToHsl. All three
            // values are rounded to match the boxes' zero decimals; for example, 0.337 becomes
            // 34%.
            _hslHue.Value = Math.Round(saturation <= 0f ? _hue : hue);
            _hslSaturation.Value = Math.Round(saturation * 100f);
            _hslLightness.Value = Math.Round(lightness * 100f);
        }
        finally { _updatingFields = false; }
    }

    private void DrawSquare(ShadowPainter painter, RectF area)
    {
        // The pure hue at full saturation and value is the colour at the square's top-right
        // corner.
        ColorElement hueColor = Colors.FromHsv(_hue, 1f, 1f, 255);
        float scale = painter.Metrics.Scale;
        CornerRadius corners = new(4f * scale);

        // White to the hue left to right, transparency then black top to bottom stacked over it.
        painter.FillRoundRect(area, corners, Shader.CreateLinearGradient(new Vector2(area.Left, area.Top), new Vector2(area.Right, area.Top), [Colors.White, hueColor], [0f, 1f]));
        // Transparent at the top to black at the bottom, stacked over the white-to-hue layer, so a
        // point at (saturation, value) shows that HSV color.
        painter.FillRoundRect(area, corners, Shader.CreateLinearGradient(new Vector2(area.Left, area.Top), new Vector2(area.Left, area.Bottom), [Colors.Rgba(0, 0, 0, 0), Colors.Black], [0f, 1f]));
        painter.StrokeRoundRect(area, corners, painter.Colors.Border, 1f);

        // y is inverted so that value 1 sits at the top. In a 200 × 100 area at (0, 0), saturation
        // 0.25 and value 0.75 give the point (50, 25).
        Vector2 marker = new(area.Left + area.Width * _saturation, area.Bottom - area.Height * _value);
        // A wide dark ring under a thin white ring keeps the marker visible on both light and dark
        // regions.
        painter.StrokeCircle(marker, 7f * scale, Colors.Fade(Colors.Black, 0.55f), 3f * scale);
        painter.StrokeCircle(marker, 7f * scale, Colors.White, 1.6f * scale);
    }

    private void DrawHue(ShadowPainter painter, RectF area)
    {
        CornerRadius corners = new(area.Height * 0.5f);
        // Seven stops 60 degrees apart. 0 and 360 both give the same hue, so the strip's two ends
        // match.
        ColorElement[] stops = [Colors.FromHsv(0f, 1f, 1f), Colors.FromHsv(60f, 1f, 1f), Colors.FromHsv(120f, 1f, 1f), Colors.FromHsv(180f, 1f, 1f), Colors.FromHsv(240f, 1f, 1f), Colors.FromHsv(300f, 1f, 1f), Colors.FromHsv(360f, 1f, 1f)];
        float[] positions = [0f, 1f / 6f, 2f / 6f, 0.5f, 4f / 6f, 5f / 6f, 1f];
        painter.FillRoundRect(area, corners, Shader.CreateLinearGradient(new Vector2(area.Left, area.Top), new Vector2(area.Right, area.Top), stops, positions));
        painter.StrokeRoundRect(area, corners, painter.Colors.Border, 1f);
        // The hue maps to a 0 to 1 fraction for the marker. For example, 180 degrees gives 0.5,
        // the middle.
        DrawStripMarker(painter, area, _hue / 360f);
    }

    private void DrawAlpha(ShadowPainter painter, RectF area)
    {
        CornerRadius corners = new(area.Height * 0.5f);
        ColorField.DrawCheckerboard(painter, area, corners, area.Height * 0.5f);
        ColorElement opaque = Colors.FromHsv(_hue, _saturation, _value);
        // The current color fades from fully transparent at the left edge to the colour at the
        // right.
        painter.FillRoundRect(area, corners, Shader.CreateLinearGradient(new Vector2(area.Left, area.Top), new Vector2(area.Right, area.Top), [Colors.Fade(opaque, 0f), opaque], [0f, 1f]));
        painter.StrokeRoundRect(area, corners, painter.Colors.Border, 1f);
        DrawStripMarker(painter, area, _alpha);
    }

    private static void DrawStripMarker(ShadowPainter painter, RectF area, float t)
    {
        float scale = painter.Metrics.Scale;
        // The marker is 6 × scale wide and 6 × scale taller than the strip, and is centered on the
        // clamped fraction t.
        RectF marker = RectF.FromCenter(new Vector2(area.Left + area.Width * Math.Clamp(t, 0f, 1f), area.MidY), 6f * scale, area.Height + 6f * scale);
        CornerRadius corners = new(3f * scale);
        painter.FillRoundRect(marker, corners, Colors.White);
        painter.StrokeRoundRect(marker, corners, Colors.Fade(Colors.Black, 0.4f), 1f);
    }

    private void DrawPreview(ShadowPainter painter, RectF area)
    {
        CornerRadius corners = new(painter.Metrics.RadiusSmall);
        ColorField.DrawCheckerboard(painter, area, corners, 5f);
        // Color carries alpha, so the checkerboard shows through a translucent selection.
        painter.FillRoundRect(area, corners, Color);
        painter.StrokeRoundRect(area, corners, painter.Colors.Border, 1f);
    }

    private void SetFromSquare(Vector2 point)
    {
        RectF area = _square.ContentBounds;
        // Skips an empty area, avoiding a division by a zero width or height.
        if (area.IsEmpty) return;
        // For example, with left 10 and width 200, a pointer at x = 110 gives (110 − 10) / 200 =
        // 0.5. Points outside the area are clamped to the edges.
        _saturation = Math.Clamp((point.X - area.Left) / area.Width, 0f, 1f);
        // Inverted so that the top edge is value 1 and the bottom edge is value 0.
        _value = Math.Clamp(1f - (point.Y - area.Top) / area.Height, 0f, 1f);
        Publish();
    }

    private void SetFromHue(Vector2 point)
    {
        RectF area = _hueStrip.ContentBounds;
        if (area.IsEmpty) return;
        // A pointer halfway across gives 180 degrees, and the right edge gives 360.
        _hue = Math.Clamp((point.X - area.Left) / area.Width, 0f, 1f) * 360f;
        Publish();
    }

    private void SetFromAlpha(Vector2 point)
    {
        RectF area = _alphaStrip.ContentBounds;
        if (area.IsEmpty) return;
        _alpha = Math.Clamp((point.X - area.Left) / area.Width, 0f, 1f);
        Publish();
    }

    private string HexText()
    {
        ColorElement color = Color;
        // Alpha appears only when it is supported and below 0.999. Alpha 255 gives 1.0 and is
        // omitted; 254 gives ≈ 0.996 and is written.
        return color.ToHex(_supportsAlpha && _alpha < 0.999f).ToUpperInvariant();
    }

    private void OnHexChanged(string text)
    {
        if (_updatingHex) return;
        string trimmed = text.Trim();
        // Text of any other length is ignored, so partial input while typing leaves the selection
        // unchanged.
        if (trimmed.Length is not (4 or 5 or 7 or 9)) return;
        try
        {
            // A FormatException from parsing is caught and ignored, leaving the selection as it
            // was.
            ColorElement color = Colors.Hex(trimmed);
            (_hue, _saturation, _value) = Colors.ToHsv(color);
            _alpha = color.Alpha / 255f;
            // writeHex is false so that the box the user is typing in is not overwritten with
            // reformatted text.
            InvalidateVisuals(writeHex: false);
        }
        catch (FormatException)
        {
        }
    }

    private void Publish()
    {
        // Every path through Publish rewrites the hex box. Only OnHexChanged skips that step.
        InvalidateVisuals(writeHex: true);
    }

    /// <summary>Selection saved when the hover preview began; revert restores it, a pick
    /// forgets it.</summary>
    private (float Hue, float Saturation, float Value, float Alpha)? _previewFrom;

    private void Preview(ColorElement color)
    {
        // ??= keeps the selection saved at the first hover. Hovering across several swatches and
        // then leaving still reverts to the color from before any hover.
        _previewFrom ??= (_hue, _saturation, _value, _alpha);
        (_hue, _saturation, _value) = Colors.ToHsv(color);
        _alpha = color.Alpha / 255f;
        // ColorChanged is also raised for previews, not only for picks.
        InvalidateVisuals(writeHex: true);
    }

    private void RevertPreview()
    {
        // Returns when nothing is saved, for example after a pick has cleared _previewFrom.
        if (_previewFrom is not (float hue, float saturation, float value, float alpha)) return;
        _previewFrom = null;
        _hue = hue;
        _saturation = saturation;
        _value = value;
        _alpha = alpha;
        InvalidateVisuals(writeHex: true);
    }

    /// <summary>
    /// Starts at -1, so no pointer move changes the selection until a press on the square or a
    /// strip.
    /// </summary>
    private int _dragging = -1;

    private void InvalidateVisuals(bool writeHex)
    {
        _square.InvalidateVisual();
        _hueStrip.InvalidateVisual();
        _alphaStrip.InvalidateVisual();
        _preview.InvalidateVisual();
        if (writeHex)
        {
            // The flag wraps only the Text assignment, so the TextChanged raised by this write
            // returns early in OnHexChanged.
            _updatingHex = true;
            _hexField.Text = HexText();
            _updatingHex = false;
        }
        // Channel boxes are refreshed on every change, including hex edits.
        WriteFields();
        // Raised last, with Color computed from the updated fields.
        ColorChanged?.Invoke(Color);
    }
}
