using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Multimedia.Image;

namespace Solverex.Tests.Canvas;

public class CanvasDrawingTests
{
    private static readonly ColorElement Red = new(255, 0, 0);

    [Fact]
    public void FillCircleAndStrokeRectCoverTheirPixels()
    {
        using var surface = PixelSurface.Create(40, 40);
        surface.Canvas.DrawCircle(10, 10, 6, Paint.CreateFill(Red));
        surface.Canvas.DrawRect(RectF.FromXYWH(20, 20, 16, 16), Paint.CreateStroke(Red, 2));

        Assert.Equal(Red, surface.GetPixel(10, 10));
        Assert.Equal(0, surface.GetPixel(10, 2).Alpha);
        Assert.Equal(0, surface.GetPixel(3, 3).Alpha);
        Assert.Equal(Red, surface.GetPixel(20, 28));
        Assert.Equal(0, surface.GetPixel(28, 28).Alpha);
    }
}
