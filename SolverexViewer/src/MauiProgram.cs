using Solverex.Graphics.ShadowGUI;
using Solverex.Graphics.ShadowGUI.Maui;
using SolverexViewer.UI;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls.Hosting;

namespace SolverexViewer.Maui;

public static class MauiProgram
{
    public static Microsoft.Maui.Hosting.MauiApp CreateMauiApp() =>
        Microsoft.Maui.Hosting.MauiApp.CreateBuilder()
            .UseMauiApp<App>()
            .UseShadowGUI()
            .Build();
}

public sealed class App : Microsoft.Maui.Controls.Application
{
    /// <summary>
    /// Redirects are not followed, so AppStore receives 3xx responses as they are.
    /// </summary>
    private static readonly System.Net.Http.HttpClient Http = new(
        new System.Net.Http.HttpClientHandler { AllowAutoRedirect = false })
            { Timeout = System.TimeSpan.FromMinutes(5) };
    static System.Threading.Tasks.Task? fonts;
    protected override Microsoft.Maui.Controls.Window CreateWindow(Microsoft.Maui.IActivationState? activationState)
    {
        var surface = new ShadowSurfaceView(CreateViewer, new MauiHostOptions());
        surface.FrameFailed += (error, count) => System.IO.File.AppendAllText(
            System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "errors.log"),
            $"{System.DateTimeOffset.UtcNow:O} {error}\n");
        return new Microsoft.Maui.Controls.Window(new Solverex.Graphics.ShadowGUI.Maui.ShadowPage(surface))
        {
            Title = "Solverex™ Viewer",
            Width = 1080, Height = 800,
            MinimumWidth = 360, MinimumHeight = 540
        };
    }

    async System.Threading.Tasks.Task<ShadowApplication> CreateViewer()
    {
        // The task is static, so the fonts register once and every later window awaits the same
        // task.
        await (fonts ??= Solverex.Graphics.ShadowGUI.Maui.PackagedFonts.RegisterAsync(
            ["Inter-Regular.ttf", "Inter-Bold.ttf", "JetBrainsMono-Regular.ttf"]));
        // Appearance takes the OS theme at window creation, then follows it while
        // the preference is System. Light/Dark choices override until changed back.
        var preference = Microsoft.Maui.Storage.Preferences.Get("appearance", "System");
        var app = new ShadowApplication(390, 780, Theme());
        var store = new AppStore(Http, System.IO.Path.Combine(Microsoft.Maui.Storage.FileSystem.AppDataDirectory, "apps"));
        // Every platform other than Android is reported as "windows".
        var platform = System.OperatingSystem.IsAndroid() ? "android" : "windows";
        app.Show(new SolverexViewer.UI.ViewerScreen(store, platform, url => Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(async () => await Microsoft.Maui.ApplicationModel.Launcher.Default.OpenAsync(url)), () => preference, value =>
        {
            // This is set before Theme() runs, so the new choice applies at once.
            preference = value;
            Microsoft.Maui.Storage.Preferences.Set("appearance", value);
            app.Theme = Theme();
        }));
        // Post runs the update on the app's own queue. Under Light or Dark, Theme() returns the
        // same result, so only System visibly changes. The screen is rebuilt, as after a choice in
        // Settings, so the colours it took from the old theme go too.
        RequestedThemeChanged += (_, _) => app.Post(() => { app.Theme = Theme(); app.Screens.Current?.Rebuild(); });
        return app;

        // && binds tighter than ||, so "Dark" is always dark, "System" follows RequestedTheme, and
        // "Light" or any other stored value gives light.
        Solverex.Graphics.ShadowGUI.Theme Theme() => SolverexViewer.UI.ViewerTheme.Create(
            preference == "Dark" || preference == "System" && RequestedTheme == Microsoft.Maui.ApplicationModel.AppTheme.Dark);
    }
}
