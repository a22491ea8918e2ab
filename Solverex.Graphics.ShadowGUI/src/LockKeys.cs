using System;
using System.Runtime.InteropServices;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The toggles that stay down without being held.
///
/// <para>A keyboard event reports Caps Lock as a modifier only while the key
/// is physically down, which for a toggle is the tap and nothing else.</para>
///
/// <para>So the toggle is read from the operating system when it is needed --
/// not stored, so there is no state to fall out of step with the keyboard.</para>
///
/// <para>Only Windows is queried; elsewhere the lock simply reports off rather
/// than guessing.</para>
/// </summary>
public static class LockKeys
{
    // The low bit of GetKeyState is the toggle -- its sign only says the key
    // is down at this instant, which a toggle never is.
    private const int VirtualKeyCapital = 0x14;
    /// <summary>
    /// The lowest bit of the short returned by GetKeyState is the toggle state, and the sign bit is
    /// the key being held down.
    /// </summary>
    private const int VirtualKeyNumLock = 0x90;

    /// <summary>
    /// Only bound on Windows; every call is guarded by an operating-system check, so the import is
    /// never resolved elsewhere.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern short GetKeyState(int virtualKey);

    /// <summary>Whether the operating system can answer -- false everywhere outside Windows.</summary>
    public static bool IsSupported => OperatingSystem.IsWindows();

    /// <summary>The locks as they stand right now.</summary>
    public static KeyModifiers Current
    {
        get
        {
            // The platform check comes before the native call, so other systems return no locks
            // without ever loading user32.
            if (!OperatingSystem.IsWindows()) return KeyModifiers.None;

            // A missing library or entry point degrades to "no locks" instead of failing a key
            // event.
            try
            {
                KeyModifiers modifiers = KeyModifiers.None;
                // Masking with 1 reads only the toggle, so a lock that is on but not being pressed
                // still counts.
                if ((GetKeyState(VirtualKeyCapital) & 1) != 0) modifiers |= KeyModifiers.CapsLock;
                if ((GetKeyState(VirtualKeyNumLock) & 1) != 0) modifiers |= KeyModifiers.NumLock;
                return modifiers;
            }
            catch (DllNotFoundException) { return KeyModifiers.None; }
            catch (EntryPointNotFoundException) { return KeyModifiers.None; }
        }
    }

    /// <summary>
    /// Add the live locks to a key event's modifiers.
    ///
    /// <para>Adding rather than replacing keeps whatever modifiers the event
    /// already carried.</para>
    /// </summary>
    public static KeyModifiers With(KeyModifiers modifiers) => modifiers | Current;

    /// <summary>The bits this class owns.</summary>
    public static KeyModifiers Mask => KeyModifiers.CapsLock | KeyModifiers.NumLock;

    /// <summary>
    /// The modifiers with the locks taken out -- what a shortcut is matched on.
    ///
    /// <para>A lock says nothing about which chord this is; leaving it in would
    /// make every shortcut dead the moment Caps Lock was on.</para>
    /// </summary>
    public static KeyModifiers Without(KeyModifiers modifiers) => modifiers & ~Mask;
}
