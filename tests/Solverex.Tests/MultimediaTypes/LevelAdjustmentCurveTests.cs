/*
 * LevelAdjustmentCurve is a tone curve over 0..1 with fixed endpoints and sorted interior points.
 * It is interpolated linearly, by a monotone cubic for SmoothStep, or by the legacy per-segment
 * ease. Persistence goes through SolverexSerializer in binary and text forms that share one
 * layout: version, interpolation, point count, then X and Y of each point in X order. The
 * remaining tests trace sampling, byte lookup tables and the rules that edits must keep.
 */
using Solverex.Interface.Serialization;
using Solverex.Multimedia.Types;

namespace Solverex.Tests.MultimediaTypes;

public class LevelAdjustmentCurveTests
{
    /// <summary>
    /// The points are passed out of X order, so the tests also check that the curve sorts them.
    /// </summary>
    private static LevelAdjustmentCurve Sample() =>
        new(LevelAdjustmentCurveInterpolation.SmoothStep, new LevelAdjustmentPoint(0.75, 0.9), new LevelAdjustmentPoint(0.25, 0.5));

    [Fact]
    public void BinaryPersistenceRoundTripsThroughTheSerializer()
    {
        byte[] bytes = ((IBinarySerializable)Sample()).SerializeIntoBytes();
        LevelAdjustmentCurve loaded = SolverexSerializer.Deserialize<LevelAdjustmentCurve>(bytes);

        // Three 4-byte integers (version, interpolation, count) plus two points of two 8-byte
        // doubles each: 12 + 32 = 44 bytes.
        Assert.Equal(4 + 4 + 4 + 2 * 16, bytes.Length);
        Assert.Equal(LevelAdjustmentCurveInterpolation.SmoothStep, loaded.Interpolation);
        Assert.Equal(Sample().InteriorPoints, loaded.InteriorPoints);
    }

    [Fact]
    public void TextPersistenceIsSortedInvariantAndRoundTrips()
    {
        string text = Sample().SaveAsText();
        LevelAdjustmentCurve loaded = SolverexSerializer.DeserializeText<LevelAdjustmentCurve>(text);

        // Version 1, then SmoothStep as 1, then two points, with (0.25, 0.5) before (0.75, 0.9).
        // Decimals are written with '.'.
        Assert.Equal("1|1|2|0.25|0.5|0.75|0.9", text);
        Assert.Equal(LevelAdjustmentCurveInterpolation.SmoothStep, loaded.Interpolation);
        Assert.Equal(Sample().InteriorPoints, loaded.InteriorPoints);
    }

    [Theory]
    [InlineData("2|0|0")]                 // unknown version
    [InlineData("1|0|1|0.5")]             // count says one point, only X given
    [InlineData("1|7|0")]                 // undefined interpolation
    [InlineData("1|0|2|0.5|0.1|0.5|0.2")] // duplicate X
    [InlineData("1|0|1|1|0.5")]           // X on a fixed endpoint
    public void LoadFromText_RejectsBadInput(string text)
    {
        // ThrowsAny accepts any exception type, so each case only has to fail, not fail the same
        // way.
        Assert.ThrowsAny<Exception>(() => LevelAdjustmentCurve.LoadFromText(text));
    }

    [Fact]
    public void ReadFromStream_RejectsAnotherVersion()
    {
        byte[] bytes = ((IBinarySerializable)Sample()).SerializeIntoBytes();
        // BinaryWriter stores integers little-endian, so byte 0 is the low byte of the leading
        // version field, and setting it to 2 turns version 1 into 2.
        bytes[0] = 2;
        Assert.Throws<InvalidDataException>(() => SolverexSerializer.Deserialize<LevelAdjustmentCurve>(bytes));
    }

