namespace Solverex.Graphics.ShadowGUI;

/// <summary>One tab stop on a ruler: its position, alignment kind, leader character and
/// value origin. Immutable.</summary>
public readonly record struct RulerTabStop(
    float Position,
    RulerTabKind Kind = RulerTabKind.Left,
    char Leader = '\0',
    RulerValueOrigin Origin = RulerValueOrigin.Direct);
