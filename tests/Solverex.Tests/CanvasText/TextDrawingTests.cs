/*
 * Checks text drawing by rendering into small PixelSurface canvases and sampling single pixels.
 * Each sample is placed using the glyph bounds, baselines and metrics that Font and the layout
 * report, not fixed coordinates. The tests cover plain strings, styled TextBlock runs with
 * underlines, render options, and recorded drawings replayed into both a canvas and a geometry
 * sink. They also cover measuring, wrapping and ellipsizing, and colour glyphs. The colour-glyph
 * tests build their fonts in memory: WithTables appends COLR/CPAL or sbix tables to DejaVu Sans,
 * and Png4x4 makes the bitmap that the sbix table embeds.
 */
using System.Buffers.Binary;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Recording;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Graphics.Canvas.Text.Recording;
using Solverex.Graphics.Canvas.Text.Rendering;
using Solverex.Multimedia.Image;

namespace Solverex.Tests.CanvasText;

public class TextDrawingTests
{
    /// <summary>
    /// Fill colour for the DrawText calls. The colour-glyph tests pass it as well, so any red or
    /// blue they find must come from the font and not from the paint.
    /// </summary>
    private static readonly ColorElement Black = new(0, 0, 0);

    [Fact]
    public void DrawTextInksGlyphsAboveTheBaselineAndLeavesTheRestClear()
    {
        using var surface = PixelSurface.Create(60, 30);
        var font = new Font(TestFonts.DejaVu, 20);
        surface.Canvas.DrawText("I", 10, 22, font, Paint.CreateFill(Black));

        // DejaVu's "I" is a bar about 2.6 px wide starting 2 px after the pen.
        float left = 10 + font.GetGlyphBounds(font.GetGlyphIndex('I')).Left;
        // Row 14 is 8 px above the baseline at 22, inside the bar. The other three samples lie
        // below the baseline, right of the bar, and left of the pen at 10, and all must stay
        // clear.
        Assert.Equal(255, surface.GetPixel((int)left + 1, 14).Alpha);
        Assert.Equal(0, surface.GetPixel((int)left + 1, 26).Alpha);
        Assert.Equal(0, surface.GetPixel((int)left + 8, 14).Alpha);
        Assert.Equal(0, surface.GetPixel(4, 14).Alpha);
    }

    [Fact]
    public void DrawTextBlockPaintsRunsInTheirStyleWithDecorations()
    {
        var red = new ColorElement(255, 0, 0);
        var block = new TextBlock { DefaultStyle = new TextStyle { Typeface = TestFonts.DejaVu, FontSize = 20 } };
        block.Append("II").Append("II", new TextStyle { Typeface = TestFonts.DejaVu, FontSize = 20, Color = red, Decoration = TextDecoration.Underline });
        using var surface = PixelSurface.Create(80, 40);
        TextLayoutResult layout = surface.Canvas.DrawTextBlock(block, 5, 5);

        // Each run adds two glyphs, so glyph 0 is the first "I" of the default run and glyph 2 the
        // first "I" of the red run.
        PlacedGlyph first = layout.Glyphs[0], third = layout.Glyphs[2];
        // Stem column: block origin 5, plus the glyph's pen X, plus the left side of its bounds,
        // truncated, then one more pixel so the sample falls inside the stem.
        int stem(PlacedGlyph g) => 5 + (int)(g.X + new Font(TestFonts.DejaVu, 20).GetGlyphBounds(g.GlyphIndex).Left) + 1;
        // About half the height of an "I" above the baseline, so this row crosses every stem on
        // the line.
        int middle = 5 + (int)(layout.Lines[0].Baseline - 7);
        Assert.Equal(new ColorElement(0, 0, 0), surface.GetPixel(stem(first), middle));
        Assert.Equal(red, surface.GetPixel(stem(third), middle));
        // Only the red run is underlined, just below the baseline.
        int underline = 5 + (int)MathF.Round(layout.Lines[0].Baseline + new Font(TestFonts.DejaVu, 20).Metrics.UnderlinePosition + 0.5f);
        // Samples 4 px into the red glyph's pen span on the underline row; alpha over 200 allows
        // for partial coverage of a thin line. The same row under the black run must be empty.
        Assert.True(surface.GetPixel(5 + (int)third.X + 4, underline) is { Red: 255, Green: 0, Alpha: > 200 });
        Assert.Equal(0, surface.GetPixel(5 + (int)first.X + 4, underline).Alpha);
    }

