/*
 * Lays out TextBlock paragraphs of DejaVu text and checks the resulting lines, glyph positions and
 * editing queries. Widths come from Font.MeasureText, so each wrap point is known in advance.
 * Source indices in the asserts count UTF-16 units of the appended text, which hit testing, caret
 * movement, bidi levels and cluster starts all share.
 */
using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.Unicode;

namespace Solverex.Tests.CanvasText;

public class TextLayoutTests
{
    /// <summary>
    /// MaxWidth defaults to infinity, so only tests that pass a width get wrapping.
    /// </summary>
    private static TextBlock Block(float maxWidth = float.PositiveInfinity) => new()
    {
        DefaultStyle = new TextStyle { Typeface = TestFonts.DejaVu, FontSize = 20 },
        MaxWidth = maxWidth,
    };

    [Fact]
    public void RichTextWrapsStyledRunsAndHitTestsTheirCharacters()
    {
        // The space after "big" still counts toward the width when the line is filled.
        var block = Block(new Font(TestFonts.DejaVu, 20).MeasureText("hello  ") + new Font(TestFonts.DejaVu, 30).MeasureText("big") + 1);
        block.Append("hello ").Append("big", new TextStyle { Typeface = TestFonts.DejaVu, FontSize = 30 }).Append(" world");
        TextLayoutResult layout = block.Layout();

        Assert.Equal(2, layout.Lines.Count);
        Assert.Equal(0, layout.Lines[0].SourceStart);
        // Index 10 is the "w" of "world": "hello " is 0–5, "big" is 6–8, and the space at 9 ends
        // the first line.
        Assert.Equal(10, layout.Lines[1].SourceStart);
        // The larger run pushes the first baseline down and makes the line taller.
        Assert.True(layout.Lines[0].Height > layout.Lines[1].Height);
        // The first line's runs are "hello ", "big", and the single space taken from " world".
        Assert.Equal(3, layout.Lines[0].Runs.Count);

        PlacedGlyph b = layout.Glyphs.First(g => g.ClusterStart == 6);
        // Probes 1 px inside the left edge of "b" and 5 px above the baseline, a point over that
        // glyph.
        var hit = layout.HitTest(b.X + 1, layout.Lines[0].Baseline - 5);
        Assert.Equal(0, hit.OverLine);
        Assert.Equal(6, hit.OverSourceIndex);
        Assert.Equal(6, hit.ClosestPosition.SourceIndex);
        // Near the right edge of "b" the closest caret position is after it, at 7.
        Assert.Equal(7, layout.HitTest(b.X + b.Advance - 1, layout.Lines[0].Baseline).ClosestPosition.SourceIndex);
        Assert.Equal(1, layout.HitTest(0, layout.Lines[1].Bottom - 1).OverLine);
    }

    [Fact]
    public void MaxLinesTruncatesWithAnEllipsis()
    {
        var block = Block(new Font(TestFonts.DejaVu, 20).MeasureText("one two") + 1);
        block.MaxLines = 1;
        TextLayoutResult layout = block.Append("one two three four").Layout();

        Assert.Single(layout.Lines);
        Assert.True(layout.WasTruncated && layout.Lines[0].IsEllipsized);
        Assert.Contains(layout.Glyphs, g => g.GlyphIndex == TestFonts.DejaVu.GetGlyphIndex('\u2026'));
        // The ellipsis must fit within MaxWidth as well.
        Assert.True(layout.Width <= block.MaxWidth);
    }

    [Fact]
    public void CaretMovesByGraphemeWordAndLine()
    {
        var block = Block(new Font(TestFonts.DejaVu, 20).MeasureText("cafe\u0301 ok") + 1);
        block.Append("cafe\u0301 ok next line");
        // Indices: c 0, a 1, f 2, e 3, combining acute 4, space 5, and "ok" from 6.
        TextLayoutResult layout = block.Layout();

        // e + combining acute is one grapheme.
        Assert.Equal(5, layout.NextCaretPosition(new CaretPosition(3)).SourceIndex);
        Assert.Equal(3, layout.PreviousCaretPosition(new CaretPosition(5)).SourceIndex);
        // A word step lands on the start of the next word.
        Assert.Equal(6, layout.NextCaretPosition(new CaretPosition(0), NavigationGranularity.Word).SourceIndex);
        CaretPosition down = layout.Navigate(new CaretPosition(1), forward: true, NavigationGranularity.Line);
        Assert.Equal(1, layout.GetLineIndexAt(down.SourceIndex));
        // A line step keeps roughly the x of the starting caret, within half the font size.
        Assert.Equal(layout.GetCaretRect(1).Left, layout.GetCaretRect(down.SourceIndex).Left, 0.5f * 20);
        Assert.True(layout.GetCaretRect(5).Left > layout.GetCaretRect(3).Left);
    }

    [Fact]
    public void MixedBidiTextIsPlacedInVisualOrder()
    {
        var block = Block();
        block.Append("ab \u05D0\u05D1\u05D2 cd");
        TextLayoutResult layout = block.Layout();
        // Source indices: a 0, b 1, space 2, alef 3, bet 4, gimel 5, space 6, c 7, d 8.
        float X(int source) => layout.Glyphs.First(g => g.ClusterStart == source).X;

        Assert.Equal(TextDirection.LeftToRight, layout.ResolvedDirection);
        Assert.Equal(new byte[] { 0, 0, 0, 1, 1, 1, 0, 0, 0 }, layout.SourceLevels);
        // Alef, bet, gimel run right to left between the two Latin words.
        Assert.True(X(0) < X(1) && X(1) < X(5) && X(5) < X(4) && X(4) < X(3) && X(3) < X(7));
        Assert.True(layout.Glyphs.First(g => g.ClusterStart == 4).IsRightToLeft);
    }

    [Fact]
    public void RightToLeftParagraphsAlignRightAndMirrorBrackets()
    {
        var block = Block(300);
        // Unknown lets the first strong character set the direction; here that character is
        // Hebrew, so the paragraph resolves to right to left.
        block.BaseDirection = TextDirection.Unknown;
        block.Append("\u05E9\u05DC\u05D5\u05DD (1)");
        TextLayoutResult layout = block.Layout();
        // Index 5 is "(": the four Hebrew letters are 0–3 and the space is 4.
        PlacedGlyph open = layout.Glyphs.First(g => g.ClusterStart == 5);

        Assert.Equal(TextDirection.RightToLeft, layout.ResolvedDirection);
        Assert.True(layout.Lines[0].IsRightToLeft);
        // "(" at a right-to-left level is drawn with the glyph of ")".
        Assert.Equal(TestFonts.DejaVu.GetGlyphIndex(')'), open.GlyphIndex);
        // In a right-to-left line the first character is placed rightmost, so the bracket lies to
        // its left.
        Assert.True(open.X < layout.Glyphs.First(g => g.ClusterStart == 0).X);
    }
}
