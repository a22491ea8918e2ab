using Solverex.Mathematics.Vector;
using System;

namespace Solverex.Multimedia.Types
{
    /// <summary>
    /// Represents a geographic coordinate (latitude, longitude, optional altitude) on a spherical planet.
    /// </summary>
    public readonly struct GeographicCoordinate
    {
        /// <summary>
        /// Kilometres, so Altitude and PlanetRadius must use the same unit for ToSpherical to add
        /// them.
        /// </summary>
        public const double EarthRadius = 6371.0;

        public readonly double PlanetRadius;
        public readonly double Latitude;   // degrees
        public readonly double Longitude;    // degrees
        public readonly double Altitude;

        public GeographicCoordinate(
            double latitude,
            double longitude,
            double altitude = 0.0,
            double planetRadius = EarthRadius)
        {
            Latitude = latitude;
            Longitude = longitude;
            Altitude = altitude;
            PlanetRadius = planetRadius;
        }

        /// <summary>
        /// Converts to spherical coordinate (r, θ, φ).
        /// θ is measured from the North Pole (0 at pole) → latitude = 90° - θ.
        /// φ is the longitude.
        /// </summary>
        public SphericalCoordinate3D ToSpherical()
        {
            // Convert degrees to radians
            double latRad = Latitude * Math.PI / 180.0;
            // No wrap or clamp is applied here; out-of-range latitude or longitude passes straight
            // into the angles.
            double lonRad = Longitude * Math.PI / 180.0;

            // θ = polar angle from North Pole
            double theta = Math.PI / 2.0 - latRad;
            // φ = longitude remains as-is (in radians)
            double phi = lonRad;

            // Radius is measured from the planet centre, so altitude is added to the planet radius
            // (e.g. 6371 + 2 = 6373).
            return new SphericalCoordinate3D(PlanetRadius + Altitude, theta, phi);
        }

        /// <summary>
        /// Creates from spherical coordinate.
        /// </summary>
        public static GeographicCoordinate FromSpherical(
            SphericalCoordinate3D spherical,
            double planetRadius = EarthRadius)
        {
            // θ = polar angle from North Pole
            double latitude = (Math.PI / 2.0 - spherical.Theta) * 180.0 / Math.PI;
            // φ = longitude (convert from radians to degrees)
            double longitude = spherical.Phi * 180.0 / Math.PI;

            // Keep longitude in range [-180, 180]
            longitude = ((longitude + 180.0) % 360.0) - 180.0;

            // Pass the same planetRadius used when converting out, or altitude comes back shifted
            // by the difference.
            double altitude = spherical.R - planetRadius;

            return new GeographicCoordinate(latitude, longitude, altitude, planetRadius);
        }

        /// <summary>
        /// Converts directly to Cartesian (center-of-planet origin).
        /// </summary>
        public Vector3d ToCartesian()
        {
            // X/Y lie in the equatorial plane with +X at longitude 0, and +Z points to the North
            // Pole.
            return ToSpherical().ToCartesian();
        }

        public override string ToString() =>
            $"(Lat: {Latitude}, Lon: {Longitude}, Alt: {Altitude})";
    }
}