    [Fact]
    public void RenderOptionsRevealRecolourAndMoveGlyphs()
    {
        var block = new TextBlock { DefaultStyle = new TextStyle { Typeface = TestFonts.DejaVu, FontSize = 20 } };
        TextLayoutResult layout = block.Append("II").Layout();
        // Same stem column as the previous test, taken from the layout before drawing and shifted
        // by the draw origin 5.
        int stem(int glyph) => 5 + (int)(layout.Glyphs[glyph].X + new Font(TestFonts.DejaVu, 20).GetGlyphBounds(layout.Glyphs[glyph].GlyphIndex).Left) + 1;
        int baseline = 5 + (int)layout.Lines[0].Baseline;
        var green = new ColorElement(0, 200, 0);
        using var surface = PixelSurface.Create(60, 40);
        // VisibleCharacters 1 hides everything after the first character, ForcedColor replaces the
        // style colour, and the effect shifts each shown glyph. BoundaryFade is 0, and the visible
        // glyph is expected to be exactly green.
        surface.Canvas.DrawTextLayout(layout, 5, 5, new TextRenderOptions
        {
            VisibleCharacters = 1,
            BoundaryFade = 0,
            ForcedColor = green,
            // Every glyph moves 6 px down.
            GlyphEffect = GlyphEffects.FromDelegate((in PlacedGlyph _, int _, int _) => new GlyphAdjustment(new System.Numerics.Vector2(0, 6), 0, 1, 255)),
        });

        // The "I" stood 14.6 px tall on the baseline; it now reaches 6 px below it.
        Assert.Equal(0, surface.GetPixel(stem(0), baseline - 12).Alpha);
        // The shifted stem now runs from baseline−8.6 to baseline+6, so row baseline+3 is inked
        // while row baseline−12 is clear.
        Assert.Equal(green, surface.GetPixel(stem(0), baseline + 3));
        // Glyph 1 is beyond VisibleCharacters, so neither its original place nor its shifted place
        // gets ink.
        Assert.Equal(0, surface.GetPixel(stem(1), baseline + 3).Alpha);
        Assert.Equal(0, surface.GetPixel(stem(1), baseline - 5).Alpha);
    }

    [Fact]
    public void RecordedTextReplaysAsOutlinesIntoAnyGeometrySink()
    {
        var red = new ColorElement(255, 0, 0);
        // The default style is red with a wavy underline, so the geometry sink below has a
        // decoration it must report on.
        var block = new TextBlock { DefaultStyle = new TextStyle { Typeface = TestFonts.DejaVu, FontSize = 20, Color = red, Decoration = TextDecoration.Underline, DecorationStyle = TextDecorationStyle.Wavy } };
        TextLayoutResult layout = block.Append("I").Layout();
        // The recorder captures drawing calls within 40×40 bounds. Finish returns a drawing that
        // is replayed twice here: once into a pixel canvas and once into a geometry-only
        // RecordingSink.
        var recorder = new RecordingTextSink(new RectF(0, 0, 40, 40));
        recorder.DrawTextLayout(layout, 5, 5);
        RecordedDrawing drawing = recorder.Finish();

        using var surface = PixelSurface.Create(40, 40);
        drawing.Replay(surface.Canvas);
        var geometry = new RecordingSink(new RectF(0, 0, 40, 40));
        drawing.Replay(geometry);

        // There is only one glyph, so the stem column needs no pen X. Row baseline−7 is mid-height
        // of the "I", showing the replayed outline was filled in the run's red.
        int stem = 5 + (int)new Font(TestFonts.DejaVu, 20).GetGlyphBounds(layout.Glyphs[0].GlyphIndex).Left + 1;
        Assert.Equal(red, surface.GetPixel(stem, 5 + (int)layout.Lines[0].Baseline - 7));
        // A plain geometry sink draws the wavy underline solid and says so.
        Assert.Contains(geometry.Failures, failure => failure.Contains("Wavy"));
    }

