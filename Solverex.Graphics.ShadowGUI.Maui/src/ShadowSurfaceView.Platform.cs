using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Text;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Dispatching;
#if WINDOWS
using Microsoft.UI.Windowing;
#endif

namespace Solverex.Graphics.ShadowGUI.Maui;

public sealed partial class ShadowSurfaceView
{
#if WINDOWS
    private void PlatformUnsubscribeWindowCore(Microsoft.Maui.Controls.Window window)
    {
        // Removes only the AppWindow hook; the MAUI window's events are removed by the caller.
        if (_appWindow is not null)
        {
            _appWindow.Closing -= OnAppWindowClosing;
        }

        // Cleared so a later subscription to the same window hooks Closing again.
        _appWindow = null;
    }
#else
    // Only Windows hooks its native window; elsewhere the MAUI window's own events suffice.
    private void PlatformSubscribeWindowCore(Microsoft.Maui.Controls.Window window)
    {
    }

    private void PlatformUnsubscribeWindowCore(Microsoft.Maui.Controls.Window window)
    {
    }
#endif

    /// <remarks>
    /// An application started with a clipboard already holding something (or changed while in the background)
    /// would never receive its <see cref="InputEvent.ClipboardTextChanged">ClipboardTextChanged</see>. Reading
    /// the clipboard on activation establishes the baseline.
    /// </remarks>
    private void PlatformActivatedCore() =>
        (Handler as ShadowSurfaceViewHandler)?.RefreshClipboard();

    private void PlatformSetTitleCore(string title)
    {
        // Without a window the title waits in the field and SubscribeWindow applies it.
        if (Window is { } window)
        {
            window.Title = title;
        }
    }

    private void PlatformDefaultExitCore(ref bool done)
    {
        CloseWindow();
        // Reports to PlatformDefaultExit that this platform has a default, so no "last frame
        // stays" trace is written.
        done = true;
    }

    /// <summary>
    /// Goes straight to CloseWindow, which approves the close, so the Closing it raises is not
    /// cancelled.
    /// </summary>
    private void PlatformRequestCloseCore() => CloseWindow();

    // On Windows the standard frame's close button, Alt+F4 and the title bar's close menu all close the
    // `AppWindow`, and the closing is cancelled while the application is still running: the application
    // decides, and it finishes through `CloseRequested`.
    private void PlatformSubscribeWindow(Microsoft.Maui.Controls.Window window) => PlatformSubscribeWindowCore(window);

    private void PlatformUnsubscribeWindow(Microsoft.Maui.Controls.Window window) => PlatformUnsubscribeWindowCore(window);

    private void PlatformActivated() => PlatformActivatedCore();

    private void PlatformSetTitle(string title) => PlatformSetTitleCore(title);

    private void PlatformDefaultExit()
    {
        // Stays false on a platform whose core leaves it untouched, which logs that the last frame
        // stays.
        var done = false;
        PlatformDefaultExitCore(ref done);
        if (!done)
        {
            System.Diagnostics.Trace.WriteLine("ShadowGUI.Maui: the application exited and this platform has no default; the last frame stays.");
        }
    }

    /// <summary>Returns the platform's background-execution grace, if any.</summary>
    private object? PlatformBeginBackgroundTask() => null;

    /// <summary>Ends the background-execution grace, when <see cref="PlatformBeginBackgroundTask"/> returned one.</summary>
    private void PlatformEndBackgroundTask(object task)
    {
    }
}
