// Part of the stand-in for the device's MAUI platform (see Program.cs): the surface that keeps
// frames in memory, and the platform services the app calls.
using BigGustave;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Storage;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.ShadowGUI.Maui;
using Solverex.Multimedia.Image;

namespace MauiHost;

/// <summary>The native view: keeps the frames it is shown in memory, and runs its clock on the UI thread.</summary>
public sealed class MemorySurface(UiThread thread) : SurfacePlatformView
{
    /// <summary>What the screen shows; null before the first frame.</summary>
    public PixelImage? Frame { get; private set; }

    public int Frames { get; private set; }

    public bool ClockRunning => thread.ClockRunning;

    public override bool Present(PixelImage frame, RectI damage, bool fullUpload)
    {
        if (Frame is null || Frame.Columns != frame.Columns || Frame.Rows != frame.Rows)
        {
            Frame = new PixelImage(frame.Columns, frame.Rows);
            fullUpload = true;
        }

        var area = RectI.FromXYWH(0, 0, frame.Columns, frame.Rows);
        if (!fullUpload) area = area.Intersect(damage);
        for (var y = area.Top; y < area.Bottom; y++)
            frame.GetRowReadOnlySpan(y)[area.Left..area.Right].CopyTo(Frame.GetRowSpan(y)[area.Left..]);
        Frames++;
        return true;
    }

    public override void StartClock() => thread.StartClock();

    public override void StopClock() => thread.StopClock();

    public void SavePng(string path)
    {
        var frame = Frame ?? throw new InvalidOperationException("Nothing has been shown yet.");
        var png = PngBuilder.Create(frame.Columns, frame.Rows, false);
        for (var y = 0; y < frame.Rows; y++)
        {
            var row = frame.GetRowReadOnlySpan(y);
            for (var x = 0; x < frame.Columns; x++) png.SetPixel(row[x].Red, row[x].Green, row[x].Blue, x, y);
        }
        using var file = File.Create(path);
        png.Save(file);
    }
}

/// <summary>App data in a folder; the package's fonts from Debian's fonts-inter and fonts-jetbrains-mono.</summary>
internal sealed class FolderFileSystem(string appData) : IFileSystem
{
    /// <summary>
    /// Only these three names resolve, to system font files (the Inter ones are OTF files under TTF
    /// names), where MAUI opens any file bundled in the app package.
    /// </summary>
    private static readonly Dictionary<string, string> PackageFiles = new()
    {
        ["Inter-Regular.ttf"] = "/usr/share/fonts/opentype/inter/Inter-Regular.otf",
        ["Inter-Bold.ttf"] = "/usr/share/fonts/opentype/inter/Inter-Bold.otf",
        ["JetBrainsMono-Regular.ttf"] = "/usr/share/fonts/truetype/jetbrains-mono/JetBrainsMono-Regular.ttf",
    };

    public string CacheDirectory => Path.Combine(appData, "cache");

    public string AppDataDirectory => appData;

    public Task<Stream> OpenAppPackageFileAsync(string filename) => PackageFiles.TryGetValue(filename, out var path)
        ? Task.FromResult<Stream>(File.OpenRead(path))
        : Task.FromException<Stream>(new FileNotFoundException("Not in the app package.", filename));

    public Task<bool> AppPackageFileExistsAsync(string filename) => Task.FromResult(PackageFiles.ContainsKey(filename));
}

internal sealed class MemoryPreferences : IPreferences
{
    /// <summary>
    /// Values are kept in memory only and may be of any type, where MAUI Preferences persist them
    /// on the device and throw for unsupported types.
    /// </summary>
    private readonly Dictionary<(string?, string), object?> _values = [];

    public bool ContainsKey(string key, string? sharedName = null) => _values.ContainsKey((sharedName, key));

    public void Remove(string key, string? sharedName = null) => _values.Remove((sharedName, key));

    public void Clear(string? sharedName = null)
    {
        foreach (var key in _values.Keys.Where(k => k.Item1 == sharedName).ToList()) _values.Remove(key);
    }

    public void Set<T>(string key, T value, string? sharedName = null) => _values[(sharedName, key)] = value;

    public T Get<T>(string key, T defaultValue, string? sharedName = null) => _values.TryGetValue((sharedName, key), out var value) ? (T)value! : defaultValue;
}

/// <summary>Prints the address it is asked to open.</summary>
internal sealed class PrintingLauncher : ILauncher
{
    /// <summary>
    /// Every address counts as openable and is only printed, where MAUI hands it to the system.
    /// </summary>
    public Task<bool> CanOpenAsync(Uri uri) => Task.FromResult(true);

    public Task<bool> OpenAsync(Uri uri)
    {
        Console.WriteLine($"open {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(OpenFileRequest request) => OpenAsync(new Uri(request.File!.FullPath));

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);
}

internal sealed class MemoryClipboard : IClipboard
{
    private string? _text;

    public bool HasText => !string.IsNullOrEmpty(_text);

    /// <summary>
    /// Raised only by SetTextAsync, not by changes to the system clipboard as in MAUI.
    /// </summary>
    public event EventHandler<EventArgs>? ClipboardContentChanged;

    public Task SetTextAsync(string? text)
    {
        _text = text;
        ClipboardContentChanged?.Invoke(this, EventArgs.Empty);
        return Task.CompletedTask;
    }

    public Task<string?> GetTextAsync() => Task.FromResult(_text);
}

/// <summary>The system's light or dark appearance; the rest of the app's information is fixed.</summary>
internal sealed class SystemAppInfo : IAppInfo
{
    public AppTheme RequestedTheme { get; set; } = AppTheme.Light;

    public string PackageName => "SolverexViewer";

    public string Name => "Solverex Viewer";

    public string VersionString => "0.1.1";

    public Version Version => new(0, 1, 1);

    public string BuildString => "1";

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    public Microsoft.Maui.ApplicationModel.LayoutDirection RequestedLayoutDirection => Microsoft.Maui.ApplicationModel.LayoutDirection.LeftToRight;

    /// <summary>
    /// Does nothing here, where MAUI opens the app's settings page.
    /// </summary>
    public void ShowSettingsUI()
    {
    }
}
