// Stand-in for the device's MAUI platform (stubs/): no Windows or Android platform exists on these
// machines, so this program plays its part headless. It sets MAUI's dispatcher and the platform
// services the Viewer calls (Preferences in memory, FileSystem with app data in a folder and the
// package fonts from Debian's font packages, Launcher printing the address, Clipboard in memory),
// builds the real app with MauiProgram.CreateMauiApp(), creates its window through the real App,
// attaches the view's handler to a surface that keeps frames in memory, and runs the UI thread and
// the frame clock. Commands come on standard input, one a line:
//   size W H SCALE | click X Y | drag X1 Y1 X2 Y2 | scroll X Y DELTA | type TEXT | key NAME
//   touch down|move|up ID X Y | wait SECONDS | shot FILE.png | theme dark|light | quit
// Coordinates are view pixels; NAME is a ShadowKey (Return, Backspace, Up, ...); ID numbers a touch
// contact, so two contacts down at once make a pinch.
// Usage: MauiHost [APP-DATA-FOLDER] < commands.txt
using System.Globalization;
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Dispatching;
using Microsoft.Maui.Platform;
using Microsoft.Maui.Storage;
using Solverex.Graphics.ShadowGUI;
using Solverex.Graphics.ShadowGUI.Maui;
using PointerButton = Solverex.Graphics.ShadowGUI.PointerButton;

namespace MauiHost;

public sealed class Host : IDisposable
{
    private readonly SystemAppInfo _system = new();
    private Microsoft.Maui.Controls.Application _app = null!;
    private ShadowSurfaceViewHandler _handler = null!;

    private Host(string appData)
    {
        Ui = new UiThread();
        Ui.Invoke(() => Boot(appData));
    }

    public UiThread Ui { get; }

    public ShadowSurfaceView View { get; private set; } = null!;

    public MemorySurface Surface { get; private set; } = null!;

    /// <summary>The app asked to exit.</summary>
    public bool Exited { get; private set; }

    public static Host Start(string appData) => new(appData);

    private void Boot(string appData)
    {
        DispatcherProvider.SetCurrent(new UiThread.Provider());
        SetPlatformService(typeof(Preferences), "SetDefault", new MemoryPreferences());
        SetPlatformService(typeof(FileSystem), "SetCurrent", new FolderFileSystem(appData));
        SetPlatformService(typeof(Launcher), "SetDefault", new PrintingLauncher());
        SetPlatformService(typeof(Clipboard), "SetDefault", new MemoryClipboard());
        SetPlatformService(typeof(AppInfo), "SetCurrent", _system);
        ShadowSurfaceViewHandler.PlatformViewFactory = _ => Surface = new MemorySurface(Ui);

        var maui = SolverexViewer.Maui.MauiProgram.CreateMauiApp();
        var context = new MauiContext(maui.Services);
        _app = (Microsoft.Maui.Controls.Application)maui.Services.GetRequiredService<IApplication>();
        var window = (Microsoft.Maui.Controls.Window)((IApplication)_app).CreateWindow(new ActivationState(context));
        View = ((ShadowPage)window.Page!).Surface;
        View.ExitRequested += _ => Exited = true;
        View.FrameFailed += (error, count) => Console.Error.WriteLine($"frame failed: {error}");
        _handler = (ShadowSurfaceViewHandler)View.ToHandler(context);
        Ui.Tick = _handler.Tick;
        ((IWindow)window).Created();
        ((IWindow)window).Activated();
        // The window opens at the size the app asks for.
        _handler.Resize((int)window.Width, (int)window.Height, 1);
    }

    /// <summary>The platform services have internal setters only.</summary>
    private static void SetPlatformService(Type type, string setter, object implementation) =>
        type.GetMethod(setter, BindingFlags.Static | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(null, [implementation]);

    /// <summary>Runs one command line, then lets the UI settle. False for quit.</summary>
    public bool Execute(string line)
    {
        var words = line.Trim().Split(' ', 2);
        var rest = words.Length > 1 ? words[1] : "";
        var numbers = rest.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        double Number(int index) => double.Parse(numbers[index], CultureInfo.InvariantCulture);
        switch (words[0])
        {
            case "" or "#": return true;
            case "quit": return false;
            case "size": Ui.Invoke(() => _handler.Resize((int)Number(0), (int)Number(1), (float)Number(2))); break;
            case "click":
                Ui.Invoke(() =>
                {
                    _handler.PointerMoved(Number(0), Number(1));
                    _handler.PointerPressed(Number(0), Number(1), PointerButton.Left);
                    _handler.PointerReleased(Number(0), Number(1), PointerButton.Left);
                });
                break;
            case "drag":
                Ui.Invoke(() => _handler.PointerPressed(Number(0), Number(1), PointerButton.Left));
                for (var step = 1; step <= 10; step++)
                {
                    Ui.Invoke(() => _handler.PointerMoved(Number(0) + (Number(2) - Number(0)) * step / 10, Number(1) + (Number(3) - Number(1)) * step / 10));
                    Settle();
                }
                Ui.Invoke(() => _handler.PointerReleased(Number(2), Number(3), PointerButton.Left));
                break;
            case "touch":
                var contact = (long)Number(1);
                Ui.Invoke(() =>
                {
                    switch (numbers[0])
                    {
                        case "down": _handler.PointerPressed(Number(2), Number(3), PointerButton.Left, touchId: contact); break;
                        case "move": _handler.PointerMoved(Number(2), Number(3), touchId: contact); break;
                        case "up": _handler.PointerReleased(Number(2), Number(3), PointerButton.Left, touchId: contact); break;
                        default: throw new ArgumentException($"Unknown command: {line}");
                    }
                });
                break;
            case "scroll": Ui.Invoke(() => _handler.Scrolled(Number(0), Number(1), 0, (float)Number(2))); break;
            case "type": Ui.Invoke(() => _handler.TextEntered(rest)); break;
            case "key":
                var key = Enum.Parse<ShadowKey>(rest, ignoreCase: true);
                Ui.Invoke(() =>
                {
                    _handler.KeyPressed(key, KeyModifiers.None);
                    _handler.KeyReleased(key, KeyModifiers.None);
                });
                break;
            case "wait": Thread.Sleep(TimeSpan.FromSeconds(Number(0))); break;
            case "shot":
                Ui.Invoke(() => Surface.SavePng(rest));
                Console.WriteLine($"shot {rest}");
                break;
            case "theme":
                Ui.Invoke(() =>
                {
                    _system.RequestedTheme = rest == "dark" ? AppTheme.Dark : AppTheme.Light;
                    ((IApplication)_app).ThemeChanged();
                });
                break;
            default: throw new ArgumentException($"Unknown command: {line}");
        }
        Settle();
        return true;
    }

    /// <summary>Waits, for at most five seconds, until nothing is due on the UI thread and the clock has stopped.</summary>
    public void Settle()
    {
        var until = DateTime.UtcNow.AddSeconds(5);
        do Thread.Sleep(10);
        while (!Ui.Idle && DateTime.UtcNow < until);
    }

    public void Dispose() => Ui.Stop();

    public static int Main(string[] args)
    {
        var appData = args.Length > 0 ? args[0] : Directory.CreateTempSubdirectory("MauiHost").FullName;
        using var host = Start(appData);
        host.Settle();
        while (Console.ReadLine() is { } line && !host.Exited)
        {
            try
            {
                if (!host.Execute(line)) break;
            }
            catch (Exception error)
            {
                Console.Error.WriteLine($"{line}: {error.Message}");
            }
        }
        return 0;
    }
}