    [Fact]
    public void MeasureTextAddsAdvancesAndKerning()
    {
        var font = new Font(TestFonts.DejaVu, 20);
        // Worked value: 1401 × 20 / 2048 ≈ 13.68 px for "A".
        float a = font.GetAdvance(font.GetGlyphIndex('A'));
        float v = font.GetAdvance(font.GetGlyphIndex('V'));

        // DejaVu Sans is 2048 units per em; "A" advances 1401 units.
        Assert.Equal(1401 * 20f / 2048, a, 3);
        // Kerning is on by default, so "AV" measures more than 1 px narrower than the plain sum.
        // The next two lines show that tracking 0 changes nothing and that turning kerning off
        // gives back exactly a + v.
        Assert.True(font.MeasureText("AV") < a + v - 1);
        Assert.Equal(font.MeasureText("AV"), font.MeasureText("AV", tracking: 0f), 3);
        Assert.Equal(a + v, font.MeasureText("AV", kerning: false), 3);
    }

    [Fact]
    public void WrapBreaksAtSpacesAndEllipsizeFitsTheWidth()
    {
        var font = new Font(TestFonts.DejaVu, 16);
        // The wrap width is exactly the width of "quick brown", so that pair fits on one line and
        // adding " fox" does not.
        float width = font.MeasureText("quick brown");

        Assert.Equal(new[] { "quick brown", "fox jumps", "over" }, font.Wrap("quick brown fox jumps over", width));
        // A word wider than the width is split by characters: at four a's plus 0.1 px, "aaaaaa"
        // breaks after the fourth.
        Assert.Equal(new[] { "aaaa", "aa" }, font.Wrap("aaaaaa", font.MeasureText("aaaa") + 0.1f));

        // At the width of "quick brown" there is no room for the ellipsis after it, so the cut
        // string must be shorter. Allowing 2 px more than "quick brown…" lets exactly that string
        // through.
        string cut = font.Ellipsize("quick brown fox", width);
        Assert.Equal("quick brown…", font.Ellipsize("quick brown fox", font.MeasureText("quick brown…") + 2));
        Assert.EndsWith("…", cut);
        Assert.True(font.MeasureText(cut) <= width);
        // Text that already fits comes back unchanged, without an ellipsis.
        Assert.Equal("short", font.Ellipsize("short", width));
    }

    [Fact]
    public void ColourGlyphLayersAreDrawnInTheirPaletteColour()
    {
        int glyph = TestFonts.DejaVu.GetGlyphIndex('I');
        // The COLR array starts zeroed, so every field not written below keeps the value 0. This
        // includes the version, the base record's first layer index and the layer's palette index.
        // cpal is a literal table supplying the palette.
        byte[] colr = new byte[24], cpal = { 0, 0, 0, 1, 0, 1, 0, 1, 0, 0, 0, 14, 0, 0, 0, 0, 255, 255 };
        // COLR v0: one base glyph record at 14, one layer record at 20 (the glyph itself, red).
        BinaryPrimitives.WriteUInt16BigEndian(colr.AsSpan(2), 1);
        // After the record count, the header holds the base record offset 14 at byte 4, the layer
        // offset 20 at byte 8 and the layer count at byte 12. The base record holds the glyph id
        // at 14 and its layer count at 18.
        BinaryPrimitives.WriteUInt32BigEndian(colr.AsSpan(4), 14);
        BinaryPrimitives.WriteUInt32BigEndian(colr.AsSpan(8), 20);
        BinaryPrimitives.WriteUInt16BigEndian(colr.AsSpan(12), 1);
        BinaryPrimitives.WriteUInt16BigEndian(colr.AsSpan(14), (ushort)glyph);
        BinaryPrimitives.WriteUInt16BigEndian(colr.AsSpan(18), 1);
        BinaryPrimitives.WriteUInt16BigEndian(colr.AsSpan(20), (ushort)glyph);
        // FromData returns null for data it cannot read; the ! asserts that this extended font is
        // readable.
        var typeface = Typeface.FromData(WithTables(("COLR", colr), ("CPAL", cpal)))!;
        var font = new Font(typeface, 20);
        using var surface = PixelSurface.Create(40, 30);
        surface.Canvas.DrawText("I", 10, 22, font, Paint.CreateFill(Black));

        Assert.True(typeface.HasColorGlyphs);
        float left = 10 + font.GetGlyphBounds(glyph).Left;
        // The paint is black, so a red pixel inside the stem shows that the layer's palette colour
        // replaced the paint.
        Assert.Equal(new ColorElement(255, 0, 0), surface.GetPixel((int)left + 1, 14));
        Assert.False(TestFonts.DejaVu.HasColorGlyphs);
    }

