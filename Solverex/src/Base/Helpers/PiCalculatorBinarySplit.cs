/*
 * Computes pi to a requested number of decimal places as a string, using the Chudnovsky series
 * summed by binary splitting in exact integers. ComputePi gets the P, Q and T products from
 * BinarySplit, multiplies them by a scaled integer square root from Sqrt, then drops the guard
 * digits with rounding and inserts the decimal point.
 */
using System.Numerics;

namespace Solverex.Base.Helpers;

public static class PiCalculatorBinarySplit
{
    public static string ComputePi(int digits)
    {
        if (digits < 0)
            throw new ArgumentOutOfRangeException(nameof(digits));
        if (digits == 0)
            return "3";

        const int guardDigits = 10;
        int totalDigits = digits + guardDigits;

        // For digits 5, totalDigits is 15 and terms is 2.
        int terms = totalDigits / 14 + 1; // ~14 digits per term

        var (P, Q, T) = BinarySplit(0, terms);

        var scale = BigInteger.Pow(10, totalDigits);
        BigInteger sqrtC2 = Sqrt(10005 * scale * scale);

        // The result is pi scaled by 10^totalDigits, truncated by the integer division.
        BigInteger scaledPi = 426880 * sqrtC2 * Q / T;

        BigInteger pow10Guard = BigInteger.Pow(10, guardDigits);
        // Adding half of 10^guardDigits before dividing makes the dropped digits round half up.
        scaledPi = (scaledPi + pow10Guard / 2) / pow10Guard;

        string s = scaledPi.ToString();
        if (s.Length <= digits)
            s = s.PadLeft(digits + 1, '0');

        // For digits 5 the rounded value 314159 gets its point after the first character, giving
        // 3.14159.
        return s.Insert(s.Length - digits, ".");
    }

    // Returns (P(a,b), Q(a,b), T(a,b))
    // Correct Chudnovsky recursive definition
    private static (BigInteger P, BigInteger Q, BigInteger T) BinarySplit(int a, int b)
    {
        if (b - a == 1)
        {
            if (a == 0)
                return (1, 1, 13591409);

            BigInteger k = a;

            BigInteger P = (6 * k - 5) * (2 * k - 1) * (6 * k - 1);
            BigInteger Q = k * k * k * 10939058860032000L;
            BigInteger T = P * (13591409 + 545140134 * k);

            // Sign correction
            if ((a & 1) == 1)
                T = -T;

            return (P, Q, T);
        }

        int m = (a + b) / 2;

        var left = BinarySplit(a, m);
        var right = BinarySplit(m, b);

        BigInteger Pnew = left.P * right.P;
        BigInteger Qnew = left.Q * right.Q;
        BigInteger Tnew = left.T * right.Q + left.P * right.T;

        return (Pnew, Qnew, Tnew);
    }

    private static BigInteger Sqrt(BigInteger n)
    {
        if (n < 0)
            throw new ArgumentOutOfRangeException(nameof(n));
        if (n == 0)
            return BigInteger.Zero;

        BigInteger x = n;
        BigInteger y = (x + 1) >> 1;

        while (y < x)
        {
            x = y;
            y = (x + n / x) >> 1;
        }

        return x;
    }
}
