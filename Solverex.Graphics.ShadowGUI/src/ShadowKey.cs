namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// A physical key, named apart from any host's key codes.
///
/// <para>The numbering follows the GLFW key table. Code counts on its runs being contiguous:
/// A..Z, D0..D9, NumPad0..NumPad9 and F1..F24, and the navigation block Escape..End
/// (see <see cref="HostKeyClaim.IsNavigation"/>).</para>
/// </summary>
public enum ShadowKey
{
    /// <summary>A key the host could not name. Zero, so a default key is unknown.</summary>
    Unknown = 0,

    Space = 32,
    Apostrophe = 39,
    Comma = 44,
    Minus = 45,
    Period = 46,
    Slash = 47,
    D0 = 48, D1, D2, D3, D4, D5, D6, D7, D8, D9,
    Semicolon = 59,
    Equal = 61,
    A = 65, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z,
    LeftBracket = 91,
    Backslash = 92,
    RightBracket = 93,
    Grave = 96,

    Escape = 256,
    Enter = 257,
    /// <summary>The same key as <see cref="Enter"/>.</summary>
    Return = Enter,
    Tab = 258,
    Backspace = 259,
    Insert = 260,
    Delete = 261,
    Right = 262,
    Left = 263,
    Down = 264,
    Up = 265,
    PageUp = 266,
    PageDown = 267,
    Home = 268,
    End = 269,

    CapsLock = 280,
    ScrollLock = 281,
    NumLock = 282,
    PrintScreen = 283,

    F1 = 290, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
    F13, F14, F15, F16, F17, F18, F19, F20, F21, F22, F23, F24,

    NumPad0 = 320, NumPad1, NumPad2, NumPad3, NumPad4, NumPad5, NumPad6, NumPad7, NumPad8, NumPad9,
    NumPadDecimal = 330,
    NumPadDivide = 331,
    NumPadMultiply = 332,
    NumPadSubtract = 333,
    NumPadAdd = 334,
    NumPadEnter = 335,

    LeftShift = 340,
    LeftControl = 341,
    LeftAlt = 342,
    LeftSuper = 343,
    RightShift = 344,
    RightControl = 345,
    RightAlt = 346,
    RightSuper = 347,
    Menu = 348,
}
