using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.Canvas.Text.Shaping;

namespace Solverex.Tests.CanvasText;

public class ShapingTests
{
    private static IReadOnlyList<ShapedGlyph> Shape(Typeface typeface, string text, bool openType = true)
        => new TextShaper { EnableOpenTypeLayout = openType }.Shape(text, new Font(typeface, 20));

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void KerningTightensAvWithGposOrTheKernTable(bool openType)
    {
        var font = new Font(TestFonts.DejaVu, 20);
        var glyphs = Shape(TestFonts.DejaVu, "AV", openType);

        Assert.True(glyphs[0].Advance < font.GetAdvance(font.GetGlyphIndex('A')) - 1);
        Assert.Equal(font.GetAdvance(font.GetGlyphIndex('V')), glyphs[1].Advance, 3);
    }

    [Fact]
    public void LigaturesJoinComponentsIntoOneClusteredGlyph()
    {
        var glyphs = Shape(TestFonts.DejaVu, "affix");

        Assert.Equal(3, glyphs.Count);
        Assert.Equal((1, 3), (glyphs[1].ClusterStart, glyphs[1].ClusterLength));
        Assert.Equal((4, 1), (glyphs[2].ClusterStart, glyphs[2].ClusterLength));
        Assert.DoesNotContain(glyphs, g => g.GlyphIndex == TestFonts.DejaVu.GetGlyphIndex('f'));
        Assert.Equal(5, Shape(TestFonts.DejaVu, "affix", openType: false).Count);
    }

    [Fact]
    public void ChainingContextualAlternatesFollowTheirContext()
    {
        var mono = TestFonts.JetBrainsMono;
        int equals = mono.GetGlyphIndex('=');

        // "!=" becomes a two-glyph ligature through calt; a lone "=" keeps its own glyph.
        var glyphs = Shape(mono, "a!=b");
        Assert.Equal(4, glyphs.Count);
        Assert.NotEqual(mono.GetGlyphIndex('!'), glyphs[1].GlyphIndex);
        Assert.NotEqual(equals, glyphs[2].GlyphIndex);
        Assert.Equal(equals, Shape(mono, "a=b")[1].GlyphIndex);
    }

    [Fact]
    public void ArabicLettersTakeTheirJoiningForms()
    {
        var dejaVu = TestFonts.DejaVu;
        int beh = dejaVu.GetGlyphIndex('\u0628'), alef = dejaVu.GetGlyphIndex('\u0627');
        var word = Shape(dejaVu, "\u0628\u0627\u0628");
        var isolated = Shape(dejaVu, "\u0628 \u0627");

        // Beh joins forward (initial), alef only backward (final), and the last beh stands alone
        // because alef does not join forward.
        Assert.Equal(new[] { beh, 0, alef }, isolated.Select(g => g.GlyphIndex == dejaVu.GetGlyphIndex(' ') ? 0 : g.GlyphIndex));
        Assert.NotEqual(beh, word[0].GlyphIndex);
        Assert.NotEqual(alef, word[1].GlyphIndex);
        Assert.Equal(beh, word[2].GlyphIndex);
        // Lam followed by alef is the required lam-alef ligature.
        Assert.Single(Shape(dejaVu, "\u0644\u0627"));
    }

    [Fact]
    public void MarksAttachAboveTheLigatureComponentTheyFollow()
    {
        // Fatha between lam and alef sits over the lam; after the alef it sits over the alef.
        var onLam = Shape(TestFonts.DejaVu, "\u0644\u064E\u0627");
        var onAlef = Shape(TestFonts.DejaVu, "\u0644\u0627\u064E");

        Assert.Equal(onLam[0].GlyphIndex, onAlef[0].GlyphIndex);
        Assert.Equal((1, 0f), (onLam[1].ClusterStart, onLam[1].Advance));
        Assert.True(onLam[1].OffsetY < 0 && onAlef[1].OffsetY < 0);
        Assert.True(onLam[1].OffsetX - onAlef[1].OffsetX > 3);
        // A short letter keeps its mark lower than the tall lam does.
        Assert.True(Shape(TestFonts.DejaVu, "\u0628\u064E")[1].OffsetY > onLam[1].OffsetY);
    }

    [Fact]
    public void InvisibleCharactersShapeToNoGlyphAndMissingOnesFallBack()
    {
        var glyphs = Shape(TestFonts.Inter, "a\u200Db\u05D0");

        Assert.Equal((-1, 0f), (glyphs[1].GlyphIndex, glyphs[1].Advance));
        // Inter has no Hebrew; the shaper takes the letter from an installed font that has it.
        Assert.Equal(0, TestFonts.Inter.GetGlyphIndex('\u05D0'));
        Assert.NotSame(TestFonts.Inter, glyphs[3].Typeface);
        Assert.NotEqual(0, glyphs[3].GlyphIndex);
    }
}
