/*
 * VectorField2D is a grid of pixels, each holding a fixed number of float channels. Its arithmetic
 * and Apply maps build lazy fields that compute only on Evaluate, on indexing or on GetVector.
 * With the Ramp fixture, each expected value can be worked out from a pixel's flat position. The
 * tests cover lazy reads matching evaluated ones, sharing of the backing array, and the refusal of
 * bad shapes, indices and map results.
 */
using Solverex.Mathematics.Types;

namespace Solverex.Tests.MathematicsTypes;

public class VectorField2DTests
{
    // 3x3 pixels, 3 channels: the values 0..26 in [y, x, channel] order. 27 values are more than a
    // SIMD vector holds and not a multiple of it, so both the vector loop and the tail run.
    static VectorField2D Ramp() => VectorField2D.FromFlatArray(3, 3, 3, Enumerable.Range(0, 27).Select(i => (float)i).ToArray());

    [Fact]
    public void LazyOperationsEvaluateToTheSameValuesAsPerPixelReads()
    {
        var a = Ramp();
        // a·2 + 1 + 1 − a = a + 2, so the value at flat position i becomes i + 2, giving 2..28.
        var lazy = a.Multiply(2).Add(1).Add(new VectorField2D(3, 3, 3, 1f)).Subtract(a);

        Assert.False(lazy.IsMaterialized);
        var done = lazy.Evaluate();
        Assert.Equal(Enumerable.Range(2, 27).Select(i => (float)i), done.MaterializedData.ToArray());
        // Reading one pixel from the unevaluated field must agree with the evaluated result.
        Assert.Equal(done.GetVector(1, 2), lazy.GetVector(1, 2));

        // Sum of the three channels of pixel i = (3i + 2) + (3i + 3) + (3i + 4).
        var summed = lazy.Apply(1, (src, dst) => dst[0] = src[0] + src[1] + src[2]).Evaluate();
        Assert.Equal(Enumerable.Range(0, 9).Select(i => 9f * i + 9), summed.MaterializedData.ToArray());

        // At x 2, y 1 the source is flat pixel 5, whose channel 2 holds 5·3 + 2 = 17.
        var indexed = a.Apply((x, y, src, dst) => { dst[0] = x; dst[1] = y; dst[2] = src[2]; }).Evaluate(parallel: false);
        Assert.Equal([2f, 1f, 17f], indexed.GetVector(2, 1));
        // The indexer takes [x, y, channel] and reads straight from a lazy field without an
        // Evaluate call.
        Assert.Equal(17f, a.Apply((x, y, src, dst) => src.CopyTo(dst))[2, 1, 2]);
    }

    [Fact]
    public void FlatArrayIsSharedOnlyWhenOwnershipIsTaken()
    {
        var data = new float[4];
        // With takeOwnership the field wraps data itself. Without it the array is copied, and
        // CloneMaterialized copies as well, so only owned sees the later write.
        var owned = VectorField2D.FromFlatArray(2, 2, 1, data, takeOwnership: true);
        var copied = VectorField2D.FromFlatArray(2, 2, 1, data);
        var clone = owned.CloneMaterialized();

        data[3] = 5;

        Assert.Equal(5, owned[1, 1, 0]);
        Assert.Equal(0, copied[1, 1, 0]);
        Assert.Equal(0, clone[1, 1, 0]);
    }

    [Fact]
    public void WrongShapesPositionsAndMapLengthsAreRefused()
    {
        var a = Ramp();

        Assert.Throws<ArgumentException>(() => a.Add(new VectorField2D(3, 3, 2)));
        // 26 values are too few for 3·3·3 = 27 slots.
        Assert.Throws<ArgumentException>(() => VectorField2D.FromFlatArray(3, 3, 3, new float[26]));
        Assert.Throws<ArgumentException>(() => new VectorField2D(3, 3, 3, [1f, 2f]));
        // 50000 · 50000 = 2,500,000,000 elements, which is above int.MaxValue (2,147,483,647).
        Assert.Throws<ArgumentOutOfRangeException>(() => new VectorField2D(50000, 50000, 1));
        Assert.Throws<ArgumentOutOfRangeException>(() => a.GetVector(-1, 0));
        Assert.Throws<ArgumentOutOfRangeException>(() => a[0, 3, 0]);
        Assert.Throws<ArgumentOutOfRangeException>(() => a[0, 0, 3]);
        // MaterializedData is only available once a lazy field has been evaluated.
        Assert.Throws<InvalidOperationException>(() => a.Add(1).MaterializedData);

        // A map returning 2 values for 3 channels fails when it runs: serially as
        // InvalidOperationException, in parallel wrapped in AggregateException, and also on a
        // single-pixel read.
        var badMap = a.Apply(v => new float[2]);
        Assert.Throws<InvalidOperationException>(() => badMap.Evaluate(parallel: false));
        Assert.Throws<AggregateException>(() => badMap.Evaluate());
        Assert.Throws<InvalidOperationException>(() => badMap.GetVector(0, 0));
    }
}
