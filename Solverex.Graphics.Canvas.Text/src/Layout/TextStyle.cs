using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text.OpenType;
using Solverex.Graphics.Canvas.Text.Unicode;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Text.Layout;

/// <summary>
/// Describes a drop shadow behind text glyphs.
/// </summary>
public sealed class TextShadow
{
    public TextShadow(float offsetX, float offsetY, float blurSigma, ColorElement color)
    {
        OffsetX = offsetX;
        OffsetY = offsetY;
        // A negative sigma is clamped to 0, which means no blur.
        BlurSigma = MathF.Max(0f, blurSigma);
        Color = color;
    }

    /// <summary>Horizontal offset in pixels.</summary>
    public float OffsetX { get; }

    /// <summary>Vertical offset in pixels (positive = down).</summary>
    public float OffsetY { get; }

    /// <summary>Gaussian blur standard deviation in pixels.</summary>
    public float BlurSigma { get; }

    /// <summary>Shadow color. Use alpha &lt; 255 for transparency.</summary>
    public ColorElement Color { get; }
}

/// <summary>
/// Describes intermediate formatting for a range of text.
/// </summary>
public sealed class TextStyle
{
    private Font? _resolvedFont;
    private Typeface? _resolvedTypeface;

    /// <summary>
    /// Ordered font family names. The first family that matches the style is used.
    /// </summary>
    public IReadOnlyList<string> FontFamilies { get; set; } = Array.Empty<string>();

    /// <summary>Em size in pixels.</summary>
    public float FontSize { get; set; } = 16f;

    /// <summary>Weight selector.</summary>
    public FontWeight Weight { get; set; } = FontWeight.Normal;

    /// <summary>Width selector.</summary>
    public FontWidth Width { get; set; } = FontWidth.Normal;

    /// <summary>Slant selector.</summary>
    public FontSlant Slant { get; set; } = FontSlant.Upright;

    /// <summary>The complete CSS-style font style descriptor.</summary>
    public FontStyle FontStyle => new(Weight, Width, Slant);

    /// <summary>
    /// Fill color.
    /// </summary>
    public ColorElement Color { get; set; } = new(0, 0, 0, 255);

    /// <summary>
    /// Reusable canvas paint, as an alternative to the lightweight <see cref="Color"/> value.
    /// </summary>
    public Paint? ForegroundPaint { get; set; }

    /// <summary>Optional background fill rectangle behind the text line box.</summary>
    public ColorElement? BackgroundColor { get; set; }

    /// <summary>
    /// Outline stroke width in pixels. 0 means no outline.
    /// </summary>
    public float OutlineWidth { get; set; }

    /// <summary>Color used when drawing the text outline.</summary>
    public ColorElement OutlineColor { get; set; } = new(255, 255, 255, 255);

    /// <summary>
    /// Optional drop shadow(s). Empty/null for no shadow.
    /// </summary>
    public IReadOnlyList<TextShadow>? Shadows { get; set; }

    /// <summary>
    /// Optional halo color. Typical use: distinguishing text from busy backgrounds.
    /// </summary>
    public ColorElement? HaloColor { get; set; }

    /// <summary>Halo width in pixels when <see cref="HaloColor"/> is set.</summary>
    public float HaloWidth { get; set; }

    /// <summary>Blur applied to the halo in pixels. 0 = no blur.</summary>
    public float HaloBlur { get; set; }

    /// <summary>Decoration(s) drawn over the run.</summary>
    public TextDecoration Decoration { get; set; }

    /// <summary>
    /// User-level text variant applied to this run.
    /// </summary>
    public FontVariant FontVariant { get; set; }

    /// <summary>Decoration line style.</summary>
    public TextDecorationStyle DecorationStyle { get; set; } = TextDecorationStyle.Solid;

    /// <summary>Decoration color, or null to use Color.</summary>
    public ColorElement? DecorationColor { get; set; }

    /// <summary>
    /// Scale factor for decoration thickness. 1.0 means use the font's default
    /// line thickness from <see cref="FontMetrics.UnderlineThickness"/>.
    /// </summary>
    public float DecorationThicknessScale { get; set; } = 1f;

    /// <summary>
    /// Extra advance per grapheme, in pixels.
    /// </summary>
    public float LetterSpacing { get; set; }

    /// <summary>
    /// Extra advance per ASCII space and other script-specific word joiners.
    /// </summary>
    public float WordSpacing { get; set; }

    /// <summary>
    /// Vertical shift applied to glyphs within the run (positive = up).
    /// </summary>
    public float BaselineShift { get; set; }

    /// <summary>
    /// OpenType feature settings. Evaluated by the shaper.
    /// </summary>
    public ShapingFeatures? Features { get; set; }

    /// <summary>
    /// Explicit line height override. When null, computed as
    /// FontMetrics.LineHeight × LineHeightMultiplier.
    /// </summary>
    public float? LineHeight { get; set; }

    /// <summary>Multiplier applied to the font's natural line height.</summary>
    public float LineHeightMultiplier { get; set; } = 1f;

    /// <summary>
    /// Optional ruby text (phonetic guide) rendered above this run at smaller size.
    /// </summary>
    public string? RubyText { get; set; }

    /// <summary>Scale factor for ruby text. Default 0.5.</summary>
    public float RubyScale { get; set; } = 0.5f;

    /// <summary>Vertical gap between ruby text and base text. Default 1px.</summary>
    public float RubyGap { get; set; } = 1f;

    /// <summary>
    /// Text direction inside this run.
    /// </summary>
    public TextDirection TextDirection { get; set; }

    /// <summary>
    /// Character to substitute for control or missing-glyph conditions.
    /// </summary>
    public char? ReplacementCharacter { get; set; }

    /// <summary>
    /// Caller-defined metadata.
    /// </summary>
    public object? Tag { get; set; }

