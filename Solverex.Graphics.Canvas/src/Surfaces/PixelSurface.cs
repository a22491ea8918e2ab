using System;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Surfaces;

/// <summary>
/// A draw target backed by premultiplied pixels, bound to a <see cref="PixelImage"/> or standalone.
/// </summary>
/// <remarks>
/// <para>
/// A surface built over a <i>fully opaque</i> image wraps it directly (<see cref="IsDirect"/>): the buffer <i>is</i> the image's pixel store, so a flush has nothing to copy and the draw lands in the image without a conversion pass - until an <see cref="EnsureOwnedBuffer"/> call copies the pixels into a buffer of the surface's own. Every other case holds an owned buffer and converts it back into the bound image on <see cref="Flush()"/> or <see cref="Dispose"/>.
/// </para>
/// <para>
/// A standalone surface - created via <see cref="Create(int,int)"/>, <see cref="Create(int,int,ColorElement)"/> or <see cref="FromImage"/> - has no image to land in, so its pixels are dropped on <see cref="Dispose"/>; <see cref="Snapshot"/> copies them out beforehand.
/// </para>
/// </remarks>
public sealed class PixelSurface : IDisposable
{
    /// <summary>
    /// Not readonly, because EnsureOwnedBuffer swaps a direct view for an owned copy while the
    /// surface stays in use.
    /// </summary>
    private SurfaceBuffer _buffer;
    private readonly PixelImage? _boundImage;
    private DrawingCanvas? _canvas;
    private bool _disposed;
    // Dispose skips its whole-image flush when a region flush has already run: the caller asked for exactly that region and
    // transferring the rest too would overwrite the unflushed remainder of the image with the still-transparent buffer.
    private bool _flushedRegion;

    /// <summary>
    /// IsDirect must be true only when the buffer is a DirectImageSurfaceBuffer over boundImage;
    /// Flush relies on this to skip the copy back.
    /// </summary>
    private PixelSurface(SurfaceBuffer buffer, PixelImage? boundImage, bool isDirect)
    {
        _buffer = buffer;
        _boundImage = boundImage;
        IsDirect = isDirect;
    }

    /// <summary>A fresh, transparent, standalone surface - there is no image to flush back into.</summary>
    public static PixelSurface Create(int width, int height) => new(new OwnedSurfaceBuffer(width, height), null, false);

    /// <summary>A fresh, standalone surface filled once with <paramref name="fill"/>.</summary>
    public static PixelSurface Create(int width, int height, ColorElement fill)
    {
        var surface = new PixelSurface(new OwnedSurfaceBuffer(width, height), null, false);
        // The buffer stores premultiplied pixels, so the fill colour is converted first; for
        // example a half-alpha red of 255 is stored as about 128.
        surface._buffer.FillAll(Rasterization.PixelMath.Premultiply(fill));
        return surface;
    }

    /// <summary>
    /// A surface bound to <paramref name="image"/>. A fully-opaque image is wrapped in place with no copy at all (every pixel's alpha is the full 255, so the premultiplied twin equals the image's own pixels) and drawing lands in it directly; any other image is copied once, premultiplied, into a fresh buffer that is converted back into the image on flush.
    /// </summary>
    public static PixelSurface ForImage(PixelImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        // This check walks every pixel once, so building a surface costs a full read of the image
        // even when nothing is copied afterwards.
        if (SurfaceBufferConversion.IsFullyOpaque(image))
            return new PixelSurface(new DirectImageSurfaceBuffer(image), image, true);
        var buffer = new OwnedSurfaceBuffer(image.Columns, image.Rows);
        // Rows and columns beyond the smaller of the two sizes are skipped, but here both sizes
        // match the image.
        SurfaceBufferConversion.CopyIn(image, buffer);
        return new PixelSurface(buffer, image, false);
    }

    /// <summary>A standalone surface whose new buffer is seeded with <paramref name="image"/>'s pixels (premultiplied on the way in); it is not bound to the image, which drawing on the surface never changes.</summary>
    public static PixelSurface FromImage(PixelImage image)
    {
        ArgumentNullException.ThrowIfNull(image);
        var buffer = new OwnedSurfaceBuffer(image.Columns, image.Rows);
        SurfaceBufferConversion.CopyIn(image, buffer);
        return new PixelSurface(buffer, null, false);
    }

    /// <summary>Width in pixels.</summary>
    public int Width => _buffer.Width;

