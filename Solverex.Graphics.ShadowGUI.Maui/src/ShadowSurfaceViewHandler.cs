using System.Diagnostics;
using System.Numerics;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Handlers;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// The native side of a <see cref="ShadowSurfaceView"/>: it shows the frames it is handed, runs a
/// frame clock whose ticks go to <see cref="ShadowSurfaceViewHandler.Tick"/>, and reports its size,
/// safe area and input through its handler. A platform supplies it through the handler's
/// PlatformViewFactory; the Windows one (ShadowSurfacePanel with Win2DPresenter) is not in this build.
/// </summary>
public abstract class SurfacePlatformView
{
    public ShadowSurfaceViewHandler? Handler { get; internal set; }

    public SurfaceFilter Filter { get; internal set; }

    /// <summary>Shows the frame; damage is in framebuffer pixels. False asks for the frame again.</summary>
    public abstract bool Present(PixelImage frame, RectI damage, bool fullUpload);

    public abstract void StartClock();

    public abstract void StopClock();

    public virtual void SetCursor(CursorSpec cursor)
    {
    }
}

/// <summary>
/// Joins a <see cref="ShadowSurfaceView"/> to its platform view: sizes and safe area to the view,
/// the frame clock to its Tick, cursor, clipboard and filter to the platform, and pointer, touch,
/// wheel, key and text input to the application through the view.
/// </summary>
public sealed class ShadowSurfaceViewHandler : ViewHandler<ShadowSurfaceView, SurfacePlatformView>, IPlatformSurface, ISurfacePresenter
{
    private readonly ContactMap _contacts = new();
    private readonly ClipboardCache _clipboard = new();

    public ShadowSurfaceViewHandler()
        : base(ViewMapper)
    {
    }

    protected override SurfacePlatformView CreatePlatformView() =>
        throw new PlatformNotSupportedException("This platform supplies no surface: set ShadowSurfaceViewHandler.PlatformViewFactory.");

    protected override void ConnectHandler(SurfacePlatformView platformView)
    {
        base.ConnectHandler(platformView);
        platformView.Handler = this;
        RefreshClipboard();
    }

    protected override void DisconnectHandler(SurfacePlatformView platformView)
    {
        platformView.StopClock();
        platformView.Handler = null;
        base.DisconnectHandler(platformView);
    }

    /// <summary>Reads the system clipboard into the cache that synchronous reads answer from.</summary>
    public void RefreshClipboard() => _ = _clipboard.RefreshAsync(() => Clipboard.Default.GetTextAsync());

    /// <summary>The view's size in view pixels and the pixels per unit of the display.</summary>
    public void Resize(int pixelWidth, int pixelHeight, float density) => VirtualView?.OnPlatformSize(pixelWidth, pixelHeight, density);

    /// <summary>Safe-area insets in view pixels.</summary>
    public void SetSafeArea(double left, double top, double right, double bottom) => VirtualView?.OnPlatformSafeArea(left, top, right, bottom);

    /// <summary>One tick of the platform's frame clock.</summary>
    public void Tick() => VirtualView?.Tick();

    /// <summary>A mouse or pen press (contact 0), or a touch landing (contact from its platform id).</summary>
    public void PointerPressed(double x, double y, PointerButton button, KeyModifiers modifiers = KeyModifiers.None, long? touchId = null)
    {
        var position = VirtualView.ToFramebuffer(x, y);
        var id = touchId is { } touch ? _contacts.Add(touch, position) : 0;
        VirtualView.Post(new InputEvent.PointerPressed(position, button, modifiers) { PointerId = id });
    }

    public void PointerMoved(double x, double y, KeyModifiers modifiers = KeyModifiers.None, long? touchId = null)
    {
        var position = VirtualView.ToFramebuffer(x, y);
        var id = 0;
        if (touchId is { } touch && (!_contacts.TryMove(touch, position, out id, out var moved) || !moved))
        {
            return;
        }

        VirtualView.Post(new InputEvent.PointerMoved(position, modifiers) { PointerId = id });
    }

    public void PointerReleased(double x, double y, PointerButton button, KeyModifiers modifiers = KeyModifiers.None, long? touchId = null)
    {
        var position = VirtualView.ToFramebuffer(x, y);
        var id = 0;
        if (touchId is { } touch && !_contacts.Remove(touch, out id, out _))
        {
            return;
        }

        VirtualView.Post(new InputEvent.PointerReleased(position, button, modifiers) { PointerId = id });
    }

    /// <summary>Wheel or trackpad scrolling, in notches.</summary>
    public void Scrolled(double x, double y, float deltaX, float deltaY, KeyModifiers modifiers = KeyModifiers.None) =>
        VirtualView.Post(new InputEvent.Scrolled(VirtualView.ToFramebuffer(x, y), deltaX, deltaY, modifiers));

    public void KeyPressed(ShadowKey key, KeyModifiers modifiers, bool repeat = false) => VirtualView.Post(new InputEvent.KeyPressed(key, modifiers, repeat));

    public void KeyReleased(ShadowKey key, KeyModifiers modifiers) => VirtualView.Post(new InputEvent.KeyReleased(key, modifiers));

    public void TextEntered(string text) => VirtualView.Post(new InputEvent.TextEntered(text));

    ISurfacePresenter IPlatformSurface.Presenter => this;

    PresentOutcome ISurfacePresenter.Present(PixelImage frame, RectI damage, bool fullUpload)
    {
        var started = Stopwatch.GetTimestamp();
        var presented = PlatformView.Present(frame, damage, fullUpload);
        return new PresentOutcome(presented, !presented, 0, Stopwatch.GetElapsedTime(started).TotalMilliseconds);
    }

    void IPlatformSurface.StartClock() => PlatformView.StartClock();

    void IPlatformSurface.StopClock() => PlatformView.StopClock();

    void IPlatformSurface.SetCursor(CursorSpec cursor) => PlatformView.SetCursor(cursor);

    string? IPlatformSurface.GetClipboardText() => _clipboard.Text;

    void IPlatformSurface.SetClipboardText(string text)
    {
        _clipboard.Set(text);
        _ = Clipboard.Default.SetTextAsync(text);
    }

    void IPlatformSurface.ApplyFilter(SurfaceFilter filter) => PlatformView.Filter = filter;

    /// <summary>The platform view keeps no store of its own size: each Present brings the frame.</summary>
    void IPlatformSurface.GeometryChanged()
    {
    }
}
