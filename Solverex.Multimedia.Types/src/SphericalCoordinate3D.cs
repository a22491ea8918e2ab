using Solverex.Mathematics.Vector;
using System;

namespace Solverex.Multimedia.Types
{
    /// <summary>
    /// Represents a 3D spherical coordinate with radius (R), polar angle (Theta), and azimuthal angle (Phi).
    /// Angles are in radians.
    /// </summary>
    public readonly struct SphericalCoordinate3D
    {
        /// <summary>
        /// These ranges are not enforced by the field-wise constructor.
        /// </summary>
        public readonly double R;     // Radius (>= 0)
        public readonly double Theta; // Polar angle from positive Z-axis [0, π]
        public readonly double Phi;   // Azimuthal angle from positive X-axis [0, 2π)

        public SphericalCoordinate3D(double r, double theta, double phi)
        {
            R = r;
            Theta = theta;
            Phi = phi;
        }

        /// <summary>
        /// Converts from Cartesian <see cref="Vector3d"/> to spherical coordinates.
        /// Returns Phi normalized to [0, 2π).
        /// </summary>
        public SphericalCoordinate3D(Vector3d cartesian)
        {
            R = Math.Sqrt(cartesian.X * cartesian.X + cartesian.Y * cartesian.Y + cartesian.Z * cartesian.Z);
            // At the origin R is 0 and Z / R would be NaN, so Theta is set to 0 there.
            Theta = R == 0 ? 0 : Math.Acos(cartesian.Z / R);
            Phi = Math.Atan2(cartesian.Y, cartesian.X);
            // Atan2 returns (-π, π]; adding 2π maps it to [0, 2π), e.g. -π/2 becomes 3π/2.
            if (Phi < 0) Phi += 2 * Math.PI; // Normalize to [0, 2π)
        }

        /// <summary>
        /// Converts this spherical coordinate to a Cartesian <see cref="Vector3d"/>.
        /// </summary>
        public Vector3d ToCartesian()
        {
            var sinTheta = Math.Sin(Theta);
            var x = R * sinTheta * Math.Cos(Phi);
            var y = R * sinTheta * Math.Sin(Phi);
            var z = R * Math.Cos(Theta);
            return new Vector3d(x, y, z);
        }

        public GeographicCoordinate ToGeographic()
        {
            // Uses the default Earth radius, so altitude is relative to EarthRadius whatever the
            // source planet; FromSpherical wraps longitude back toward ±180.
            return GeographicCoordinate.FromSpherical(this);
        }

        public override string ToString() => $"(R: {R}, θ: {Theta}, φ: {Phi})";
    }
}
