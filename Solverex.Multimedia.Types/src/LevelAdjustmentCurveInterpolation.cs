/*
 * Names two interpolation choices, Linear and SmoothStep, for level adjustment curves.
 */
namespace Solverex.Multimedia.Types;

public enum LevelAdjustmentCurveInterpolation
{
    Linear,
    SmoothStep,
}
