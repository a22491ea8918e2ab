/*
 * Holds a theme's lengths as one immutable record. Default gives the design values at scale 1, and
 * Scaled returns a copy with every length and shadow multiplied by a factor, leaving the original
 * untouched. Widgets read Scale to turn their own design units into pixels, so Scale and the
 * lengths must always carry the same factor.
 */
namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The geometry of a theme, in device pixels: radii, control sizes, padding, strokes and
/// shadows. <see cref="Scale"/> is the factor the lengths were multiplied by, and a widget's
/// unit lengths are <c>units * Scale</c>.
/// </summary>
public sealed record Metrics
{
    /// <summary>
    /// Scaled multiplies this as well, so repeated calls compound: Default().Scaled(2).Scaled(1.5)
    /// has Scale 3 and ControlHeight 32 × 3 = 96. Lengths are not rounded here, so at 1.25 the
    /// 10-pixel RadiusLarge becomes 12.5.
    /// </summary>
    public float Scale { get; init; } = 1f;
    public float BorderWidth { get; init; }
    public float FocusWidth { get; init; }
    public float Hairline { get; init; }
    public float Radius { get; init; }
    public float RadiusSmall { get; init; }
    public float RadiusLarge { get; init; }
    public float ControlHeight { get; init; }
    public float ControlHeightSmall { get; init; }
    public float ControlHeightLarge { get; init; }
    public float PaddingX { get; init; }
    public float PaddingY { get; init; }
    public float Gap { get; init; }
    public float GapSmall { get; init; }
    public float PanelPadding { get; init; }
    public float RowHeight { get; init; }
    public float IconSize { get; init; }
    public float IconStroke { get; init; }
    public float ScrollBarWidth { get; init; }
    public float ScrollBarMinThumb { get; init; }
    /// <summary>How far one wheel notch scrolls.</summary>
    public float ScrollStep { get; init; }
    /// <summary>
    /// The three shadows go through ShadowSpec.Scaled rather than a plain multiply, so they follow
    /// the same factor as the lengths.
    /// </summary>
    public ShadowSpec ShadowCard { get; init; }
    public ShadowSpec ShadowPopup { get; init; }
    public ShadowSpec ShadowModal { get; init; }

    /// <summary>
    /// A length added to the record must also be listed in Scaled: the with-expression copies any
    /// property it does not name, so that length would keep its scale-1 value on a scaled theme.
    /// </summary>
    public static Metrics Default() => new()
    {
        Scale = 1f,
        BorderWidth = 1f,
        FocusWidth = 2f,
        Hairline = 1f,
        Radius = 6f,
        RadiusSmall = 4f,
        RadiusLarge = 10f,
        ControlHeight = 32f,
        ControlHeightSmall = 26f,
        ControlHeightLarge = 40f,
        PaddingX = 12f,
        PaddingY = 8f,
        Gap = 8f,
        GapSmall = 4f,
        PanelPadding = 16f,
        RowHeight = 30f,
        IconSize = 16f,
        IconStroke = 1.5f,
        ScrollBarWidth = 10f,
        ScrollBarMinThumb = 24f,
        ScrollStep = 48f,
        ShadowCard = new ShadowSpec(6f, 1f, 0f, 0.35f),
        ShadowPopup = new ShadowSpec(16f, 4f, 0f, 0.5f),
        ShadowModal = new ShadowSpec(32f, 8f, 0f, 0.6f),
    };

    /// <summary>Every length, and <see cref="Scale"/> itself, multiplied by <paramref name="factor"/>.</summary>
    public Metrics Scaled(float factor) => this with
    {
        Scale = Scale * factor,
        BorderWidth = BorderWidth * factor,
        FocusWidth = FocusWidth * factor,
        Hairline = Hairline * factor,
        Radius = Radius * factor,
        RadiusSmall = RadiusSmall * factor,
        RadiusLarge = RadiusLarge * factor,
        ControlHeight = ControlHeight * factor,
        ControlHeightSmall = ControlHeightSmall * factor,
        ControlHeightLarge = ControlHeightLarge * factor,
        PaddingX = PaddingX * factor,
        PaddingY = PaddingY * factor,
        Gap = Gap * factor,
        GapSmall = GapSmall * factor,
        PanelPadding = PanelPadding * factor,
        RowHeight = RowHeight * factor,
        IconSize = IconSize * factor,
        IconStroke = IconStroke * factor,
        ScrollBarWidth = ScrollBarWidth * factor,
        ScrollBarMinThumb = ScrollBarMinThumb * factor,
        ScrollStep = ScrollStep * factor,
        ShadowCard = ShadowCard.Scaled(factor),
        ShadowPopup = ShadowPopup.Scaled(factor),
        ShadowModal = ShadowModal.Scaled(factor),
    };
}
