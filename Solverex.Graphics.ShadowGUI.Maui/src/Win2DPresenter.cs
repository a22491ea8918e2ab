using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;
using Microsoft.Graphics.Canvas;
using Microsoft.Graphics.Canvas.UI.Xaml;
using System;
using System.Diagnostics;
using Windows.Graphics.DirectX;
using UiColors = Microsoft.UI.Colors;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// Windows presenter, built on Win2D. The swap chain lives on the page's
/// <see cref="CanvasSwapChainPanel"/>.
/// </summary>
internal sealed class Win2DPresenter : ISurfacePresenter, IDisposable
{
    private readonly CanvasSwapChainPanel _panel;
    private CanvasSwapChain? _swapChain;
    private CanvasBitmap? _bitmap;
    private double _width;
    private double _height;
    private byte[] _staging = Array.Empty<byte>();
    private float _scale = 1f;

    public Win2DPresenter(CanvasSwapChainPanel panel) => _panel = panel;

    public SurfaceFilter Filter { get; set; }

    /// <summary>
    /// Receives the panel's current layout box and composition scale.
    /// Win2D's swap chain is created at that DPI, so the panel draws at its own layout size
    /// and the scale is carried by the DPI value.
    /// </summary>
    public void Resize(double width, double height, float scale)
    {
        _width = width;
        _height = height;
        _scale = scale;
    }

    /// <summary>
    /// Device-lost recoveries this presenter has made.
    /// </summary>
    public int DevicesLost { get; private set; }

    public PresentOutcome Present(PixelImage frame, RectI damage, bool fullUpload)
    {
        try
        {
            return PresentCore(frame, damage, fullUpload);
        }
        catch (Exception failure) when (IsDeviceLost(failure))
        {
            // Release everything that points at the dead device and let the next frame
            // build a fresh swap chain. The lost frame is never presented, so it reports as such.
            DevicesLost++;
            Trace.WriteLine($"ShadowGUI.Maui: the Direct3D device was lost (0x{failure.HResult:X8}); rebuilding the swap chain on the next tick.");
            // The next PresentCore sees a null swap chain and rebuilds both it and the bitmap,
            // forcing a full upload.
            ReleaseDeviceResources();
            return new PresentOutcome(Presented: false, DeviceLost: true, UploadMs: 0, PresentMs: 0);
        }
    }

    /// <summary>
    /// Recognises the HRESULTs that mean the device is gone; the HRESULT itself is the
    /// tell, and it is decisive even after the device handle is unusable.
    /// </summary>
    internal static bool IsDeviceLostResult(int result) => (uint)result switch
    {
        0x887A0005 or // DXGI_ERROR_DEVICE_REMOVED
        0x887A0006 or // DXGI_ERROR_DEVICE_HUNG
        0x887A0007 or // DXGI_ERROR_DEVICE_RESET
        0x887A0020 or // DXGI_ERROR_DRIVER_INTERNAL_ERROR
        0x8899000C => true, // D2DERR_RECREATE_TARGET
        _ => false,
    };

    private bool IsDeviceLost(Exception failure)
    {
        if (IsDeviceLostResult(failure.HResult))
        {
            return true;
        }

        // Asking the device can itself throw once it is gone, in which case the failure is treated
        // as not a device loss and rethrown.
        try
        {
            // While the device is still readable, trust its own verdict too.
            return _swapChain?.Device.IsDeviceLost(failure.HResult) ?? false;
        }
        catch (Exception)
        {
            return false;
        }
    }

    /// <summary>
    /// Unbinds the panel first, then disposes the bitmap and the swap chain; each step is
    /// allowed to fail, since the objects are abandoned either way.
    /// </summary>
    private void ReleaseDeviceResources()
    {
        try
        {
            // Unbinding comes first so the panel stops referencing the swap chain before it is
            // disposed.
            _panel.SwapChain = null;
        }
        catch (Exception)
        {
            // The compositor can refuse to drop the binding after a reset; the object is
            // abandoned either way.
        }

        try
        {
            _bitmap?.Dispose();
        }
        catch (Exception)
        {
        }

        try
        {
            _swapChain?.Dispose();
        }
        catch (Exception)
        {
        }

        _bitmap = null;
        _swapChain = null;
    }