    [Fact]
    public void ColourBitmapGlyphsAreDecodedAndDrawnInPlaceOfTheOutline()
    {
        // sbix with one 20 ppem strike holding a 4x4 blue PNG for "I", its lower-left at the origin;
        // the strike has an offset for every possible glyph id.
        int glyph = TestFonts.DejaVu.GetGlyphIndex('I'), glyphs = ushort.MaxValue;
        byte[] png = Png4x4(new ColorElement(0, 0, 255));
        // header is the strike's size up to its glyph data: 4 bytes of ppem and ppi plus 65,536
        // four-byte offsets, 262,148 bytes in all. The table adds 12 bytes of version, flags,
        // strike count and strike offset before it, and 8 bytes of record header before the PNG.
        int header = 4 + (glyphs + 1) * 4;
        var sbix = new byte[12 + header + 8 + png.Length];
        // Version 1 at byte 0, one strike at byte 4, that strike at offset 12, and its ppem of 20
        // at byte 12; flags and ppi stay zero.
        BinaryPrimitives.WriteUInt16BigEndian(sbix, 1);
        BinaryPrimitives.WriteUInt32BigEndian(sbix.AsSpan(4), 1);
        BinaryPrimitives.WriteUInt32BigEndian(sbix.AsSpan(8), 12);
        BinaryPrimitives.WriteUInt16BigEndian(sbix.AsSpan(12), 20);
        // A glyph's data runs from its offset to the next one. Every id up to and including glyph
        // points at header, and every later id points at header + 8 + png.Length. So only glyph
        // gets data (8 + png.Length bytes) and every other id gets zero length.
        for (int g = 0; g <= glyphs; g++)
            BinaryPrimitives.WriteUInt32BigEndian(sbix.AsSpan(16 + g * 4), (uint)(header + (g > glyph ? 8 + png.Length : 0)));
        "png "u8.CopyTo(sbix.AsSpan(12 + header + 4));
        png.CopyTo(sbix, 12 + header + 8);
        var font = new Font(Typeface.FromData(WithTables(("sbix", sbix)))!, 20);
        using var surface = PixelSurface.Create(40, 30);
        surface.Canvas.DrawText("I", 10, 22, font, Paint.CreateFill(Black));

        // The pen is at x 10 on baseline 22. A 4×4 image drawn one pixel per unit with its
        // lower-left at the origin covers x 10–14 and y 18–22, so (12, 20) lies inside it.
        Assert.True(surface.GetPixel(12, 20) is { Blue: 255, Red: 0, Alpha: 255 });
        // The outline, 14.6 px tall, is not drawn.
        Assert.Equal(0, surface.GetPixel(12, 12).Alpha);
    }

