/*
 * These tests pin down small shared helpers: two pi calculators checked against a reference digit
 * string, column extraction from jagged arrays, weighted random picks made repeatable by a fixed
 * random source, flag arithmetic on enums that are not int-sized, open-generic type matching and a
 * thread's culture. Each test calls the static helpers directly and shares no state with the
 * others.
 */
using Solverex.Base.Helpers;
using Solverex.Base.Routines;
using Solverex.Base.Types;

namespace Solverex.Tests.Base;

public class HelperTests
{
    const string Pi = "3.14159265358979323846264338327950288419716939937510582097494459230781640628620899862803482534211706798";

    // Pi rounded to the given number of decimals.
    static string RoundedPi(int digits)
    {
        // Keeps "3." plus the asked decimals and drops the dot, so for 4 digits "3.1415" becomes
        // 31415; Pi[digits + 2] is the first dropped decimal, so the constant needs at least
        // digits + 1 decimals.
        var kept = Pi[..(digits + 2)].Replace(".", "");
        // Rounds half up on the first dropped digit only: for 4 digits that digit is 9, giving
        // 31416 and so "3.1416"; for 0 digits "3" is kept and the dropped 1 leaves it at 3.
        var value = System.Numerics.BigInteger.Parse(kept) + (Pi[digits + 2] >= '5' ? 1 : 0);
        var text = value.ToString();
        // Inserting the dot after one character assumes the integer part stays a single digit,
        // which holds because a leading 3 cannot carry into a second digit.
        return digits == 0 ? text : text.Insert(1, ".");
    }

    [Theory]
    [InlineData(0)]
    [InlineData(4)]
    [InlineData(13)]
    [InlineData(27)]
    [InlineData(100)]
    public void PiIsRoundedToTheAskedDecimals(int digits)
    {
        // Both calculators must give the same rounded text, so neither may truncate where the
        // other rounds.
        Assert.Equal(RoundedPi(digits), PiCalculator.ComputePi(digits));
        Assert.Equal(RoundedPi(digits), PiCalculatorBinarySplit.ComputePi(digits));
    }

    [Fact]
    public void ExtractColumnTakesOneValuePerRowAndRefusesShortRows()
    {
        Assert.Equal([2.0, 5.0], MatrixHelpers.ExtractColumn([[1, 2, 3], [4, 5, 6]], 1));
        // The second row has no index 1, so the helper must throw rather than skip or pad that
        // row.
        Assert.Throws<ArgumentOutOfRangeException>(() => MatrixHelpers.ExtractColumn([[1, 2], [3]], 1));
        // Assert.Throws demands the exact type, so a null row must raise ArgumentException itself
        // and not a subclass of it.
        Assert.Throws<ArgumentException>(() => MatrixHelpers.ExtractColumn([null!], 0));
    }

    /// <summary>
    /// Returns one value on every draw, so the pick is repeatable; this only steers the helper if
    /// it draws through NextDouble.
    /// </summary>
    sealed class FixedRandom(double value) : Random
    {
        public override double NextDouble() => value;
    }

    [Fact]
    public void WeightedPickFollowsTheWeightIntervalsAndRefusesZeroWeights()
    {
        (string, double)[] items = [("heavy", 3), ("light", 1)];

        // Sorted by weight: light owns [0, 1), heavy owns [1, 4).
        Assert.Equal("light", RandomHelper.FromWithWeights(items, new FixedRandom(0.2)));
        // The total weight is 4, so 0.2 scales to 0.8 inside light's [0, 1) and 0.3 scales to 1.2
        // inside heavy's [1, 4); a total of zero must throw instead of picking.
        Assert.Equal("heavy", RandomHelper.FromWithWeights(items, new FixedRandom(0.3)));
        Assert.Throws<ApplicationException>(() => RandomHelper.FromWithWeights([("none", 0.0)], new FixedRandom(0)));
    }

    /// <summary>
    /// Byte-backed, with C on the top bit, so the helpers must not widen to int or sign-extend.
    /// </summary>
    [Flags]
    enum Bits : byte { None = 0, A = 1, B = 2, C = 128 }

    enum Signed { Minus = -1 }

    [Fact]
    public void FlagHelpersWorkOnTheEnumsOwnWidth()
    {
        var ac = EnumRoutines.AddFlag(Bits.A, Bits.C);

        Assert.Equal(Bits.A | Bits.C, ac);
        Assert.Equal(Bits.C, EnumRoutines.RemoveFlag(ac, Bits.A));
        Assert.Equal(Bits.A | Bits.B | Bits.C, EnumRoutines.ToggleFlag(ac, Bits.B));
        // An empty mask counts as present, while A | B is refused because B is missing, so HasFlag
        // needs every bit of the mask.
        Assert.True(EnumRoutines.HasFlag(ac, Bits.None));
        Assert.False(EnumRoutines.HasFlag(ac, Bits.A | Bits.B));
        // An underlying value of -1 has every bit set, and removing it from itself must leave
        // exactly 0.
        Assert.Equal((Signed)0, EnumRoutines.RemoveFlag(Signed.Minus, Signed.Minus));
    }

    /// <summary>
    /// Not generic itself, so Dictionary&lt;,&gt; and IReadOnlyDictionary&lt;,&gt; are reachable
    /// only through its base type and the interfaces that base implements.
    /// </summary>
    sealed class Counts : Dictionary<string, int> { }

    [Theory]
    [InlineData(typeof(List<int>), typeof(List<>), true)]
    [InlineData(typeof(List<int>), typeof(IEnumerable<>), true)]
    [InlineData(typeof(Counts), typeof(Dictionary<,>), true)]
    [InlineData(typeof(Counts), typeof(IReadOnlyDictionary<,>), true)]
    [InlineData(typeof(string), typeof(List<>), false)]
    public void OpenGenericMatchesTheTypeItsInterfacesAndItsBases(Type candidate, Type definition, bool expected)
    {
        Assert.Equal(expected, TypeRoutines.IsOpenGenericAssignableTo(candidate, definition));
        // A closed type such as List<int> is not a generic definition and is rejected for every
        // candidate.
        Assert.Throws<ArgumentException>(() => TypeRoutines.IsOpenGenericAssignableTo(candidate, typeof(List<int>)));
    }

    [Fact]
    public void AThreadsCultureReadFromAnotherThreadIsTheOneItStartsWith()
    {
        System.Globalization.CultureInfo? started = null;
        var thread = ThreadRoutines.Create(() => started = System.Globalization.CultureInfo.CurrentCulture);
        // Read from the test thread before Start; the thread body records its own CurrentCulture,
        // and Join makes that write visible here before the comparison.
        var read = thread.CurrentCulture;
        ThreadRoutines.Start(thread);
        ThreadRoutines.Join(thread);
        Assert.Equal(started, read);
    }
}
