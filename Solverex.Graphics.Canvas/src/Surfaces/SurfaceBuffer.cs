using System;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Surfaces;

/// <summary>
/// A two-dimensional, row-addressable store of premultiplied pixels - the shape of an owned surface buffer (<see cref="OwnedSurfaceBuffer"/>) or a direct viewport over an existing image's storage (<see cref="DirectImageSurfaceBuffer"/>) - handing each raster routine one row at a time as a span.
/// </summary>
/// <remarks>
/// <para>
/// Row indices are validated against <see cref="Height"/>: a row reference outside the bounds yields an empty span, so a caller that resumes a clipped horizontal run without checking the edges simply produces nothing for the missed cell instead of writing an adjacent row or past the end of its storage.
/// </para>
/// <para>The conversions to and from non-premultiplied images live in <see cref="SurfaceBufferConversion"/> rather than on this base class.</para>
/// </remarks>
public abstract class SurfaceBuffer
{
    /// <summary>Width in pixels.</summary>
    public abstract int Width { get; }

    /// <summary>Height in pixels.</summary>
    public abstract int Height { get; }

    /// <summary>Returns row <paramref name="y"/> as a span of premultiplied pixels (empty for a <paramref name="y"/> outside the bounds).</summary>
    public abstract Span<ColorElement> GetRow(int y);

    /// <summary>
    /// Sets every pixel of the surface to the given premultiplied colour - an owned buffer overrides this with <see cref="Span{T}.Fill"/> over its whole storage in a single call, otherwise the base implementation walks the rows once each.
    /// </summary>
    public virtual void FillAll(ColorElement premultiplied)
    {
        // GetRow returns an empty span outside the height, so the loop bound alone keeps this
        // inside the storage.
        for (int y = 0; y < Height; y++)
            GetRow(y).Fill(premultiplied);
    }
}
