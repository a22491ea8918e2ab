using System;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Surfaces;

/// <summary>
/// A non-copying <see cref="SurfaceBuffer"/> backed directly by a fully-opaque <see cref="PixelImage"/>: the full 255 alpha on every pixel means the premultiplied twin <i>is</i> the pixel value, so drawing lands in the image's own storage with no conversion pass either way.
/// </summary>
/// <remarks>
/// <para>
/// A <see cref="PixelSurface"/> built over a fully-opaque image wraps this directly, so a Flush has nothing to copy. <see cref="PixelSurface.EnsureOwnedBuffer"/> is the explicit split: it copies the pixels into a fresh owned buffer and detaches this view, after which the surface behaves like <see cref="PixelSurface.ForImage(PixelImage)"/> on a partially-transparent image.
/// </para>
/// </remarks>
public sealed class DirectImageSurfaceBuffer : SurfaceBuffer
{
    private readonly PixelImage _image;

    /// <summary>Wraps <paramref name="image"/> in place: the span for row <i>y</i> is the image's own pixel storage, so premultiplied writes go straight out unchanged.</summary>
    public DirectImageSurfaceBuffer(PixelImage image)
    {
        // The width and height are captured once, so the image must not be resized while this view
        // is in use.
        _image = image ?? throw new ArgumentNullException(nameof(image));
        Width = image.Columns;
        Height = image.Rows;
    }

    /// <summary>Width in pixels.</summary>
    public override int Width { get; }

    /// <summary>Height in pixels.</summary>
    public override int Height { get; }

    /// <summary>The wrapped image - the destination <see cref="PixelSurface.EnsureOwnedBuffer"/> splits its pixels away from.</summary>
    public PixelImage Image => _image;

    /// <summary>Row <paramref name="y"/> of the wrapped image as a writable span into its own storage; empty for any y outside &#91;0,&#160;Height).</summary>
    public override Span<ColorElement> GetRow(int y)
    {
        if ((uint)y >= (uint)Height) return Span<ColorElement>.Empty;
        // The span points into the image's own storage, so writes change the image at once; this
        // is correct only while every pixel stays opaque.
        return _image.GetRowSpan(y);
    }
}
