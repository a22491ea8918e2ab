/*
 * These tests pin the rules of RectangleArea2D as X, Y, Width and Height, with edges that count as
 * inside, and of its parsing and bounds helpers. They also check conversions among geographic,
 * spherical and Cartesian coordinates and the obsolete Vector3DHD. Rectangle tests share the fixed
 * rectangle A, and coordinate tests compare each axis within a tolerance.
 */
using Solverex.Mathematics.Vector;
using Solverex.Multimedia.Types;

namespace Solverex.Tests.MultimediaTypes;

public class RectangleGeometryTests
{
    /// <summary>
    /// Spans x from 0 to 4 and y from 0 to 2.
    /// </summary>
    private static readonly RectangleArea2D A = new(0, 0, 4, 2);

    [Fact]
    public void IntersectionUnionAndContainment()
    {
        var b = new RectangleArea2D(3, 1, 4, 4);

        // b spans x 3 to 7 and y 1 to 5, so the overlap is x 3 to 4 and y 1 to 2, which is (3, 1,
        // 1, 1), and the union spans (0, 0) to (7, 5).
        Assert.Equal(new RectangleArea2D(3, 1, 1, 1), A.Intersection(b));
        Assert.Equal(new RectangleArea2D(0, 0, 7, 5), A.Union(b));
        // The far corner (4, 2) counts as inside, so the right and bottom edges are inclusive.
        Assert.True(A.Contains(4, 2));
        Assert.False(A.Contains(b));
        Assert.True(A.Union(b).Contains(b));
    }

    [Fact]
    public void TouchingEdgesIntersectAndDisjointGivesZeroSize()
    {
        var touching = new RectangleArea2D(4, 0, 1, 1);
        var apart = new RectangleArea2D(5, 3, 1, 1);

        // Sharing only the edge x = 4 still counts as intersecting.
        Assert.True(A.IntersectsWith(touching));
        Assert.False(A.IntersectsWith(apart));
        // With no overlap the result keeps the larger left and top, 5 and 3, and clamps both sizes
        // to zero instead of going negative.
        Assert.Equal(new RectangleArea2D(5, 3, 0, 0), A.Intersection(apart));
    }

    [Fact]
    public void InflateAndOffsetMoveEdges()
    {
        // Each side moves out by the amount: x and y drop by 1 and 2, and the width and height
        // grow by twice that, to 6 and 6.
        Assert.Equal(new RectangleArea2D(-1, -2, 6, 6), A.Inflate(1, 2));
        Assert.Equal(new RectangleArea2D(2, 3, 4, 2), A.Offset(2, 3));
        // Shrinking by 3 per side would leave a width of 4 - 6 = -2, which must throw.
        Assert.Throws<ArgumentOutOfRangeException>(() => A.Inflate(-3, 0));
    }

    [Fact]
    public void ParseReadsTheTextForm()
    {
        // Spaces around the text and after commas are tolerated, but fields must come in the fixed
        // order with invariant decimals.
        Assert.Equal(new RectangleArea2D(1.5, -2, 3, 4), RectangleArea2D.Parse(" X=1.5, Y=-2,Width=3, Height=4 "));
    }

    [Theory]
    [InlineData("Y=1, X=1, Width=1, Height=1")] // fields out of order
    [InlineData("X=1, Y=1, Width=1")]
    [InlineData("X=1,5, Y=1, Width=1, Height=1")] // decimal comma
    [InlineData("X=1, Y=1, Width=-1, Height=1")] // negative size
    [InlineData("")]
    public void TryParse_RejectsMalformedText(string text)
    {
        Assert.False(RectangleArea2D.TryParse(text, out _));
    }

