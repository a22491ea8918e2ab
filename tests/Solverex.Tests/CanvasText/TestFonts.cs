/*
 * Gives the tests three shared typefaces. Each is read from its installed font file the first time
 * its property is used and is reused after that; Lazy's default mode makes that first load
 * thread-safe.
 */
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Tests.CanvasText;

/// <summary>Faces from the Debian font packages .ci/run installs, loaded once.</summary>
internal static class TestFonts
{
    private static readonly Lazy<Typeface> s_dejaVu = new(() => Typeface.FromFile("/usr/share/fonts/truetype/dejavu/DejaVuSans.ttf", 0));
    private static readonly Lazy<Typeface> s_inter = new(() => Typeface.FromFile("/usr/share/fonts/opentype/inter/Inter-Regular.otf", 0));
    private static readonly Lazy<Typeface> s_mono = new(() => Typeface.FromFile("/usr/share/fonts/truetype/jetbrains-mono/JetBrainsMono-Regular.ttf", 0));

    public static Typeface DejaVu => s_dejaVu.Value;
    public static Typeface Inter => s_inter.Value;
    public static Typeface JetBrainsMono => s_mono.Value;
}
