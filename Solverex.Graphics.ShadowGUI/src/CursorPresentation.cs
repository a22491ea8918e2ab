namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Asks for the pointer to be drawn by the shadow cursor rather than the host platform's native
/// cursor.
///
/// A programme hides the native cursor with <see cref="CursorKind.None"/> and expects its
/// own pointer in its place; on Wayland the driver does that with the cursor-shape protocol,
/// and over a desktop session that serves no cursor protocol a programme was left with the
/// icon it had not asked for. A drawn cursor is the same in both, so a programme asks for it
/// with <see cref="Drawn"/> rather than choosing a driver session type.
/// </summary>
public enum CursorPresentation
{
    /// <summary>
    /// The driver's own arbitration: the protocols it has are used where it will.
    /// </summary>
    Auto,

    /// <summary>
    /// Native pointer icons wherever the desktop's cursor theme serves them, the drawn cursor
    /// only where it cannot be told apart from a window that never asked.
    /// </summary>
    Native,

    /// <summary>
    /// The shadow cursor always, even over a window that asked for none, and the drawn
    /// pointer's arrow for an icon the programme did not ask for.
    /// </summary>
    Drawn,
}
