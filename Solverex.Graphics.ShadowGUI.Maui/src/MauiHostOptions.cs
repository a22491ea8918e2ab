namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>How a <see cref="ShadowSurfaceView"/> takes MAUI's metrics and platform behaviour.</summary>
public sealed class MauiHostOptions
{
    /// <summary>Framebuffer pixels per view pixel; clamped by <see cref="SurfaceGeometry.ClampRenderScale"/>.</summary>
    public float RenderScale { get; init; } = 1f;

    public SurfaceFilter Filter { get; init; } = SurfaceFilter.Linear;

    /// <summary>Asks the system to defer its edge gestures; the ShadowPage must then be the window's root.</summary>
    public bool DeferSystemEdgeGestures { get; init; }

    /// <summary>Hides the system bars.</summary>
    public bool Immersive { get; init; }

    /// <summary>The platform's back button reaches the application as Escape.</summary>
    public bool BackButtonPostsEscape { get; init; } = true;

    public bool SuspendAudioInBackground { get; init; } = true;
}

/// <summary>The application asked to exit; a handler that sets Handled keeps the window open.</summary>
public sealed class SurfaceExitRequest(ShadowApplication application)
{
    public ShadowApplication Application { get; } = application;

    public bool Handled { get; set; }
}