    /// <summary>Height in pixels.</summary>
    public int Height => _buffer.Height;

    /// <summary>The full surface area.</summary>
    public RectI Bounds => new(0, 0, Width, Height);

    /// <summary>
    /// True when the surface's buffer <i>is</i> its bound image's pixel store: drawing lands in the image with no conversion pass on <see cref="Dispose"/> or <see cref="Flush()"/>. Always false for a standalone surface, a buffer-backed image surface (<see cref="FromImage"/>), and the opaque-image twin after an <see cref="EnsureOwnedBuffer"/> copy.
    /// </summary>
    public bool IsDirect { get; private set; }

    /// <summary>The image this surface flushes back to on <see cref="Flush()"/> or <see cref="Dispose"/>, or null for a standalone surface that neither owns nor targets an image.</summary>
    public PixelImage? BoundImage => _boundImage;

    /// <summary>The pixel buffer the canvas draws into.</summary>
    public SurfaceBuffer Buffer => _buffer;

    /// <summary>The canvas drawing onto this surface; created on first use and cached so its save/restore state is continuous.</summary>
    public DrawingCanvas Canvas => _canvas ??= new DrawingCanvas(this);

    /// <summary>
    /// Copies a <i>direct</i> surface's pixels into a fresh owned buffer and detaches from the image (IsDirect becomes false) - the explicit splits-from-the-image operation a consumer takes when it wants a copy the image then sees only on the next flush. A no-op on an already-owned surface.
    /// </summary>
    public void EnsureOwnedBuffer()
    {
        // An owned surface keeps its buffer as it is, so calling this twice copies only once.
        if (!IsDirect) return;
        var owned = new OwnedSurfaceBuffer(Width, Height);
        for (int y = 0; y < Height; y++)
            _buffer.GetRow(y).CopyTo(owned.GetRow(y));
        _buffer = owned;
        IsDirect = false;
    }

    /// <summary>Writes the premultiplied buffer back into the bound image as non-premultiplied pixels (a no-op for a standalone surface). A direct surface has nothing to transfer - the buffer already is the image's pixel store - so the call returns without a pass.</summary>
    public void Flush()
    {
        // A direct surface has no separate copy to write back, and a standalone surface has no
        // image to write to.
        if (_boundImage is null || IsDirect) return;
        SurfaceBufferConversion.CopyOut(_buffer, _boundImage);
    }

    /// <summary>
    /// Transfers only <paramref name="region"/>'s pixels back into the bound image, non-premultiplied like the whole-buffer <see cref="Flush()"/>, leaving the rest of the image untouched; the region intersects the surface and the image bounds and an empty intersection is a no-op. A direct surface has nothing to transfer - the buffer already is the image's pixel store - so the overload returns without a pass as well. A standalone surface ignores both overloads.
    /// </summary>
    public void Flush(RectI region)
    {
        if (_boundImage is null || IsDirect) return;
        // The flag is set before the copy, so a later Dispose skips its whole-image flush even if
        // this copy throws.
        _flushedRegion = true;
        SurfaceBufferConversion.CopyOut(_buffer, _boundImage, region);
    }

    /// <summary>A fresh non-premultiplied <see cref="PixelImage"/> copied out of the current buffer - the immutable snapshot a resource cache or exporter holds independently of this surface.</summary>
    public PixelImage Snapshot() => SurfaceBufferConversion.ToPixelImage(_buffer);

    /// <summary>The colour of one pixel, un-premultiplied; a point outside the surface reads as fully transparent black.</summary>
    public ColorElement GetPixel(int x, int y)
    {
        // Casting to uint turns a negative coordinate into a large value, so one comparison
        // rejects both sides of the range.
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
            return default;
        // A pixel with zero alpha cannot bring back its colour, so the colour that comes out
        // depends on Unpremultiply.
        return Rasterization.PixelMath.Unpremultiply(_buffer.GetRow(y)[x]);
    }

    /// <summary>Flushes a bound surface back to its image unless a region flush has already run; a standalone surface's pixels are dropped.</summary>
    public void Dispose()
    {
        // Repeated Dispose calls return early, so the image is written back at most once.
        if (_disposed) return;
        _disposed = true;
        // After any region flush, a whole flush never happens again, including one that Dispose
        // would otherwise run.
        if (!_flushedRegion)
            Flush();
    }
}
