using System.Globalization;

using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Colour conversion, blending and perceptual tests.
///
/// <para>
/// Everything here is straight alpha in sRGB, matching <see cref="ColorElement"/>.
/// </para>
/// </summary>
public static class Colors
{
    public static readonly ColorElement Transparent = new(0, 0, 0, 0);
    public static readonly ColorElement Black = new(0, 0, 0, 255);
    public static readonly ColorElement White = new(255, 255, 255, 255);

    /// <summary>
    /// Parses <c>#RGB</c>, <c>#RGBA</c>, <c>#RRGGBB</c> or <c>#RRGGBBAA</c>.  The leading
    /// <c>#</c> is optional and matching is case-insensitive.
    /// </summary>
    public static ColorElement Hex(string hex)
    {
        // A non-hex character throws FormatException instead of reading as zero.
        static int Nibble(char c) => c switch
        {
            >= '0' and <= '9' => c - '0',
            >= 'a' and <= 'f' => c - 'a' + 10,
            >= 'A' and <= 'F' => c - 'A' + 10,
            _ => throw new FormatException($"'{c}' is not a hexadecimal digit.")
        };

        static byte Pair(ReadOnlySpan<char> s, int at) =>
            byte.Parse(s.Slice(at, 2), System.Globalization.NumberStyles.HexNumber, CultureInfo.InvariantCulture);

        // Surrounding whitespace and one leading '#' are stripped before the length selects the
        // form.
        ReadOnlySpan<char> s = hex.AsSpan().Trim();
        if (s.Length > 0 && s[0] == '#')
            s = s[1..];

        switch (s.Length)
        {
            // Each short-form digit is doubled, so multiplying by 17 maps f to 255 and 8 to 136.
            case 3:
                return new ColorElement((byte)(Nibble(s[0]) * 17), (byte)(Nibble(s[1]) * 17), (byte)(Nibble(s[2]) * 17), 255);
            case 4:
                return new ColorElement((byte)(Nibble(s[0]) * 17), (byte)(Nibble(s[1]) * 17), (byte)(Nibble(s[2]) * 17), (byte)(Nibble(s[3]) * 17));
            case 6:
                return new ColorElement(Pair(s, 0), Pair(s, 2), Pair(s, 4), 255);
            case 8:
                return new ColorElement(Pair(s, 0), Pair(s, 2), Pair(s, 4), Pair(s, 6));
            // Other lengths, including empty, go to the library parser with the untrimmed string.
            default:
                // Anything else is left to the library's own parser.
                if (ColorElement.TryParse(hex, out ColorElement parsed))
                    return parsed;
                throw new FormatException($"Unsupported colour literal '{hex}'.");
        }
    }

    /// <summary>
    /// Values are clamped instead of wrapped, so 300 becomes 255 where a plain byte cast would give
    /// 44.
    /// </summary>
    public static ColorElement Rgb(int r, int g, int b) => new((byte)Clamp255(r), (byte)Clamp255(g), (byte)Clamp255(b), 255);

    public static ColorElement Rgba(int r, int g, int b, int a) =>
        new((byte)Clamp255(r), (byte)Clamp255(g), (byte)Clamp255(b), (byte)Clamp255(a));

    /// <summary>
    /// Shared by the constructor helpers, Fade and WithOpacity so that out-of-range ints never wrap
    /// when cast to byte.
    /// </summary>
    private static int Clamp255(int v) => v < 0 ? 0 : v > 255 ? 255 : v;

    /// <summary>Scales the alpha channel, leaving RGB untouched.</summary>
    public static ColorElement Fade(this ColorElement c, float factor) => factor >= 1f
        ? c
        : new ColorElement(c.Red, c.Green, c.Blue, (byte)Clamp255((int)MathF.Round(c.Alpha * MathF.Max(0f, factor))));

    /// <summary>Replaces the alpha channel entirely, for whole-surface fades.</summary>
    public static ColorElement WithOpacity(this ColorElement c, float opacity) => new(c.Red, c.Green, c.Blue,
        (byte)Clamp255((int)MathF.Round(255f * Math.Clamp(opacity, 0f, 1f))));