    /// <summary>DejaVu Sans with extra tables added at the end.</summary>
    private static byte[] WithTables(params (string Tag, byte[] Data)[] tables)
    {
        byte[] font = File.ReadAllBytes("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf");
        // An sfnt file starts with a 12-byte header whose table count is at byte 4. One 16-byte
        // record per table follows, with the table's offset at +8 and its length at +12.
        int count = BinaryPrimitives.ReadUInt16BigEndian(font.AsSpan(4));
        int directoryEnd = 12 + count * 16, shift = tables.Length * 16;
        // at is where the added tables begin. The old data starts shift bytes later, and its
        // length after the directory is rounded up to a multiple of 4 so each table starts 4-byte
        // aligned; for example, (18 + 3) & ~3 is 20.
        int at = directoryEnd + shift + ((font.Length - directoryEnd + 3) & ~3);
        // The new directory records move every table on; the new tables go at the end.
        var result = new byte[at + tables.Sum(t => (t.Data.Length + 3) & ~3)];
        font.AsSpan(0, directoryEnd).CopyTo(result);
        // The old header and records keep their place. Everything after them moves down by shift,
        // leaving room for the new records, which is why each old record's offset grows by shift
        // in the loop below.
        font.AsSpan(directoryEnd).CopyTo(result.AsSpan(directoryEnd + shift));
        BinaryPrimitives.WriteUInt16BigEndian(result.AsSpan(4), (ushort)(count + tables.Length));
        for (int i = 0; i < count; i++)
        {
            var offset = result.AsSpan(12 + i * 16 + 8);
            BinaryPrimitives.WriteUInt32BigEndian(offset, BinaryPrimitives.ReadUInt32BigEndian(offset) + (uint)shift);
        }
        foreach (var (tag, data) in tables)
        {
            // count now points past the old records, so it indexes the next free record slot; the
            // 4-byte tag fills the start of that record.
            var record = result.AsSpan(12 + count++ * 16);
            System.Text.Encoding.ASCII.GetBytes(tag).CopyTo(record);
            BinaryPrimitives.WriteUInt32BigEndian(record.Slice(8), (uint)at);
            BinaryPrimitives.WriteUInt32BigEndian(record.Slice(12), (uint)data.Length);
            data.CopyTo(result.AsSpan(at));
            // The next table starts after this one's length rounded up to 4; the zeroed array
            // supplies the padding bytes.
            at += (data.Length + 3) & ~3;
        }
        return result;
    }

    /// <summary>A 4x4 RGBA PNG of one colour (chunk CRCs left zero; the decoder does not check them).</summary>
    private static byte[] Png4x4(ColorElement color)
    {
        // Raw image data is each row's filter byte 0 followed by four RGBA pixels, 4 × 17 = 68
        // bytes, compressed as one zlib stream.
        var rows = new MemoryStream();
        // leaveOpen keeps rows usable after the zlib stream is disposed. Disposing at the end of
        // this block flushes the compressed tail before rows.ToArray reads it below.
        using (var zlib = new System.IO.Compression.ZLibStream(rows, System.IO.Compression.CompressionLevel.Optimal, leaveOpen: true))
            for (int y = 0; y < 4; y++)
            {
                zlib.WriteByte(0);
                for (int x = 0; x < 4; x++) zlib.Write(new[] { color.Red, color.Green, color.Blue, color.Alpha });
            }
        var png = new MemoryStream();
        png.Write(new byte[] { 137, 80, 78, 71, 13, 10, 26, 10 });
        void Chunk(string type, byte[] data)
        {
            var length = new byte[4];
            BinaryPrimitives.WriteUInt32BigEndian(length, (uint)data.Length);
            png.Write(length);
            png.Write(System.Text.Encoding.ASCII.GetBytes(type));
            png.Write(data);
            png.Write(new byte[4]);
        }
        // Chunks are written in the order a PNG needs: header, image data, end.
        Chunk("IHDR", new byte[] { 0, 0, 0, 4, 0, 0, 0, 4, 8, 6, 0, 0, 0 });
        Chunk("IDAT", rows.ToArray());
        Chunk("IEND", Array.Empty<byte>());
        return png.ToArray();
    }
}
