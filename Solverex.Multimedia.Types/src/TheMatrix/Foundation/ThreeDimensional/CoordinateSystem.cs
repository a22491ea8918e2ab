/*
 * Pairs a Vector3d position with a local flag and a tag saying whether it is Cartesian,
 * geographical or spherical.
 */
using Solverex.Mathematics.Vector;

namespace TheMatrix.Foundation.ThreeDimensional;

public struct CoordinateSystem
{
    public bool IsLocal { get; set; }
    public CoordinateSystemType SystemType { get; set; }
    public Vector3d Coordinates { get; set; }

    /// <summary>
    /// Chaining to this() zeroes the other members, so IsLocal starts false and SystemType starts
    /// as Cartesian, the first enum member.
    /// </summary>
    public CoordinateSystem(Vector3d coordinates) : this()
    {
        Coordinates = coordinates;
    }
}

public enum CoordinateSystemType
{
    Cartesian,
    Geographical,
    Spherical
}
