using System.Collections.Generic;

namespace Solverex.Graphics.ShadowGUI
{
    // ISyntaxColouring is built from SyntaxColouring.cs; this second copy stays out of the build.
#if SHADOWGUI_DUPLICATES
    /// <summary>
    /// Colours one logical line into <see cref="SyntaxSpan"/>s, walking a state the lexer threads from
    /// line to line.
    /// </summary>
    public interface ISyntaxColouring
    {
        /// <summary>The grammar's own name.</summary>
        string Name { get; }

        /// <summary>Colours <paramref name="line"/>, resuming from the state <paramref name="previousState"/> the previous line produced — <c>null</c> for the first line — and returns the state the next one resumes from.</summary>
        object ColourLine(string line, object previousState, List<SyntaxSpan> into);
    }
#endif

    /// <summary>What a coloured piece of code is.</summary>
    public enum SyntaxTokenKind
    {
        /// <summary>
        /// The kinds are what the colours are looked up by, so a grammar maps its tokens onto
        /// these.
        /// </summary>
        Plain, Keyword, Type, Function, Variable, String, Escape, Number, Constant, Comment,
        Operator, Punctuation, Preprocessor, Tag, Attribute, Markup, Invalid
    }
}
