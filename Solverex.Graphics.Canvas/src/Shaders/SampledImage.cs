/*
 * Holds an image as a flat row-major ColorElement array. It is filled once from a PixelImage,
 * premultiplied on the way in, or from a SurfaceBuffer, copied as is. A running count of texels
 * whose alpha is not 255 drives IsOpaque. Refresh overwrites a clipped region from a source of the
 * same size, adjusts the count texel by texel and, if the mip chain exists, rebuilds only the mip
 * texels that region feeds. The chain is built on the first mip query by repeated 2×2 box
 * filtering; level 0 shares the base array, so refreshing the base needs no copy.
 */
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>
/// A <see cref="PixelImage"/> (or <see cref="SurfaceBuffer"/>) unpacked once
/// into premultiplied working-space memory for shader sampling.
/// </summary>
public sealed class SampledImage
{
    /// <summary>
    /// Row-major, indexed y * Width + x, and never empty, so a zero-sized image still holds one
    /// default texel.
    /// </summary>
    private readonly ColorElement[] _pixels;
    /// <summary>
    /// Null until EnsureMipChain runs; index 0 is the same array as _pixels.
    /// </summary>
    private ColorElement[][]? _mipPixels;
    /// <summary>
    /// Kept parallel to _mipPixels: entry i is the width of level i, and _mipHeights likewise holds
    /// its height.
    /// </summary>
    private int[]? _mipWidths;
    private int[]? _mipHeights;
    /// <summary>
    /// Counts texels whose alpha is below 255; IsOpaque is true only while this is zero.
    /// </summary>
    private int _translucentTexels;

