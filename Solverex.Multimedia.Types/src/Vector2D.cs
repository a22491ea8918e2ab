namespace Solverex.Multimedia.Types;

/// <summary>A two-component double-precision vector.</summary>
public readonly record struct Vector2D(double X, double Y);
