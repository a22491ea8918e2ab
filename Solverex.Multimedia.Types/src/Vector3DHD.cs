/*
 * Defines an immutable double-precision 3D vector with arithmetic, dot and cross products, axis
 * rotations, and conversions to and from spherical and geographic coordinates, plus a mutable
 * width, height and depth extent. Every vector operation builds a new value instead of changing
 * the receiver, so no state is shared. Geographic conversion passes through the spherical form in
 * both directions. Equality and hashing treat components as equal within 1e-6 rather than exactly.
 */
namespace Solverex.Multimedia.Types;

/// <summary>
/// Marked obsolete, so every use is flagged and callers are pointed to the Solverex.Mathematics
/// types.
/// </summary>
[Obsolete("Use Solverex.Mathematics instead.")]
public readonly struct Vector3DHD
{
    /// <summary>
    /// Never assigned, so it holds the default (0, 0, 0), the same value Origin returns.
    /// </summary>
    public static readonly Vector3DHD Zero;
    public readonly double X;
    public readonly double Y;
    public readonly double Z;
    public Vector3DHD(double x, double y, double z)
    {
        this.X = x;
        this.Y = y;
        this.Z = z;
    }
    /// <summary>
    /// Copies one integer into all three components, so new Vector3DHD(2) is (2, 2, 2).
    /// </summary>
    public Vector3DHD(int value) : this(value, value, value)
    {
    }
    public Vector3DHD(System.Numerics.Vector3 vf) : this(vf.X, vf.Y, vf.Z)
    {
    }
    public static Vector3DHD Origin => default(Vector3DHD);
    public static Vector3DHD UnitX => new Vector3DHD(1.0, 0.0, 0.0);
    public static Vector3DHD UnitY => new Vector3DHD(0.0, 1.0, 0.0);
    public static Vector3DHD UnitZ => new Vector3DHD(0.0, 0.0, 1.0);
    /// <summary>
    /// Only 0 and 1 are matched; any other index, including 3 or -1, returns Z without throwing.
    /// </summary>
    public double this[int index]
    {
        get
        {
            switch (index)
            {
                case 1:
                    return this.Y;
                case 0:
                    return this.X;
                default:
                    return this.Z;
            }
        }
    }
    public static Vector3DHD operator +(Vector3DHD a, Vector3DHD b)
    {
        return new Vector3DHD(a.X + b.X, a.Y + b.Y, a.Z + b.Z);
    }
    public static Vector3DHD operator -(Vector3DHD a, Vector3DHD b)
    {
        return new Vector3DHD(a.X - b.X, a.Y - b.Y, a.Z - b.Z);
    }
    public static Vector3DHD operator -(Vector3DHD a)
    {
        return new Vector3DHD(-a.X, -a.Y, -a.Z);
    }
    public static Vector3DHD operator *(Vector3DHD a, double b)
    {
        return new Vector3DHD(a.X * b, a.Y * b, a.Z * b);
    }
    public static Vector3DHD operator /(Vector3DHD a, double b)
    {
        return new Vector3DHD(a.X / b, a.Y / b, a.Z / b);
    }
    public static Vector3DHD operator *(double b, Vector3DHD a)
    {
        return new Vector3DHD(a.X * b, a.Y * b, a.Z * b);
    }
    /// <summary>
    /// The scalar is divided by each component, so 24 / (4, 6, 8) gives (6, 4, 3).
    /// </summary>
    public static Vector3DHD operator /(double b, Vector3DHD a)
    {
        return new Vector3DHD(b / a.X, b / a.Y, b / a.Z);
    }
    /// <summary>
    /// Vector times vector is the dot product, a scalar, not a component-wise product: (1, 2, 3) *
    /// (4, 5, 6) gives 4 + 10 + 18 = 32.
    /// </summary>
    public static double operator *(Vector3DHD a, Vector3DHD b)
    {
        return a.Dot(b);
    }
    public double Dot(Vector3DHD other) => X * other.X + Y * other.Y + Z * other.Z;
    public double Length => Math.Sqrt(X * X + Y * Y + Z * Z);
    public double LengthSquared => X * X + Y * Y + Z * Z;
    public double Magnitude => Length;
    public double Norm() => Length;
    public double Distance() => Length;
    /// <summary>
    /// Divides by Length directly, so a zero vector yields NaN components, while Normalized below
    /// returns (0, 0, 0) for it.
    /// </summary>
    public Vector3DHD Normalize() => this / Length;
    public Vector3DHD Normalized()
    {
        double len = Length;
        return len > 0 ? new Vector3DHD(X / len, Y / len, Z / len) : new Vector3DHD(0, 0, 0);
    }
    public Vector3DHD Cross(Vector3DHD other)
    {
        return new Vector3DHD(
            Y * other.Z - Z * other.Y,
            Z * other.X - X * other.Z,
            X * other.Y - Y * other.X
        );
    }
    /// <summary>
    /// Same right-handed formula as the instance Cross: (1, 0, 0) crossed with (0, 1, 0) gives (0,
    /// 0, 1).
    /// </summary>
    public static Vector3DHD Cross(Vector3DHD a, Vector3DHD b)
    {
        return new Vector3DHD(
            (a.Y * b.Z) - (a.Z * b.Y),
            (a.Z * b.X) - (a.X * b.Z),
            (a.X * b.Y) - (a.Y * b.X)
        );
    }
    public static double Dot(Vector3DHD a, Vector3DHD b) => a.X * b.X + a.Y * b.Y + a.Z * b.Z;
    /// <summary>
    /// Rotates about the X axis by the right-hand rule, so UnitY turned by π/2 becomes (0, 0, 1).
    /// </summary>
    public Vector3DHD RotateX(double radians)
    {
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double newY = Y * cos - Z * sin;
        double newZ = Y * sin + Z * cos;
        return new Vector3DHD(X, newY, newZ);
    }
    /// <summary>
    /// Same convention about Y, so UnitZ turned by π/2 becomes (1, 0, 0).
    /// </summary>
    public Vector3DHD RotateY(double radians)
    {
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double newX = X * cos + Z * sin;
        double newZ = -X * sin + Z * cos;
        return new Vector3DHD(newX, Y, newZ);
    }
    /// <summary>
    /// Same convention about Z, so UnitX turned by π/2 becomes (0, 1, 0).
    /// </summary>
    public Vector3DHD RotateZ(double radians)
    {
        double cos = Math.Cos(radians);
        double sin = Math.Sin(radians);
        double newX = X * cos - Y * sin;
        double newY = X * sin + Y * cos;
        return new Vector3DHD(newX, newY, Z);
    }
    /// <summary>
    /// Theta is the polar angle from +Z in [0, π] and phi the azimuth from +X moved into [0, 2π);
    /// (0, -1, 0) gives r 1, theta π/2 and phi -π/2 + 2π = 3π/2. A zero vector divides 0 by 0,
    /// giving a NaN theta.
    /// </summary>
    public SphericalCoordinate3D ToSpherical()
    {
        double r = Math.Sqrt(X * X + Y * Y + Z * Z);
        double theta = Math.Acos(Z / r);
        double phi = Math.Atan2(Y, X);
        if (phi < 0)
        {
            phi += 2 * Math.PI;
        }
        return new SphericalCoordinate3D(r, theta, phi);
    }
    /// <summary>
    /// Reverses ToSpherical: r 1, theta π/2, phi 3π/2 gives back about (0, -1, 0), apart from
    /// rounding in the trigonometric functions.
    /// </summary>
    public Vector3DHD(SphericalCoordinate3D spherical)
    {
        double sinTheta = Math.Sin(spherical.Theta);
        X = spherical.R * sinTheta * Math.Cos(spherical.Phi);
        Y = spherical.R * sinTheta * Math.Sin(spherical.Phi);
        Z = spherical.R * Math.Cos(spherical.Theta);
    }
    public Vector3DHD(GeographicCoordinate geo)
    {
        var sp = geo.ToSpherical();
        // A struct constructor may assign to this, which here copies every field from the
        // spherical conversion.
        this = new Vector3DHD(sp);
    }
    public GeographicCoordinate ToGeographic()
    {
        // The radius passed in is EarthRadius, the mean Earth radius in kilometres, so this assumes
        // the vector is in kilometres.
        return GeographicCoordinate.FromSpherical(ToSpherical(), GeographicCoordinate.EarthRadius);
    }
    public override string ToString()
    {
        return $"({X}, {Y}, {Z})";
    }
    /// <summary>
    /// Rounds each component to a grid of 1e-6 before hashing, so 1.0000004 and 1.0 both map to
    /// 1000000.
    /// </summary>
    public override int GetHashCode()
    {
        long lx = (long)Math.Round(X * 1e6);
        long ly = (long)Math.Round(Y * 1e6);
        long lz = (long)Math.Round(Z * 1e6);
        return HashCode.Combine(lx, ly, lz);
    }
    /// <summary>
    /// Each component is compared separately against a strict 1e-6 tolerance: components 5e-7 apart
    /// count as equal, 2e-6 apart do not.
    /// </summary>
    public override bool Equals(object? obj)
    {
        if (obj is not Vector3DHD other) return false;
        const double eps = 1e-6;
        return Math.Abs(X - other.X) < eps &&
               Math.Abs(Y - other.Y) < eps &&
               Math.Abs(Z - other.Z) < eps;
    }
    /// <summary>
    /// Goes through Equals, so == uses the same tolerance instead of exact comparison.
    /// </summary>
    public static bool operator ==(Vector3DHD left, Vector3DHD right) => left.Equals(right);
    public static bool operator !=(Vector3DHD left, Vector3DHD right) => !(left == right);
}

/// <summary>
/// Mutable, with public fields; the operators work component by component and do not clamp, so
/// subtraction can give negative sizes.
/// </summary>
public struct Extent3DHD
{
    public double Width;
    public double Height;
    public double Depth;
    public Extent3DHD(double width, double height, double depth)
    {
        this.Width = width;
        this.Height = height;
        this.Depth = depth;
    }
    public static Extent3DHD operator +(Extent3DHD a, Extent3DHD b)
    {
        return new Extent3DHD(a.Width + b.Width, a.Height + b.Height, a.Depth + b.Depth);
    }
    public static Extent3DHD operator -(Extent3DHD a, Extent3DHD b)
    {
        return new Extent3DHD(a.Width - b.Width, a.Height - b.Height, a.Depth - b.Depth);
    }
}
