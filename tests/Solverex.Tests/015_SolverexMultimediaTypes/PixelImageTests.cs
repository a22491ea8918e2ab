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
        Assert.Equal([new ColorElement(255, 0, 0), new ColorElement(0, 255, 0, 128)], image.GetRowReadOnlySpan(0).ToArray());
        Assert.Equal([new ColorElement(0, 0, 255, 0), new ColorElement(10, 20, 30, 40)], image.GetRowReadOnlySpan(1).ToArray());
    }
}