    public SampledImage(PixelImage image)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }
        Width = image.Columns;
        Height = image.Rows;
        // Math.Max keeps the array non-empty when Width or Height is zero.
        _pixels = new ColorElement[Math.Max(1, Width * Height)];
        for (var y = 0; y < Height; y++)
        {
            var row = image.GetRowReadOnlySpan(y);
            var destination = _pixels.AsSpan(y * Width, Width);
            for (var x = 0; x < Width; x++)
            {
                var texel = row[x];
                if (texel.Alpha != 255)
                {
                    _translucentTexels++;
                }
                // The count uses the source alpha, read before the premultiply.
                destination[x] = PixelMath.Premultiply(texel);
            }
        }
    }

    public SampledImage(SurfaceBuffer buffer)
    {
        if (buffer is null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }
        Width = buffer.Width;
        Height = buffer.Height;
        _pixels = new ColorElement[Math.Max(1, Width * Height)];
        for (var y = 0; y < Height; y++)
        {
            ReadOnlySpan<ColorElement> row = buffer.GetRow(y);
            // Texels are copied without a premultiply step, unlike in the PixelImage constructor.
            row.CopyTo(_pixels.AsSpan(y * Width, Width));
            for (var x = 0; x < Width; x++)
            {
                if (row[x].Alpha != 255)
                {
                    _translucentTexels++;
                }
            }
        }
    }

    public int Width { get; }

    public int Height { get; }

    /// <summary>True when every texel is opaque.</summary>
    public bool IsOpaque => _translucentTexels == 0;

    public ReadOnlySpan<ColorElement> Pixels => _pixels;

    /// <summary>Reads a texel; out-of-bounds reads return transparent, and
    /// tiling is the caller's job.</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public ColorElement GetTexel(int x, int y)
    {
        if ((uint)x >= (uint)Width || (uint)y >= (uint)Height)
        {
            return default;
        }
        return _pixels[y * Width + x];
    }

    /// <summary>
    /// Re-reads <paramref name="region"/> (clipped to the image) from a PixelImage
    /// of the size this scratch was built from, keeping the translucent-texel count.
    /// </summary>
    public void Refresh(PixelImage image, RectI region)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }
        // Only an exact size match is accepted, because the row stride and the mip sizes are fixed
        // at construction.
        if (image.Columns != Width || image.Rows != Height)
        {
            throw new ArgumentException("The image is not the size this was built from.", nameof(image));
        }
        // A region wholly outside the image clips to empty and returns without touching the mips.
        var target = Clip(region);
        if (target.IsEmpty)
        {
            return;
        }
        for (var y = target.Top; y < target.Bottom; y++)
        {
            var row = image.GetRowReadOnlySpan(y);
            var destination = _pixels.AsSpan(y * Width, Width);
            for (var x = target.Left; x < target.Right; x++)
            {
                var texel = row[x];
                // Recount must run before the store, while destination still holds the old alpha.
                Recount(destination[x].Alpha, texel.Alpha);
                destination[x] = PixelMath.Premultiply(texel);
            }
        }
        RefreshMipChain(target);
    }

    /// <summary>Same as the <see cref="PixelImage"/> overload, for a
    /// <see cref="SurfaceBuffer"/>.</summary>
    public void Refresh(SurfaceBuffer buffer, RectI region)
    {
        if (buffer is null)
        {
            throw new ArgumentNullException(nameof(buffer));
        }
        if (buffer.Width != Width || buffer.Height != Height)
        {
            throw new ArgumentException("The buffer is not the size this was built from.", nameof(buffer));
        }
        var target = Clip(region);
        if (target.IsEmpty)
        {
            return;
        }
        var width = target.Width;
        for (var y = target.Top; y < target.Bottom; y++)
        {
            // Only the clipped columns are sliced, so the count and the copy cover the same
            // texels.
            ReadOnlySpan<ColorElement> row = buffer.GetRow(y).Slice(target.Left, width);
            var destination = _pixels.AsSpan(y * Width + target.Left, width);
            for (var x = 0; x < width; x++)
            {
                // The count runs before CopyTo overwrites the old alphas.
                Recount(destination[x].Alpha, row[x].Alpha);
            }
            row.CopyTo(destination);
        }
        RefreshMipChain(target);
    }

    private RectI Clip(RectI region) => region.Intersect(RectI.FromXYWH(0, 0, Width, Height));

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    private void Recount(byte previousAlpha, byte currentAlpha)
    {
        // Example: 255 to 128 adds one, and 128 to 255 removes one. 100 to 128 removes one and
        // adds one back, leaving the count unchanged. Equal alphas return early.
        if (previousAlpha == currentAlpha)
        {
            return;
        }
        if (previousAlpha != 255)
        {
            _translucentTexels--;
        }
        if (currentAlpha != 255)
        {
            _translucentTexels++;
        }
    }

    #region Mipmap (premultiplied working-space 2×2 box filter)

    /// <summary>
    /// Number of levels in the chain (level 0 is the base image). The chain
    /// is built lazily on first access and shared by all samplers.
    /// </summary>
    public int MipLevelCount
    {
        // Reading the count builds the whole chain if it does not exist yet.
        get { EnsureMipChain(); return _mipPixels!.Length; }
    }

    /// <summary>One premultiplied texel at <paramref name="level"/> (tiling is
    /// the shader's job; out-of-bounds reads return transparent).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.AggressiveInlining)]
    public ColorElement GetMipTexel(int level, int x, int y)
    {
        EnsureMipChain();
        if (level <= 0)
        {
            return GetTexel(x, y);
        }
        // Levels past the top are clamped to the last, 1×1 level rather than rejected.
        var mip = Math.Min(level, _mipPixels!.Length - 1);
        var width = _mipWidths![mip];
        var height = _mipHeights![mip];
        if ((uint)x >= (uint)width || (uint)y >= (uint)height)
        {
            return default;
        }
        return _mipPixels[mip][y * width + x];
    }

    public (int Width, int Height) GetMipSize(int level)
    {
        EnsureMipChain();
        // Clamps at both ends, so a negative level gives the base size.
        var mip = Math.Clamp(level, 0, _mipPixels!.Length - 1);
        return (_mipWidths![mip], _mipHeights![mip]);
    }

    private void EnsureMipChain()
    {
        if (_mipPixels is not null)
        {
            return;
        }
        // Counts halvings until both sides reach 1. Example: 5×3 goes to 2×1 and then to 1×1,
        // giving three levels. A zero-sized image stays at one level.
        var levels = 1;
        var currentWidth = Width;
        var currentHeight = Height;
        while (currentWidth > 1 || currentHeight > 1)
        {
            currentWidth = Math.Max(1, currentWidth / 2);
            currentHeight = Math.Max(1, currentHeight / 2);
            levels++;
        }
        var pixels = new ColorElement[levels][];
        var widths = new int[levels];
        var heights = new int[levels];
        pixels[0] = _pixels;
        widths[0] = Width;
        heights[0] = Height;
        // Each level is filtered from the one below it, so level n - 1 must be complete before
        // level n.
        for (var level = 1; level < levels; level++)
        {
            var width = Math.Max(1, widths[level - 1] / 2);
            var height = Math.Max(1, heights[level - 1] / 2);
            var destination = new ColorElement[width * height];
            pixels[level] = destination;
            widths[level] = width;
            heights[level] = height;
            BoxFilter(pixels[level - 1], widths[level - 1], heights[level - 1], destination, width, RectI.FromXYWH(0, 0, width, height));
        }
        _mipWidths = widths;
        _mipHeights = heights;
        // _mipPixels is assigned last because EnsureMipChain and RefreshMipChain treat its being
        // non-null as a finished chain.
        _mipPixels = pixels;
    }

    /// <summary>
    /// After a refresh the mip levels must track the base image. Base region R
    /// maps to level-1 region [R.Left/2, (R.Right+1)/2) × ..., and each higher
    /// level likewise, so one chained pass covers everything.
    /// </summary>
    private void RefreshMipChain(RectI region)
    {
        // With no chain there is nothing to update; a later build reads the refreshed base.
        if (_mipPixels is null)
        {
            return;
        }
        var area = region;
        for (var level = 1; level < _mipPixels.Length; level++)
        {
            var width = _mipWidths![level];
            var height = _mipHeights![level];
            // Example: base columns 3 to 6 (right edge exclusive) give level-1 columns 1 to 3,
            // whose 2×2 blocks read base columns 2 to 5. The Math.Min caps cover odd sizes, where
            // (Right + 1) >> 1 can exceed the level's width.
            var target = new RectI(area.Left >> 1, area.Top >> 1,
                Math.Min(width, (area.Right + 1) >> 1),
                Math.Min(height, (area.Bottom + 1) >> 1));
            if (target.IsEmpty)
            {
                return;
            }
            BoxFilter(_mipPixels[level - 1], _mipWidths![level - 1], _mipHeights![level - 1],
                _mipPixels[level], width, target);
            // The next level works from the region just rewritten at this level, not from the
            // original region.
            area = target;
        }
    }

    private static void BoxFilter(ColorElement[] source, int sourceWidth, int sourceHeight,
        ColorElement[] destination, int destinationWidth, RectI target)
    {
        for (var y = target.Top; y < target.Bottom; y++)
        {
            // Reads are clamped to the last source row and column, so a source one texel tall
            // averages its row with itself. With an odd size, such as width 5 going to 2, source
            // column 4 is never read.
            var sourceY0 = Math.Min(y * 2, sourceHeight - 1);
            var sourceY1 = Math.Min(y * 2 + 1, sourceHeight - 1);
            for (var x = target.Left; x < target.Right; x++)
            {
                var sourceX0 = Math.Min(x * 2, sourceWidth - 1);
                var sourceX1 = Math.Min(x * 2 + 1, sourceWidth - 1);
                var c00 = source[sourceY0 * sourceWidth + sourceX0];
                var c10 = source[sourceY0 * sourceWidth + sourceX1];
                var c01 = source[sourceY1 * sourceWidth + sourceX0];
                var c11 = source[sourceY1 * sourceWidth + sourceX1];
                // Round to nearest; the sum is premultiplied so averaging the
                // four corners cannot push any channel above the alpha.
                destination[y * destinationWidth + x] = new ColorElement(
                    (byte)((c00.Red + c10.Red + c01.Red + c11.Red + 2) >> 2),
                    (byte)((c00.Green + c10.Green + c01.Green + c11.Green + 2) >> 2),
                    (byte)((c00.Blue + c10.Blue + c01.Blue + c11.Blue + 2) >> 2),
                    (byte)((c00.Alpha + c10.Alpha + c01.Alpha + c11.Alpha + 2) >> 2));
            }
        }
    }

    #endregion
}
