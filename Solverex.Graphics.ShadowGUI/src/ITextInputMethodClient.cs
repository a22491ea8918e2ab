using System;

using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text.Layout;

namespace Solverex.Graphics.ShadowGUI
{
    /// <summary>
    /// A text field as seen by a platform input method: its surrounding text, selection,
    /// cursor rectangle and pre-edit text.
    /// </summary>
    public interface ITextInputMethodClient
    {
        /// <summary>
        /// When this is false, the input method commits text directly instead of calling
        /// SetPreeditText.
        /// </summary>
        bool SupportsPreedit { get; }

        bool SupportsSurroundingText { get; }

        /// <summary>
        /// This is only meaningful when SupportsSurroundingText is true.
        /// </summary>
        string SurroundingText { get; }

        TextRange Selection { get; set; }

        RectF CursorRectangle { get; }

        /// <summary>
        /// A null cursorPosition leaves the cursor placement inside the pre-edit text to the field.
        /// </summary>
        void SetPreeditText(string preeditText, int? cursorPosition = null);

        event Action CursorRectangleChanged;
        event Action SurroundingTextChanged;
        event Action SelectionChanged;
        /// <summary>
        /// The field raises this to make the input method drop its composition state.
        /// </summary>
        event Action ResetRequested;
    }
}
