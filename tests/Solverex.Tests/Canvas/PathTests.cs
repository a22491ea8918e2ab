/*
 * Carries paths end to end through drawing. SVG text is parsed, filled and written back. A
 * measured polyline is cut into a segment that is then stroked. A mask is traced into an outline
 * whose fill either keeps or fills an inner hole. Each result is rendered on a PixelSurface and
 * checked at pixels inside, outside and in the hole.
 */
using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Multimedia.Image;

namespace Solverex.Tests.Canvas;

public class PathTests
{
    private static readonly ColorElement Red = new(255, 0, 0);

    [Fact]
    public void ParsedSvgPathFillsAndWritesBack()
    {
        var path = SvgPathData.Parse("M2 2 H18 V18 H2 Z");
        using var surface = PixelSurface.Create(20, 20);
        surface.Canvas.DrawPath(path, Paint.CreateFill(Red));

        Assert.Equal(Red, surface.GetPixel(10, 10));
        Assert.Equal(0, surface.GetPixel(19, 19).Alpha);
        var written = SvgPathData.Write(path);
        // The written text must parse back to the same bounds, so the round trip does not depend
        // on identical text.
        Assert.Equal(path.Bounds, SvgPathData.Parse(written).Bounds);
    }

    [Fact]
    public void PathMeasureWalksTheLengthAndCutsSegments()
    {
        var path = new VectorPath().MoveTo(0, 5).LineTo(30, 5).LineTo(30, 25);
        var measure = new PathMeasure(path);

        Assert.Equal(50f, measure.TotalLength, 3);
        // The legs are 30 and 20 long, 50 in total. Distance 40 is 10 into the vertical leg, which
        // puts it at (30,15).
        Assert.Equal(new Vector2(30, 15), measure.GetPosition(40));
        using var surface = PixelSurface.Create(40, 40);
        // GetSegment(0,10) keeps the first 10 units of the horizontal leg, so (5,5) is stroked and
        // (20,5) is not.
        surface.Canvas.DrawPath(measure.GetSegment(0, 10), Paint.CreateStroke(Red, 2));
        Assert.Equal(Red, surface.GetPixel(5, 5));
        Assert.Equal(0, surface.GetPixel(20, 5).Alpha);
    }

    [Theory]
    [InlineData(true, 0)]
    [InlineData(false, 255)]
    public void MaskContoursKeepHolesOnlyWhenAllowed(bool allowHoles, byte holeAlpha)
    {
        var mask = AlphaMask.Opaque(RectI.FromXYWH(2, 2, 12, 12));
        // Rows 6..9 and mask columns 4..7 (surface x 6..9) are cleared, which cuts a hole around
        // (7,7). Without allowHoles the trace keeps only the outer outline, so the fill covers the
        // hole.
        for (var y = 6; y < 10; y++)
            mask.GetRow(y).Slice(4, 4).Clear();
        var outline = MaskContours.Trace(mask, allowHoles: allowHoles);
        using var surface = PixelSurface.Create(16, 16);
        surface.Canvas.DrawPath(outline, Paint.CreateFill(Red));

        Assert.Equal(Red, surface.GetPixel(3, 3));
        Assert.Equal(0, surface.GetPixel(15, 15).Alpha);
        Assert.Equal(holeAlpha, surface.GetPixel(7, 7).Alpha);
    }
}