    [Fact]
    public void BoundsOfPointsAndRectangles()
    {
        Vector2D[] points = [new(0, 0), new(4, 2), new(1, -1)];
        RectangleArea2D[] rects = [A, new(-2, 1, 1, 5)];

        // For plain points the top is the larger Y: the points span y -1 to 2, so the top center
        // is (2, 2) and the bottom-left is (0, -1).
        Assert.Equal(new Vector2D(2, 2), points.CalculateTopCenter());
        Assert.Equal(new Vector2D(0, -1), points.CalculateBottomLeftCorner());
        // The two rectangles together span x -2 to 4 and y 0 to 6, which gives the center (1, 3).
        Assert.Equal(new Vector2D(1, 3), rects.CalculateGeometryCenter());
        // A rectangle's Top is its smaller Y, so the rectangles' top edge lies at Y 0.
        Assert.Equal(
            new Vector2D[] { new(1, 0), new(1, 6), new(-2, 0), new(4, 0), new(-2, 6), new(4, 6) },
            new[] { rects.CalculateTopCenter(), rects.CalculateBottomCenter(), rects.CalculateTopLeftCorner(),
                rects.CalculateTopRightCorner(), rects.CalculateBottomLeftCorner(), rects.CalculateBottomRightCorner() });
        // An empty input has no center and must throw instead of returning a default.
        Assert.Throws<ArgumentException>(() => Array.Empty<Vector2D>().CalculateGeometryCenter());
    }
}

public class CoordinateTests
{
    private const double Tolerance = 1e-9;

    [Fact]
    public void GeographicToCartesianPutsLongitudeZeroOnXAndNorthOnZ()
    {
        // Latitude 0 and longitude 90 lie on +Y, and altitude adds to the radius.
        AssertClose(new Vector3d(0, GeographicCoordinate.EarthRadius + 2, 0), new GeographicCoordinate(0, 90, altitude: 2).ToCartesian());
        // The north pole lies on +Z at the given planet radius.
        AssertClose(new Vector3d(0, 0, 10), new GeographicCoordinate(90, 0, planetRadius: 10).ToCartesian());
    }

    [Theory]
    [InlineData(45.0, -120.0, 3.5)]
    [InlineData(-30.0, 170.0, 0.0)]
    [InlineData(10.0, 0.0, -1.0)]
    public void CartesianRoundTripRecoversLatitudeLongitudeAndAltitude(double latitude, double longitude, double altitude)
    {
        Vector3d cartesian = new GeographicCoordinate(latitude, longitude, altitude).ToCartesian();
        GeographicCoordinate back = new SphericalCoordinate3D(cartesian).ToGeographic();

        // The negative-altitude case checks that a point below the surface still comes back with
        // its signed altitude.
        Assert.Equal(latitude, back.Latitude, Tolerance);
        Assert.Equal(longitude, back.Longitude, Tolerance);
        Assert.Equal(altitude, back.Altitude, Tolerance);
    }

    [Fact]
    public void SphericalFromCartesianNormalizesPhi()
    {
        // For (0, -2, 0), r is 2, the polar angle from Z is pi/2, and atan2 gives -pi/2, which
        // must be shifted into [0, 2pi) as 3pi/2.
        var spherical = new SphericalCoordinate3D(new Vector3d(0, -2, 0));

        Assert.Equal(2, spherical.R, Tolerance);
        Assert.Equal(Math.PI / 2, spherical.Theta, Tolerance);
        Assert.Equal(3 * Math.PI / 2, spherical.Phi, Tolerance);
        AssertClose(new Vector3d(0, -2, 0), spherical.ToCartesian());
    }

    [Fact]
    public void ObsoleteVectorRoundTripsGeographicAndConvertsToVector3d()
    {
        var vector = new Vector3DHD(new GeographicCoordinate(20, -45, 7));
        GeographicCoordinate back = vector.ToGeographic();

        // Rounding to 9 decimals absorbs floating-point noise before the exact tuple comparison.
        Assert.Equal((20.0, -45.0, 7.0), (Math.Round(back.Latitude, 9), Math.Round(back.Longitude, 9), Math.Round(back.Altitude, 9)));
        AssertClose(new GeographicCoordinate(20, -45, 7).ToCartesian(), vector.Vector3DHDToSolverexMathematicsVector3d());
        // Dividing a scalar by a vector works per component: 24/4, 24/6 and 24/8 give (6, 4, 3).
        Assert.Equal(new Vector3DHD(6, 4, 3), 24 / new Vector3DHD(4, 6, 8));
    }

    private static void AssertClose(Vector3d expected, Vector3d actual)
    {
        Assert.Equal(expected.X, actual.X, Tolerance);
        Assert.Equal(expected.Y, actual.Y, Tolerance);
        Assert.Equal(expected.Z, actual.Z, Tolerance);
    }
}
