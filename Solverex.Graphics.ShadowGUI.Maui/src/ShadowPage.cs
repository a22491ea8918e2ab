using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using static Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.Page;
using IOSPlatform = Microsoft.Maui.Controls.PlatformConfiguration.iOS;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// The page that hosts a ShadowGUI surface.
///
/// The surface fills the page edge to edge, ignoring the safe area; the framebuffer is opaque.
///
/// A hardware back press can be posted to the surface as <c>Escape</c> rather than popping
/// the page. Immersive mode additionally hides the status bar on iOS.
/// </summary>
public class ShadowPage : ContentPage
{
    public ShadowPage(ShadowSurfaceView view)
    {
        // The view is also used by the back-button and parent checks, so null is rejected here.
        Surface = view ?? throw new ArgumentNullException(nameof(view));
        Content = view;

        Padding = new Microsoft.Maui.Thickness(0);
        BackgroundColor = Microsoft.Maui.Graphics.Colors.Black;

        // The surface paints every pixel, so it occupies the whole window.
        SafeAreaEdges = SafeAreaEdges.None;

        // A navigation bar would take space from the surface that is meant to fill the window.
        NavigationPage.SetHasNavigationBar(this, false);

        // These iOS settings are read once at construction; changing the options later has no
        // effect on this page.
        On<IOSPlatform>().SetPrefersHomeIndicatorAutoHidden(view.Options.DeferSystemEdgeGestures);
        On<IOSPlatform>().SetPrefersStatusBarHidden(
            view.Options.Immersive
                ? Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.StatusBarHiddenMode.True
                : Microsoft.Maui.Controls.PlatformConfiguration.iOSSpecific.StatusBarHiddenMode.Default);
    }

    public ShadowSurfaceView Surface { get; }

    protected override bool OnBackButtonPressed()
    {
        if (!Surface.Options.BackButtonPostsEscape)
            return base.OnBackButtonPressed();

        // Returning true consumes the press, so the page is not popped.
        Surface.PostBackAsEscape();
        return true;
    }

    /// <summary>
    /// In deferred-gestures mode this page must be the window's root: a NavigationPage, Shell
    /// or FlyoutPage ancestor owns the screen edges.
    /// </summary>
    protected override void OnParentSet()
    {
        base.OnParentSet();

        if (!Surface.Options.DeferSystemEdgeGestures)
            return;

        // The whole ancestor chain is walked, so nesting at any depth throws, not just a direct
        // parent.
        for (var ancestor = Parent; ancestor is not null; ancestor = ancestor.Parent)
        {
            if (ancestor is NavigationPage or Shell or FlyoutPage)
                throw new InvalidOperationException(
                    "MauiHostOptions.DeferSystemEdgeGestures is set, but this ShadowPage is inside a "
                    + ancestor.GetType().Name + ", which owns the screen edges and is not the window's "
                    + "root. Make the ShadowPage the window's page.");
        }
    }
}