    private PresentOutcome PresentCore(PixelImage frame, RectI damage, bool fullUpload)
    {
        // A zero-sized panel presents nothing; creating a swap chain of that size is skipped and
        // the next Resize supplies real dimensions.
        if (_width < 1 || _height < 1)
            return PresentOutcome.None;

        // Win2D sizes are in device-independent pixels, so a 1.5 composition scale gives 144 DPI
        // and physical buffers 1.5 times the layout size.
        float dpi = 96f * _scale;

        // A new or resized swap chain has undefined contents, so both paths force a full upload.
        if (_swapChain is null)
        {
            _swapChain = new CanvasSwapChain(CanvasDevice.GetSharedDevice(), (float)_width, (float)_height, dpi);
            _panel.SwapChain = _swapChain;
            fullUpload = true;
        }
        else if (Math.Abs(_swapChain.Size.Width - _width) > 0.01
              || Math.Abs(_swapChain.Size.Height - _height) > 0.01
              || _swapChain.Dpi != dpi)
        {
            _swapChain.ResizeBuffers((float)_width, (float)_height, dpi);
            fullUpload = true;
        }

        int w = frame.Columns;
        int h = frame.Rows;

        // The bitmap tracks the frame's pixel size, not the panel's; a new bitmap starts zeroed
        // and needs the whole frame.
        if (_bitmap is null || _bitmap.SizeInPixels.Width != w || _bitmap.SizeInPixels.Height != h)
        {
            _bitmap?.Dispose();
            // Alpha is ignored because the framebuffer is opaque.
            _bitmap = CanvasBitmap.CreateFromBytes(_swapChain.Device, new byte[w * h * 4],
                w, h, DirectXPixelFormat.R8G8B8A8UIntNormalized, 96,
                CanvasAlphaMode.Ignore);
            fullUpload = true;
        }

        if (fullUpload)
            damage = RectI.FromXYWH(0, 0, w, h);

        long t0 = Stopwatch.GetTimestamp();
        if (!damage.IsEmpty)
        {
            // Staging is reused while the damage size stays the same; for a 100 by 50 region it
            // holds 20,000 bytes.
            int needed = damage.Width * damage.Height * 4;
            if (_staging.Length != needed)
                _staging = new byte[needed];
            FramebufferAccess.CopyRegion(frame, damage, _staging);
            _bitmap.SetPixelBytes(_staging, damage.Left, damage.Top, damage.Width, damage.Height);
        }
        long t1 = Stopwatch.GetTimestamp();

        var size = _swapChain.Size;
        // Clearing to black first covers any area the stretched bitmap does not reach.
        using (var ds = _swapChain.CreateDrawingSession(UiColors.Black))
        {
            // The whole bitmap is stretched to the swap chain's size, so aspect ratio is not
            // preserved.
            ds.DrawImage(_bitmap,
                new Windows.Foundation.Rect(0, 0, size.Width, size.Height),
                new Windows.Foundation.Rect(0, 0, w, h),
                1f,
                Filter == SurfaceFilter.Nearest
                    ? CanvasImageInterpolation.NearestNeighbor
                    : CanvasImageInterpolation.Linear);
        }
        _swapChain.Present();
        long t2 = Stopwatch.GetTimestamp();

        // Timestamps are in Stopwatch ticks; dividing by Frequency and scaling by 1000 yields
        // milliseconds.
        double freq = Stopwatch.Frequency;
        return new PresentOutcome(true, false, (t1 - t0) * 1000.0 / freq, (t2 - t1) * 1000.0 / freq);
    }

    public void Dispose()
    {
        // Unlike the device-lost path, these steps are not guarded, so a failure here propagates.
        _panel.SwapChain = null;
        _bitmap?.Dispose();
        _swapChain?.Dispose();
        _bitmap = null;
        _swapChain = null;
    }
}
