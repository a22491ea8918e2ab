namespace Solverex.Graphics.ShadowGUI;

/// <summary>Platform/backend adapter. Version 1 supports one in-process surface; a factory may reject multi-window backends.</summary>
public interface IShadowHost
{
    string Name { get; }
    /// <summary>
    /// The members with default bodies let a minimal host implement only the core set. The defaults
    /// report zero insets, no viewports, Normal state, no position or logical size, Fit, Linear, no
    /// dialogs and false.
    /// </summary>
    HostCapabilities Capabilities { get; }
    (int Width, int Height) SurfaceSize { get; }
    float DisplayScale { get; }

    string Title { get; set; }
    /// <summary>Safe-area insets reported by host-backed mobile surfaces; overlays inset their drawing space rather than cover platform chrome.</summary>
    Thickness SafeAreaInsets => Thickness.Zero;

    /// <summary>Native viewports created and removed by the host.</summary>
    IReadOnlyList<ViewportSurfaceKind> NativeViewportSurfaces => [];

    void SetCursor(CursorSpec cursor);
    string GetClipboardText();
    void SetClipboardText(string text);
    void RequestClose();
    void RequestRedraw();

    /// <summary>
    /// Declarative window placement. Absence (a root without a shadow window, e.g. the null root) makes the setters no-ops.
    /// Surface content always fills the client extent: with <see cref="LogicalSize"/> unset the content is one
    /// pixel per device pixel (<see cref="SurfaceSize"/> is the pixel extent); with it set the content is laid out
    /// at that fixed logical size and scaled by <see cref="ScaleMode"/>.
    /// </summary>
    WindowState WindowState { get => WindowState.Normal; set { } }
    (int X, int Y)? WindowPosition { get => null; set { } }
    (int Width, int Height)? LogicalSize { get => null; set { } }
    /// <summary>
    /// The default setters discard writes, so reading back may not return the value that was
    /// assigned.
    /// </summary>
    SurfaceScaleMode ScaleMode { get => SurfaceScaleMode.Fit; set { } }

    /// <summary>Presentation's sampling policy; hosts that cannot honour it fall back to linear.</summary>
    SurfaceScaleFilter ScaleFilter { get => SurfaceScaleFilter.Linear; set { } }

    /// <summary>Operating-system dialogs. Absence (test roots, the null root) makes this null.</summary>
    INativeDialogs? NativeDialogs => null;

    /// <summary>Opens a URI or local path with the operating system's handler; false when no handler accepts it.</summary>
    bool OpenExternal(string target) => false;
}
