namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The modifier keys held with a key or pointer event, as bits. The two locks ride along too;
/// <see cref="LockKeys.Mask"/> strips them before a stroke is matched.
/// </summary>
[Flags]
public enum KeyModifiers
{
    None = 0,
    Shift = 1,
    Control = 2,
    Alt = 4,
    /// <summary>The Windows key, or Command on a Mac.</summary>
    Super = 8,
    CapsLock = 16,
    NumLock = 32,
}
