using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// One coloured run within a line. Spans are half-open over UTF-16 units (<see cref="string.Substring(int, int)"/>
    /// coordinates), never overlap, and leave text they do not cover in <see cref="SyntaxTokenKind.Plain"/> — a
    /// highlighter is free to emit only the tokens worth colouring and rely on the gaps being identity.
    /// </summary>
    public readonly record struct SyntaxSpan(int Start, int Length, SyntaxTokenKind Kind)
    {
        /// <summary>
        /// Half-open, so End is the first unit not covered.
        /// </summary>
        public int End => Start + Length;
    }

    /// <summary>
    /// Colours one line. Every keystroke re-colours only its own line, and the colouring is cached per line until
    /// the line's text or the state entering it changes.
    ///
    /// Grammars that are line-local can ignore the state arguments entirely (<see cref="PlainColouring"/> does).
    /// A grammar with token context that spans lines carries it through the previous state and the returned value,
    /// which is chained from the first line downwards and invalidated from the first edited line onwards.
    /// </summary>
    public interface ISyntaxColouring
    {
        string Name { get; }

        /// <summary>
        /// Append this line's spans to <paramref name="into"/> (which the caller has cleared) and return the lexer
        /// state at the end of the line. <paramref name="previousState"/> is the value this method returned for the
        /// previous line, or null at the first line.
        /// </summary>
        object ColourLine(string line, object previousState, System.Collections.Generic.List<SyntaxSpan> into);
    }

    /// <summary>Default colourer: emits no spans, so everything stays <see cref="Palette.Text"/>.</summary>
    public sealed class PlainColouring : ISyntaxColouring
    {
        public static PlainColouring Instance { get; } = new PlainColouring();
        public string Name => "Plain text";
        /// <summary>
        /// Returning null as the state is enough, because a line-local grammar never reads it.
        /// </summary>
        public object ColourLine(string line, object previousState, System.Collections.Generic.List<SyntaxSpan> into) => null;
    }

    public static class SyntaxColours
    {
        /// <summary>
        /// Theme colour for a token kind. Mapped onto the semantic palette rather than a fixed VS-style table so a
        /// light theme keeps its contrast: strings take <see cref="Palette.Success"/>, numbers and escapes the
        /// warm <see cref="Palette.Warning"/>, and so on. Comments use the muted text colour and stay quiet.
        /// </summary>
        public static ColorElement For(Theme theme, SyntaxTokenKind kind)
        {
            Palette p = theme.Colors;
            // On a light theme the accent colours are darkened by 35% so they keep contrast against the page;
            // a dark theme uses them unchanged.
            float darken = theme.IsDark ? 0f : 0.35f;
            switch (kind)
            {
                case SyntaxTokenKind.Keyword:
                case SyntaxTokenKind.Tag:
                case SyntaxTokenKind.Markup:
                    return Colors.Darken(p.Primary, darken);
                case SyntaxTokenKind.Type:
                case SyntaxTokenKind.Attribute:
                    return Colors.Darken(p.Accent, darken);
                case SyntaxTokenKind.String:
                    return Colors.Darken(p.Success, darken);
                case SyntaxTokenKind.Escape:
                case SyntaxTokenKind.Number:
                case SyntaxTokenKind.Constant:
                    return Colors.Darken(p.Warning, darken);
                case SyntaxTokenKind.Comment:
                    // Comments, preprocessor lines, invalid tokens and the default case use
                    // palette colours directly and are not darkened on light themes.
                    return p.TextMuted;
                case SyntaxTokenKind.Preprocessor:
                    return p.TextFaint;
                case SyntaxTokenKind.Invalid:
                    return p.Danger;
                default:
                    return p.Text;
            }
        }
    }
}
