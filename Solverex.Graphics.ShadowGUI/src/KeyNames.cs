namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The words for keys -- what a key is *called*, kept apart from the
/// <see cref="KeyStroke"/> data record.
///
/// <para>On a Mac the Super modifier is written as the `⌘` glyph. Every other
/// platform gets the Windows spelling: `Win+` for Super.</para>
/// </summary>
public static class KeyNames
{
    /// <summary>The key's own name, e.g. "A", "Enter", "Space".</summary>
    public static string Describe(ShadowKey key) =>
        key switch
        {
            >= ShadowKey.D0 and <= ShadowKey.D9 => ((char)('0' + (key - ShadowKey.D0))).ToString(),
            >= ShadowKey.A  and <= ShadowKey.Z  => ((char)('A' + (key - ShadowKey.A))).ToString(),
            ShadowKey.Escape     => "Esc",
            ShadowKey.Enter      => "Enter",
            ShadowKey.Backspace  => "Backspace",
            ShadowKey.Delete     => "Del",
            ShadowKey.PageUp     => "PgUp",
            ShadowKey.PageDown   => "PgDn",
            ShadowKey.Left       => "←",
            ShadowKey.Right      => "→",
            ShadowKey.Up         => "↑",
            ShadowKey.Down       => "↓",
            ShadowKey.Space      => "Space",
            ShadowKey.Comma      => ",",
            ShadowKey.Period     => ".",
            ShadowKey.Slash      => "/",
            ShadowKey.Backslash  => "\\",
            ShadowKey.Minus      => "-",
            ShadowKey.Equal      => "=",
            ShadowKey.Semicolon  => ";",
            ShadowKey.Apostrophe => "'",
            ShadowKey.Grave      => "`",
            ShadowKey.LeftBracket  => "[",
            ShadowKey.RightBracket => "]",
            >= ShadowKey.NumPad0 and <= ShadowKey.NumPad9 => "Num " + (char)('0' + (key - ShadowKey.NumPad0)),
            ShadowKey.NumPadAdd      => "Num +",
            ShadowKey.NumPadSubtract => "Num -",
            ShadowKey.NumPadMultiply => "Num *",
            ShadowKey.NumPadDivide   => "Num /",
            ShadowKey.NumPadDecimal  => "Num .",
            ShadowKey.NumPadEnter    => "Num Enter",
            ShadowKey.NumLock  => "Num Lock",
            ShadowKey.Insert   => "Ins",
            ShadowKey.CapsLock => "Caps Lock",
            ShadowKey.ScrollLock => "Scroll Lock",
            ShadowKey.PrintScreen => "PrtSc",
            ShadowKey.Unknown => "",
            _ => key.ToString(),
        };

    /// <summary>Modifiers plus key -- the conventional way to write a shortcut.</summary>
    public static string Describe(ShadowKey key, KeyModifiers modifiers)
    {
        // An unknown key names itself as "", and a shortcut with no key to show is dropped whole
        // rather than printed as a bare "Ctrl+".
        string name = Describe(key);
        if (name.Length == 0) return "";

        // The prefix order matches the KeyStroke.ToString order, so the same chord reads alike in
        // both places.
        string prefix = "";
        if ((modifiers & KeyModifiers.Control) != 0) prefix += "Ctrl+";
        if ((modifiers & KeyModifiers.Alt)     != 0) prefix += "Alt+";
        if ((modifiers & KeyModifiers.Shift)   != 0) prefix += "Shift+";
        // The Mac glyph takes no plus sign, so Super+S prints as "⌘S" there and as "Win+S"
        // elsewhere; with Control also held on a Mac this gives "Ctrl+⌘S".
        if ((modifiers & KeyModifiers.Super)   != 0)
            prefix += Platform.UsesCommandKey ? "⌘" : "Win+";

        return prefix + name;
    }

    /// <summary>Modifiers alone put no letter through to text entry.</summary>
    public static bool IsModifier(ShadowKey key) =>
        key is ShadowKey.LeftShift or ShadowKey.RightShift
            or ShadowKey.LeftControl or ShadowKey.RightControl
            or ShadowKey.LeftAlt or ShadowKey.RightAlt
            or ShadowKey.LeftSuper or ShadowKey.RightSuper;
}