    /// <summary>
    /// Straight-alpha blend over all four channels.  Returns <paramref name="a"/> for
    /// <paramref name="t"/> at or below 0 and <paramref name="b"/> at or above 1.
    /// </summary>
    public static ColorElement Lerp(ColorElement a, ColorElement b, float t)
    {
        // The endpoints return the inputs exactly, so Lighten or Darken by 0 or 1 keeps the colour
        // or fully replaces it.
        if (t <= 0f) return a;
        if (t >= 1f) return b;
        // The byte casts truncate, so halfway from 0 to 255 gives 127, not 128.
        return new ColorElement(
            (byte)(a.Red + (b.Red - a.Red) * t),
            (byte)(a.Green + (b.Green - a.Green) * t),
            (byte)(a.Blue + (b.Blue - a.Blue) * t),
            (byte)(a.Alpha + (b.Alpha - a.Alpha) * t));
    }

    /// <summary>
    /// Porter-Duff <c>over</c> on straight alpha.  Use this, not <see cref="Lerp"/>, when the
    /// result is the composite colour rather than a position along a gradient.
    /// </summary>
    public static ColorElement Over(ColorElement under, ColorElement over)
    {
        // Fully transparent and fully opaque overlays return exact results without rounding.
        if (over.Alpha == 0) return under;
        if (over.Alpha == 255) return over;

        // Each channel is (over·a + under·ua·(1 − a)) / outA, where outA = a + ua·(1 − a). White at
        // alpha 128 over opaque black gives 128.
        float a = over.Alpha / 255f;
        float ub = under.Alpha / 255f * (1f - a);
        float outA = a + ub;
        return new ColorElement(
            (byte)MathF.Round((over.Red * a + under.Red * ub) / outA),
            (byte)MathF.Round((over.Green * a + under.Green * ub) / outA),
            (byte)MathF.Round((over.Blue * a + under.Blue * ub) / outA),
            (byte)MathF.Round(outA * 255f));
    }

    /// <summary>Moves toward white by <paramref name="amount"/> in [0, 1] in sRGB space.</summary>
    public static ColorElement Lighten(this ColorElement c, float amount) => Lerp(c, new ColorElement(255, 255, 255, c.Alpha), amount);

    /// <summary>Moves toward black by <paramref name="amount"/> in [0, 1].</summary>
    public static ColorElement Darken(this ColorElement c, float amount) => Lerp(c, new ColorElement(0, 0, 0, c.Alpha), amount);

    /// <summary>
    /// WCAG relative luminance of the opaque portion, in [0, 1].
    /// </summary>
    public static float Luminance(this ColorElement c)
    {
        // Alpha plays no part here. Green dominates with a weight of 0.7152.
        float r = Linearize(c.Red), g = Linearize(c.Green), b = Linearize(c.Blue);
        return 0.2126f * r + 0.7152f * g + 0.0722f * b;
    }

    static float Linearize(byte channel)
    {
        // sRGB decoding uses a linear segment up to 0.04045 and a 2.4 power curve above it, so 128
        // gives about 0.216.
        float v = channel / 255f;
        return v <= 0.04045f
            ? v / 12.92f
            : MathF.Pow((v + 0.055f) / 1.055f, 2.4f);
    }

    /// <summary>
    /// Picks black or white whichever reads against <paramref name="background"/>.
    ///
    /// Used when a fill's label has no colour of its own, e.g. text on an
    /// accent-coloured badge that must follow the user's chosen tint.
    /// </summary>
    public static ColorElement ContrastingText(ColorElement background)
    {
        // 0.179 is the luminance at which white and black reach equal contrast; above it
        // a sentence in white falls below 4.5:1.
        return background.Luminance() > 0.179f ? Black : White;
    }

    /// <summary>WCAG contrast ratio between two colours, in [1, 21]; order-independent.</summary>
    public static float ContrastRatio(ColorElement a, ColorElement b)
    {
        float la = a.Luminance(), lb = b.Luminance();
        // The 0.05 offsets bound the ratio: white on black is 1.05 / 0.05 = 21, and equal colours
        // give 1.
        return la > lb ? (la + 0.05f) / (lb + 0.05f) : (lb + 0.05f) / (la + 0.05f);
    }

