/*
 * Tests the graph view. A VisualizationGraph becomes a GraphRenderModel, which GraphViewSurface
 * draws into a PixelImage. Find scans every pixel and returns the bounding box and count of pixels
 * matching a colour or test. Position, size, zoom and pan are checked through the theme's node
 * body colour, with small tolerances for anti-aliased edges. Each surface is resized, may have its
 * banner turned off, and is fitted to content before rendering; zooming and pointer drags then
 * change that same view.
 */
using Solverex.CoreEngine.Interop.Visualization;
using Solverex.DvkView.Rendering;
using Solverex.DvkView.Viewing;
using Solverex.Multimedia.Image;
using Solverex.Multimedia.Types;

namespace Solverex.Tests.DvkView;

public class GraphViewTests
{
    /// <summary>
    /// Add's two-line content "a\nb" becomes two input pins, titled a and b.
    /// </summary>
    private static readonly VisualizationGraphNode Add = new() { Title = "Add", Content = "a\nb", Position = new(0, 0), Size = new(200, 120) };
    private static readonly VisualizationGraphNode Show = new() { Title = "Show", Content = "value", Position = new(400, 40), Size = new(200, 100) };
    /// <summary>
    /// As a grouping node, Group keeps its content as an annotation, gets no input pins, and counts
    /// as unresolved.
    /// </summary>
    private static readonly VisualizationGraphNode Group = new() { Title = "Group", Content = "loose ends", Position = new(100, 200), Size = new(240, 100), GroupingNode = true };

    /// <summary>
    /// The second connection has no target; it is dropped from the wires rather than counted as
    /// dangling.
    /// </summary>
    private static GraphRenderModel Sample() => GraphRenderModel.FromVisualization(new VisualizationGraph
    {
        Nodes = [Add, Show, Group],
        Connections = [new() { From = Add, To = Show }, new() { From = Show }],
    }, "Sum");

    /// <summary>The box around every pixel of this colour, and how many there are.</summary>
    private static (int Left, int Top, int Right, int Bottom, int Count) Find(PixelImage image, ColorElement colour) => Find(image, pixel => pixel == colour);

    private static (int Left, int Top, int Right, int Bottom, int Count) Find(PixelImage image, Func<ColorElement, bool> match)
    {
        (int left, int top, int right, int bottom, int count) = (int.MaxValue, int.MaxValue, -1, -1, 0);
        for (var y = 0; y < image.Rows; y++)
        {
            var row = image.GetRowReadOnlySpan(y);
            for (var x = 0; x < image.Columns; x++)
                if (match(row[x]))
                    (left, top, right, bottom, count) = (Math.Min(left, x), Math.Min(top, y), Math.Max(right, x), Math.Max(bottom, y), count + 1);
        }
        return (left, top, right, bottom, count);
    }

    [Fact]
    public void GraphFromVisualizationRendersFitsZoomsAndPans()
    {
        using var surface = new GraphViewSurface(Sample(), GraphTheme.Light);
        surface.Resize(400, 300);
        surface.ShowBanner = false;
        surface.FitToContent();
        var image = surface.Render();
        Assert.Equal((400, 300), (image.Columns, image.Rows));
        // The bottom row is still background, so the fitted bodies stop short of it.
        Assert.Equal(GraphTheme.Light.Background, image.GetRowReadOnlySpan(299)[1]);
        // The node bodies span 600 × 300 graph units, fitted with a 24-pixel margin: zoom 352 / 600.
        var fitted = Find(image, GraphTheme.Light.NodeBody);
        // Width binds: 352 / 600 ≈ 0.587, against 252 / 300 = 0.84 for height. So the bodies run
        // from about x 24 to x 376, and at 176 rows high they are centred to end near row 238.
        Assert.InRange(fitted.Left, 23, 27);
        Assert.InRange(fitted.Right, 372, 376);
        Assert.InRange(fitted.Bottom, 234, 239);

        // Halving the zoom shrinks the 352-pixel width to about 176. Left plus right staying near
        // 400 shows the zoom keeps the view centre at x 200.
        surface.ZoomBy(0.5f);
        // Render redraws into the same image instance, so image now holds the zoomed view.
        Assert.Same(image, surface.Render());
        var zoomed = Find(image, GraphTheme.Light.NodeBody);
        Assert.InRange(zoomed.Right - zoomed.Left, 172, 178);
        Assert.InRange(zoomed.Left + zoomed.Right, 396, 404);

        surface.PointerDown(10, 10, PointerButton.Primary);
        surface.PointerMove(40, 30);
        surface.PointerUp(60, 30, PointerButton.Primary);
        surface.PointerMove(90, 90);
        var panned = Find(surface.Render(), GraphTheme.Light.NodeBody);
        // The primary-button drag from (10, 10) to (60, 30) pans by (50, 20). The move to (90, 90)
        // after release does not pan, and the equal count shows nothing was clipped.
        Assert.Equal((zoomed.Left + 50, zoomed.Top + 20, zoomed.Count), (panned.Left, panned.Top, panned.Count));
    }

