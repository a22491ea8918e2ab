using System;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// Interpolation the surface uses when drawing the framebuffer larger or smaller than one
/// texel per pixel.
/// </summary>
public enum SurfaceFilter
{
    /// <summary>Smooth interpolation.</summary>
    Linear,

    /// <summary>Nearest-neighbour sampling.</summary>
    Nearest,
}

/// <summary>
/// Platform presentation: upload the framebuffer region that changed, draw it
/// scaled, apply the filter, present.
/// </summary>
internal interface ISurfacePresenter
{
    /// <summary>
    /// Damage is in framebuffer pixels; fullUpload makes the presenter ignore it and upload the
    /// whole frame.
    /// </summary>
    PresentOutcome Present(PixelImage frame, RectI damage, bool fullUpload);
}

/// <summary>The platform work a surface needs beyond presenting.</summary>
internal interface IPlatformSurface
{
    ISurfacePresenter Presenter { get; }

    /// <summary>Starts continuous rendering.</summary>
    void StartClock();

    void StopClock();

    /// <summary>Applies a cursor-state report.</summary>
    void SetCursor(CursorSpec cursor);

    string? GetClipboardText();

    void SetClipboardText(string text);

    /// <summary>Applies the interpolation filter to the presenter.</summary>
    void ApplyFilter(SurfaceFilter filter);

    /// <summary>The geometry changed; refresh the presenter's backing store.</summary>
    void GeometryChanged();
}

/// <summary>
/// One-shot wake-up for the earliest deadline.
/// </summary>
internal interface IDeadlineTimer
{
    /// <summary>
    /// Arming again replaces the earlier deadline, since the timer is one-shot for the earliest
    /// deadline.
    /// </summary>
    void Arm(double seconds);

    void Cancel();
}

/// <summary>Drives presentation ticks.</summary>
internal interface IFrameClock
{
    void Start();

    void Stop();
}

/// <summary>Non-blocking marshalling onto the host's UI thread.</summary>
internal interface IUiDispatcher
{
    bool IsOnUiThread { get; }

    /// <summary>
    /// Post queues the action and returns without waiting, even when already on the UI thread.
    /// </summary>
    void Post(Action action);
}
