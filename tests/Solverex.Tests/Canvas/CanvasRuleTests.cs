/*
 * Pins rules of the canvas library case by case, mostly through theories: blend modes, fill types
 * and stroke caps, save/restore state, how surfaces own images, shader tile modes, mask blur
 * styles, colour matrices, dashes, SVG path text, path measurement, mask set operations and replay
 * of recordings. Each case supplies the alpha or channel value expected at a pixel chosen to sit
 * clearly inside or outside the region under test, with ranges where rounding makes the value
 * inexact.
 */
using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Effects;
using Solverex.Graphics.Canvas.Filters;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Graphics.Canvas.Recording;
using Solverex.Graphics.Canvas.Shaders;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Multimedia.Image;

namespace Solverex.Tests.Canvas;

public class CanvasRuleTests
{
    private static readonly ColorElement Red = new(255, 0, 0);
    private static readonly ColorElement Blue = new(0, 0, 255);

    /// <summary>
    /// Builds one theory case per BlendMode value, so a mode added later is compared as well.
    /// </summary>
    public static TheoryData<BlendMode> AllModes()
    {
        var data = new TheoryData<BlendMode>();
        foreach (var mode in Enum.GetValues<BlendMode>())
            data.Add(mode);
        return data;
    }

    [Theory]
    [MemberData(nameof(AllModes))]
    public void BlendSpanGivesWhatBlendGivesPixelByPixel(BlendMode mode)
    {
        // The fixed seed makes the random colours repeatable. Premultiplying turns each one into a
        // valid premultiplied input for the blender.
        var random = new Random(7);
        var source = new ColorElement[11];
        var destination = new ColorElement[11];
        for (var i = 0; i < source.Length; i++)
        {
            source[i] = PixelMath.Premultiply(new ColorElement((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
            destination[i] = PixelMath.Premultiply(new ColorElement((byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256), (byte)random.Next(256)));
        }
        var expected = new ColorElement[11];
        for (var i = 0; i < source.Length; i++)
            expected[i] = Blender.Blend(mode, source[i], destination[i]);

        // BlendSpan writes into destination in place, so expected has to be computed first from
        // the untouched inputs.
        Blender.BlendSpan(mode, source, destination);

        Assert.Equal(expected, destination);
    }

    [Theory]
    [InlineData(PathFillType.Winding, 255, 255, 0)]
    [InlineData(PathFillType.EvenOdd, 255, 0, 0)]
    [InlineData(PathFillType.InverseWinding, 0, 0, 255)]
    [InlineData(PathFillType.InverseEvenOdd, 0, 255, 255)]
    public void FillTypeDecidesWhichRegionsAreInside(PathFillType fillType, byte ring, byte hole, byte outside)
    {
        // The small rect sits inside the large one. The ring is inside one rect and the hole
        // inside both. Winding fills the hole here while EvenOdd leaves it empty, and each inverse
        // type flips all three regions, so the outside becomes filled.
        var path = new VectorPath { FillType = fillType }
            .AddRect(RectF.FromXYWH(4, 4, 20, 20))
            .AddRect(RectF.FromXYWH(10, 10, 8, 8));
        using var surface = PixelSurface.Create(30, 30);
        surface.Canvas.DrawPath(path, Paint.CreateFill(Red));

        Assert.Equal(ring, surface.GetPixel(6, 6).Alpha);
        Assert.Equal(hole, surface.GetPixel(14, 14).Alpha);
        Assert.Equal(outside, surface.GetPixel(1, 1).Alpha);
    }

    [Theory]
    [InlineData(StrokeCap.Butt, 0, 0)]
    [InlineData(StrokeCap.Square, 255, 255)]
    [InlineData(StrokeCap.Round, 255, 0)]
    public void StrokeCapsExtendTheLineEnds(StrokeCap cap, byte pastEnd, byte pastCorner)
    {
        using var surface = PixelSurface.Create(40, 20);
        // Width 6 gives a half-width of 3, and antialiasing is off, so values are exactly 0 or
        // 255. Butt stops at x=10, so x=8 is empty. Square extends 3 past the end and covers x=8
        // and the corner (7,7). Round covers x=8 but not (7,7), which is about 4.2 from (10,10).
        var paint = Paint.CreateStroke(Red, 6);
        paint.StrokeCap = cap;
        paint.IsAntialias = false;
        surface.Canvas.DrawLine(10, 10, 30, 10, paint);

        Assert.Equal(pastEnd, surface.GetPixel(8, 10).Alpha);
        Assert.Equal(pastCorner, surface.GetPixel(7, 7).Alpha);
        Assert.Equal(255, surface.GetPixel(20, 8).Alpha);
    }

    [Fact]
    public void RestoreBringsBackTheMatrixAndTheClip()
    {
        using var surface = PixelSurface.Create(20, 20);
        var canvas = surface.Canvas;
        var count = canvas.Save();
        canvas.ClipRect(RectF.FromXYWH(0, 0, 2, 2));
        canvas.Translate(10, 10);
        canvas.Save();
        // RestoreToCount(count) pops both saves, dropping the clip and the translate. The rect
        // therefore draws untranslated at 4..8, and SaveCount returns to the 0 that the first Save
        // reported.
        canvas.RestoreToCount(count);
        canvas.DrawRect(RectF.FromXYWH(4, 4, 4, 4), Paint.CreateFill(Red));

        Assert.Equal(0, canvas.SaveCount);
        Assert.Equal(Red, surface.GetPixel(5, 5));
        Assert.Equal(0, surface.GetPixel(15, 15).Alpha);
    }

    [Fact]
    public void OpaqueImageSurfaceDrawsInPlaceAndOtherImagesOnFlush()
    {
        var opaque = new PixelImage(4, 4);
        var clear = new PixelImage(4, 4);
        for (var y = 0; y < 4; y++)
            opaque.GetRowSpan(y).Fill(Blue);
        // The opaque image's surface is direct, so drawing lands in the image at once and its left
        // half turns red. The other surface draws into a separate buffer: clear is unchanged until
        // Flush copies the 2x2 region, so (1,1) becomes red while (3,3) stays empty.
        using var direct = PixelSurface.ForImage(opaque);
        var owned = PixelSurface.ForImage(clear);
        direct.Canvas.DrawRect(RectF.FromXYWH(0, 0, 2, 4), Paint.CreateFill(Red));
        owned.Canvas.DrawRect(RectF.FromXYWH(0, 0, 4, 4), Paint.CreateFill(Red));

        Assert.True(direct.IsDirect);
        Assert.Equal(Red, opaque.GetRowSpan(1)[1]);
        Assert.Equal(Blue, opaque.GetRowSpan(1)[2]);
        Assert.False(owned.IsDirect);
        Assert.Equal(0, clear.GetRowSpan(1)[1].Alpha);
        owned.Flush(RectI.FromXYWH(0, 0, 2, 2));
        owned.Dispose();
        Assert.Equal(Red, clear.GetRowSpan(1)[1]);
        Assert.Equal(0, clear.GetRowSpan(3)[3].Alpha);
    }

    [Fact]
    public void PremultipliedSurfaceGivesBackTheImageColours()
    {
        var image = new PixelImage(1, 1);
        image.GetRowSpan(0)[0] = new ColorElement(200, 100, 50, 128);
        // The ranges allow for rounding in the round trip of a half-transparent colour through the
        // surface and back out via Snapshot. Alpha must come back exact.
        using var surface = PixelSurface.FromImage(image);
        var back = surface.Snapshot().GetRowReadOnlySpan(0)[0];

        Assert.Equal(128, back.Alpha);
        Assert.InRange(back.Red, 198, 202);
        Assert.InRange(back.Green, 98, 102);
        Assert.InRange(back.Blue, 48, 52);
    }

    [Theory]
    [InlineData(ShaderTileMode.Clamp, 255, 0, 255)]
    [InlineData(ShaderTileMode.Repeat, 255, 255, 0)]
    [InlineData(ShaderTileMode.Mirror, 255, 0, 255)]
    [InlineData(ShaderTileMode.Decal, 0, 0, 0)]
    public void GradientTileModeDecidesColourPastTheEnd(ShaderTileMode mode, byte alpha, byte red, byte blue)
    {
        using var surface = PixelSurface.Create(30, 2);
        surface.Canvas.DrawPaint(new Paint
        {
            Shader = Shader.CreateLinearGradient(new Vector2(0, 0), new Vector2(10, 0), new[] { Red, Blue }, default, mode),
        });
        var pixel = surface.GetPixel(10, 0);

        Assert.Equal(alpha, pixel.Alpha);
        Assert.InRange(pixel.Red, Math.Max(0, red - 20), Math.Min(255, red + 20));
        Assert.InRange(pixel.Blue, Math.Max(0, blue - 20), Math.Min(255, blue + 20));
    }

    [Theory]
    [InlineData(BlurStyle.Normal, true, true)]
    [InlineData(BlurStyle.Outer, true, false)]
    [InlineData(BlurStyle.Inner, false, true)]
    [InlineData(BlurStyle.Solid, true, true)]
    public void MaskBlurStyleKeepsItsSideOfTheEdge(BlurStyle style, bool outside, bool centre)
    {
        using var surface = PixelSurface.Create(40, 40);
        var paint = Paint.CreateFill(Red);
        // A mask blur of 2 straddles the edge at x=10. Normal and Solid reach (8,20) and keep the
        // centre, Outer keeps only the outside halo, and Inner keeps only the inside.
        paint.MaskFilter = MaskFilter.CreateBlur(style, 2);
        surface.Canvas.DrawRect(RectF.FromXYWH(10, 10, 20, 20), paint);

        Assert.Equal(outside, surface.GetPixel(8, 20).Alpha > 0);
        Assert.Equal(centre, surface.GetPixel(20, 20).Alpha > 0);
    }

    [Fact]
    public void ColorMatrixFilterMapsTheSourceColour()
    {
        // Each row of the 4x5 matrix holds output red, green, blue and alpha. Red's row is zero,
        // green takes the input red, and blue and alpha pass through, so opaque red becomes opaque
        // green.
        float[] redToGreen =
        {
            0, 0, 0, 0, 0,
            1, 0, 0, 0, 0,
            0, 0, 1, 0, 0,
            0, 0, 0, 1, 0,
        };
        using var surface = PixelSurface.Create(4, 4);
        var paint = Paint.CreateFill(Red);
        paint.ColorFilter = ColorFilter.CreateMatrix(redToGreen);
        surface.Canvas.DrawPaint(paint);

        Assert.Equal(new ColorElement(0, 255, 0), surface.GetPixel(1, 1));
    }

    [Theory]
    [InlineData(new[] { 10f }, 0f, 5, 15, 25)]
    [InlineData(new[] { 10f, 10f }, 5f, 2, 10, 20)]
    public void DashPatternAndPhasePlaceTheDashes(float[] intervals, float phase, int on, int off, int onAgain)
    {
        using var surface = PixelSurface.Create(40, 10);
        var paint = Paint.CreateStroke(Red, 4);
        paint.PathEffect = PathEffect.CreateDash(intervals, phase);
        surface.Canvas.DrawLine(0, 5, 40, 5, paint);

        Assert.Equal(255, surface.GetPixel(on, 5).Alpha);
        Assert.Equal(0, surface.GetPixel(off, 5).Alpha);
        Assert.Equal(255, surface.GetPixel(onAgain, 5).Alpha);
    }

    [Theory]
    [InlineData("m10 10 20 0 0 20z", "M10,10 L30,10 L30,30Z")]
    [InlineData("M0,0 L1-2.5 .5.5", "M0,0 L1,-2.5 L0.5,0.5")]
    [InlineData("M0 0 1e1 0 h5 v-5", "M0,0 L10,0 L15,0 L15,-5")]
    [InlineData("M0 0 Q10 0 10 10 T20 20", "M0,0 Q10,0 10,10 Q10,20 20,20")]
    [InlineData("M0 0 C0 10 10 10 10 0 S20 -10 20 0", "M0,0 C0,10 10,10 10,0 C10,-10 20,-10 20,0")]
    public void SvgPathDataReadsTheCompactForms(string data, string written)
    {
        Assert.Equal(written, SvgPathData.Write(SvgPathData.Parse(data)));
    }

    [Theory]
    [InlineData("L1 1")]
    [InlineData("M0 0 Z 5 5")]
    [InlineData("M0 0 L1")]
    [InlineData("M0 0 A5 5 0 2 0 5 5")]
    [InlineData("M0 0 X1 1")]
    public void SvgPathDataRejectsMalformedData(string data)
    {
        Assert.False(SvgPathData.TryParse(data, out var path));
        Assert.True(path.IsEmpty);
    }

    [Fact]
    public void PathMeasureCountsTheClosingEdgeAndClampsDistances()
    {
        // The rect contributes 40 because the closing edge is counted. The open contour adds 5,
        // for 45 in total. Distances clamp, so -5 gives the first point and 100 gives the end of
        // the last contour.
        var measure = new PathMeasure(new VectorPath().AddRect(RectF.FromXYWH(0, 0, 10, 10))
            .MoveTo(20, 0).LineTo(20, 5));

        Assert.Equal(2, measure.ContourCount);
        Assert.Equal(40f, measure.GetContourLength(0), 3);
        Assert.Equal(45f, measure.TotalLength, 3);
        Assert.Equal(new Vector2(0, 0), measure.GetPosition(-5));
        Assert.Equal(new Vector2(20, 5), measure.GetPosition(100));
    }

    [Theory]
    [InlineData("Intersect", 0, 255, 0)]
    [InlineData("Union", 255, 255, 255)]
    [InlineData("Subtract", 255, 0, 0)]
    [InlineData("Xor", 255, 0, 255)]
    public void AlphaMaskOperationsCombineCoverage(string operation, byte onlyFirst, byte both, byte onlySecond)
    {
        var first = AlphaMask.Opaque(RectI.FromXYWH(0, 0, 4, 2));
        var second = AlphaMask.Opaque(RectI.FromXYWH(2, 0, 4, 2));
        // The masks cover x 0..4 and 2..6 and overlap at 2..4. Columns 1, 3 and 5 sample
        // only-first, both and only-second.
        var result = operation switch
        {
            "Intersect" => first.Intersect(second),
            "Union" => first.Union(second),
            "Subtract" => first.Subtract(second),
            _ => first.Xor(second),
        };

        Assert.Equal(onlyFirst, result.GetAlpha(1, 1));
        Assert.Equal(both, result.GetAlpha(3, 1));
        Assert.Equal(onlySecond, result.GetAlpha(5, 1));
    }

    [Fact]
    public void ReplayKeepsRecordedDepthsInsideItsBlockAndSkipsAnOpenLayer()
    {
        // RestoreToCount(0) undoes the recorded translate, so the red rect is recorded
        // untranslated. On replay it follows the canvas's own translate of 5 to (5..9). The blue
        // rect sits in a layer that is never restored and does not appear, and the canvas keeps
        // its own save depth of 1.
        var recorder = new RecordingSink(RectF.FromXYWH(0, 0, 20, 20));
        recorder.Save();
        recorder.Translate(100, 100);
        recorder.RestoreToCount(0);
        recorder.DrawRect(RectF.FromXYWH(0, 0, 4, 4), Paint.CreateFill(Red));
        recorder.SaveLayer();
        recorder.DrawRect(RectF.FromXYWH(10, 0, 4, 4), Paint.CreateFill(Blue));
        var drawing = recorder.Finish();
        using var surface = PixelSurface.Create(30, 30);
        var canvas = surface.Canvas;
        canvas.Save();
        canvas.Translate(5, 5);
        drawing.Replay(canvas);

        Assert.Equal(1, canvas.SaveCount);
        Assert.Equal(Red, surface.GetPixel(6, 6));
        Assert.Equal(0, surface.GetPixel(16, 6).Alpha);
    }

    [Fact]
    public void UnionWithPointsGrowsALineAndStartsFromEmpty()
    {
        // Level ends give a box with no height; the control points must still widen it.
        var box = RectF.FromCorners(new Vector2(60, 50), new Vector2(640, 50))
            .Union(new Vector2(-160, 50)).Union(new Vector2(860, 50));

        Assert.Equal(new RectF(-160, 50, 860, 50), box);
        // A union of Empty with a point gives a zero-size rect at that point, so Empty adds no
        // area to the bounds.
        Assert.Equal(new RectF(3, 4, 3, 4), RectF.Empty.Union(new Vector2(3, 4)));
    }
}
