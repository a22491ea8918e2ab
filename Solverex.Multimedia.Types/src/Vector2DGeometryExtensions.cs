namespace Solverex.Multimedia.Types
{
    /// <summary>
    /// Every member derives its result from ComputeBounds, so an empty sequence throws
    /// ArgumentException and a null one ArgumentNullException, and the whole sequence is enumerated
    /// once per call.
    /// </summary>
    public static class Vector2DGeometryExtensions
    {
        /// <summary>
        /// Calculates the top-center point of the bounding box that encloses the given collection of 2D positions.
        /// </summary>
        /// <param name="positions">Enumerable sequence of points.</param>
        /// <returns>The topmost center Vector2D.</returns>
        public static Vector2D CalculateTopCenter(this IEnumerable<Vector2D> positions)
        {
            // "Top" is the larger Y here, so this assumes Y grows upward; with points (0,0) and
            // (4,2) the result is (2,2).
            ComputeBounds(positions, out double minX, out double maxX, out double minY, out double maxY);
            double centerX = (minX + maxX) / 2.0;
            return new Vector2D(centerX, maxY);
        }

        /// <summary>
        /// Calculates the left-center point of the bounding box that encloses the given collection of 2D positions.
        /// </summary>
        /// <param name="positions">Enumerable sequence of points.</param>
        /// <returns>The leftmost center Vector2D.</returns>
        public static Vector2D CalculateLeftCenter(this IEnumerable<Vector2D> positions)
        {
            ComputeBounds(positions, out double minX, out double maxX, out double minY, out double maxY);
            double centerY = (minY + maxY) / 2.0;
            return new Vector2D(minX, centerY);
        }

        /// <summary>
        /// Calculates the right-center point of the bounding box that encloses the given collection of 2D positions.
        /// </summary>
        /// <param name="positions">Enumerable sequence of points.</param>
        /// <returns>The rightmost center Vector2D.</returns>
        public static Vector2D CalculateRightCenter(this IEnumerable<Vector2D> positions)
        {
            ComputeBounds(positions, out double minX, out double maxX, out double minY, out double maxY);
            double centerY = (minY + maxY) / 2.0;
            return new Vector2D(maxX, centerY);
        }

        /// <summary>
        /// Calculates the bottom-center point of the bounding box that encloses the given collection of 2D positions.
        /// </summary>
        /// <param name="positions">Enumerable sequence of points.</param>
        /// <returns>The bottommost center Vector2D.</returns>
        public static Vector2D CalculateBottomCenter(this IEnumerable<Vector2D> positions)
        {
            // "Bottom" is the smaller Y; for points (0,0) and (4,2) this returns (2,0).
            ComputeBounds(positions, out double minX, out double maxX, out double minY, out double maxY);
            double centerX = (minX + maxX) / 2.0;
            return new Vector2D(centerX, minY);
        }

        /// <summary>
        /// Calculates the top-left corner of the bounding box that encloses the given collection of 2D positions.
        /// </summary>
        /// <param name="positions">Enumerable sequence of points.</param>
        /// <returns>The top-left corner Vector2D.</returns>
        public static Vector2D CalculateTopLeftCorner(this IEnumerable<Vector2D> positions)
        {
            // Top-left pairs the smallest X with the largest Y, matching the Y-up reading used by
            // the centre methods.
            ComputeBounds(positions, out double minX, out double maxX, out double minY, out double maxY);
            return new Vector2D(minX, maxY);
        }

        /// <summary>
        /// Calculates the top-right corner of the bounding box that encloses the given collection of 2D positions.
        /// </summary>
        /// <param name="positions">Enumerable sequence of points.</param>
        /// <returns>The top-right corner Vector2D.</returns>
        public static Vector2D CalculateTopRightCorner(this IEnumerable<Vector2D> positions)
        {
            ComputeBounds(positions, out double minX, out double maxX, out double minY, out double maxY);
            return new Vector2D(maxX, maxY);
        }

        /// <summary>
        /// Calculates the bottom-left corner of the bounding box that encloses the given collection of 2D positions.
        /// </summary>
        /// <param name="positions">Enumerable sequence of points.</param>
        /// <returns>The bottom-left corner Vector2D.</returns>
        public static Vector2D CalculateBottomLeftCorner(this IEnumerable<Vector2D> positions)
        {
            ComputeBounds(positions, out double minX, out double maxX, out double minY, out double maxY);
            return new Vector2D(minX, minY);
        }

        /// <summary>
        /// Calculates the bottom-right corner of the bounding box that encloses the given collection of 2D positions.
        /// </summary>
        /// <param name="positions">Enumerable sequence of points.</param>
        /// <returns>The bottom-right corner Vector2D.</returns>
        public static Vector2D CalculateBottomRightCorner(this IEnumerable<Vector2D> positions)
        {
            ComputeBounds(positions, out double minX, out double maxX, out double minY, out double maxY);
            return new Vector2D(maxX, minY);
        }

        /// <summary>
        /// Calculates the geometric center of the bounding box that encloses the given collection of 2D positions.
        /// </summary>
        /// <param name="positions">Enumerable sequence of points.</param>
        /// <returns>The geometric center Vector2D.</returns>
        public static Vector2D CalculateGeometryCenter(this IEnumerable<Vector2D> positions)
        {
            // This is the midpoint of the box, not the average of the points: (0,0), (1,0), (10,0)
            // gives (5,0) rather than about (3.67,0).
            ComputeBounds(positions, out double minX, out double maxX, out double minY, out double maxY);
            double centerX = (minX + maxX) / 2.0;
            double centerY = (minY + maxY) / 2.0;
            return new Vector2D(centerX, centerY);
        }

        #region Rectangle Overloads

        /// <summary>
        /// Calculates the top-center point of the bounding box that encloses the given collection of RectangleArea2D instances.
        /// </summary>
        public static Vector2D CalculateTopCenter(this IEnumerable<RectangleArea2D> rectangles)
        {
            // A rectangle's Top is its smaller Y, so with Top 1 and Bottom 5 this returns a point
            // at Y 1.
            ComputeBounds(rectangles, out double minX, out double maxX, out double minY, out double maxY);
            double centerX = (minX + maxX) / 2.0;
            return new Vector2D(centerX, minY);
        }

        /// <summary>
        /// Calculates the left-center point of the bounding box that encloses the given collection of RectangleArea2D instances.
        /// </summary>
        public static Vector2D CalculateLeftCenter(this IEnumerable<RectangleArea2D> rectangles)
        {
            ComputeBounds(rectangles, out double minX, out double maxX, out double minY, out double maxY);
            double centerY = (minY + maxY) / 2.0;
            return new Vector2D(minX, centerY);
        }

        /// <summary>
        /// Calculates the right-center point of the bounding box that encloses the given collection of RectangleArea2D instances.
        /// </summary>
        public static Vector2D CalculateRightCenter(this IEnumerable<RectangleArea2D> rectangles)
        {
            ComputeBounds(rectangles, out double minX, out double maxX, out double minY, out double maxY);
            double centerY = (minY + maxY) / 2.0;
            return new Vector2D(maxX, centerY);
        }

        /// <summary>
        /// Calculates the bottom-center point of the bounding box that encloses the given collection of RectangleArea2D instances.
        /// </summary>
        public static Vector2D CalculateBottomCenter(this IEnumerable<RectangleArea2D> rectangles)
        {
            ComputeBounds(rectangles, out double minX, out double maxX, out double minY, out double maxY);
            double centerX = (minX + maxX) / 2.0;
            return new Vector2D(centerX, maxY);
        }

        /// <summary>
        /// Calculates the top-left corner of the bounding box that encloses the given collection of RectangleArea2D instances.
        /// </summary>
        public static Vector2D CalculateTopLeftCorner(this IEnumerable<RectangleArea2D> rectangles)
        {
            ComputeBounds(rectangles, out double minX, out double maxX, out double minY, out double maxY);
            return new Vector2D(minX, minY);
        }

        /// <summary>
        /// Calculates the top-right corner of the bounding box that encloses the given collection of RectangleArea2D instances.
        /// </summary>
        public static Vector2D CalculateTopRightCorner(this IEnumerable<RectangleArea2D> rectangles)
        {
            ComputeBounds(rectangles, out double minX, out double maxX, out double minY, out double maxY);
            return new Vector2D(maxX, minY);
        }

        /// <summary>
        /// Calculates the bottom-left corner of the bounding box that encloses the given collection of RectangleArea2D instances.
        /// </summary>
        public static Vector2D CalculateBottomLeftCorner(this IEnumerable<RectangleArea2D> rectangles)
        {
            ComputeBounds(rectangles, out double minX, out double maxX, out double minY, out double maxY);
            return new Vector2D(minX, maxY);
        }

        /// <summary>
        /// Calculates the bottom-right corner of the bounding box that encloses the given collection of RectangleArea2D instances.
        /// </summary>
        public static Vector2D CalculateBottomRightCorner(this IEnumerable<RectangleArea2D> rectangles)
        {
            ComputeBounds(rectangles, out double minX, out double maxX, out double minY, out double maxY);
            return new Vector2D(maxX, maxY);
        }

        /// <summary>
        /// Calculates the geometric center of the bounding box that encloses the given collection of RectangleArea2D instances.
        /// </summary>
        public static Vector2D CalculateGeometryCenter(this IEnumerable<RectangleArea2D> rectangles)
        {
            ComputeBounds(rectangles, out double minX, out double maxX, out double minY, out double maxY);
            double centerX = (minX + maxX) / 2.0;
            double centerY = (minY + maxY) / 2.0;
            return new Vector2D(centerX, centerY);
        }

        #endregion

        #region Helpers

        /// <summary>
        /// Computes the overall bounding box (minX, maxX, minY, maxY) for a sequence of 2D positions.
        /// Throws if the sequence is empty.
        /// </summary>
        public static void ComputeBounds(IEnumerable<Vector2D> positions,
                                         out double minX, out double maxX,
                                         out double minY, out double maxY)
        {
            // The null check happens before enumeration starts, so a lazy sequence is not touched
            // when the argument is missing.
            if (positions == null)
                throw new ArgumentNullException(nameof(positions));

            using (var enumerator = positions.GetEnumerator())
            {
                // The first element seeds all four bounds, which is why an empty sequence cannot
                // produce a box and is rejected.
                if (!enumerator.MoveNext())
                    throw new ArgumentException("Sequence contains no elements", nameof(positions));

                // A single point yields a zero-size box, so every corner and centre equals that
                // point.
                var cur = enumerator.Current;
                minX = maxX = cur.X;
                minY = maxY = cur.Y;

                while (enumerator.MoveNext())
                {
                    cur = enumerator.Current;
                    // The else is sound only because the seed makes minX never greater than maxX;
                    // a value below minX cannot also exceed maxX.
                    if (cur.X < minX) minX = cur.X;
                    else if (cur.X > maxX) maxX = cur.X;

                    if (cur.Y < minY) minY = cur.Y;
                    else if (cur.Y > maxY) maxY = cur.Y;
                }
            }
        }

        /// <summary>
        /// Computes the overall bounding box (minX, maxX, minY, maxY) for a sequence of RectangleArea2D.
        /// Throws if the sequence is empty.
        /// </summary>
        public static void ComputeBounds(this IEnumerable<RectangleArea2D> rectangles,
                                                     out double minX, out double maxX,
                                                     out double minY, out double maxY)
        {
            if (rectangles == null)
                throw new ArgumentNullException(nameof(rectangles));

            using (var enumerator = rectangles.GetEnumerator())
            {
                if (!enumerator.MoveNext())
                    throw new ArgumentException("Sequence contains no elements", nameof(rectangles));

                var cur = enumerator.Current;
                // Left, Right, Top and Bottom are taken as given, so a rectangle whose Left
                // exceeds its Right passes those values straight through without reordering.
                minX = cur.Left;
                maxX = cur.Right;
                minY = cur.Top;
                maxY = cur.Bottom;

                while (enumerator.MoveNext())
                {
                    cur = enumerator.Current;
                    // All four bounds are tested independently because one rectangle can extend
                    // the box on both sides of an axis.
                    if (cur.Left < minX) minX = cur.Left;
                    if (cur.Right > maxX) maxX = cur.Right;
                    if (cur.Top < minY) minY = cur.Top;
                    if (cur.Bottom > maxY) maxY = cur.Bottom;
                }
            }
        }

        #endregion
    }
}
