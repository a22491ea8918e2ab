/*
 * Draws shapes, clips, transforms, layers, shaders, filters, path effects, meshes, masks and
 * recordings onto small PixelSurfaces, then samples single pixels. A pixel well inside a shape
 * must equal the paint colour, and one outside must have zero alpha. Coordinates are picked so the
 * expected value follows from the geometry, such as one pixel past an edge or the middle of a
 * gradient. Ranges appear where antialiasing, blur or rounding makes a value inexact.
 */
using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Effects;
using Solverex.Graphics.Canvas.Filters;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Graphics.Canvas.Recording;
using Solverex.Graphics.Canvas.Shaders;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Multimedia.Image;

namespace Solverex.Tests.Canvas;

public class CanvasDrawingTests
{
    /// <summary>
    /// Shared opaque colours. Exact comparisons against them need full coverage, so those samples
    /// sit away from antialiased edges.
    /// </summary>
    private static readonly ColorElement Red = new(255, 0, 0);
    private static readonly ColorElement Blue = new(0, 0, 255);

    [Fact]
    public void FillCircleAndStrokeRectCoverTheirPixels()
    {
        using var surface = PixelSurface.Create(40, 40);
        surface.Canvas.DrawCircle(10, 10, 6, Paint.CreateFill(Red));
        surface.Canvas.DrawRect(RectF.FromXYWH(20, 20, 16, 16), Paint.CreateStroke(Red, 2));

        Assert.Equal(Red, surface.GetPixel(10, 10));
        // (10,2) is 8 from the centre, outside the radius of 6.
        Assert.Equal(0, surface.GetPixel(10, 2).Alpha);
        Assert.Equal(0, surface.GetPixel(3, 3).Alpha);
        // The 2-wide stroke straddles the edge at x=20, covering about 19 to 21. So (20,28) is
        // painted, while the unfilled interior at (28,28) is not.
        Assert.Equal(Red, surface.GetPixel(20, 28));
        Assert.Equal(0, surface.GetPixel(28, 28).Alpha);
    }

    [Fact]
    public void ClipRectAndDifferenceClipLimitThePaint()
    {
        using var surface = PixelSurface.Create(20, 20);
        var canvas = surface.Canvas;
        canvas.ClipRect(RectF.FromXYWH(5, 5, 10, 10));
        // Difference removes 8..12 from the 5..15 clip and leaves a frame. (6,6) is in the frame,
        // (9,9) is in the hole, and (2,2) and (16,10) lie outside the first clip.
        canvas.ClipRect(RectF.FromXYWH(8, 8, 4, 4), ClipOperation.Difference);
        canvas.DrawPaint(Paint.CreateFill(Red));

        Assert.Equal(Red, surface.GetPixel(6, 6));
        Assert.Equal(0, surface.GetPixel(9, 9).Alpha);
        Assert.Equal(0, surface.GetPixel(2, 2).Alpha);
        Assert.Equal(0, surface.GetPixel(16, 10).Alpha);
    }

    [Fact]
    public void TransformsMoveTheDrawingAndLayersCompositeWithTheirAlpha()
    {
        using var surface = PixelSurface.Create(40, 40);
        var canvas = surface.Canvas;
        canvas.Save();
        // Translate then Scale maps the 0..5 rect to x 20..30 and y 0..10. Column 29 is the last
        // one inside and column 30 the first one outside.
        canvas.Translate(20, 0);
        canvas.Scale(2, 2);
        canvas.DrawRect(RectF.FromXYWH(0, 0, 5, 5), Paint.CreateFill(Red));
        // Restore drops the translate and scale before the layer is drawn, so the blue rect uses
        // plain coordinates.
        canvas.Restore();
        // The layer paint's alpha of 128 composites the opaque blue rect at about half alpha.
        // GetPixel then reports blue 255 with alpha near 128, hence the 126..130 range.
        canvas.SaveLayer(null, new Paint { Color = new ColorElement(0, 0, 0, 128) });
        canvas.DrawRect(RectF.FromXYWH(0, 20, 10, 10), Paint.CreateFill(Blue));
        canvas.Restore();

        Assert.Equal(Red, surface.GetPixel(29, 9));
        Assert.Equal(0, surface.GetPixel(30, 9).Alpha);
        Assert.Equal(0, surface.GetPixel(5, 5).Alpha);
        var layered = surface.GetPixel(5, 25);
        Assert.Equal(255, layered.Blue);
        Assert.InRange(layered.Alpha, 126, 130);
    }

    [Fact]
    public void MultiplyBlendMultipliesTheColours()
    {
        // Multiply scales each channel by the other over 255: 255·128/255=128, 128·255/255=128 and
        // 0·255/255=0, which gives (128,128,0).
        using var surface = PixelSurface.Create(8, 8, new ColorElement(255, 128, 0));
        surface.Canvas.DrawRect(RectF.FromXYWH(0, 0, 8, 8),
            new Paint { Color = new ColorElement(128, 255, 255), BlendMode = BlendMode.Multiply });

        Assert.Equal(new ColorElement(128, 128, 0), surface.GetPixel(4, 4));
    }

