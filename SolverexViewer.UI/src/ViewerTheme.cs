/*
 * Builds the viewer's theme by starting from the library's light or dark Skylight theme and
 * overriding font sizes, corner radii, control heights and a set of surface, text, primary, border
 * and accent colors.
 */
using Solverex.Graphics.ShadowGUI;

namespace SolverexViewer.UI;

public static class ViewerTheme
{
    /// <summary>
    /// The same flag picks both the base theme and, in each color ternary, which of the two hex
    /// values is used, so the palette always matches the base theme's mode.
    /// </summary>
    public static Theme Create(bool dark)
    {
        var baseTheme = dark ? Theme.SkylightDark() : Theme.Skylight();
        // Nested with expressions build copies, so only the listed members change; every other
        // typography, metric and color value keeps the base theme's setting.
        return baseTheme with
        {
            Typography = baseTheme.Typography with
            {
                Body = 14f,
                Caption = 11f,
                Title = 25f,
                Subtitle = 18f,
                Display = 44f
            },
            Metrics = baseTheme.Metrics with
            {
                Radius = 10f,
                RadiusSmall = 7f,
                RadiusLarge = 18f,
                ControlHeight = 38f,
                ControlHeightLarge = 44f
            },
            Colors = baseTheme.Colors with
            {
                AppBackground = Colors.Hex(dark ? "#11131C" : "#F5F5FA"),
                Surface = Colors.Hex(dark ? "#1B1E2B" : "#FFFFFF"),
                SurfaceMuted = Colors.Hex(dark ? "#202438" : "#F0F0F8"),
                SurfaceSunken = Colors.Hex(dark ? "#151825" : "#EBEDF5"),
                Text = Colors.Hex(dark ? "#F0F1FA" : "#23243B"),
                TextMuted = Colors.Hex(dark ? "#AFB4CB" : "#60657D"),
                Primary = Colors.Hex(dark ? "#A5A4FF" : "#5551D9"),
                PrimaryHover = Colors.Hex(dark ? "#B8B7FF" : "#4541C4"),
                PrimarySoft = Colors.Hex(dark ? "#2D2C4B" : "#EAE9FF"),
                OnPrimary = Colors.Hex(dark ? "#191830" : "#FFFFFF"),
                Border = Colors.Hex(dark ? "#303448" : "#E2E3ED"),
                Accent = Colors.Hex(dark ? "#74D8C8" : "#167C70")
            }
        };
    }
}
