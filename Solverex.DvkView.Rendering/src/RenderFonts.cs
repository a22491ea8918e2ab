using System.Collections.Concurrent;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.DvkView.Rendering;

/// <summary>
/// The two faces graph text is set in, regular and semibold, taken once from the shared
/// <see cref="FontManager"/>, with one <see cref="Font"/> kept per size.
/// </summary>
public static class RenderFonts
{
    private static Typeface? _regular, _semibold;

    /// <summary>Callers ask for sizes quantised to a quarter unit, so these stay small.</summary>
    private static readonly ConcurrentDictionary<float, Font> RegularSizes = new(), SemiboldSizes = new();

    /// <summary>
    /// Picks the two faces, once; the host registers its own fonts with
    /// <see cref="FontManager.Default"/> beforehand. An error when there is no font at all.
    /// </summary>
    public static void Register()
    {
        if (_semibold is not null)
            return;
        _regular = Match(FontStyle.Normal);
        _semibold = Match(new FontStyle(FontWeight.SemiBold, FontWidth.Normal, FontSlant.Upright));
    }

    /// <summary>The regular face at this size.</summary>
    public static Font At(float size)
    {
        Register();
        return RegularSizes.GetOrAdd(size, static size => new Font(_regular!, size));
    }

    /// <summary>The semibold face (or the nearest there is) at this size.</summary>
    public static Font SemiboldAt(float size)
    {
        Register();
        return SemiboldSizes.GetOrAdd(size, static size => new Font(_semibold!, size));
    }

    private static Typeface Match(FontStyle style) =>
        FontManager.Default.CreateDefault(style) ?? throw new InvalidOperationException(
            "No usable font was found to draw the graph with. Register a font file with FontManager.Default first.");
}