    [Fact]
    public void BannerTakesTheTopAndTheGraphFitsBelowIt()
    {
        using var surface = new GraphViewSurface(Sample(), GraphTheme.Dark);
        surface.Resize(500, 400);
        surface.FitToContent();
        var image = surface.Render();
        // Row 70 lies inside the 76-row banner. The bodies' top sits at 76 + (324 − 226) / 2 =
        // 125, so their bottom falls near row 351.
        Assert.All(image.GetRowReadOnlySpan(70).ToArray(), pixel => Assert.Equal(GraphTheme.Dark.Banner, pixel));
        // Zoom 452 / 600 makes the graph 226 high, centred in the 324 rows below the 76-row banner.
        Assert.InRange(Find(image, GraphTheme.Dark.NodeBody).Bottom, 346, 351);
    }

    [Fact]
    public void FromVisualizationNumbersNodesMakesPinsAndDropsOpenEnds()
    {
        var model = Sample();
        // Node ids follow list order, starting at 0.
        Assert.Equal([0, 1, 2], model.Nodes.Select(node => node.Id));
        Assert.Equal(["a", "b"], model.Nodes[0].Inputs.Select(pin => pin.Title));
        var group = model.Nodes[2];
        Assert.Equal((NodeCondition.Unresolved, "loose ends", 0), (group.Condition, group.Annotation, group.Inputs.Count));
        Assert.Equal(1, model.UnresolvedCount);
        // The Add-to-Show connection is the one wire left, and it joins node 0 to node 1.
        Assert.Equal(new WireRender(0, 0, 1, 0), Assert.Single(model.Wires));
        Assert.Equal(0, model.DanglingWireCount);

        // A wire to a node the graph does not hold is an error, not a dangling wire.
        var stranger = new VisualizationGraphNode();
        Assert.Throws<KeyNotFoundException>(() => GraphRenderModel.FromVisualization(
            new VisualizationGraph { Nodes = [Add], Connections = [new() { From = Add, To = stranger }] }, "Broken"));
    }

    [Theory]
    [InlineData(GraphFlow.LeftToRight, 1, 0)]
    [InlineData(GraphFlow.RightToLeft, -1, 0)]
    [InlineData(GraphFlow.TopToBottom, 0, 1)]
    public void DanglingWireHangsOutOfItsNodeTheWayTheGraphFlows(GraphFlow flow, int across, int down)
    {
        // ToNodeId 7 names no node in the model, so the model counts the wire as dangling and the
        // surface draws it as a stub in the Danger colour.
        var model = new GraphRenderModel
        {
            Name = "Stub",
            Flow = flow,
            Nodes = [new NodeRender { Id = 0, Title = "Source", Position = new Vector2D(0, 0), Size = new Vector2D(200, 100), Outputs = [new PinRender { Title = "out" }] }],
            Wires = [new WireRender(0, 0, -1, 0) { ToNodeId = 7 }],
        };
        Assert.Equal(1, model.DanglingWireCount);
        using var surface = new GraphViewSurface(model, GraphTheme.Dark);
        surface.Resize(800, 800);
        surface.ShowBanner = false;
        surface.FitToContent();
        var image = surface.Render();
        var node = Find(image, GraphTheme.Dark.NodeBody);
        var stub = Find(image, GraphTheme.Dark.Danger);
        Assert.True(stub.Count > 0);
        // The stub and its "#7 not here" plate lie wholly past the node's edge on the output side.
        Assert.True(across == 0 || (across > 0 ? stub.Left > node.Right - 4 : stub.Right < node.Left + 4));
        Assert.True(down == 0 || stub.Top > node.Bottom - 4);
    }

    [Theory]
    [InlineData(false, true)]
    [InlineData(true, false)]
    public void LiteralShowsOnlyOnAnUnconnectedInput(bool connected, bool shown)
    {
        // The input carries the literal "2.5", which is drawn only while the pin is unconnected;
        // the test detects it by its greenish pixels.
        var model = new GraphRenderModel
        {
            Name = "Literal",
            Nodes = [new NodeRender { Id = 0, Title = "Scale", Position = new Vector2D(0, 0), Size = new Vector2D(260, 100), Inputs = [new PinRender { Title = "by", Literal = "2.5", TypeName = "Float", IsConnected = connected }] }],
            Wires = [],
        };
        using var surface = new GraphViewSurface(model, GraphTheme.Light);
        surface.Resize(400, 300);
        surface.ShowBanner = false;
        surface.FitToContent();
        // The literal's green, over the white body, at least half covered.
        Assert.Equal(shown, Find(surface.Render(), pixel => pixel.Green - pixel.Red > 40 && pixel.Green > pixel.Blue).Count > 0);
    }
}
