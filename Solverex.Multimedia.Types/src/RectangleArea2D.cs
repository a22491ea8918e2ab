using System;
using System.Globalization;

namespace Solverex.Multimedia.Types
{
    /// <summary>
    /// Represents a 2D rectangle area defined by its top-left corner and size.
    /// </summary>
    public readonly struct RectangleArea2D : IEquatable<RectangleArea2D>
    {
        /// <summary>
        /// Gets X coordinate of the rectangle's top-left corner.
        /// </summary>
        public double X { get; }

        /// <summary>
        /// Gets Y coordinate of the rectangle's top-left corner.
        /// </summary>
        public double Y { get; }

        /// <summary>
        /// Gets rectangle width.
        /// </summary>
        public double Width { get; }

        /// <summary>
        /// Gets rectangle height.
        /// </summary>
        public double Height { get; }

        /// <summary>
        /// Initializes a new instance of the <see cref="RectangleArea2D"/> struct.
        /// </summary>
        /// <param name="x">X coordinate of the top-left corner.</param>
        /// <param name="y">Y coordinate of the top-left corner.</param>
        /// <param name="width">Rectangle width (must be non-negative).</param>
        /// <param name="height">Rectangle height (must be non-negative).</param>
        /// <exception cref="ArgumentOutOfRangeException">
        /// Thrown when <paramref name="width"/> or <paramref name="height"/> is negative.
        /// </exception>
        public RectangleArea2D(double x, double y, double width, double height)
        {
            // NaN passes these checks, because comparisons with NaN are false.
            if (width < 0) throw new ArgumentOutOfRangeException(nameof(width), "Width must be non-negative.");
            if (height < 0) throw new ArgumentOutOfRangeException(nameof(height), "Height must be non-negative.");

            X = x;
            Y = y;
            Width = width;
            Height = height;
        }

        /// <summary>
        /// Initializes a new instance of the <see cref="RectangleArea2D"/> struct from a Vector2D pair.
        /// </summary>
        /// <param name="topLeftCorner">Top-left corner position.</param>
        /// <param name="size">Width and height as a Vector2D.</param>
        public RectangleArea2D(Vector2D topLeftCorner, Vector2D size)
            : this(topLeftCorner.X, topLeftCorner.Y, size.X, size.Y)
        {
        }

        /// <summary>
        /// Gets X coordinate of the left edge.
        /// </summary>
        public double Left => X;

        /// <summary>
        /// Gets Y coordinate of the top edge.
        /// </summary>
        public double Top => Y;

        /// <summary>
        /// Gets X coordinate of the right edge.
        /// </summary>
        public double Right => X + Width;

        /// <summary>
        /// Gets Y coordinate of the bottom edge.
        /// </summary>
        public double Bottom => Y + Height;

        /// <summary>
        /// Gets area of the rectangle.
        /// </summary>
        public double Area => Width * Height;

        /// <summary>
        /// Deconstructs this rectangle to its X, Y, Width and Height components.
        /// </summary>
        /// <param name="x">X coordinate of the top-left corner.</param>
        /// <param name="y">Y coordinate of the top-left corner.</param>
        /// <param name="width">Rectangle width.</param>
        /// <param name="height">Rectangle height.</param>
        public void Deconstruct(out double x, out double y, out double width, out double height)
        {
            x = X;
            y = Y;
            width = Width;
            height = Height;
        }

        /// <summary>
        /// Determines whether the specified point lies within this rectangle (inclusive of edges).
        /// </summary>
        /// <param name="x">X coordinate of the point.</param>
        /// <param name="y">Y coordinate of the point.</param>
        /// <returns><c>true</c> if the point is inside or on the edge of the rectangle; otherwise <c>false</c>.</returns>
        public bool Contains(double x, double y)
        {
            // Edges are inclusive, so a zero-size rectangle still contains its own corner.
            return x >= Left && x <= Right && y >= Top && y <= Bottom;
        }

        /// <summary>
        /// Determines whether the specified rectangle lies completely within this rectangle.
        /// </summary>
        /// <param name="other">The rectangle to test.</param>
        /// <returns><c>true</c> if <paramref name="other"/> is contained within this rectangle; otherwise <c>false</c>.</returns>
        public bool Contains(RectangleArea2D other)
        {
            return other.Left >= Left && other.Right <= Right &&
                   other.Top >= Top && other.Bottom <= Bottom;
        }

        /// <summary>
        /// Determines whether this rectangle intersects the specified rectangle.
        /// </summary>
        /// <param name="other">The rectangle to test against.</param>
        /// <returns><c>true</c> if the rectangles overlap; otherwise <c>false</c>.</returns>
        public bool IntersectsWith(RectangleArea2D other)
        {
            // Touching edges count as intersecting, e.g. (0,0,1,1) and (1,0,1,1) share the line x
            // = 1.
            return !(other.Left > Right ||
                     other.Right < Left ||
                     other.Top > Bottom ||
                     other.Bottom < Top);
        }

        /// <summary>
        /// Computes the intersection of this rectangle with another rectangle.
        /// </summary>
        /// <param name="other">The other rectangle.</param>
        /// <returns>A rectangle representing the intersection (possibly empty).</returns>
        public RectangleArea2D Intersection(RectangleArea2D other)
        {
            double left = Math.Max(Left, other.Left);
            double top = Math.Max(Top, other.Top);
            double right = Math.Min(Right, other.Right);
            double bottom = Math.Min(Bottom, other.Bottom);

            // Disjoint inputs give a zero-size rectangle at the clamped corner instead of a
            // negative size, which would throw.
            if (right < left || bottom < top)
            {
                return new RectangleArea2D(left, top, 0, 0);
            }

            return new RectangleArea2D(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Computes the union (bounding) of this rectangle with another rectangle.
        /// </summary>
        /// <param name="other">The other rectangle.</param>
        /// <returns>A rectangle that encloses both rectangles.</returns>
        public RectangleArea2D Union(RectangleArea2D other)
        {
            double left = Math.Min(Left, other.Left);
            double top = Math.Min(Top, other.Top);
            double right = Math.Max(Right, other.Right);
            double bottom = Math.Max(Bottom, other.Bottom);

            // Always encloses both inputs even if they are far apart, so the area can include
            // space outside both.
            return new RectangleArea2D(left, top, right - left, bottom - top);
        }

        /// <summary>
        /// Inflates the rectangle by the specified horizontal and vertical amounts.
        /// </summary>
        /// <param name="horizontalAmount">Amount to inflate horizontally (added to both left and right).</param>
        /// <param name="verticalAmount">Amount to inflate vertically (added to both top and bottom).</param>
        /// <returns>A new inflated rectangle.</returns>
        public RectangleArea2D Inflate(double horizontalAmount, double verticalAmount)
        {
            // Negative amounts shrink; if the resulting width or height is negative the
            // constructor throws.
            return new RectangleArea2D(
                X - horizontalAmount,
                Y - verticalAmount,
                Width + 2 * horizontalAmount,
                Height + 2 * verticalAmount);
        }

        /// <summary>
        /// Returns a new rectangle offset by the specified amount.
        /// </summary>
        /// <param name="offsetX">Horizontal offset.</param>
        /// <param name="offsetY">Vertical offset.</param>
        /// <returns>A new rectangle with the offset applied.</returns>
        public RectangleArea2D Offset(double offsetX, double offsetY)
        {
            return new RectangleArea2D(
                X + offsetX,
                Y + offsetY,
                Width,
                Height);
        }

        /// <summary>
        /// Determines whether this rectangle is equal to another instance.
        /// </summary>
        /// <param name="other">The rectangle to compare to.</param>
        /// <returns><c>true</c> if the rectangles are equal; otherwise <c>false</c>.</returns>
        public bool Equals(RectangleArea2D other)
        {
            // Exact floating-point equality; NaN fields make a rectangle unequal to itself.
            return X == other.X && Y == other.Y && Width == other.Width && Height == other.Height;
        }

        /// <inheritdoc />
        public override bool Equals(object? obj)
        {
            return obj is RectangleArea2D rect && Equals(rect);
        }

        /// <inheritdoc />
        public override int GetHashCode()
        {
            return HashCode.Combine(X, Y, Width, Height);
        }

        /// <summary>
        /// Equality operator.
        /// </summary>
        public static bool operator ==(RectangleArea2D left, RectangleArea2D right) => left.Equals(right);

        /// <summary>
        /// Inequality operator.
        /// </summary>
        public static bool operator !=(RectangleArea2D left, RectangleArea2D right) => !(left == right);

        /// <inheritdoc />
        public override string ToString() => FormattableString.Invariant($"X={X}, Y={Y}, Width={Width}, Height={Height}");

        /// <summary>
        /// Parses a string in the format "X=..., Y=..., Width=..., Height=..." into a <see cref="RectangleArea2D"/>.
        /// </summary>
        public static RectangleArea2D Parse(string s)
        {
            if (s == null) throw new ArgumentNullException(nameof(s));
            if (TryParse(s, out var result)) return result;
            throw new FormatException("Input string was not in a correct format: '" + s + "'.");
        }

        /// <summary>
        /// Attempts to parse a string in the format "X=..., Y=..., Width=..., Height=..." into a <see cref="RectangleArea2D"/>.
        /// </summary>
        public static bool TryParse(string s, out RectangleArea2D result)
        {
            result = default;
            if (string.IsNullOrWhiteSpace(s)) return false;

            // Any extra comma, such as a decimal comma, gives more than four parts and fails.
            var parts = s.Split(',');
            if (parts.Length != 4) return false;

            try
            {
                double x = ParsePart(parts[0], "X");
                double y = ParsePart(parts[1], "Y");
                double width = ParsePart(parts[2], "Width");
                double height = ParsePart(parts[3], "Height");
                result = new RectangleArea2D(x, y, width, height);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static double ParsePart(string segment, string name)
        {
            // Fields must appear in order X, Y, Width, Height; names are case-sensitive and
            // whitespace around them is allowed.
            segment = segment.Trim();
            string prefix = name + "=";
            if (!segment.StartsWith(prefix, StringComparison.Ordinal))
                throw new FormatException("Segment does not start with '" + prefix + "'.");
            string valuePart = segment.Substring(prefix.Length).Trim();
            return double.Parse(valuePart, CultureInfo.InvariantCulture);
        }
    }
}
