using System;
using System.Collections.Generic;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// One named colour in a <see cref="ColorPalette"/>: the colour plus a human label
/// (<c>"Theme/Accent"</c>, <c>"Tailwind/Indigo 500"</c>, a user's saved swatch name, …) for
/// hover tooltips and the hex readout. A value type — palette swatches are compared and listed
/// far more often than they are identified.
/// </summary>
public readonly record struct ColorSwatch(string Name, ColorElement Color);

/// <summary>
/// A reusable swatch set: the data a <see cref="ColorPicker"/> renders as clickable squares.
/// Swatch names are fixed English labels, independent of <see cref="Strings.Culture"/>:
/// <list type="bullet">
/// <item><description><see cref="Standard"/> — the 55-swatch standard grid (11 base colours ×
/// {base, 60 % lighter, 30 % lighter, 25 % darker, 50 % darker}).</description></item>
/// <item><description><see cref="FromTheme"/> — a palette built from a <see cref="Palette"/>,
/// so the widget follows theme switches.</description></item>
/// </list>
/// </summary>
public sealed class ColorPalette
{
    /// <summary>Creates a named swatch set, laid out <paramref name="columns"/> per row.</summary>
    public ColorPalette(string name, IEnumerable<ColorSwatch> swatches, int columns)
    {
        // A null name becomes empty, and columns below 1 become 1, so the row count never divides
        // by zero.
        Name = name ?? string.Empty;
        // Swatches are copied into a new collection, so later changes to the source sequence do
        // not show in the palette.
        Swatches = [.. swatches];
        Columns = Math.Max(1, columns);
    }

    /// <summary>Palette name.</summary>
    public string Name { get; }

    /// <summary>The swatches, in display order (row-major, <see cref="Columns"/> per row).</summary>
    public IReadOnlyList<ColorSwatch> Swatches { get; }

    /// <summary>Swatches per row; the layout wraps at this count.</summary>
    public int Columns { get; }

    /// <summary>
    /// The "Standard colours" grid: eleven base hues, each with a 60 % and 30 % lighter tint
    /// and a 25 % and 50 % darker shade — Black, Dark red, Red, Orange, Yellow, Light green,
    /// Green, Light blue, Blue, Dark blue, Purple × five rows = 55 swatches in 11 columns.
    /// Colours are fixed colours, not theme tokens.
    /// </summary>
    public static ColorPalette Standard()
    {
        (string Hue, ColorElement Base)[] hues =
        {
            ("Black", Colors.Hex("#000000")),
            ("Dark red", Colors.Hex("#C00000")),
            ("Red", Colors.Hex("#FF0000")),
            ("Orange", Colors.Hex("#FFA500")),
            ("Yellow", Colors.Hex("#FFD700")),
            ("Light green", Colors.Hex("#92D050")),
            ("Green", Colors.Hex("#00A64F")),
            ("Light blue", Colors.Hex("#00B0F0")),
            ("Blue", Colors.Hex("#0070C0")),
            ("Dark blue", Colors.Hex("#002060")),
            ("Purple", Colors.Hex("#7030A0"))
        };

        var swatches = new List<ColorSwatch>();
        // Row 0 holds the eleven base colours, then one row per lighten amount and one per darken
        // amount, each row in hue order. This gives 11 × 5 = 55 swatches, row-major to match
        // Columns.
        foreach ((string hue, ColorElement colorElement) in hues)
        {
            swatches.Add(new ColorSwatch(hue, colorElement));
        }

        float[] lighten = { 0.6f, 0.3f }; // 60 % then 30 % lighter
        float[] darken = { 0.25f, 0.5f }; // 25 % then 50 % darker
        foreach (float amount in lighten)
        {
            foreach ((string hue, ColorElement colorElement) in hues)
            {
                // Names come out as, for example, "Red, lighter 60%"; rounding turns 0.6 into 60
                // rather than 60.000002.
                swatches.Add(new ColorSwatch($"{hue}, lighter {MathF.Round(amount * 100f):0}%", Colors.Lighten(colorElement, amount)));
            }
        }

        foreach (float amount in darken)
        {
            foreach ((string hue, ColorElement colorElement) in hues)
            {
                swatches.Add(new ColorSwatch($"{hue}, darker {MathF.Round(amount * 100f):0}%", Colors.Darken(colorElement, amount)));
            }
        }

        // The column count comes from the number of hues, so every row is one tint or shade level.
        return new ColorPalette("Standard colours", swatches, hues.Length);
    }

    /// <summary>
    /// A 10-column palette built from a <see cref="Palette"/>'s semantic tokens — the theme's
    /// own palette as captioned swatches (Text / Muted text / Surface / Sunken surface / Border /
    /// Primary / Accent / Success / Warning / Danger). Built fresh on each call, so calling it
    /// again after a theme switch picks up the new colours.
    /// </summary>
    public static ColorPalette FromTheme(Palette colors)
    {
        ArgumentNullException.ThrowIfNull(colors);

        // Colours are copied from the Palette now; a palette built earlier keeps the old theme's
        // colours.
        var swatches = new[]
        {
            new ColorSwatch("Text", colors.Text),
            new ColorSwatch("Muted text", colors.TextMuted),
            new ColorSwatch("Surface", colors.Surface),
            new ColorSwatch("Sunken surface", colors.SurfaceSunken),
            new ColorSwatch("Border", colors.Border),
            new ColorSwatch("Primary", colors.Primary),
            new ColorSwatch("Accent", colors.Accent),
            new ColorSwatch("Success", colors.Success),
            new ColorSwatch("Warning", colors.Warning),
            new ColorSwatch("Danger", colors.Danger)
        };

        return new ColorPalette("Theme colours", swatches, columns: 10);
    }
}
