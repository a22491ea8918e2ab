using Microsoft.Maui.Hosting;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// Explicit registration: an app opts in by calling <c>UseShadowGUI</c> on its builder.
/// </summary>
public static class ShadowMauiAppBuilderExtensions
{
    /// <summary>Registers <see cref="ShadowSurfaceViewHandler"/> for <see cref="ShadowSurfaceView"/>.</summary>
    public static MauiAppBuilder UseShadowGUI(this MauiAppBuilder builder)
    {
        // Without this call the view has no handler and renders nothing.
        builder.ConfigureMauiHandlers(handlers => handlers.AddHandler<ShadowSurfaceView, ShadowSurfaceViewHandler>());
        return builder;
    }
}