    [Fact]
    public void LinearGradientRunsFromFirstToLastColour()
    {
        using var surface = PixelSurface.Create(101, 4);
        // The gradient runs from x 0 to 101. Pixel 0 is nearly pure red, pixel 100 nearly pure
        // blue, and pixel 50, about halfway, is near 128 of each.
        var paint = new Paint
        {
            Shader = Shader.CreateLinearGradient(new Vector2(0, 0), new Vector2(101, 0), new[] { Red, Blue }),
        };
        surface.Canvas.DrawPaint(paint);

        Assert.True(surface.GetPixel(0, 1).Red > 250);
        Assert.True(surface.GetPixel(100, 1).Blue > 250);
        var middle = surface.GetPixel(50, 1);
        Assert.InRange(middle.Red, 120, 136);
        Assert.InRange(middle.Blue, 120, 136);
    }

    [Fact]
    public void RepeatingImageShaderTilesTheImage()
    {
        var image = new PixelImage(2, 1);
        image.GetRowSpan(0)[0] = Red;
        image.GetRowSpan(0)[1] = Blue;
        using var surface = PixelSurface.Create(8, 2);
        // The 2-pixel image repeats every 2 pixels, so even columns are red and odd columns are
        // blue, as x=4 and x=5 show.
        surface.Canvas.DrawPaint(new Paint
        {
            Shader = Shader.CreateImage(image, ShaderTileMode.Repeat, ShaderTileMode.Repeat, SamplingMode.Nearest),
        });

        Assert.Equal(Red, surface.GetPixel(4, 1));
        Assert.Equal(Blue, surface.GetPixel(5, 1));
    }

    [Fact]
    public void DrawImageScalesTheSourceRectOntoTheDestination()
    {
        var image = new PixelImage(2, 1);
        image.GetRowSpan(0)[0] = Red;
        image.GetRowSpan(0)[1] = Blue;
        using var surface = PixelSurface.Create(20, 20);
        // The source rect picks the image's second, blue pixel. Nearest sampling stretches it over
        // 10..18, so both sampled corners are blue and (9,9) stays empty.
        surface.Canvas.DrawImage(image, RectF.FromXYWH(1, 0, 1, 1), RectF.FromXYWH(10, 10, 8, 8),
            new Paint { Sampling = SamplingMode.Nearest });

        Assert.Equal(Blue, surface.GetPixel(11, 11));
        Assert.Equal(Blue, surface.GetPixel(17, 17));
        Assert.Equal(0, surface.GetPixel(9, 9).Alpha);
    }

    [Fact]
    public void WrittenPixelsReadBackAndOutsideReadsTransparent()
    {
        var image = new PixelImage(2, 2);
        image.GetRowSpan(1)[1] = new ColorElement(10, 20, 30, 255);
        using var surface = PixelSurface.Create(4, 4);
        surface.Canvas.WritePixels(RectI.FromXYWH(2, 2, 2, 2), image);
        // A 4x3 read from (2,2) on a 4x4 surface runs past the edge. Read row 1, column 1 is
        // surface (3,3), which is image (1,1). Column 3 is x=5, off the surface, so it comes back
        // transparent.
        var read = surface.Canvas.ReadPixels(RectI.FromXYWH(2, 2, 4, 3));

        Assert.Equal(new ColorElement(10, 20, 30, 255), read.GetRowReadOnlySpan(1)[1]);
        Assert.Equal(0, read.GetRowReadOnlySpan(1)[3].Alpha);
    }

    [Fact]
    public void BlurImageFilterSpreadsTheShapePastItsEdge()
    {
        using var surface = PixelSurface.Create(40, 40);
        var paint = Paint.CreateFill(Red);
        paint.ImageFilter = ImageFilter.CreateBlur(3, 3);
        surface.Canvas.DrawRect(RectF.FromXYWH(10, 10, 20, 20), paint);

        // A blur of 3 spreads alpha across the edge at x=10. Two pixels outside it is partial and
        // under half, one pixel inside it is partial and over half, and the centre stays opaque.
        Assert.InRange(surface.GetPixel(8, 20).Alpha, 1, 127);
        Assert.InRange(surface.GetPixel(11, 20).Alpha, 128, 254);
        Assert.Equal(255, surface.GetPixel(20, 20).Alpha);
    }

