/*
 * Checks font loading and matching against installed font files: FontManager registration and
 * lookup by family, style and character, rejection of unreadable data, unscaled glyph outlines and
 * bounds, and FontMetrics at chosen sizes. The metric tests pick sizes at which one pixel equals
 * 100 font units, so each expected value is the font's own number divided by 100.
 */
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Tests.CanvasText;

public class FontTests
{
    private const string Inter = "/usr/share/fonts/opentype/inter/";

    [Fact]
    public void FontManagerMatchesRegisteredFacesByFamilyStyleAndCharacter()
    {
        // With indexSystemFonts false the manager sees only the three faces registered below, so
        // the family list and the character lookups are limited to them.
        var manager = new FontManager(indexSystemFonts: false);
        Assert.Equal(1, manager.RegisterFontFile(Inter + "Inter-Regular.otf"));
        manager.RegisterFontFile(Inter + "Inter-Bold.otf");
        Typeface mono = manager.RegisterFontData(File.ReadAllBytes("/usr/share/fonts/truetype/jetbrains-mono/JetBrainsMono-Regular.ttf"));

        Assert.Equal(new[] { "Inter", "JetBrains Mono" }, manager.GetFamilyNames());
        // Family names match regardless of case.
        Assert.Equal(FontWeight.Bold, manager.MatchFamily("inter", FontStyle.Bold)!.Style.Weight);
        // Medium has no face of its own here, and the regular face is chosen over the bold one.
        Assert.Equal(FontWeight.Normal, manager.MatchFamily("Inter", new FontStyle(FontWeight.Medium, FontWidth.Normal, FontSlant.Upright))!.Style.Weight);
        // The first listed family that exists is the one matched.
        Assert.Same(mono, manager.MatchAnyFamily(new[] { "Missing", "JetBrains Mono" }, FontStyle.Normal));
        // Repeated matches return the same Typeface instance, not a new one each time.
        Assert.Same(manager.MatchFamily("Inter", FontStyle.Normal), manager.MatchFamily("Inter", FontStyle.Normal));
        // Inter has no box-drawing line; JetBrains Mono has.
        Assert.Same(mono, manager.MatchCharacter(0x2500, FontStyle.Normal, new[] { "Inter" }));
        // No registered face covers Hebrew alef, and system fonts are not indexed, so the result
        // is null.
        Assert.Null(manager.MatchCharacter(0x05D0, FontStyle.Normal));
    }

    [Fact]
    public void UnreadableFontDataGivesNoTypeface()
    {
        Assert.Null(Typeface.FromData(new byte[64]));
        Assert.Null(new FontManager(indexSystemFonts: false).RegisterFontData(new byte[] { 0, 1, 0, 0, 0 }));
        // Face index 0 is what loads this file elsewhere; index 1 throws.
        Assert.ThrowsAny<Exception>(() => Typeface.FromFile(Inter + "Inter-Regular.otf", 1));
    }

    [Theory]
    [InlineData("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf")]
    [InlineData(Inter + "Inter-Regular.otf")]
    public void OutlinesAndBoundsAreInFontUnitsWithYDown(string path)
    {
        // DejaVu has quadratic TrueType outlines, Inter cubic CFF ones.
        var typeface = Typeface.FromFile(path, 0);
        int glyph = typeface.GetGlyphIndex('d');
        var bounds = typeface.GetUnscaledBounds(glyph);
        var outline = typeface.GetUnscaledGlyphPath(glyph).Bounds;

        // Y grows downward, so ink above the baseline is negative. For DejaVu's 2048 units the top
        // of 'd' must be above −1024 and its bottom no higher than 40 units above the baseline
        // (−2048 / 50 is −40 in integer division).
        Assert.True(bounds.Top < -typeface.FaceInfo.UnitsPerEm / 2 && bounds.Bottom >= -typeface.FaceInfo.UnitsPerEm / 50);
        // The bounds and the outline's box agree within one unit on the top, left and bottom
        // sides.
        Assert.Equal(bounds.Top, outline.Top, 1f);
        Assert.Equal(bounds.Left, outline.Left, 1f);
        Assert.Equal(bounds.Bottom, outline.Bottom, 1f);
        Assert.True(typeface.GetUnscaledGlyphPath(typeface.GetGlyphIndex(' ')).IsEmpty);
        Assert.True(typeface.GetUnscaledBounds(typeface.GetGlyphIndex(' ')).IsEmpty);
        // An invalid glyph index gives an empty path rather than an error.
        Assert.True(typeface.GetUnscaledGlyphPath(-1).IsEmpty);
    }

    [Fact]
    public void MetricsPickTypographicOrWindowsValuesAndScaleWithSize()
    {
        // Inter sets USE_TYPO_METRICS (2728/-680 of 2816 units); DejaVu does not, so its Windows
        // values apply (1901/483 of 2048) rather than its typographic ones (1556/-492).
        FontMetrics inter = new Font(TestFonts.Inter, 28.16f).Metrics;
        FontMetrics dejaVu = new Font(TestFonts.DejaVu, 20.48f).Metrics;

        // Ascent is negative because it lies above the baseline: 2728 units at 0.01 px each gives
        // −27.28.
        Assert.Equal(-27.28f, inter.Ascent, 2);
        Assert.Equal(6.80f, inter.Descent, 2);
        Assert.Equal(-19.01f, dejaVu.Ascent, 2);
        Assert.Equal(4.83f, dejaVu.Descent, 2);
        // Line height here is ascent plus descent: 19.01 + 4.83 = 23.84.
        Assert.Equal(23.84f, dejaVu.LineHeight, 2);
        // The underline sits below the baseline; DejaVu has no OS/2 x-height, so the 'x' gives it.
        Assert.True(inter.UnderlinePosition > 0 && inter.StrikeoutPosition < 0);
        Assert.Equal(-new Font(TestFonts.DejaVu, 20.48f).GetGlyphBounds(TestFonts.DejaVu.GetGlyphIndex('x')).Top, dejaVu.XHeight, 2);
        // Line height scales linearly with size, to three decimal places.
        Assert.Equal(2 * new Font(TestFonts.DejaVu, 10).LineHeight, new Font(TestFonts.DejaVu, 20).LineHeight, 3);
    }
}
