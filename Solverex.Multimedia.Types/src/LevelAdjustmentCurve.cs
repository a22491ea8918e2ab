/*
 * Maps an input level in 0..1 to an output level through a curve that always passes through (0, 0)
 * and (1, 1) and keeps only the interior points in a list sorted by X. Every path that adds
 * points, whether construction, editing or reading a binary or text form, goes through
 * InsertPoint, which validates each point and places it in X order. Sample rebuilds the full point
 * list with both endpoints and then either interpolates linearly or runs a monotone cubic Hermite
 * spline over it. The array and lookup-table helpers call Sample at evenly spaced inputs. The
 * binary and text forms store the same fields in the same order: version, interpolation, point
 * count, then X and Y pairs.
 */
using Solverex.Interface.Serialization;
using Solverex.Base.Types;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.Json;

namespace Solverex.Multimedia.Types
{
    /// <summary>
    /// Input-to-output level adjustment curve with fixed endpoints at (0, 0) and (1, 1).
    /// </summary>
    /// <remarks>
    /// The x axis is the input level and the y axis is the output level.
    /// Interior points are kept sorted by x and must keep both coordinates inside the 0..1 range.
    /// </remarks>
    [Serializable]
    public sealed class LevelAdjustmentCurve :
        ISolverexDeserializable<LevelAdjustmentCurve>,
        ISolverexSerializable,
        IBinarySerializable,
        IStreamSerializable,
        ITextSerializable,
        IJsonSerializable,
        IBinaryDeserializable<LevelAdjustmentCurve>,
        IStreamDeserializable<LevelAdjustmentCurve>,
        ITextDeserializable<LevelAdjustmentCurve>
    {
        /// <summary>
        /// The endpoints are never stored in _points; each sampling and copy method adds them
        /// around the interior list, so a curve with no points is the identity.
        /// </summary>
        public static readonly LevelAdjustmentPoint StartPoint = new LevelAdjustmentPoint(0.0, 0.0);
        public static readonly LevelAdjustmentPoint EndPoint = new LevelAdjustmentPoint(1.0, 1.0);

        /// <summary>
        /// Written first by both WriteToStream and SaveAsText; both readers reject any other value
        /// before reading further.
        /// </summary>
        private const int CurrentVersion = 1;
        /// <summary>
        /// Sorted by strictly increasing X, with every X in the open range 0..1 and every Y in
        /// 0..1; InsertPoint keeps this true on every insertion.
        /// </summary>
        private readonly List<LevelAdjustmentPoint> _points;

        public LevelAdjustmentCurveInterpolation Interpolation { get; set; }

        public IReadOnlyList<LevelAdjustmentPoint> InteriorPoints => _points;

        public int Count => _points.Count;

        public LevelAdjustmentCurve()
        {
            _points = new List<LevelAdjustmentPoint>();
            Interpolation = LevelAdjustmentCurveInterpolation.Linear;
        }

        public LevelAdjustmentCurve(IEnumerable<LevelAdjustmentPoint> points)
            : this(LevelAdjustmentCurveInterpolation.Linear, points)
        {
        }

        public LevelAdjustmentCurve(params LevelAdjustmentPoint[] points)
            : this(LevelAdjustmentCurveInterpolation.Linear, points)
        {
        }

        public LevelAdjustmentCurve(LevelAdjustmentCurveInterpolation interpolation, IEnumerable<LevelAdjustmentPoint> points)
        {
            if (points == null) throw new ArgumentNullException(nameof(points));

            ValidateInterpolation(interpolation);

            _points = new List<LevelAdjustmentPoint>();
            Interpolation = interpolation;
            // Points may arrive in any order because InsertPoint sorts them; a duplicate or
            // out-of-range point throws and aborts construction.
            foreach (LevelAdjustmentPoint point in points)
            {
                InsertPoint(_points, point);
            }
        }

        public LevelAdjustmentCurve(LevelAdjustmentCurveInterpolation interpolation, params LevelAdjustmentPoint[] points)
            : this(interpolation, (IEnumerable<LevelAdjustmentPoint>)points)
        {
        }

        public int AddPoint(double x, double y)
        {
            return AddPoint(new LevelAdjustmentPoint(x, y));
        }

        public int AddPoint(LevelAdjustmentPoint point)
        {
            // Returns the index the point ended up at in sorted order, not its position in any
            // caller sequence.
            return InsertPoint(_points, point);
        }

        public int SetPoint(int index, double x, double y)
        {
            return SetPoint(index, new LevelAdjustmentPoint(x, y));
        }

        public int SetPoint(int index, LevelAdjustmentPoint point)
        {
            if (index < 0 || index >= _points.Count) throw new ArgumentOutOfRangeException(nameof(index));

            // Works on a copy so that if InsertPoint throws for a bad or duplicate X, _points is
            // left unchanged. Removing the old point first lets a point keep its own X while its Y
            // changes, without hitting the duplicate check.
            List<LevelAdjustmentPoint> updatedPoints = _points.ToList();
            updatedPoints.RemoveAt(index);
            int insertedIndex = InsertPoint(updatedPoints, point);

            _points.Clear();
            _points.AddRange(updatedPoints);
            // The returned index can differ from the index passed in when the new X moves the
            // point past its neighbours.
            return insertedIndex;
        }

        public LevelAdjustmentPoint RemovePointAt(int index)
        {
            if (index < 0 || index >= _points.Count) throw new ArgumentOutOfRangeException(nameof(index));

            LevelAdjustmentPoint removedPoint = _points[index];
            _points.RemoveAt(index);
            return removedPoint;
        }

        public void Clear()
        {
            _points.Clear();
        }

        public List<LevelAdjustmentPoint> GetPointsCopy()
        {
            // Capacity leaves room for the two fixed endpoints added around the interior points.
            List<LevelAdjustmentPoint> points = new List<LevelAdjustmentPoint>(_points.Count + 2);
            points.Add(StartPoint);
            points.AddRange(_points);
            points.Add(EndPoint);
            return points;
        }

        public List<LevelAdjustmentPoint> GetInteriorPointsCopy()
        {
            return _points.ToList();
        }

        public double Sample(double x)
        {
            // Inputs outside 0..1 are clamped first, so every segment search below finds a segment
            // that ends at X = 1.
            x = NumberRoutines.Clamp01(x);

            if (Count == 0)
            {
                // With no interior points the curve is the straight line from (0, 0) to (1, 1), so
                // the clamped input is returned unchanged.
                return x;
            }

            List<LevelAdjustmentPoint> points = new List<LevelAdjustmentPoint>();
            points.Add(StartPoint);
            points.AddRange(InteriorPoints);
            points.Add(EndPoint);

            // Any interpolation value other than Linear takes the monotone cubic path.
            return Interpolation == LevelAdjustmentCurveInterpolation.Linear
                ? SampleLinear(points, x)
                : SampleMonotoneCubic(points, x);
        }

        private static double SampleLinear(IReadOnlyList<LevelAdjustmentPoint> points, double x)
        {
            // Finds the first segment whose right end is at or past x. Example: with points (0,0),
            // (0.5,0.8), (1,1) and x = 0.25, the first segment matches, t = 0.5, and the result is
            // 0.4.
            for (int segmentIndex = 0; segmentIndex < points.Count - 1; segmentIndex++)
            {
                LevelAdjustmentPoint left = points[segmentIndex];
                LevelAdjustmentPoint right = points[segmentIndex + 1];

                if (x <= right.X)
                {
                    double t = (x - left.X) / (right.X - left.X);
                    return NumberRoutines.Clamp01(NumberRoutines.Lerp(left.Y, right.Y, t));
                }
            }

            return points[points.Count - 1].Y;
        }

        private static double SampleMonotoneCubic(IReadOnlyList<LevelAdjustmentPoint> points, double x)
        {
            int pointCount = points.Count;
            // Two points leave no interior tangents to estimate, so the straight line is used.
            if (pointCount == 2)
            {
                return SampleLinear(points, x);
            }

            double[] secantSlopes = new double[pointCount - 1];
            for (int i = 0; i < pointCount - 1; i++)
            {
                double deltaX = points[i + 1].X - points[i].X;
                // Slope of each segment between neighbouring points; a zero or negative width gets
                // slope 0 so that no division by zero occurs.
                secantSlopes[i] = deltaX <= 0.0 ? 0.0 : (points[i + 1].Y - points[i].Y) / deltaX;
            }

            double[] tangents = new double[pointCount];
            // The end tangents use the one-sided slope of their only adjacent segment.
            tangents[0] = secantSlopes[0];
            tangents[pointCount - 1] = secantSlopes[pointCount - 2];

            for (int i = 1; i < pointCount - 1; i++)
            {
                // When neighbouring slopes differ in sign or one is zero, the point is a local
                // extremum or flat, and a zero tangent stops the curve from overshooting between
                // the points.
                if (secantSlopes[i - 1] * secantSlopes[i] <= 0.0)
                {
                    tangents[i] = 0.0;
                    continue;
                }

                double h0 = points[i].X - points[i - 1].X;
                double h1 = points[i + 1].X - points[i].X;
                double weight0 = 2.0 * h1 + h0;
                double weight1 = h1 + 2.0 * h0;
                // A weighted harmonic mean of the two neighbouring slopes, with weights set by the
                // segment widths. Example: for points (0,0), (0.5,0.8), (1,1) the slopes are 1.6
                // and 0.4, both weights are 1.5, and the tangent is 3 / (0.9375 + 3.75) = 0.64.
                tangents[i] = (weight0 + weight1) / (weight0 / secantSlopes[i - 1] + weight1 / secantSlopes[i]);
            }

            for (int segmentIndex = 0; segmentIndex < pointCount - 1; segmentIndex++)
            {
                LevelAdjustmentPoint left = points[segmentIndex];
                LevelAdjustmentPoint right = points[segmentIndex + 1];
                if (x > right.X)
                {
                    continue;
                }

                double segmentWidth = right.X - left.X;
                if (segmentWidth <= 0.0)
                {
                    return NumberRoutines.Clamp01(left.Y);
                }

                // Cubic Hermite basis on the local parameter t. Example: continuing the points
                // above at x = 0.25, t = 0.5 and the value is 0.125·0.5·1.6 + 0.5·0.8 −
                // 0.125·0.5·0.64 = 0.46.
                double t = (x - left.X) / segmentWidth;
                double t2 = t * t;
                double t3 = t2 * t;
                double h00 = 2.0 * t3 - 3.0 * t2 + 1.0;
                double h10 = t3 - 2.0 * t2 + t;
                double h01 = -2.0 * t3 + 3.0 * t2;
                double h11 = t3 - t2;

                return NumberRoutines.Clamp01(
                    h00 * left.Y +
                    h10 * segmentWidth * tangents[segmentIndex] +
                    h01 * right.Y +
                    h11 * segmentWidth * tangents[segmentIndex + 1]);
            }

            return NumberRoutines.Clamp01(points[points.Count - 1].Y);
        }

        public double Sample_Legacy(double input)
        {
            // Unlike Sample, this overload rejects NaN explicitly before clamping.
            if (double.IsNaN(input)) throw new ArgumentOutOfRangeException(nameof(input), "Input cannot be NaN.");

            input = NumberRoutines.Clamp01(input);

            if (_points.Count == 0)
            {
                return input;
            }

            // Index of the first interior point whose X is strictly greater than the input; the
            // endpoints stand in when that index falls off either end. Example: with interior X
            // values 0.3 and 0.7, input 0.5 gives index 1 (segment 0.3 to 0.7), and input 0.7
            // gives index 2 (segment 0.7 to EndPoint).
            int nextIndex = FindFirstPointAfter(input);
            LevelAdjustmentPoint left = nextIndex == 0 ? StartPoint : _points[nextIndex - 1];
            LevelAdjustmentPoint right = nextIndex == _points.Count ? EndPoint : _points[nextIndex];

            double segmentWidth = right.X - left.X;
            if (segmentWidth <= 0.0)
            {
                return NumberRoutines.Clamp01(right.Y);
            }

            double localT = NumberRoutines.Clamp01((input - left.X) / segmentWidth);
            // SmoothStep only reshapes the local parameter inside the segment; the value is still
            // blended between the two neighbouring Y values.
            if (Interpolation == LevelAdjustmentCurveInterpolation.SmoothStep)
            {
                localT = NumberRoutines.SmoothStep01(localT);
            }

            return NumberRoutines.Clamp01(NumberRoutines.Lerp(left.Y, right.Y, localT));
        }

        public LevelAdjustmentPoint CalculatePoint(double input)
        {
            double clampedInput = NumberRoutines.Clamp01(input);
            // The returned point has the clamped input as X, so the point always lies within the
            // 0..1 square.
            return new LevelAdjustmentPoint(clampedInput, Sample(clampedInput));
        }

        public double[] Sample(int sampleCount)
        {
            // Samples are taken at i / (sampleCount − 1), so both 0 and 1 are included. Example: 5
            // samples are taken at 0, 0.25, 0.5, 0.75 and 1.
            if (sampleCount <= 0) throw new ArgumentOutOfRangeException(nameof(sampleCount));

            double[] samples = new double[sampleCount];
            SampleInto(samples);
            return samples;
        }

        public float[] SampleFloat(int sampleCount)
        {
            if (sampleCount <= 0) throw new ArgumentOutOfRangeException(nameof(sampleCount));

            float[] samples = new float[sampleCount];
            // One sample has no spacing to divide by, so it is taken at input 0.
            if (sampleCount == 1)
            {
                samples[0] = (float)Sample(0.0);
                return samples;
            }

            double denominator = sampleCount - 1.0;
            for (int i = 0; i < sampleCount; i++)
            {
                samples[i] = (float)Sample(i / denominator);
            }

            return samples;
        }

        public double[] SampleEqualRanges(int rangeCount)
        {
            if (rangeCount <= 0) throw new ArgumentOutOfRangeException(nameof(rangeCount));

            // N equal ranges have N + 1 boundaries. Example: 4 ranges give 5 samples, at 0, 0.25,
            // 0.5, 0.75 and 1.
            return Sample(rangeCount + 1);
        }

        public void SampleInto(Span<double> samples)
        {
            // An empty span is left as it is instead of throwing, unlike the array-returning
            // overloads.
            if (samples.Length == 0) return;
            if (samples.Length == 1)
            {
                samples[0] = Sample(0.0);
                return;
            }

            double denominator = samples.Length - 1.0;
            for (int i = 0; i < samples.Length; i++)
            {
                samples[i] = Sample(i / denominator);
            }
        }

        public byte[] BuildByteLookupTable(int size = 256)
        {
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));

