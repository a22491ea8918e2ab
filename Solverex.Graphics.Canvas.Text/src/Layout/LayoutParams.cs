namespace Solverex.Graphics.Canvas.Text.Layout;

/// <summary>
/// Controls the line-breaking strictness.
/// </summary>
public enum LineBreakStrictness
{
    /// <summary>
    /// Looser breaking rules.
    /// </summary>
    Loose,

    /// <summary>
    /// Default CSS-conformant strictness.
    /// </summary>
    Normal,

    /// <summary>
    /// Strictest breaking rules.
    /// </summary>
    Strict,
}

/// <summary>
/// Controls how atomic inline placeholders are aligned on the line.
/// </summary>
public enum InlineAlignment
{
    /// <summary>Baseline of the placeholder rectangle sits on the line baseline.</summary>
    Baseline,

    /// <summary>Top of the placeholder rectangle aligns with the line's top edge.</summary>
    Top,

    /// <summary>Placeholder is centered vertically on the line.</summary>
    Middle,

    /// <summary>Bottom of the placeholder rectangle aligns with the bottom line edge.</summary>
    Bottom,
}

/// <summary>
/// Describes text decoration behavior (underline, overline, strikethrough).
/// </summary>
[Flags]
public enum TextDecoration
{
    /// <summary>
    /// These are bit flags, so an underline and a strikethrough together have the value 5.
    /// </summary>
    None = 0,
    Underline = 1,
    Overline = 2,
    LineThrough = 4,
}

/// <summary>Identifies the line style used to draw a decoration.</summary>
public enum TextDecorationStyle
{
    Solid,
    Double,
    Dotted,
    Dashed,
    Wavy,

    /// <summary>Draws the decoration as one or more short segments with gaps between glyph ink crossings.</summary>
    Gap,
}

/// <summary>
/// Any value other than Normal makes TextStyle use a smaller rendered size.
/// </summary>
public enum FontVariant
{
    /// <summary>Default normal rendering.</summary>
    Normal,

    /// <summary>Super-script: small and raised.</summary>
    Superscript,

    /// <summary>Subscript: small and lowered.</summary>
    Subscript,
}

/// <summary>
/// Optional caller hook for choosing typefaces for layout and rendering.
/// </summary>
public interface IFontMapper
{
    /// <summary>
    /// Resolves a font for the given style. Return null to use default resolution.
    /// </summary>
    Font? MapFont(TextStyle style, FontManager manager);
}

/// <summary>
/// Justify is a fourth mode, in addition to left, center and right alignment.
/// </summary>
public enum ParagraphAlignment
{
    Left,
    Center,
    Right,
    Justify,
}

public enum TextWrapping
{
    Word,
    Character,
    None,
}

/// <summary>
/// Identifies what kind of cursor movement or selection modification should apply.
/// </summary>
public enum NavigationGranularity
{
    /// <summary>Move by one grapheme cluster.</summary>
    Character,

    /// <summary>Move to the next or previous word boundary.</summary>
    Word,

    /// <summary>
    /// Move to the next or previous line, keeping the caret's horizontal position.
    /// </summary>
    Line,

    /// <summary>
    /// Move to the current line's start or end boundary.
    /// </summary>
    LineBoundary,

    /// <summary>Move to the start or end of the entire paragraph.</summary>
    Document,
}

/// <summary>
/// Classifies which kind of boundary applies at a given UTF-16 source index.
/// </summary>
public enum BreakOpportunity
{
    /// <summary>No break is allowed between this character and the next.</summary>
    Prohibited,

    /// <summary>
    /// A break is allowed here if needed.
    /// </summary>
    Allowed,

    /// <summary>A break must occur here.</summary>
    Mandatory,
}
