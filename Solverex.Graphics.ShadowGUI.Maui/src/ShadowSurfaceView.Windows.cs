/*
 * Hooks the WinUI AppWindow behind the view's MAUI window so its Closing can be cancelled and
 * routed through the application. The native window comes from the MAUI handler; an AppWindow
 * already hooked is skipped, and any earlier one is unhooked before the new one is stored.
 */
using FoundationTypedEventHandler = Windows.Foundation.TypedEventHandler<Microsoft.UI.Windowing.AppWindow, Microsoft.UI.Windowing.AppWindowClosingEventArgs>;
using WindowingAppWindow = Microsoft.UI.Windowing.AppWindow;
using WindowingAppWindowClosingEventArgs = Microsoft.UI.Windowing.AppWindowClosingEventArgs;

namespace Solverex.Graphics.ShadowGUI.Maui;

public sealed partial class ShadowSurfaceView
{
    private void PlatformSubscribeWindowCore(Microsoft.Maui.Controls.Window window)
    {
        var handler = window.Handler;
        var nativeWindow = handler?.PlatformView as Microsoft.UI.Xaml.Window;

        if (nativeWindow is null)
        {
            // A MAUI window does not guarantee a WinUI window.
            return;
        }

        var appWindow = nativeWindow.AppWindow;
        // Hooking the same AppWindow twice would run OnAppWindowClosing twice per close.
        if (ReferenceEquals(appWindow, _appWindow))
        {
            return;
        }

        if (_appWindow is not null)
        {
            _appWindow.Closing -= OnAppWindowClosing;
        }

        _appWindow = appWindow;
        appWindow.Closing += OnAppWindowClosing;
    }
}
