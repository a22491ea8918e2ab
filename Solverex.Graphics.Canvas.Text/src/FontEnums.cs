namespace Solverex.Graphics.Canvas.Text;

/// <summary>
/// Edge rendering mode for glyphs.
/// </summary>
public enum FontEdging
{
    Alias = 0,
    AntiAlias = 1,
}

/// <summary>
/// Slant selector of a font style.
/// </summary>
public enum FontSlant
{
    Upright = 0,
    Italic = 1,
    Oblique = 2,
}

/// <summary>
/// Weight selector of a font style, in CSS weight units.
/// </summary>
public enum FontWeight
{
    /// <summary>
    /// The values are in CSS weight units, so the &gt;= and &lt; comparisons in ResolveFont rely on
    /// this numeric order.
    /// </summary>
    Invisible = 0,
    Thin = 100,
    ExtraLight = 200,
    Light = 300,
    Normal = 400,
    Medium = 500,
    SemiBold = 600,
    Bold = 700,
    ExtraBold = 800,
    Black = 900,
    ExtraBlack = 1000,
}

/// <summary>
/// Width selector of a font style.
/// </summary>
public enum FontWidth
{
    /// <summary>
    /// The numeric order runs from narrowest to widest, starting at 1.
    /// </summary>
    UltraCondensed = 1,
    ExtraCondensed = 2,
    Condensed = 3,
    SemiCondensed = 4,
    Normal = 5,
    SemiExpanded = 6,
    Expanded = 7,
    ExtraExpanded = 8,
    UltraExpanded = 9,
}