    /// <summary>
    /// Converts to hue (degrees, [0, 360)), saturation ([0, 1]) and value ([0, 1]).
    /// </summary>
    public static (float Hue, float Saturation, float Value) ToHsv(this ColorElement c)
    {
        float r = c.Red / 255f, g = c.Green / 255f, b = c.Blue / 255f;
        float max = MathF.Max(r, MathF.Max(g, b));
        float min = MathF.Min(r, MathF.Min(g, b));
        float delta = max - min;

        float hue = 0f;
        // Greys, whose delta is near zero, get hue 0 instead of a division by zero.
        if (delta > 1e-6f)
        {
            // % keeps the sign, so a negative result is wrapped below. For example, (255, 0, 128)
            // gives about −30, stored as about 330.
            if (max == r) hue = 60f * (((g - b) / delta) % 6f);
            else if (max == g) hue = 60f * ((b - r) / delta + 2f);
            else hue = 60f * ((r - g) / delta + 4f);
        }
        if (hue < 0f) hue += 360f;

        // Black has max 0, so its saturation is 0 instead of NaN.
        return (hue, max <= 0f ? 0f : delta / max, max);
    }

    /// <summary>Builds a colour from HSV: hue in degrees, saturation and value in [0, 1].</summary>
    public static ColorElement FromHsv(float hue, float saturation, float value, byte alpha = 255)
    {
        // Any hue is wrapped into [0, 360), including negatives: −30 becomes 330 and 720 becomes
        // 0.
        hue = (hue % 360f + 360f) % 360f;
        saturation = Math.Clamp(saturation, 0f, 1f);
        value = Math.Clamp(value, 0f, 1f);

        // chroma is the largest channel above m, and h is the middle channel within the hue's
        // 60-degree sector. Hue 30, saturation 1 and value 1 give (255, 128, 0).
        float chroma = value * saturation;
        float h = chroma * (1f - MathF.Abs((hue / 60f) % 2f - 1f));
        float m = value - chroma;

        (float r, float g, float b) = hue switch
        {
            < 60f => (chroma, h, 0f),
            < 120f => (h, chroma, 0f),
            < 180f => (0f, chroma, h),
            < 240f => (0f, h, chroma),
            < 300f => (h, 0f, chroma),
            _ => (chroma, 0f, h)
        };

        return new ColorElement(
            (byte)MathF.Round((r + m) * 255f),
            (byte)MathF.Round((g + m) * 255f),
            (byte)MathF.Round((b + m) * 255f),
            alpha);
    }

    /// <summary>Converts to hue (degrees), saturation and lightness, each in [0, 1].</summary>
    public static (float Hue, float Saturation, float Lightness) ToHsl(this ColorElement c)
    {
        float r = c.Red / 255f, g = c.Green / 255f, b = c.Blue / 255f;
        float max = MathF.Max(r, MathF.Max(g, b));
        float min = MathF.Min(r, MathF.Min(g, b));
        float delta = max - min;
        float lightness = (max + min) * 0.5f;

        float hue = 0f;
        if (delta > 1e-6f)
        {
            if (max == r) hue = 60f * (((g - b) / delta) % 6f);
            else if (max == g) hue = 60f * ((b - r) / delta + 2f);
            else hue = 60f * ((r - g) / delta + 4f);
        }
        if (hue < 0f) hue += 360f;

        // The divisor is zero only at lightness 0 or 1, where delta is also zero and the guard
        // returns 0. The clamp absorbs float error near those extremes.
        float saturation = delta <= 1e-6f ? 0f : delta / (1f - MathF.Abs(2f * lightness - 1f));
        return (hue, Math.Clamp(saturation, 0f, 1f), lightness);
    }

    /// <summary>Builds a colour from HSL: hue in degrees, saturation and lightness in [0, 1].</summary>
    public static ColorElement FromHsl(float hue, float saturation, float lightness, byte alpha = 255)
    {
        hue = (hue % 360f + 360f) % 360f;
        saturation = Math.Clamp(saturation, 0f, 1f);
        lightness = Math.Clamp(lightness, 0f, 1f);

        // Chroma peaks at lightness 0.5 and falls to 0 at black and white. Lightness 0.5 with
        // saturation 1 gives a pure hue with m = 0.
        float chroma = (1f - MathF.Abs(2f * lightness - 1f)) * saturation;
        float h = chroma * (1f - MathF.Abs((hue / 60f) % 2f - 1f));
        float m = lightness - chroma * 0.5f;

        (float r, float g, float b) = hue switch
        {
            < 60f => (chroma, h, 0f),
            < 120f => (h, chroma, 0f),
            < 180f => (0f, chroma, h),
            < 240f => (0f, h, chroma),
            < 300f => (h, 0f, chroma),
            _ => (chroma, 0f, h)
        };

        return new ColorElement(
            (byte)MathF.Round((r + m) * 255f),
            (byte)MathF.Round((g + m) * 255f),
            (byte)MathF.Round((b + m) * 255f),
            alpha);
    }
}
