using System;
using Solverex.Graphics.Canvas.Text;

namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>
/// One page of a document to print, in point space with the origin at the top-left.
///
/// The documents are rendered only here, after paper settings are known: a spreadsheet reflows
/// into columns, a document fits its page, and a drawing needs an exact size, so nothing can
/// print ahead of the settings. The renderer draws its font glyphs as outlines, which is what
/// makes the same <c>Draw</c> work on a display and on a vector printer.
/// </summary>
public readonly record struct PrintablePage(float Width, float Height, Action<ITextSink> Draw);
