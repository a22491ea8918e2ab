/*
 * Runs the Viewer screen against a local catalog server started on a free loopback port. The
 * catalog URL is passed through an environment variable, which Dispose clears again along with the
 * temporary download directory. The Catalog collection keeps this class from running alongside
 * ProgramTests, which sets the same variable. The nested Viewer hosts ViewerScreen in a
 * ShadowApplication and drives it by posting pointer, key and text events, one frame per step.
 * Until keeps running frames until background work shows on screen. GuiAdapterTests separately
 * builds a GUIApplication whose button is placed in a grid.
 */
using System.Net;
using System.Numerics;
using Solverex.Base.Network;
using Solverex.Graphics.ShadowGUI;
using SolverexViewer.UI;

namespace Solverex.Tests.Viewer;

/// <summary>The Viewer's jobs against the stand-in catalog server, driven as the host drives the screen.</summary>
[Collection("Catalog")]
public sealed class ViewerTests : IDisposable
{
    private readonly HttpListener server;
    private readonly string directory = Directory.CreateTempSubdirectory().FullName;
    /// <summary>
    /// This client does not follow redirects itself.
    /// </summary>
    private readonly HttpClient http = new(new HttpClientHandler { AllowAutoRedirect = false });

    public ViewerTests()
    {
        var prefix = $"http://127.0.0.1:{NetworkHelper.FindAvailablePort()}/";
        server = CatalogServer.Program.Start(prefix);
        // The variable is set before any AppStore is created in a test, so every store built here
        // reads this server's catalog.
        Environment.SetEnvironmentVariable(AppStore.CatalogUrlVariable, prefix + "catalog.json");
    }

    public void Dispose()
    {
        server.Close();
        Environment.SetEnvironmentVariable(AppStore.CatalogUrlVariable, null);
        Directory.Delete(directory, true);
    }

    [Fact]
    public void TheCatalogListsThisPlatformsAppsAndSearchFiltersThem()
    {
        // The default platform is windows, so Calculator is listed and Counter is not; the android
        // viewer at the end must list Counter.
        var viewer = new Viewer(new AppStore(http, directory));
        viewer.Until(() => viewer.Shows("Calculator"));
        Assert.False(viewer.Shows("Counter"));

        viewer.Click(viewer.Find<TextBox>());
        // "zzz" matches no app, so the list is replaced by the empty-result message.
        viewer.Type("zzz");
        viewer.Until(() => viewer.Shows("No matching apps."));
        Assert.False(viewer.Shows("Calculator"));

        var android = new Viewer(new AppStore(http, directory), "android");
        android.Until(() => android.Shows("Counter"));
    }

    [Fact]
    public void DownloadRunComputeViewTheGraphAndRemove()
    {
        var store = new AppStore(http, directory);
        var viewer = new Viewer(store);
        viewer.Click("View app");
        viewer.Click("Download");
        viewer.Until(() => viewer.Shows("Calculator is ready offline"));
        Assert.Single(store.Installed());

        viewer.Click("Run");
        // Pressing 1, 2, +, 3, = computes 12 + 3, which is why the test waits for 15.
        foreach (var key in new[] { "1", "2", "+", "3", "=" }) viewer.Click(key);
        viewer.Until(() => viewer.Shows("15"));
        viewer.Key(ShadowKey.D2);
        viewer.Click("C");
        // The display label is found by its text, either "0" or "15", and the wait ends once C has
        // brought it to "0".
        viewer.Until(() => viewer.Find<Label>(l => l.Text is "0" or "15").Text == "0");

        viewer.Click("‹ Back");
        viewer.Click("View graph");
        var graph = viewer.Find<GraphWidget>();
        viewer.Frame();
        // Samples one pixel column down the middle of the graph, skipping 2 pixels at the top and
        // bottom edges, and counts the distinct colours. More than 2 means something was drawn
        // besides the background.
        var pixels = Enumerable.Range((int)graph.SurfaceBounds.Top + 2, (int)graph.SurfaceBounds.Height - 4)
            .Select(y => viewer.App.Framebuffer.GetRowReadOnlySpan(y)[(int)graph.SurfaceBounds.Center.X]).Distinct().Count();
        Assert.True(pixels > 2, "the graph draws more than its background");
        Assert.True(viewer.Shows("calculate"));

        viewer.Click("‹ Back");
        viewer.Click("Remove download");
        viewer.Click("Remove");
        Assert.Empty(store.Installed());
        Assert.True(viewer.Shows("Download an app from the catalog to use it here without a connection."));
    }

