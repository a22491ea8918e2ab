using System.Numerics;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// One key press.
///
/// <para>Modifiers ride along so any layer can bind to `Command` + `S` on
/// every platform. Reading
/// <see cref="KeyModifiers.Control"/> for command shortcuts is the classic
/// macOS mistake: the physical Control key is not the primary modifier there,
/// Command is.
/// </para>
/// </summary>
public readonly record struct KeyStroke(
    ShadowKey Key,
    KeyModifiers Modifiers,
    bool IsRepeat = false)
{
    /// <summary>
    /// Each flag is tested by masking, so any combination of modifiers may be set at once and each
    /// property stays independent of the others.
    /// </summary>
    public bool Shift    => (Modifiers & KeyModifiers.Shift)   != 0;
    public bool Control  => (Modifiers & KeyModifiers.Control) != 0;
    public bool Alt      => (Modifiers & KeyModifiers.Alt)     != 0;
    public bool Super    => (Modifiers & KeyModifiers.Super)   != 0;

    /// <summary>Super is Command on macOS; elsewhere Control plays that role.</summary>
    public bool Command => Platform.UsesCommandKey ? Super : Control;

    /// <summary>
    /// Is this *exactly* the bare key? True with CapsLock/NumLock armed too.
    ///
    /// <para>Any other modifier, Shift included, makes the press not bare --
    /// only the two locks, which were never deliberate, are ignored.
    /// </para>
    /// </summary>
    public bool IsBare(ShadowKey key) =>
        Key == key && (Modifiers & ~LockKeys.Mask) == KeyModifiers.None;

    /// <summary>Is this the platform Command chord -- no extra modifiers?</summary>
    public bool IsCommand(ShadowKey key) =>
        Key == key && Command && (Modifiers & (KeyModifiers.Shift | KeyModifiers.Alt)) == 0;

    /// <summary>
    /// The order is Ctrl, Alt, Shift, then Super, so Cmd+S on a Mac prints as "Cmd+S" while the
    /// same chord elsewhere prints "Win+S"; lock bits never appear here.
    /// </summary>
    public override string ToString() =>
        (Control ? "Ctrl+" : "")
        + (Alt ? "Alt+" : "")
        + (Shift ? "Shift+" : "")
        + (Super ? (Platform.UsesCommandKey ? "Cmd+" : "Win+") : "")
        + Key;
}
