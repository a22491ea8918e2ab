using System.Runtime.InteropServices;

using StbImageSharp;

namespace Solverex.Multimedia.Image;

/// <summary>
/// A bitmap of <see cref="ColorElement"/> pixels (straight alpha), stored row after row.
/// </summary>
public sealed class PixelImage
{
    private readonly ColorElement[] _pixels;

    /// <summary>A transparent black image of the given size.</summary>
    public PixelImage(int columns, int rows)
    {
        Columns = columns;
        Rows = rows;
        _pixels = new ColorElement[columns * rows];
    }

    public int Columns { get; }

    public int Rows { get; }

    /// <summary>Row <paramref name="y"/> as a live, writable view of the image's own storage.</summary>
    public Span<ColorElement> GetRowSpan(int y) => _pixels.AsSpan(y * Columns, Columns);

    public ReadOnlySpan<ColorElement> GetRowReadOnlySpan(int y) => GetRowSpan(y);

    /// <summary>Decodes an encoded image file (PNG and the other formats stb_image reads).</summary>
    public static PixelImage LoadFromFileBuffer(byte[] data)
    {
        ImageResult decoded = ImageResult.FromMemory(data, ColorComponents.RedGreenBlueAlpha);
        var image = new PixelImage(decoded.Width, decoded.Height);
        decoded.Data.AsSpan(0, image._pixels.Length * 4).CopyTo(MemoryMarshal.AsBytes(image._pixels.AsSpan()));
        return image;
    }
}
