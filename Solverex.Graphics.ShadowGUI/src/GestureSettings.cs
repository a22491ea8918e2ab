/*
 * Holds settable thresholds for click, tap and touch gesture recognition, each starting at a
 * default that callers may overwrite.
 */
namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Tunables for click, tap and touch gesture recognition.
/// </summary>
public sealed class GestureSettings
{
    public double MultiClickSeconds { get; set; } = 0.4;
    public float MultiClickRadius { get; set; } = 6f;
    /// <summary>
    /// Its default of 40 is far wider than the mouse multi-click radius of 6 above.
    /// </summary>
    public float TouchMultiTapRadius { get; set; } = 40f;
    public float TouchSlop { get; set; } = 8f;
    public double TapMaxSeconds { get; set; } = 0.5;
    public double TwoFingerStaggerSeconds { get; set; } = 0.3;
    public double TwoFingerTapSeconds { get; set; } = 0.4;
    public bool ConfirmTaps { get; set; } = false;
}
