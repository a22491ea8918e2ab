/*
 * There are two noise kinds, and FractalNoise is zero, so it is the default.
 */
namespace Solverex.Graphics.Canvas.Shaders;

public enum PerlinNoiseType
{
    FractalNoise,
    Turbulence,
}