    [Fact]
    public void LinearSamplingPassesThroughPointsAndFixedEnds()
    {
        var curve = new LevelAdjustmentCurve(new LevelAdjustmentPoint(0.5, 0.8));

        // The five samples fall at x 0, 0.25, 0.5, 0.75 and 1. x 0.25 is halfway from (0, 0) to
        // (0.5, 0.8), giving 0.4, and x 0.75 is halfway from (0.5, 0.8) to (1, 1), giving 0.9.
        // Rounding removes floating error.
        Assert.Equal([0.0, 0.4, 0.8, 0.9, 1.0], curve.Sample(5).Select(v => Math.Round(v, 12)));
        // Inputs outside 0..1 give the endpoint values 0 and 1.
        Assert.Equal(0.0, curve.Sample(-3.0));
        Assert.Equal(1.0, curve.Sample(3.0));
    }

    [Fact]
    public void IdentityCurveLookupTableMapsEachByteToItself()
    {
        // With no interior points the curve is the line from (0, 0) to (1, 1), so all 256 entries
        // map to themselves.
        byte[] table = new LevelAdjustmentCurve().BuildByteLookupTable();
        Assert.Equal(Enumerable.Range(0, 256).Select(i => (byte)i), table);
    }

    [Fact]
    public void MonotoneCubicHitsPointsAndNeverOvershoots()
    {
        var curve = new LevelAdjustmentCurve(LevelAdjustmentCurveInterpolation.SmoothStep,
            new LevelAdjustmentPoint(0.4, 0.9), new LevelAdjustmentPoint(0.6, 0.9));

        Assert.Equal(0.9, curve.Sample(0.4), 12);
        // Between two equal points the curve stays flat instead of bulging above them.
        Assert.Equal(0.9, curve.Sample(0.5), 12);
        // 101 samples fall at steps of 0.01, and no sample may drop below the one before it by
        // more than 1e-12.
        double[] samples = curve.Sample(101);
        Assert.All(samples.Zip(samples.Skip(1)), pair => Assert.True(pair.Second >= pair.First - 1e-12));
    }

    [Fact]
    public void LegacySamplingEasesInsideTheSegmentOnlyForSmoothStep()
    {
        var curve = new LevelAdjustmentCurve(new LevelAdjustmentPoint(0.5, 0.5));
        // Linear legacy sampling on the segment from (0, 0) to (0.5, 0.5) returns x itself.
        Assert.Equal(0.125, curve.Sample_Legacy(0.125), 12);
        curve.Interpolation = LevelAdjustmentCurveInterpolation.SmoothStep;
        // Local t = 0.25 eases to 0.25² · (3 − 0.5) = 0.15625 of the segment's rise of 0.5.
        Assert.Equal(0.078125, curve.Sample_Legacy(0.125), 12);
        // NaN is refused instead of producing a sample.
        Assert.Throws<ArgumentOutOfRangeException>(() => curve.Sample_Legacy(double.NaN));
    }

    [Fact]
    public void EditsKeepPointsSortedAndARejectedEditChangesNothing()
    {
        var curve = new LevelAdjustmentCurve(new LevelAdjustmentPoint(0.2, 0.2), new LevelAdjustmentPoint(0.6, 0.6));

        // AddPoint returns the sorted index, and 0.4 lands between 0.2 and 0.6 at index 1.
        // SetPoint then moves the point at index 0, (0.2, 0.2), to X 0.8, past 0.4 and 0.6, so it
        // ends at index 2.
        Assert.Equal(1, curve.AddPoint(0.4, 0.1));
        Assert.Equal(2, curve.SetPoint(0, 0.8, 0.7));
        // X 0.6 + 1e-12 sits next to the existing 0.6 and is refused, and Y 1.5 lies outside 0..1.
        // The final list shows that neither rejected edit changed the points.
        Assert.Throws<ArgumentException>(() => curve.SetPoint(0, 0.6 + 1e-12, 0.3));
        Assert.Throws<ArgumentOutOfRangeException>(() => curve.AddPoint(0.3, 1.5));
        Assert.Equal([new(0.4, 0.1), new(0.6, 0.6), new(0.8, 0.7)], curve.InteriorPoints);
    }
}