    [Fact]
    public async Task DownloadReportsProgressAndAWrongHashOrACancelInstallsNothing()
    {
        var store = new AppStore(http, directory);
        // GetCatalog returns the catalog together with a FromCache flag; only the calculator entry
        // is used here.
        var calculator = (await store.GetCatalog(CancellationToken.None)).Catalog.Apps.Single(a => a.Id == "calculator");

        var reports = new List<double>();
        // The progress reports must begin at 0 and end at 1.
        var installed = await store.Download(calculator, new Progress(reports.Add), CancellationToken.None);
        Assert.Equal(0, reports[0]);
        Assert.Equal(1, reports[^1]);
        Assert.True(File.Exists(Path.Combine(installed.Directory, "Calculator.dll")));
        store.Remove(installed);

        // The forged entry copies the real one except for its Sha256, so the downloaded package
        // fails the check and InvalidDataException is expected.
        var forged = new CatalogApp { Id = calculator.Id, Name = calculator.Name, Package = calculator.Package, Sha256 = new string('0', 64) };
        await Assert.ThrowsAsync<InvalidDataException>(() => store.Download(forged, new Progress(_ => { }), CancellationToken.None));
        // The token is already cancelled before the download starts.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.Download(calculator, new Progress(_ => { }), new CancellationToken(true)));
        Assert.Empty(store.Installed());
        // After both failures, nothing is installed and the .partial folder under the download
        // directory is left empty.
        Assert.Empty(Directory.GetFileSystemEntries(Path.Combine(directory, ".partial")));
    }

    [Fact]
    public async Task TheSavedCatalogAnswersOfflineAndNothingAnswersWithoutOne()
    {
        var store = new AppStore(http, directory);
        // The first fetch comes from the server; once the server is closed, the same store must
        // answer from the copy it saved, which holds 2 apps.
        Assert.False((await store.GetCatalog(CancellationToken.None)).FromCache);
        server.Close();

        var offline = await store.GetCatalog(CancellationToken.None);
        Assert.True(offline.FromCache);
        Assert.Equal(2, offline.Catalog.Apps.Count);
        // A store over a fresh directory has no saved copy, so the request error comes through.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => new AppStore(http, Path.Combine(directory, "empty")).GetCatalog(CancellationToken.None));
        // A cancelled token throws even though a saved catalog exists.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => store.GetCatalog(new CancellationToken(true)));
    }

    [Fact]
    public async Task ARedirectIsAFailure()
    {
        // Answer replies 302 Found with a Location header to every request, and AppStore must
        // treat that as an HttpRequestException.
        var redirecting = new HttpClient(new Answer(HttpStatusCode.Found));
        await Assert.ThrowsAsync<HttpRequestException>(() => new AppStore(redirecting, directory).GetCatalog(CancellationToken.None));
    }

    [Fact]
    public void TheThemeCyclesAndBackWalksUpThePages()
    {
        var viewer = new Viewer(new AppStore(http, directory));
        viewer.Click("More");
        viewer.Click("Settings");
        // Each click on the "Theme: X" button moves the choice one step along System, Light, Dark
        // and back to System, and the setter passed to ViewerScreen records the new value.
        foreach (var (from, to) in new[] { ("System", "Light"), ("Light", "Dark"), ("Dark", "System") })
        {
            viewer.Click("Theme: " + from);
            Assert.Equal(to, viewer.Theme);
        }

        // Backspace walks back one page at a time, from Settings to Preferences and then to
        // Discover; on the top page it asks the app to exit.
        viewer.Key(ShadowKey.Backspace);
        Assert.True(viewer.Shows("Preferences"));
        viewer.Key(ShadowKey.Backspace);
        Assert.True(viewer.Shows("Discover"));
        Assert.False(viewer.App.ExitRequested);
        viewer.Key(ShadowKey.Backspace);
        Assert.True(viewer.App.ExitRequested);
    }

    /// <summary>
    /// Calls the delegate directly on the reporting thread, so every report is already in the list
    /// when Download returns.
    /// </summary>
    private sealed class Progress(Action<double> report) : IProgress<double>
    {
        public void Report(double value) => report(value);
    }

