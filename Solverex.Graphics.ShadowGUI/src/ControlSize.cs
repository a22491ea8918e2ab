namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Control sizing preset.
/// </summary>
public enum ControlSize
{
    /// <summary>
    /// Values are ordered from smallest to largest, with Normal in the middle.
    /// </summary>
    Small,
    Normal,
    Large,
}