            byte[] lookupTable = new byte[size];
            if (size == 1)
            {
                lookupTable[0] = NumberRoutines.ToByte01(Sample(0.0));
                return lookupTable;
            }

            // Table entry i holds the curve value at input i / (size − 1), so with the default
            // size of 256, entry 255 holds the value at input 1.
            double denominator = size - 1.0;
            for (int i = 0; i < size; i++)
            {
                lookupTable[i] = NumberRoutines.ToByte01(Sample(i / denominator));
            }

            return lookupTable;
        }

        public LevelAdjustmentCurve Clone()
        {
            // The constructor re-runs validation on points that are already valid and copies them
            // into a new list, so edits to the clone do not reach this curve.
            return new LevelAdjustmentCurve(Interpolation, InteriorPoints);
        }

        public long WriteToStream(BinaryWriter writer)
        {
            if (writer == null) throw new ArgumentNullException(nameof(writer));

            // On a non-seekable stream the start position cannot be read, and the byte count is
            // computed from the layout instead.
            long start = writer.BaseStream.CanSeek ? writer.BaseStream.Position : 0;

            writer.Write(CurrentVersion);
            writer.Write((int)Interpolation);
            writer.Write(_points.Count);
            for (int i = 0; i < _points.Count; i++)
            {
                writer.Write(_points[i].X);
                writer.Write(_points[i].Y);
            }

            return writer.BaseStream.CanSeek
                ? writer.BaseStream.Position - start
                : 4 + 4 + 4 + _points.Count * 8 * 2L;
        }

        public static long ReadFromStream(BinaryReader reader, out LevelAdjustmentCurve curve)
        {
            if (reader == null) throw new ArgumentNullException(nameof(reader));

            long start = reader.BaseStream.CanSeek ? reader.BaseStream.Position : 0;

            int version = reader.ReadInt32();
            if (version != CurrentVersion)
            {
                throw new InvalidDataException($"Unsupported {nameof(LevelAdjustmentCurve)} version: {version}.");
            }

            // The raw integer is cast without a range check, so ValidateInterpolation must reject
            // values that are not defined in the enum.
            LevelAdjustmentCurveInterpolation interpolation = (LevelAdjustmentCurveInterpolation)reader.ReadInt32();
            ValidateInterpolation(interpolation);

            int pointCount = reader.ReadInt32();
            if (pointCount < 0) throw new InvalidDataException("Point count cannot be negative.");

            // Points go through InsertPoint, so stored points in any order are sorted, while a
            // duplicate or out-of-range point throws instead of producing an invalid curve.
            List<LevelAdjustmentPoint> points = new List<LevelAdjustmentPoint>(pointCount);
            for (int i = 0; i < pointCount; i++)
            {
                double x = reader.ReadDouble();
                double y = reader.ReadDouble();
                InsertPoint(points, new LevelAdjustmentPoint(x, y));
            }

            // The points are already validated and sorted, so they are appended directly instead
            // of being inserted again through the constructor.
            curve = new LevelAdjustmentCurve();
            curve.Interpolation = interpolation;
            curve._points.AddRange(points);

            return reader.BaseStream.CanSeek
                ? reader.BaseStream.Position - start
                : 4 + 4 + 4 + pointCount * 8 * 2L;
        }

        public string SaveAsText()
        {
            StringBuilder builder = new StringBuilder();
            // Invariant culture keeps '.' as the decimal separator on every locale, which
            // LoadFromText needs to parse the values back. The layout is version, interpolation,
            // count, then X and Y for each point, all separated by '|'.
            builder.Append(CurrentVersion.ToString(CultureInfo.InvariantCulture));
            builder.Append('|');
            builder.Append(((int)Interpolation).ToString(CultureInfo.InvariantCulture));
            builder.Append('|');
            builder.Append(_points.Count.ToString(CultureInfo.InvariantCulture));

            for (int i = 0; i < _points.Count; i++)
            {
                builder.Append('|');
                builder.Append(_points[i].X.ToString(CultureInfo.InvariantCulture));
                builder.Append('|');
                builder.Append(_points[i].Y.ToString(CultureInfo.InvariantCulture));
            }

            return builder.ToString();
        }

        public static LevelAdjustmentCurve LoadFromText(string text)
        {
            if (text == null) throw new ArgumentNullException(nameof(text));

            // Every field, including each coordinate, is its own '|'-separated part, so a curve
            // with n points has exactly 3 + 2n parts.
            string[] parts = text.Split('|');
            if (parts.Length < 3)
            {
                throw new FormatException($"Invalid {nameof(LevelAdjustmentCurve)} text format.");
            }

            int version = int.Parse(parts[0], CultureInfo.InvariantCulture);
            if (version != CurrentVersion)
            {
                throw new FormatException($"Unsupported {nameof(LevelAdjustmentCurve)} version: {version}.");
            }

            LevelAdjustmentCurveInterpolation interpolation =
                (LevelAdjustmentCurveInterpolation)int.Parse(parts[1], CultureInfo.InvariantCulture);
            ValidateInterpolation(interpolation);

            int pointCount = int.Parse(parts[2], CultureInfo.InvariantCulture);
            if (pointCount < 0) throw new FormatException("Point count cannot be negative.");
            // Rejects both missing and extra parts. Example: count 2 requires exactly 7 parts, so
            // a trailing '|' adds an empty eighth part and fails here.
            if (parts.Length != 3 + pointCount * 2)
            {
                throw new FormatException($"Invalid {nameof(LevelAdjustmentCurve)} text format.");
            }

            List<LevelAdjustmentPoint> points = new List<LevelAdjustmentPoint>(pointCount);
            int index = 3;
            for (int i = 0; i < pointCount; i++)
            {
                double x = double.Parse(parts[index++], CultureInfo.InvariantCulture);
                double y = double.Parse(parts[index++], CultureInfo.InvariantCulture);
                InsertPoint(points, new LevelAdjustmentPoint(x, y));
            }

            LevelAdjustmentCurve curve = new LevelAdjustmentCurve();
            curve.Interpolation = interpolation;
            curve._points.AddRange(points);
            return curve;
        }

        private int FindFirstPointAfter(double x)
        {
            // Upper-bound binary search over the sorted X values; points equal to x move the
            // search to the right, so the result is the first index whose X is greater than x, or
            // Count when there is none.
            int left = 0;
            int right = _points.Count;

            while (left < right)
            {
                int mid = left + (right - left) / 2;
                if (_points[mid].X <= x)
                {
                    left = mid + 1;
                }
                else
                {
                    right = mid;
                }
            }

            return left;
        }

        private static int InsertPoint(List<LevelAdjustmentPoint> points, LevelAdjustmentPoint point)
        {
            ValidateInteriorPoint(point);

            int insertionIndex = 0;
            // Linear scan to the first stored point whose X is not less than the new X. Example:
            // with X values 0.2 and 0.6, inserting 0.4 stops at index 1.
            while (insertionIndex < points.Count && points[insertionIndex].X < point.X)
            {
                insertionIndex++;
            }

            // Both neighbours are checked with a tolerance, so an X that is nearly equal to a
            // stored X on either side is rejected as a duplicate.
            if (insertionIndex > 0 && NumberRoutines.NearlyEqual(points[insertionIndex - 1].X, point.X))
            {
                throw new ArgumentException("A level adjustment point with the same X value already exists.", nameof(point));
            }

            if (insertionIndex < points.Count && NumberRoutines.NearlyEqual(points[insertionIndex].X, point.X))
            {
                throw new ArgumentException("A level adjustment point with the same X value already exists.", nameof(point));
            }

            points.Insert(insertionIndex, point);
            return insertionIndex;
        }

        private static void ValidateInteriorPoint(LevelAdjustmentPoint point)
        {
            if (!NumberRoutines.IsFinite(point.X)) throw new ArgumentOutOfRangeException(nameof(point), "Point X must be finite.");
            if (!NumberRoutines.IsFinite(point.Y)) throw new ArgumentOutOfRangeException(nameof(point), "Point Y must be finite.");
            // The open range for X keeps interior points from colliding with the fixed endpoints
            // at X = 0 and X = 1; Y may touch either bound.
            if (point.X <= 0.0 || point.X >= 1.0) throw new ArgumentOutOfRangeException(nameof(point), "Interior point X must be inside the open 0..1 range.");
            if (point.Y < 0.0 || point.Y > 1.0) throw new ArgumentOutOfRangeException(nameof(point), "Point Y must be inside the 0..1 range.");
        }

        private static void ValidateInterpolation(LevelAdjustmentCurveInterpolation interpolation)
        {
            // Needed because an integer cast to the enum type compiles for any value, as happens
            // when reading the binary and text forms.
            if (!Enum.IsDefined(typeof(LevelAdjustmentCurveInterpolation), interpolation))
            {
                throw new ArgumentOutOfRangeException(nameof(interpolation));
            }
        }
    }
}