    private sealed class Answer(HttpStatusCode status) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken token) =>
            Task.FromResult(new HttpResponseMessage(status) { Headers = { Location = new Uri("https://elsewhere.example/") } });
    }

    /// <summary>The Viewer's screen in a ShadowApplication tall enough to show every page whole.</summary>
    private sealed class Viewer
    {
        public ShadowApplication App { get; }
        public string Theme { get; private set; } = "System";
        private readonly ViewerScreen screen;

        public Viewer(AppStore store, string platform = "windows")
        {
            App = new ShadowApplication(1000, 2400, ViewerTheme.Create(false)) { ContinueOnFailure = false };
            // The theme getter and setter are handed to the screen so the test can read the theme
            // it chose; the other callback does nothing.
            screen = new ViewerScreen(store, platform, _ => { }, () => Theme, value => Theme = value);
            App.Show(screen);
            Frame();
        }

        public void Frame() => App.RunFrame(1 / 60f);

        public T Find<T>(Func<T, bool>? match = null) where T : Widget
        {
            // Waits through Until for a match, then returns the first match in tree order.
            Until(() => screen.Root!.SelfAndDescendants().OfType<T>().Any(w => match?.Invoke(w) ?? true));
            return screen.Root!.SelfAndDescendants().OfType<T>().First(w => match?.Invoke(w) ?? true);
        }

        /// <summary>
        /// Only visible widgets count: labels match when they contain the text, buttons only when
        /// their text is exactly equal.
        /// </summary>
        public bool Shows(string text) => screen.Root!.SelfAndDescendants().Any(w => w.Visible && (w is Label label && label.Text.Contains(text, StringComparison.Ordinal) || w is Button button && button.Text == text));

        public void Until(Func<bool> condition)
        {
            // The deadline is 30 seconds. Each pass sleeps 5 ms and then runs a frame, so results
            // from background work reach the widgets.
            var deadline = DateTime.UtcNow.AddSeconds(30);
            while (!condition())
            {
                Assert.True(DateTime.UtcNow < deadline, "The screen did not get there in time.");
                Thread.Sleep(5);
                Frame();
            }
        }

        /// <summary>
        /// Only enabled buttons match, so a click waits until its button becomes enabled.
        /// </summary>
        public void Click(string text) => Click(Find<Button>(b => b.Text == text && b.IsEffectivelyEnabled));

        public void Click(Widget widget)
        {
            var at = widget.SurfaceBounds.Center;
            // A frame runs after each event, so the press and the release are handled in separate
            // frames.
            foreach (var e in new InputEvent[] { new InputEvent.PointerMoved(at), new InputEvent.PointerPressed(at, PointerButton.Left), new InputEvent.PointerReleased(at, PointerButton.Left) })
            {
                App.PostEvent(e);
                Frame();
            }
        }

        public void Key(ShadowKey key)
        {
            App.PostEvent(new InputEvent.KeyPressed(key, KeyModifiers.None));
            App.PostEvent(new InputEvent.KeyReleased(key, KeyModifiers.None));
            Frame();
        }

        public void Type(string text)
        {
            App.PostEvent(new InputEvent.TextEntered(text));
            Frame();
        }
    }
}

/// <summary>A catalog app's screen as the Run page builds it.</summary>
public sealed class GuiAdapterTests
{
    /// <summary>
    /// Build makes a two-column grid with the buttons "one" and "wide" and calls PlaceInGrid(1, 0,
    /// 1, 2) before End; Clicked records each intent it receives.
    /// </summary>
    private sealed class Placed : Solverex.GUIApplication.GUIApplication
    {
        public readonly List<string> Pressed = [];
        protected override void Build() { BeginGrid(2); AddButton("one"); AddButton("wide"); PlaceInGrid(1, 0, 1, 2); End(); }
        protected override void Clicked(string intent) => Pressed.Add(intent);
    }

    [Fact]
    public void AButtonPlacedInAGridCanBePressed()
    {
        var app = new Placed();
        // RunEntry runs before the adapter builds the screen, and any error the adapter reports is
        // rethrown, failing the test.
        app.RunEntry();
        var ui = new Solverex.Tests.ShadowGUI.Headless(_ => new GuiAdapter(app, error => throw error).Build(), 460, 560);

        var wide = ui.Find<Button>(b => b.Text == "wide");
        ui.Click(wide);

        // A height above 0 shows that the placed button was given room, and the click reached the
        // button's intent.
        Assert.True(wide.SurfaceBounds.Height > 0);
        Assert.Equal(["wide"], app.Pressed);
    }
}
