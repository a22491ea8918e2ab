namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Which key presses the GUI claims from the host platform.
/// </summary>
public static class HostKeyClaim
{
    /// <summary>
    /// Does this chord, pressed while our canvas has focus, belong to the GUI
    /// rather than to the host?
    /// </summary>
    /// <remarks>
    /// <para>Navigation keys are claimed unconditionally, and so is any chord
    /// with Control, Alt or Super.</para>
    /// <para>Alt+Ctrl stays with the host: AltGr reads as Control+Alt to the
    /// operating system, and swallowing it would make a Finnish keyboard stop
    /// typing `@`.</para>
    /// </remarks>
    public static bool ClaimsKey(ShadowKey key, KeyModifiers modifiers = KeyModifiers.None) =>
        IsNavigation(key)
        || ((modifiers & (KeyModifiers.Control | KeyModifiers.Alt)) != (KeyModifiers.Control | KeyModifiers.Alt)
            && (modifiers & (KeyModifiers.Control | KeyModifiers.Alt | KeyModifiers.Super)) != 0);

    /// <summary>
    /// The keys that leave text entry: Escape, Enter, Tab, arrows, the editing
    /// block, function keys and Menu.
    /// </summary>
    public static bool IsNavigation(ShadowKey key) =>
        key == ShadowKey.NumPadEnter
            || key is >= ShadowKey.Escape and <= ShadowKey.End
            || key == ShadowKey.Menu
            || key is >= ShadowKey.F1 and <= ShadowKey.F24;
}
