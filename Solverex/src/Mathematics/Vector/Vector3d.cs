namespace Solverex.Mathematics.Vector;

/// <summary>A three-component double-precision vector.</summary>
public readonly record struct Vector3d(double X, double Y, double Z);
