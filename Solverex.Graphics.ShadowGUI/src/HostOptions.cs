namespace Solverex.Graphics.ShadowGUI;

using Solverex.Multimedia.Image;

/// <summary>
/// Window parameters shared by every host implementation.
/// </summary>
public sealed record HostOptions {
    /// <summary>
    /// The window title.
    /// </summary>
	public string Title { get; init; } = "ShadowGUI";

    /// <summary>
    /// The width requested from the platform in logical points.
    /// </summary>
	public int Width { get; init; } = 1180;

    /// <summary>
    /// The height requested from the platform in logical points.
    /// </summary>
	public int Height { get; init; } = 760;

    /// <summary>
    /// Whether the user can resize the window.
    /// </summary>
	public bool Resizable { get; init; } = true;

    /// <summary>
    /// The lowest logical size the window may shrink to; null leaves the platform default in effect.
    /// </summary>
	public ( int Width , int Height ) ? MinimumSize { get; init; } = (420, 320);

    /// <summary>
    /// Whether presentation waits for display refresh.
    /// </summary>
	public bool VerticalSync { get; init; } = true;

    /// <summary>
    /// A cap on the frame rate; zero or a negative value removes it.
    /// </summary>
	public double MaxFrameRate { get; init; }

    /// <summary>
    /// The window icon; null keeps the platform default.
    /// </summary>
	public PixelImage ? Icon { get; init; }

    /// <summary>
    /// Whether the window opens centered on the screen.
    /// </summary>
	public bool CenterOnScreen { get; init; } = true;

    /// <summary>
    /// The window position in logical points; null sets no explicit position.
    /// </summary>
	public ( int X , int Y ) ? Position { get; init; }

    /// <summary>
    /// Whether a newly created window takes keyboard focus.
    /// </summary>
	public bool ActivateWhenShown { get; init; } = true;

    /// <summary>
    /// Whether the window may take keyboard focus at all.
    /// </summary>
	public bool Activatable { get; init; } = true;

    /// <summary>
    /// Whether the window enters exclusive full-screen.
    /// </summary>
	public bool ExclusiveFullscreen { get; init; }

    /// <summary>
    /// A logical size the surface is authored against with <see cref="ScaleMode" />; null sizes the surface to the drawable one.
    /// </summary>
	public ( int Width , int Height ) ? LogicalSize { get; init; }

    /// <summary>
    /// How the surface maps onto the drawable when it does not match.
    /// </summary>
	public SurfaceScaleMode ScaleMode { get; init; }

    /// <summary>
    /// How source pixels are sampled onto the drawable ones when the surface is scaled.
    /// </summary>
	public SurfaceScaleFilter ScaleFilter { get; init; }
}
