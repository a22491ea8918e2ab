/*
 * Runs the viewer program in MauiHost.Host against a local catalog server. It drives the program
 * with text commands (click, touch, theme, shot) and reads back results from the accessibility
 * tree and from the host's frame. Reads of the view and of the frame are wrapped in
 * host.Ui.Invoke. The constructor waits until Calculator is listed and then lets the host settle,
 * so every test starts from a loaded catalog. Dispose stops the host before the server.
 */
using System.Net;
using Solverex.Base.Network;
using Solverex.Graphics.ShadowGUI;
using Solverex.Multimedia.Image;
using SolverexViewer.UI;

namespace Solverex.Tests.ViewerMaui;

/// <summary>The program from MauiProgram.CreateMauiApp(), run by the stand-in platform against the stand-in catalog.</summary>
[Collection("Catalog")]
public sealed class ProgramTests : IDisposable
{
    private readonly HttpListener server;
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    private readonly MauiHost.Host host;

    public ProgramTests()
    {
        var prefix = $"http://127.0.0.1:{NetworkHelper.FindAvailablePort()}/";
        server = CatalogServer.Program.Start(prefix);
        Environment.SetEnvironmentVariable(AppStore.CatalogUrlVariable, prefix + "catalog.json");
        host = MauiHost.Host.Start(directory);
        Until(() => Find("Calculator") is not null);
        host.Settle();
    }

    public void Dispose()
    {
        host.Dispose();
        server.Close();
        Environment.SetEnvironmentVariable(AppStore.CatalogUrlVariable, null);
        Directory.Delete(directory, true);
    }

    [Fact]
    public void TheProgramShowsTheCatalog()
    {
        var file = Path.Combine(directory, "catalog.png");
        host.Execute("shot " + file);
        var shot = PixelImage.LoadFromFileBuffer(File.ReadAllBytes(file));
        // More than 10 distinct colours across the whole shot means a full page was drawn, not a
        // blank or single-colour surface.
        var colours = Enumerable.Range(0, shot.Rows).SelectMany(y => shot.GetRowReadOnlySpan(y).ToArray()).Distinct().Count();
        Assert.True(colours > 10, $"{colours} colours");
        Assert.NotNull(Find("View app"));
    }

    [Fact]
    public void AClickReachesTheViewer()
    {
        Click("Downloads");
        Assert.NotNull(Find("Your library"));
    }

    [Fact]
    public void TheFrameClockStopsWhenNothingAnimates()
    {
        // Once settled, the clock is stopped. A click must draw at least one frame and then let
        // the clock stop again.
        Assert.False(host.Surface.ClockRunning);
        var frames = host.Surface.Frames;
        Click("More");
        Assert.True(host.Surface.Frames > frames);
        Assert.False(host.Surface.ClockRunning);
    }

    [Fact]
    public void TheThemeFollowsTheSystemUnderSystem()
    {
        host.Execute("theme dark");
        Assert.True(Dark());
        host.Execute("theme light");
        Assert.False(Dark());

        Click("More");
        Click("Settings");
        // Clicking moves the preference from System to Light, so a later system switch to dark
        // must leave the screen light.
        Click("Theme: System");
        Assert.NotNull(Find("Theme: Light"));
        host.Execute("theme dark");
        Assert.False(Dark());
    }

    [Fact]
    public void TwoContactsMovingApartZoomTheGraphIn()
    {
        Click("View app");
        Click("Download");
        Until(() => Find("View graph") is not null);
        Click("View graph");
        var before = NodeBodyPixels();

        // Contacts 1 and 2 start 40 apart at 714 and 754 and end 80 apart at 694 and 774, a spread
        // that must raise the white pixel count by more than half.
        foreach (var line in new[] { "touch down 1 714 465", "touch down 2 754 465", "touch move 1 694 465", "touch move 2 774 465", "touch up 1 694 465", "touch up 2 774 465" })
            host.Execute(line);

        var after = NodeBodyPixels();
        Assert.True(after > before * 3 / 2, $"{before} white pixels, then {after}");
    }

    /// <summary>The white of the node boxes' bodies, in the graph's place between the pager and the zoom buttons.</summary>
    private int NodeBodyPixels()
    {
        var next = Find("Next")!.Bounds;
        // The rectangle spans from the left of Previous to the right of Next, and from the bottom
        // of Next down to the top of Fit graph.
        var (left, top, right, bottom) = ((int)Find("Previous")!.Bounds.Left, (int)next.Bottom, (int)next.Right, (int)Find("Fit graph")!.Bounds.Top);
        // Counts only pure white pixels, read from the host's frame.
        return host.Ui.Invoke(() => Enumerable.Range(top, bottom - top)
            .Sum(y => host.Surface.Frame!.GetRowReadOnlySpan(y)[left..right].ToArray().Count(c => c is { Red: 255, Green: 255, Blue: 255 })));
    }

    /// <summary>The navigation panel, whose colour the screen takes from the theme when it builds.</summary>
    private bool Dark() => host.Ui.Invoke(() => host.Surface.Frame!.GetRowReadOnlySpan(400)[100] is { Red: < 128, Green: < 128, Blue: < 128 });

    /// <summary>
    /// Returns null until the view has an application, then searches every accessibility node for
    /// an exact name match.
    /// </summary>
    private AccessibleNode? Find(string name) => host.Ui.Invoke(() => host.View.Application is null ? null :
        Accessibility.Describe(host.View.Application).SelectMany(n => n.SelfAndDescendants()).FirstOrDefault(n => n.Name == name));

    private void Click(string name)
    {
        var bounds = Find(name)!.Bounds;
        // Invariant formatting keeps the coordinates in the form the click command reads, whatever
        // the current culture.
        host.Execute(FormattableString.Invariant($"click {bounds.Center.X} {bounds.Center.Y}"));
    }

    private static void Until(Func<bool> condition)
    {
        // Polls every 20 ms for up to 10 seconds; unlike Viewer.Until, it runs no frames itself.
        for (var until = DateTime.UtcNow.AddSeconds(10); !condition(); Thread.Sleep(20))
            Assert.True(DateTime.UtcNow < until, "timed out");
    }
}
