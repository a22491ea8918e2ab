using Solverex.Base.Types;
using System;
using System.Globalization;

namespace Solverex.Multimedia.Types
{
    /// <summary>
    /// Represents one point on a level adjustment curve.
    /// X is the source input level and Y is the adjusted output level.
    /// </summary>
    /// <param name="x">Input level in the range 0..1.</param>
    /// <param name="y">Output level in the range 0..1.</param>
    [Serializable]
    public readonly struct LevelAdjustmentPoint : IEquatable<LevelAdjustmentPoint>
    {
        public double X { get; }

        public double Y { get; }

        public LevelAdjustmentPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        /// <summary>
        /// Exact comparison via double.Equals: NaN equals NaN, and no tolerance is applied, unlike
        /// the curve's duplicate-X check.
        /// </summary>
        public bool Equals(LevelAdjustmentPoint other)
        {
            return X.Equals(other.X) && Y.Equals(other.Y);
        }

        public override bool Equals(object obj)
        {
            return obj is LevelAdjustmentPoint other && Equals(other);
        }

        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y);
        }

        public override string ToString()
        {
            // Invariant culture keeps '.' as the decimal mark whatever the current culture.
            return X.ToString(CultureInfo.InvariantCulture) + ", " + Y.ToString(CultureInfo.InvariantCulture);
        }

        public static bool operator ==(LevelAdjustmentPoint left, LevelAdjustmentPoint right)
        {
            return left.Equals(right);
        }

        public static bool operator !=(LevelAdjustmentPoint left, LevelAdjustmentPoint right)
        {
            return !left.Equals(right);
        }
    }
}