    [Fact]
    public void BlurStaysCentredOnTheShape()
    {
        using var surface = PixelSurface.Create(80, 80);
        var paint = Paint.CreateFill(Red);
        paint.ImageFilter = ImageFilter.CreateBlur(2, 2);
        surface.Canvas.DrawRect(RectF.FromXYWH(20, 20, 40, 40), paint);

        // The rect spans 20..60 on an 80-pixel surface, so x and 79-x mirror each other, and so do
        // rows 15 and 64. Equal alpha for each pair shows the blur adds no shift.
        for (var x = 10; x < 40; x++)
            Assert.Equal(surface.GetPixel(x, 40).Alpha, surface.GetPixel(79 - x, 40).Alpha);
        Assert.Equal(surface.GetPixel(40, 15).Alpha, surface.GetPixel(40, 64).Alpha);
    }

    [Fact]
    public void DropShadowDrawsAnOffsetShadowUnderTheShape()
    {
        using var surface = PixelSurface.Create(40, 40);
        var paint = Paint.CreateFill(Red);
        // The shadow is offset by 10,10 with a blur of 1, so the shape at 5..15 casts black at
        // about 15..25. (22,22) is mostly opaque with no red, the shape is still drawn red over it
        // at (10,10), and (30,10) is empty.
        paint.ImageFilter = ImageFilter.CreateDropShadow(10, 10, 1, 1, new ColorElement(0, 0, 0));
        surface.Canvas.DrawRect(RectF.FromXYWH(5, 5, 10, 10), paint);

        Assert.Equal(Red, surface.GetPixel(10, 10));
        var shadow = surface.GetPixel(22, 22);
        Assert.True(shadow.Alpha > 200);
        Assert.Equal(0, shadow.Red);
        Assert.Equal(0, surface.GetPixel(30, 10).Alpha);
    }

    [Fact]
    public void DashEffectLeavesGapsInTheStroke()
    {
        using var surface = PixelSurface.Create(40, 10);
        var paint = Paint.CreateStroke(Red, 4);
        // With 10 on and 10 off from x=0, dashes cover 0..10 and 20..30 with a gap at 10..20. The
        // samples at 5, 15 and 25 hit each band.
        paint.PathEffect = PathEffect.CreateDash(new[] { 10f, 10f });
        surface.Canvas.DrawLine(0, 5, 40, 5, paint);

        Assert.Equal(Red, surface.GetPixel(5, 5));
        Assert.Equal(0, surface.GetPixel(15, 5).Alpha);
        Assert.Equal(Red, surface.GetPixel(25, 5));
    }

    [Fact]
    public void MeshTrianglesTakeTheirVertexColours()
    {
        // The first three vertices form a red triangle where x+y≤20. The next three form a blue
        // one bounded by x+y≥30 and y≥10. (18,3) has x+y=21 and y<10, so it lies in neither.
        var vertices = new Vector2[] { new(0, 0), new(20, 0), new(0, 20), new(20, 10), new(20, 30), new(0, 30) };
        var colors = new[] { Red, Red, Red, Blue, Blue, Blue };
        using var surface = PixelSurface.Create(24, 32);
        surface.Canvas.DrawVertices(VertexMode.Triangles, vertices, colors, new Paint());

        Assert.Equal(Red, surface.GetPixel(3, 3));
        Assert.Equal(Blue, surface.GetPixel(17, 27));
        Assert.Equal(0, surface.GetPixel(18, 3).Alpha);
    }

    [Fact]
    public void AlphaMaskFillsWithItsCoverage()
    {
        // GetRow takes a surface y, and its span starts at the mask's left edge x=2. So row 3,
        // index 1 is pixel (3,3), and row 4, index 2 is pixel (4,4).
        var mask = new AlphaMask(RectI.FromXYWH(2, 2, 4, 4));
        mask.GetRow(3)[1] = 255;
        mask.GetRow(4)[2] = 128;
        using var surface = PixelSurface.Create(10, 10);
        surface.Canvas.DrawAlphaMask(mask, Paint.CreateFill(Red));

        Assert.Equal(Red, surface.GetPixel(3, 3));
        Assert.InRange(surface.GetPixel(4, 4).Alpha, 127, 129);
        Assert.Equal(0, surface.GetPixel(2, 2).Alpha);
    }

    [Fact]
    public void RecordedDrawingReplaysWithATransform()
    {
        var recorder = new RecordingSink(RectF.FromXYWH(0, 0, 10, 10));
        recorder.DrawRect(RectF.FromXYWH(0, 0, 4, 4), Paint.CreateFill(Red));
        var drawing = recorder.Finish();
        using var surface = PixelSurface.Create(20, 20);
        // The rect recorded at 0..4 replays through a translation of 10 and lands at 10..14. The
        // origin area stays empty.
        drawing.Replay(surface.Canvas, Matrix3x3.CreateTranslation(10, 10));

        Assert.Equal(Red, surface.GetPixel(12, 12));
        Assert.Equal(0, surface.GetPixel(2, 2).Alpha);
    }
}