    /// <summary>
    /// Resolves this style's font family list and matching properties against
    /// the given font manager, returning a configured Font.
    /// </summary>
    public Font ResolveFont(FontManager? fontManager = null)
    {
        // Superscript and subscript resolve to 65% of FontSize. For example, 16 becomes 10.4.
        float fontSize = ResolveRenderedFontSize();

        // The cache is checked by size only. Changes to families, weight or slant need
        // InvalidateResolvedFont, or they are ignored.
        if (_resolvedFont is not null && _resolvedFont.Size == fontSize)
            return _resolvedFont;

        FontManager manager = fontManager ?? FontManager.Default;

        // An explicit Typeface takes precedence over family matching, and the manager's default is
        // tried last.
        Typeface? typeface = _resolvedTypeface;

        if (typeface is null && FontFamilies.Count > 0)
        {
            // When the cache is missed, a different fontManager argument is only used here. A
            // cached font from another manager is still returned if the size matches.
            typeface = manager.MatchAnyFamily(FontFamilies, FontStyle);
        }

        if (typeface is null)
        {
            typeface = manager.CreateDefault(FontStyle);
        }

        if (typeface is null)
        {
            throw new InvalidOperationException(
                "No usable font was found. Register a font file with FontManager.RegisterFontFile or set TextStyle.Typeface explicitly.");
        }

        var resolved = new Font(typeface, fontSize);

        // Faux italic is applied only when an oblique or italic style resolves to an upright face.
        // The skew of -0.25 leans the tops of glyphs to the right.
        if (Slant != FontSlant.Upright && typeface.Style.Slant == FontSlant.Upright)
        {
            resolved.SkewX = -0.25f;
        }

        // Faux bold starts at SemiBold (600) and is only applied when the matched face is lighter
        // than that.
        if (Weight >= FontWeight.SemiBold && typeface.Style.Weight < FontWeight.SemiBold)
        {
            resolved.Embolden = 0.03f;
        }

        _resolvedFont = resolved;
        return resolved;
    }

    /// <summary>
    /// Explicit typeface. When set, it is used instead of family list matching.
    /// </summary>
    public Typeface? Typeface { get => _resolvedTypeface; set { _resolvedTypeface = value; _resolvedFont = null; } }

    /// <summary>
    /// Invalidates the cached resolved font so the next ResolveFont call
    /// re-resolves against the font manager.
    /// </summary>
    public void InvalidateResolvedFont()
    {
        _resolvedFont = null;
    }

    /// <summary>
    /// Resolves the effective line height for a line whose font is <paramref name="font"/>.
    /// </summary>
    public float ResolveLineHeight(Font font)
    {
        return LineHeight ?? font.Metrics.LineHeight * LineHeightMultiplier;
    }

    /// <summary>
    /// Resolves the font size after applying the user-level variant scale.
    /// </summary>
    public float ResolveRenderedFontSize()
    {
        // Any variant other than Normal shrinks the size. ResolveVariantBaselineShift gives the
        // matching raise or drop.
        return FontVariant == FontVariant.Normal
            ? FontSize
            : FontSize * 0.65f;
    }

    /// <summary>
    /// Resolves the baseline offset contributed by a user-level text variant.
    /// </summary>
    public float ResolveVariantBaselineShift(Font font)
    {
        return FontVariant switch
        {
            FontVariant.Superscript => font.Metrics.Ascent * 0.45f,
            FontVariant.Subscript => -font.Metrics.Ascent * 0.18f,
            _ => 0f,
        };
    }

    /// <summary>
    /// Creates a shallow clone with the same settings.
    /// </summary>
    public TextStyle Clone() => new()
    {
        FontFamilies = FontFamilies,
        Typeface = Typeface,
        FontSize = FontSize,
        Weight = Weight,
        Width = Width,
        Slant = Slant,
        Color = Color,
        ForegroundPaint = ForegroundPaint,
        BackgroundColor = BackgroundColor,
        OutlineWidth = OutlineWidth,
        OutlineColor = OutlineColor,
        Shadows = Shadows,
        HaloColor = HaloColor,
        HaloWidth = HaloWidth,
        HaloBlur = HaloBlur,
        Decoration = Decoration,
        FontVariant = FontVariant,
        TextDirection = TextDirection,
        ReplacementCharacter = ReplacementCharacter,
        DecorationStyle = DecorationStyle,
        DecorationColor = DecorationColor,
        DecorationThicknessScale = DecorationThicknessScale,
        Features = Features?.Clone(),
        LetterSpacing = LetterSpacing,
        WordSpacing = WordSpacing,
        BaselineShift = BaselineShift,
        LineHeight = LineHeight,
        LineHeightMultiplier = LineHeightMultiplier,
        RubyText = RubyText,
        RubyScale = RubyScale,
        RubyGap = RubyGap,
        Tag = Tag,
    };

    /// <summary>
    /// Creates a fluent clone with a different foreground color.
    /// </summary>
    public TextStyle WithColor(ColorElement color)
    {
        TextStyle clone = Clone();
        clone.Color = color;
        return clone;
    }

    /// <summary>
    /// Creates a fluent clone with a different font size.
    /// </summary>
    public TextStyle WithSize(float size)
    {
        TextStyle clone = Clone();
        clone.FontSize = size;
        clone.InvalidateResolvedFont();
        return clone;
    }

    /// <summary>
    /// Creates a fluent clone with a different weight.
    /// </summary>
    public TextStyle WithWeight(FontWeight weight)
    {
        TextStyle clone = Clone();
        clone.Weight = weight;
        // The explicit typeface is cleared so the new weight can select a different face through
        // family matching.
        clone.Typeface = null;
        clone.InvalidateResolvedFont();
        return clone;
    }
}
