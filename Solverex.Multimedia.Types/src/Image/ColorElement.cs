using System.Globalization;
using System.Runtime.InteropServices;

namespace Solverex.Multimedia.Image;

/// <summary>
/// One 8-bit sRGB pixel with straight (not premultiplied) alpha, laid out in memory as
/// Red, Green, Blue, Alpha. The default value is transparent black.
/// </summary>
[StructLayout(LayoutKind.Sequential)]
public readonly record struct ColorElement(byte Red, byte Green, byte Blue, byte Alpha = 255)
{
    /// <summary>An opaque colour from its three channels.</summary>
    public static ColorElement FromRgb(byte red, byte green, byte blue) => new(red, green, blue, 255);

    /// <summary>The same colour with another alpha.</summary>
    public ColorElement WithAlpha(byte alpha) => new(Red, Green, Blue, alpha);

    /// <summary>Writes <c>#rrggbb</c>, or <c>#rrggbbaa</c> when alpha is asked for.</summary>
    public string ToHex(bool withAlpha = false) =>
        withAlpha ? $"#{Red:x2}{Green:x2}{Blue:x2}{Alpha:x2}" : $"#{Red:x2}{Green:x2}{Blue:x2}";

    /// <summary>
    /// Reads a hex literal <c>#RGB</c>, <c>#RGBA</c>, <c>#RRGGBB</c> or <c>#RRGGBBAA</c>; the
    /// <c>#</c> is optional. Returns false for anything else.
    /// </summary>
    public static bool TryParse(string? text, out ColorElement color)
    {
        color = default;
        if (text is null) return false;
        ReadOnlySpan<char> s = text.AsSpan().Trim();
        if (s.Length > 0 && s[0] == '#') s = s[1..];
        if (s.Length is not (3 or 4 or 6 or 8)
            || !uint.TryParse(s, NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out uint v))
            return false;

        // Short forms double each digit; forms without alpha are opaque.
        if (s.Length <= 4)
        {
            if (s.Length == 3) v = (v << 4) | 0xF;
            v = ((v >> 12) & 0xF) << 24 | ((v >> 8) & 0xF) << 16 | ((v >> 4) & 0xF) << 8 | (v & 0xF);
            v *= 0x11;
        }
        else if (s.Length == 6)
        {
            v = (v << 8) | 0xFF;
        }
        color = new ColorElement((byte)(v >> 24), (byte)(v >> 16), (byte)(v >> 8), (byte)v);
        return true;
    }
}
