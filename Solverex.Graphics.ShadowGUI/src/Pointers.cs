using System.Numerics;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// One contact with the surface -- a mouse button, a finger, a pen tip.
/// </summary>
public readonly record struct PointerContact(
    int Id,
    Vector2 Position,
    Vector2 Start,           // where this contact went down
    double StartTime,
    bool IsPrimary,
    StylusState? Stylus);    // null unless the host reports one

/// <summary>
/// What the stylus is doing -- pressure, tilt and twist for drawing, plus
/// whether the tip or an eraser is on the surface.
/// </summary>
public readonly record struct StylusState(
    float Pressure = 1f,
    float TiltX = 0f,
    float TiltY = 0f,
    float Twist = 0f,
    StylusKind Kind = StylusKind.Pen)
{
    /// <summary>
    /// A mouse reports its own Kind, so it is never mistaken for an eraser or a pen.
    /// </summary>
    public bool IsEraser => Kind == StylusKind.Eraser;

    /// <summary>A plain mouse: full pressure, no tilt, and nothing to erase with.</summary>
    public static StylusState Mouse { get; } = new(1f, 0f, 0f, 0f, StylusKind.Mouse);
}
