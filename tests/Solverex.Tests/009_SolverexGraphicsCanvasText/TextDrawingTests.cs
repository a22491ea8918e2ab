using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Graphics.Canvas.Text;
using Solverex.Multimedia.Image;

namespace Solverex.Tests.CanvasText;

public class TextDrawingTests
{
    private static readonly ColorElement Black = new(0, 0, 0);

    [Fact]
    public void DrawTextInksGlyphsAboveTheBaselineAndLeavesTheRestClear()
    {
        using var surface = PixelSurface.Create(60, 30);
        var font = new Font(TestFonts.DejaVu, 20);
        surface.Canvas.DrawText("I", 10, 22, font, Paint.CreateFill(Black));

        // DejaVu's "I" is a bar about 2.6 px wide starting 2 px after the pen.
        float left = 10 + font.GetGlyphBounds(font.GetGlyphIndex('I')).Left;
        Assert.Equal(255, surface.GetPixel((int)left + 1, 14).Alpha);
        Assert.Equal(0, surface.GetPixel((int)left + 1, 26).Alpha);
        Assert.Equal(0, surface.GetPixel((int)left + 8, 14).Alpha);
        Assert.Equal(0, surface.GetPixel(4, 14).Alpha);
    }
}
