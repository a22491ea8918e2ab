using Microsoft.Graphics.Canvas.UI.Xaml;
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>The Windows native container: a focusable grid holding the SwapChainPanel.</summary>
public sealed class ShadowSurfacePanel : Grid
{
    internal ShadowSurfacePanel()
    {
        SwapChainPanel = new CanvasSwapChainPanel();
        Children.Add(SwapChainPanel);

        // Without a background the grid receives no pointer events, and without those it cannot
        // be focused to receive keyboard events.
        Background = new SolidColorBrush(Colors.Black);

        // Focusable, with no visual focus chrome rendered on top of the surface.
        IsTabStop = true;
        // Keeps Tab focus cycling within the panel so Tab reaches the application and does not
        // leave the surface.
        TabFocusNavigation = KeyboardNavigationMode.Cycle;
        // Focus visuals would be drawn over the swap chain content.
        UseSystemFocusVisuals = false;
    }

    internal CanvasSwapChainPanel SwapChainPanel { get; }

    /// <summary>`null` restores the platform default (the arrow).</summary>
    internal void ApplyCursor(InputSystemCursorShape? shape)
        => ProtectedCursor = shape is { } s ? InputSystemCursor.Create(s) : null;
}
