namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>
/// OpenType GDEF glyph class assigned by the font.
/// </summary>
public enum GlyphClass : byte
{
    /// <summary>
    /// The numeric values are the class numbers used by GDEF.
    /// </summary>
    Unclassified = 0,
    Base = 1,
    Ligature = 2,
    Mark = 3,
    Component = 4,
}
