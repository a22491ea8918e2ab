/*
 * Stateless helpers for clamping, interpolation, byte conversion and tolerant comparison; each can
 * be called on its own, in any order.
 */
namespace Solverex.Base.Types;

/// <summary>Small numeric helpers over normalized (0..1) double values.</summary>
public static class NumberRoutines
{
    /// <summary>
    /// NaN fails both comparisons and comes back unchanged.
    /// </summary>
    public static double Clamp01(double value) => value < 0.0 ? 0.0 : value > 1.0 ? 1.0 : value;

    public static double Lerp(double a, double b, double t) => a + (b - a) * t;

    public static double SmoothStep01(double t)
    {
        t = Clamp01(t);
        // The ends map to 0 and 1 with zero slope, and 0.5 gives 0.25 × 2 = 0.5.
        return t * t * (3.0 - 2.0 * t);
    }

    /// <summary>Maps 0..1 to 0..255, rounding to the nearest byte.</summary>
    public static byte ToByte01(double value) => (byte)Math.Round(Clamp01(value) * 255.0, MidpointRounding.AwayFromZero);

    public static bool NearlyEqual(double a, double b, double epsilon = 1e-9) => Math.Abs(a - b) <= epsilon;

    public static bool IsFinite(double value) => double.IsFinite(value);
}
