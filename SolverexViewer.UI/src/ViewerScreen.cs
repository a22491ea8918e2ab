/*
 * Drives a single-screen viewer whose visible page is chosen by the string field page and rebuilt
 * from scratch by Build after each Navigate or Rebuild. The catalog comes from the store through
 * Refresh, and downloads and removals go through the same store. Run hands an installed app to
 * CompiledApp and a GuiAdapter, whose canvas fills the Run page. Refresh and Download share the
 * busy flag and the operation token source, so a second one started while another is in flight
 * returns at once, and both post their results back through App.Post before rebuilding. While an
 * app runs, Update and OnShortcut forward keys and text to it and act on its close and rebuild
 * requests.
 */
using System.Linq;
using Solverex.DvkView.Rendering;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text;
using Solverex.Graphics.ShadowGUI;

namespace SolverexViewer.UI;

public sealed class ViewerScreen : Screen
{
    /// <summary>
    /// Callbacks supplied by the host, so this screen can open links and read or change the theme
    /// without knowing how the platform does it; platform is matched against each catalog app's
    /// Platforms list.
    /// </summary>
    private readonly AppStore store; private readonly string platform; private readonly Action<string> openUrl; private readonly Action<string> setTheme; private readonly Func<string> getTheme;
    /// <summary>
    /// Shared page state read by Build: running and adapter are set only while an app runs,
    /// operation exists only while a refresh or download is in flight, and detailsOrigin records
    /// which list page Back returns to from Details.
    /// </summary>
    private Catalog? catalog; private bool offline, busy, started; private string page = "Catalog", status = "", query = ""; private CatalogApp? selected; private CancellationTokenSource? operation; private GraphWidget? graph; private int graphIndex; private Solverex.GUIApplication.GUIApplication? running; private GuiAdapter? adapter; private bool animates; private StackPanel? results; private Label? statusLabel; private string detailsOrigin = "Catalog";
    /// <summary>
    /// Shown unchanged on the Privacy page.
    /// </summary>
    public const string PrivacyText = "Your downloads stay on your device.\n\nSolverex Viewer requires no account and includes no advertising or analytics. It contacts catalog.example to retrieve the catalog and the apps you choose to download. Hosting providers receive ordinary request information, including your IP address, and may retain access logs.\n\nApps, their graphs, the last catalog and your appearance preference are stored locally. Remove apps in Downloads. Uninstalling clears the app’s local data. Android backup is disabled.\n\nDownloaded apps execute code on your device with the Viewer’s permissions. They are not isolated in a separate sandbox. Only the official catalog is supported; each app’s description should disclose its own network or data use. The Calculator example does not access the network or collect personal data.\n\nExternal links open in your browser and are subject to the destination’s privacy policy.\n\nLast updated: 28 September 2026.";
    public ViewerScreen(AppStore store, string platform, Action<string> openUrl, Func<string> getTheme, Action<string> setTheme) { this.store = store; this.platform = platform; this.openUrl = openUrl; this.getTheme = getTheme; this.setTheme = setTheme; Title = "Solverex™ Viewer"; }
    /// <summary>
    /// The started flag makes the event subscriptions and the first catalog refresh happen once,
    /// even if the screen is entered again.
    /// </summary>
    public override void OnEnter() { if (!started) { started = true; App.SafeAreaChanged += ApplySafeArea; App.Resized += OnResize; _ = Refresh(); } }
    private void OnResize(int width, int height) { Rebuild(); }
    /// <summary>
    /// Adjusts the existing root in place; the next Build reads SafeAreaInsets itself, so a rebuild
    /// keeps the same margin.
    /// </summary>
    private void ApplySafeArea(Thickness insets) { if (Root is not null) Root.Margin = insets; }
    /// <summary>
    /// Disposes the graph and drops the running app and adapter before switching pages, so leaving
    /// Run or Graph stops them, and clears the status so old messages don't follow onto the new
    /// page.
    /// </summary>
    public void Navigate(string destination) { graph?.Dispose(); graph = null; running = null; adapter = null; page = destination; status = ""; Rebuild(); }
    /// <summary>
    /// Details returns to detailsOrigin (Catalog or Downloads); Run, Graph and Remove return to
    /// Details when an app is selected; the four More subpages return to More; anything else falls
    /// back to Catalog.
    /// </summary>
    private void Back() => Navigate(page == "Details" ? detailsOrigin : selected is not null && page is "Run" or "Graph" or "Remove" ? "Details" : page is "Settings" or "About" or "Privacy" or "Open-source notices" ? "More" : "Catalog");
    public override bool OnShortcut(KeyStroke key, ShadowContext context)
    {
        // Backspace acts as back everywhere, and leaves the app only from Catalog.
        if (key.Key == ShadowKey.Backspace) { if (page != "Catalog") Back(); else App.Exit(); return true; }
        // Return and the arrow keys go to the running app through the adapter, Return as "Enter"
        // and the arrows under their enum names such as "Up"; returning true stops other handling
        // of the key.
        if (running is not null && adapter is not null && key.Key is ShadowKey.Return or ShadowKey.Up or ShadowKey.Down or ShadowKey.Left or ShadowKey.Right) { adapter.Invoke(() => running.ReportKey(key.Key == ShadowKey.Return ? "Enter" : key.Key.ToString())); return true; }
        return false;
    }
    protected override Widget Build(ShadowContext context)
    {
        // Layout switches on width in units rather than pixels: a 1440 px wide area at scale 2 is
        // 720 units, below 760, so the compact top-bar layout is used.
        var compact = App.SafeBounds.Width / App.DisplayScale < 760;
        var root = new DockPanel { Margin = App.SafeAreaInsets };
        var content = new DockPanel { PaddingInUnits = new(compact ? 20 : 32, 20), MaxWidthInUnits = 1040, HorizontalAlignment = Solverex.Graphics.ShadowGUI.HorizontalAlignment.Center };

        // Navigation – sidebar on desktop, top bar on mobile
        var nav = compact ? StackPanel.Horizontal(6) : StackPanel.Vertical(8);
        nav.Dock = compact ? Dock.Top : Dock.Left;
        nav.PaddingInUnits = new(14);
        if (!compact)
        {
            nav.WidthInUnits = 190;
            nav.Items.Add(new Label("SOLVEREX", TextScale.Title, FontWeight.Normal));
            nav.Items.Add(new Caption("VIEWER  /  0.1.1"));
            nav.Items.Add(new Spacer(30));
        }
        foreach (var item in new[] { "Catalog", "Downloads", "More" })
        {
            // In compact mode each button gets Weight 1 so the three share the top bar evenly;
            // only the button whose text equals page is Primary, so on subpages none is
            // highlighted.
            nav.Items.Add(new Button(item, () => Navigate(item)) { Weight = compact ? 1 : 0, MinHeightInUnits = 44, HorizontalAlignment = Solverex.Graphics.ShadowGUI.HorizontalAlignment.Stretch, Variant = page == item ? ButtonVariant.Primary : ButtonVariant.Subtle });
        }
        if (!compact) { nav.Items.Add(new Spacer()); nav.Items.Add(new Caption("ANDROID + WINDOWS")); nav.Items.Add(new Caption("Made by Cylerex")); }
        var navPanel = new Border(nav) { Dock = nav.Dock, Background = context.Theme.Colors.Surface, BorderColor = context.Theme.Colors.Border };
        if (!compact) navPanel.WidthInUnits = 190;
        root.Items.Add(navPanel);

        // Main content area
        var main = StackPanel.Vertical(6);
        main.Dock = Dock.Top;
        // Back button arrow for sub-pages
        if (page is not ("Catalog" or "Downloads" or "More"))
        {
            main.Items.Add(new Button("‹ Back", () => { Back(); }) { MinHeightInUnits = 36, WidthInUnits = 76, HorizontalAlignment = Solverex.Graphics.ShadowGUI.HorizontalAlignment.Left, Variant = ButtonVariant.Subtle });
        } 
        else if (compact)
        {
            main.Items.Add(new Caption("SOLVEREX  /  VIEWER"));
        }
        // The three top-level pages get fixed headings, Run and Details show the selected app's
        // name, and other pages use the page string itself.
        main.Items.Add(new Heading(page switch { "Catalog" => "Discover", "Downloads" => "Your library", "More" => "Preferences", "Run" or "Details" => selected?.Name ?? "App", _ => page }, TextScale.Subtitle));
        if (page == "Catalog") { main.Items.Add(new Caption("Small apps. A world of possibilities.")); }
        // The label is kept in a field so SetStatus can change its text and visibility later
        // without a full rebuild.
        statusLabel = new Label(status) { Overflow = TextOverflow.Wrap, Visible = !string.IsNullOrEmpty(status), MinHeightInUnits = 22 };
        main.Items.Add(statusLabel);

        content.Items.Add(main);
        // Wider catalog: add a marketing side panel on desktop
        if (!compact && page == "Catalog")
        {
            var side = StackPanel.Vertical(14);
            side.WidthInUnits = 220;
            side.Dock = Dock.Right;
            side.MarginInUnits = new Thickness(24,24,0,0);
            side.Items.Add(new Caption("THE SOLVEREX WAY"));
            side.Items.Add(new Label("Built visually.\nRuns locally.", TextScale.Title, FontWeight.Normal) { Overflow = TextOverflow.Wrap });
            side.Items.Add(Paragraph("Discover apps made from visual programs, then look inside to see how they work."));
            side.Items.Add(new Separator(Orientation.Horizontal));
            side.Items.Add(new Label("01   Find an app", TextScale.Title, FontWeight.Normal));
            side.Items.Add(Paragraph("Browse the official catalog."));
            side.Items.Add(new Label("02   Make it yours", TextScale.Title, FontWeight.Normal));
            side.Items.Add(Paragraph("Download once. Run it offline."));
            side.Items.Add(new Label("03   Look inside", TextScale.Title, FontWeight.Normal));
            side.Items.Add(Paragraph("Pan and zoom through its graph."));
            content.Items.Add(side);
        }
        var panel = StackPanel.Vertical(16);
        panel.PaddingInUnits = new(0, 20, 0, 12);
        switch (page)
        {
            case "Catalog":
                var search = new TextBox(query) { Placeholder = "Find your next app", HeightInUnits = 44, MaximumLength = 100, Weight = 1 };
                // Typing updates query and refills only the results panel instead of rebuilding
                // the whole screen.
                var row = StackPanel.Horizontal(8); search.TextChanged += text => { query = text; PopulateResults(); }; row.Items.Add(search);
                // The refresh button is disabled and shows an ellipsis while any refresh or
                // download is in flight.
                var refreshButton = ActionButton(busy ? "…" : "Refresh", () => _ = Refresh(), false, !busy); refreshButton.WidthInUnits = 82; row.Items.Add(refreshButton);
                // results must be assigned before PopulateResults runs, since that method returns
                // early when the panel is null.
                panel.Items.Add(row); results = StackPanel.Vertical(16); panel.Items.Add(results); PopulateResults(); break;
            case "Downloads":
                var installed = store.Installed();
                panel.Items.Add(Paragraph(installed.Count == 0 ? "Download an app from the catalog to use it here without a connection." : "Available on this device"));
                foreach (var saved in installed)
                {
                    var card = StackPanel.Vertical(12);
                    card.Items.Add(new AppArtwork { HeightInUnits = 120 });
                    card.Items.Add(new Heading(saved.App.Name, TextScale.Subtitle));
                    card.Items.Add(new Caption("v" + saved.App.Version + " · " + "Ready offline"));
                    // Setting detailsOrigin here makes Back from Details return to Downloads
                    // instead of Catalog.
                    card.Items.Add(ActionButton("Run", () => { selected = saved.App; detailsOrigin = "Downloads"; Run(saved); }));
                    card.Items.Add(ActionButton("App details", () => { selected = saved.App; detailsOrigin = "Downloads"; Navigate("Details"); }, false));
                    panel.Items.Add(new Card(card) { PaddingInUnits = new(20), CornerRadius = new(18), Flat = true, MaxWidthInUnits = 560 });
                }
                if (installed.Count == 0) panel.Items.Add(ActionButton("Browse catalog", () => Navigate("Catalog"), true));
                break;
            case "Details":
                if (selected is null) break;
                panel.Items.Add(new AppArtwork { HeightInUnits = 150 });
                panel.Items.Add(new Caption(selected.Category.ToUpperInvariant() + " / " + selected.Publisher));
                panel.Items.Add(Paragraph(selected.Description));
                // Size is shown in KB with at most one decimal, so 2560 bytes reads as 2.5 KB.
                panel.Items.Add(Paragraph($"Version {selected.Version}\n{selected.Bytes / 1024.0:0.#} KB download · Compiled runtime\nAndroid & Windows"));
                // A null result means no installed copy with both the same Id and the same Sha256,
                // so a different build of the app is offered for download again.
                var savedApp = FindSelected();
                if (savedApp is null) { panel.Items.Add(ActionButton(busy ? "Downloading…" : "Download", () => _ = Download(), true, !busy)); }
                else panel.Items.Add(ActionButton("Run", () => Run(savedApp)));
                if (savedApp is not null) panel.Items.Add(ActionButton("View graph", () => Navigate("Graph"), false));
                if (savedApp is not null) panel.Items.Add(ActionButton("Remove download", () => Navigate("Remove"), false));
                // Cancels whichever operation is in flight, since refresh and download share the
                // operation field.
                if (busy) panel.Items.Add(ActionButton("Cancel download", () => operation?.Cancel(), false));
                panel.Items.Add(Paragraph("Downloads come from the official Solverex catalog. Apps run on your device; review their descriptions before use."));
                break;
            case "Remove":
                panel.Items.Add(Paragraph($"Remove {selected?.Name} from this device? You can download it again from the catalog."));
                // The installed copy is looked up again at click time, and the page moves to
                // Downloads whether or not one was found.
                panel.Items.Add(ActionButton("Remove", () => { var toRemove = FindSelected(); if (toRemove is not null) store.Remove(toRemove); Navigate("Downloads"); }));
                panel.Items.Add(ActionButton("Keep app", Back, false));
                break;
            case "Run":
                // Run first navigates with no adapter, so this page is empty until Run rebuilds
                // after creating the adapter.
                if (adapter is null) break;
                var canvas = adapter.Build();
                // Canvas height is the usable height minus 250 units, clamped to 440..560: an
                // 800-unit window gives 550, a 600-unit window gives 350, raised to 440.
                canvas.HeightInUnits = Math.Clamp(App.SafeBounds.Height / App.DisplayScale - 250, 440, 560);
                canvas.MaxWidthInUnits = 460;
                canvas.HorizontalAlignment = Solverex.Graphics.ShadowGUI.HorizontalAlignment.Center;
                panel.Items.Add(canvas);
                break;
            case "Graph":
                // Previous and Next wrap around: with 3 graphs, Previous from index 0 gives
                // (0+3-1)%3 = 2 and Next from 2 gives 0, and each re-navigates to rebuild the
                // page. The old widget is disposed before a new one replaces it, dark mode follows
                // whether the theme name contains "Dark", and the zoom factors 0.8 and 1.25 undo
                // each other. Below 650 units of height the graph gets a fixed 320 units.
                try { var graphs = CompiledApp.Graphs(FindSelected()); if (graphs.Length == 0) { panel.Items.Add(Paragraph("No graphs in this package.")); break; } graphIndex = Math.Clamp(graphIndex, 0, graphs.Length - 1); var pager=new UniformGrid{Columns=3,HeightInUnits=50}; pager.Items.Add(ActionButton("Previous",()=>{graphIndex=(graphIndex+graphs.Length-1)%graphs.Length;Navigate("Graph");},false)); pager.Items.Add(new Caption($"{graphIndex+1} / {graphs.Length}")); pager.Items.Add(ActionButton("Next",()=>{graphIndex=(graphIndex+1)%graphs.Length;Navigate("Graph");},false)); panel.Items.Add(pager); panel.Items.Add(Paragraph(graphs[graphIndex].Name)); graph?.Dispose(); graph = new GraphWidget(graphs[graphIndex], App.Theme.Name.Contains("Dark", StringComparison.Ordinal)) { Weight = 1, MinHeightInUnits = 260 }; panel.Items.Add(graph); panel.Weight = 1; if(App.SafeBounds.Height/App.DisplayScale<650)graph.HeightInUnits=320; var controls = new UniformGrid{Columns=3,HeightInUnits=50}; controls.Items.Add(ActionButton("−",()=>graph.Zoom(.8f),false));controls.Items.Add(ActionButton("Fit graph",()=>graph.Fit(),false));controls.Items.Add(ActionButton("+",()=>graph.Zoom(1.25f),false));panel.Items.Add(controls);panel.Items.Add(new Caption("Drag to pan · Use + and − to zoom"));
                } catch (Exception error) { panel.Items.Add(Paragraph($"Cannot open this graph: {error.Message}")); }
                break;
            case "More":
                foreach (var item in new[] { "Settings", "About", "Privacy", "Open-source notices" }) panel.Items.Add(ActionButton(item, () => Navigate(item), false));
                break;
            case "Settings":
                panel.Items.Add(new Caption("APPEARANCE"));
                // Each click advances the theme System, Light, Dark and back to System; any other
                // stored value restarts at System.
                panel.Items.Add(ActionButton("Theme: " + getTheme(), () => { var next = getTheme() switch { "System" => "Light", "Light" => "Dark", _ => "System" }; setTheme(next); Rebuild(); }, false));
                panel.Items.Add(new Caption("STORAGE"));
                panel.Items.Add(Paragraph("Downloaded apps remain on this device until you remove them."));
                panel.Items.Add(ActionButton("Manage downloads", () => Navigate("Downloads"), false));
                panel.Items.Add(new Caption("CATALOG")); panel.Items.Add(Paragraph("catalog.example"));
                panel.Items.Add(ActionButton("Refresh catalog", () => _ = Refresh(), false, !busy));
                break;
            case "About":
                panel.Items.Add(new Heading("Solverex™ Viewer", TextScale.Subtitle)); panel.Items.Add(new Caption("Version 0.1.1")); panel.Items.Add(Paragraph("Browse, download and run apps built with Solverex. Explore their visual programs on your phone or desktop."));
                panel.Items.Add(ActionButton("Visit home.example", () => openUrl("https://home.example/"), false));
                panel.Items.Add(ActionButton("Help & updates", () => openUrl("https://help.example/"), false));
                panel.Items.Add(Paragraph("© 2026 Cylerex Technologies, Inc."));
                break;
            case "Privacy":
                panel.Items.Add(Paragraph(PrivacyText)); panel.Items.Add(ActionButton("Contact Cylerex", () => openUrl("https://company.example/"), false)); break;
            case "Open-source notices":
                panel.Items.Add(Paragraph("Solverex Viewer uses .NET MAUI, Solverex Graphics Canvas and ShadowGUI. Inter and JetBrains Mono are distributed under the SIL Open Font License 1.1. Dependency license notices are included with this distribution."));
                panel.Items.Add(ActionButton("Inter font license", () => openUrl("https://github.com/rsms/inter/blob/master/LICENSE.txt"), false));
                panel.Items.Add(ActionButton("JetBrains Mono license", () => openUrl("https://github.com/JetBrains/JetBrainsMono/blob/master/OFL.txt"), false));
                break;
        }
        // On windows at least 650 units tall the Graph page is added without a scroll view, so its
        // Weight 1 graph takes the remaining height; every other page scrolls vertically only.
        content.Items.Add(page == "Graph" && App.SafeBounds.Height / App.DisplayScale >= 650 ? panel : new ScrollView(panel) { HorizontalScroll = ScrollMode.Disabled });
        root.Items.Add(content);
        return root;
    }
    private void PopulateResults()
    {
        if (results is null) return;
        results.Items.Clear();
        // Keeps apps listed for this platform with RuntimeVersion 1 whose name or description
        // contains the query, ignoring case; an empty query matches every app. Groups appear in
        // the order their category is first seen.
        foreach (var group in (catalog?.Apps ?? []).Where(a => a.Platforms.Contains(platform) && a.RuntimeVersion == 1 && (a.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || a.Description.Contains(query, StringComparison.OrdinalIgnoreCase))).GroupBy(a => a.Category))
        {
            results.Items.Add(new Caption(group.Key.ToUpperInvariant()));
            foreach (var app in group)
            {
                var card = StackPanel.Vertical(12);
                card.Items.Add(new AppArtwork { HeightInUnits = 156 });
                card.Items.Add(new Heading(app.Name, TextScale.Subtitle));
                card.Items.Add(new Caption(app.Publisher + " · v" + app.Version));
                card.Items.Add(Paragraph(app.Description));
                card.Items.Add(ActionButton("View app", () => { selected = app; detailsOrigin = "Catalog"; Navigate("Details"); }));
                card.Items.Add(new Caption("WORKS OFFLINE  ·  ANDROID + WINDOWS"));
                results.Items.Add(new Card(card) { PaddingInUnits = new(20), CornerRadius = new(18), Flat = true, MaxWidthInUnits = 560, HorizontalAlignment = Solverex.Graphics.ShadowGUI.HorizontalAlignment.Left });
            }
        }
        // The empty-state text appears only when no app passes the same filter and nothing is
        // loading, and it differs depending on whether any catalog has been loaded yet.
        if (((catalog?.Apps ?? []).Where(a => a.Platforms.Contains(platform) && a.RuntimeVersion == 1 && (a.Name.Contains(query, StringComparison.OrdinalIgnoreCase) || a.Description.Contains(query, StringComparison.OrdinalIgnoreCase))).Count() == 0) && busy == false) results.Items.Add(Paragraph(catalog == null ? "Refresh to browse available apps. Your downloads are always available." : "No matching apps."));
    }
    private async Task Refresh()
    {
        // Returns at once if another operation is in flight; the token source cancels itself after
        // 30 seconds.
        if (busy) return; busy = true; SetStatus("Refreshing catalog…"); operation = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // ConfigureAwait(false) lets the continuation run off the UI thread, so every state change
        // is posted back through App.Post. A cached result sets offline and a status note.
        try { var result = await store.GetCatalog(operation.Token).ConfigureAwait(false); App.Post(() => { catalog = result.Catalog; offline = result.FromCache; status = offline ? "Saved catalog · Offline" : ""; }); }
        catch (Exception error) { App.Post(() => status = error.Message); }
        finally { App.Post(() => { busy = false; operation?.Dispose(); operation = null; Rebuild(); }); }
    }
    private async Task Download()
    {
        // The selected app is copied to a local so status messages name the app being downloaded
        // even if the selection changes; the 5-minute timeout ends up as a cancellation.
        if (busy || selected is null) return; busy = true; var app = selected; operation = new CancellationTokenSource(TimeSpan.FromMinutes(5)); Rebuild();
        // Progress arrives as a fraction formatted with P0, so 0.42 is shown as a percentage of
        // about 42.
        try { await store.Download(app, new UiProgress(value => App.Post(() => SetStatus($"Downloading {app.Name}: {value:P0}"))), operation.Token).ConfigureAwait(false); App.Post(() => status = app.Name + " is ready offline"); }
        catch (OperationCanceledException) { App.Post(() => status = "Download cancelled. Try again when ready."); }
        catch (Exception exception) { App.Post(() => status = "Download failed: " + exception.Message); }
        finally { App.Post(() => { busy = false; operation?.Dispose(); operation = null; Rebuild(); }); }
    }
    /// <summary>
    /// Navigate runs first so the previous app, adapter and graph are released before the new app
    /// is created; the page then rebuilds once the adapter exists.
    /// </summary>
    private void Run(InstalledApp saved)
    {
        try
        {
            // animates is true when the app's type supplies its own non-public instance Update, or
            // when no such method is found; Update returns this value.
            Navigate("Run"); running = CompiledApp.Create(saved); animates = running.GetType().GetMethod("Update", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)?.DeclaringType != typeof(Solverex.GUIApplication.GUIApplication);
            // Errors the adapter reports later are posted to the UI thread, which returns to
            // Details and shows them as status.
            running.RunEntry(); adapter = new GuiAdapter(running, error => App.Post(() => { Navigate("Details"); SetStatus("App stopped: " + error.Message); })); Rebuild();
        }
        catch (Exception error) { Navigate("Details"); SetStatus("Cannot run this app: " + error.Message); }
    }
    public override bool Update(float seconds)
    {
        if (running is null || adapter is null) return false;
        // Typed text goes to the app one character at a time unless a text box has focus, and is
        // consumed so it isn't delivered twice.
        if (App.Input.HasText && Focused is not TextBox)
        { foreach (var character in App.Input.Text) adapter.Invoke(() => running.ReportKey(character.ToString())); App.Input.ConsumeText(); }
        adapter.Update(seconds);
        foreach (var notice in running.TakePendingNotices()) SetStatus(notice);
        // A close request behaves like the back button, which returns to Details while an app is
        // selected.
        if (running.CloseRequested) Back(); else if (running.RebuildRequested) Rebuild();
        return animates;
    }
    /// <summary>
    /// Matches on both Id and Sha256, so an installed copy counts as the selected app only when it
    /// is the same build.
    /// </summary>
    private InstalledApp? FindSelected() => store.Installed().FirstOrDefault(i => i.App.Id == selected?.Id && i.App.Sha256 == selected?.Sha256);
    /// <summary>
    /// Stores the text for the next Build and updates the current label in place, hiding it when
    /// the text is empty.
    /// </summary>
    private void SetStatus(string text) { status = text; if (statusLabel is not null) { statusLabel.Text = text; statusLabel.Visible = !string.IsNullOrEmpty(text); } }
    private static Label Paragraph(string text) => new(text) { Overflow = TextOverflow.Wrap };
    private static Button ActionButton(string text, Action action, bool primary = true, bool enabled = true) => new(text, action) { Size = ControlSize.Large, MinHeightInUnits = 44, HorizontalAlignment = Solverex.Graphics.ShadowGUI.HorizontalAlignment.Stretch, Variant = primary ? ButtonVariant.Primary : ButtonVariant.Default, Enabled = enabled };

    /// <summary>
    /// Wraps a delegate as IProgress&lt;double&gt; so the store can report progress without knowing
    /// about the UI.
    /// </summary>
    private sealed class UiProgress(Action<double> report) : IProgress<double> { public void Report(double value) => report(value); }
}
