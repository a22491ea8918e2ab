/*
 * PixelImage holds RGBA ColorElement pixels that are read and written row by row as spans. These
 * tests also cover ColorElement's hex parsing and formatting. One test decodes an embedded PNG and
 * another writes through a row span and checks the raw byte layout. The rest trace which hex forms
 * TryParse accepts or rejects.
 */
using System.Runtime.InteropServices;
using Solverex.Multimedia.Image;

namespace Solverex.Tests.MultimediaTypes;

public class PixelImageTests
{
    // A 2×2 RGBA PNG: red, half-transparent green / transparent blue, (10,20,30,40).
    private static readonly byte[] Png = Convert.FromHexString(
        "89504e470d0a1a0a0000000d494844520000000200000002080600000072b60d24000000164944415478da63f8cf" +
        "c0f01f081b18403497889c060036a904e164db4d7e0000000049454e44ae426082");

    [Fact]
    public void LoadFromFileBuffer_DecodesPngToStraightRgbaRows()
    {
        PixelImage image = PixelImage.LoadFromFileBuffer(Png);

        Assert.Equal((2, 2), (image.Columns, image.Rows));
        // Alpha stays straight: half-transparent green keeps its full 255 green, and fully
        // transparent blue keeps 255 blue.
        Assert.Equal([new ColorElement(255, 0, 0), new ColorElement(0, 255, 0, 128)], image.GetRowReadOnlySpan(0).ToArray());
        Assert.Equal([new ColorElement(0, 0, 255, 0), new ColorElement(10, 20, 30, 40)], image.GetRowReadOnlySpan(1).ToArray());
    }

    [Fact]
    public void RowsAreLiveRgbaViewsOfTheStorage()
    {
        var image = new PixelImage(3, 2);
        image.GetRowSpan(1)[2] = new ColorElement(Red: 1, Green: 2, Blue: 3, Alpha: 4);

        Assert.Equal(3, image.GetRowReadOnlySpan(1).Length);
        Assert.Equal(default, image.GetRowReadOnlySpan(0)[0]);
        // Row 1 of a 3-column image is 12 bytes. Skipping pixel 0 leaves pixel 1, still zero, and
        // then pixel 2 stored as R, G, B, A.
        Assert.Equal(new byte[] { 0, 0, 0, 0, 1, 2, 3, 4 }, MemoryMarshal.AsBytes(image.GetRowReadOnlySpan(1))[4..].ToArray());
    }

    /// <summary>
    /// Case is ignored, and '#' and surrounding spaces are optional. The 3- and 4-digit forms
    /// double each digit, so "f80" becomes ff, 88, 00, and alpha is 255 when absent.
    /// </summary>
    [Theory]
    [InlineData("#1a2B3c", 0x1a, 0x2b, 0x3c, 255)]
    [InlineData(" 1a2b3c80 ", 0x1a, 0x2b, 0x3c, 0x80)]
    [InlineData("#f80", 0xff, 0x88, 0x00, 255)]
    [InlineData("f808", 0xff, 0x88, 0x00, 0x88)]
    public void TryParseReadsHexForms(string text, int red, int green, int blue, int alpha)
    {
        Assert.True(ColorElement.TryParse(text, out ColorElement color));
        Assert.Equal(new ColorElement((byte)red, (byte)green, (byte)blue, (byte)alpha), color);
    }

    /// <summary>
    /// Wrong digit counts, non-hex characters and colour names are refused.
    /// </summary>
    [Theory]
    [InlineData("#12345")]
    [InlineData("#12345g")]
    [InlineData("red")]
    [InlineData("")]
    public void TryParseRejectsOtherText(string text) => Assert.False(ColorElement.TryParse(text, out _));

    [Fact]
    public void ToHexWritesAlphaOnlyWhenAsked()
    {
        var color = new ColorElement(0x1a, 0x2b, 0x3c, 0x80);
        // Hex output is lowercase with a leading '#', and alpha is added only when withAlpha is
        // set.
        Assert.Equal("#1a2b3c", color.ToHex());
        Assert.Equal("#1a2b3c80", color.ToHex(withAlpha: true));
    }
}
