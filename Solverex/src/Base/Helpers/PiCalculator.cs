using System.Numerics;

namespace Solverex.Base.Helpers;

/// <summary>
/// Computes pi to the given number of decimal places with the Chudnovsky series in scaled integer
/// arithmetic.
/// </summary>
public static class PiCalculator
{
    public static string ComputePi(int digits)
    {
        if (digits < 0)
            throw new ArgumentOutOfRangeException(nameof(digits));
        if (digits == 0)
            return "3";

        // Ten extra digits absorb truncation error from the integer divisions before the final
        // rounding.
        const int guardDigits = 10; // keep a few extra digits to avoid edge issues
        int totalDigits = digits + guardDigits;

        // Scale: we'll work with integers representing value * 10^totalDigits
        var scale = BigInteger.Pow(10, totalDigits);

        // Chudnovsky constants
        var C1 = new BigInteger(426880);
        var C2 = new BigInteger(10005);
        // We'll compute sqrt(10005 * 10^(2*totalDigits)) = sqrt(10005)*10^totalDigits
        BigInteger sqrtC2 = Sqrt(C2 * scale * scale); // ≈ sqrt(10005) * scale

        // number of series terms to reach required precision (empirically)
        int terms = (totalDigits / 14) + 1; // each term gives ~14 decimal digits

        var A = new BigInteger(13591409);
        var B = new BigInteger(545140134);
        var C = new BigInteger(640320);

        BigInteger sum = BigInteger.Zero;

        for (int k = 0; k < terms; k++)
        {
            var num = Factorial(6 * k) * (A + B * k);
            var den = Factorial(3 * k) * BigInteger.Pow(Factorial(k), 3) * BigInteger.Pow(C, 3 * k);
            // Integer division truncates each term toward zero, and the guard digits cover the
            // accumulated error.
            var term = num * scale / den; // scaled term: (num / den) * scale

            // Odd terms carry the (-1)^k sign of the series.
            if ((k & 1) == 1)
                sum -= term;
            else
                sum += term;
        }

        // Now pi ≈ (426880 * sqrtC2) / sum, and we need to scale sum mapping.
        // Both were computed with scale factors; current computation gives:
        // pi ≈ (426880 * sqrtC2) * scale / sum ... so to get scaled result:
        BigInteger scaledPi = C1 * sqrtC2 * scale / sum;
        // scaledPi now equals pi * 10^(totalDigits) (approx)

        // Reduce back to requested digits with rounding:
        // dividing by 10^guardDigits and round to nearest integer
        BigInteger pow10Guard = BigInteger.Pow(10, guardDigits);
        // Adding half of 10^guardDigits before dividing rounds to the nearest value instead of
        // truncating.
        scaledPi = (scaledPi + pow10Guard / 2) / pow10Guard;
        // scaledPi now equals pi * 10^digits (approx)

        // Convert to decimal string with point inserted after one digit (standard pi representation)
        string intPart = scaledPi.ToString();
        // Ensure we have at least digits+1 length to position decimal point
        if (intPart.Length <= digits)
        {
            // Left-pads with zeros so at least one digit stays before the decimal point.
            intPart = intPart.PadLeft(digits + 1, '0');
        }

        // Insert decimal point after (len - digits) characters
        int insertPos = intPart.Length - digits;
        string withDot = intPart.Insert(insertPos, ".");
        return withDot;
    }

    /// <summary>
    /// Direct product; each term recomputes factorials from scratch, so cost grows quickly with
    /// digits.
    /// </summary>
    private static BigInteger Factorial(int n)
    {
        BigInteger r = BigInteger.One;
        for (int i = 2; i <= n; i++) r *= i;
        return r;
    }

    /// <summary>
    /// Integer square root (floor) of BigInteger: finds largest x such that x*x <= n.
    /// </summary>
    private static BigInteger Sqrt(BigInteger n)
    {
        if (n < 0) throw new ArgumentOutOfRangeException(nameof(n), "Cannot sqrt a negative number.");
        if (n == 0) return BigInteger.Zero;

        // Newton iteration from x = n decreases monotonically until it stops, which leaves the
        // floor root.
        BigInteger x = n;
        BigInteger y = (x + 1) >> 1;
        while (y < x)
        {
            x = y;
            y = (x + n / x) >> 1;
        }

        return x; // floor sqrt
    }
}
