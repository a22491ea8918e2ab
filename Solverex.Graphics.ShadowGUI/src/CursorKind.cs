namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The recognised cursor shapes an element indicates while the pointer is over it. The values
/// follow the CSS <c>cursor</c> vocabulary that the web renderer writes.
/// </summary>
public enum CursorKind
{
    /// <summary>
    /// Arrow is the zero value, so an element that names no cursor shows the arrow.
    /// </summary>
    Arrow,
    Hand,
    Text,
    Crosshair,
    Wait,
    Help,
    NotAllowed,
    SizeHorizontal,
    SizeVertical,
    SizeNorthEastSouthWest,
    SizeNorthWestSouthEast,
    /// <summary>
    /// None comes after the shapes rather than at zero, so a default CursorKind is a visible arrow,
    /// not a hidden cursor.
    /// </summary>
    SizeAll,

    /// <summary>The element has no pointer cursor (the host platform's hidden cursor).</summary>
    None,
}
