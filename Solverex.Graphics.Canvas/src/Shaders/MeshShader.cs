/*
 * Renders a triangle mesh with per-vertex colours and an optional texture by choosing, for each
 * device pixel, one triangle that owns it and interpolating that triangle's attributes.
 * CreateContext inverts the device-to-local matrix and builds a Context. The Context maps every
 * vertex into device space once, clips the mesh bounds to the hint and buckets triangles by top
 * row. Shade calls EnsureRow, which advances the active triangle list and rebuilds a per-column
 * ownership map for that scanline. Shade then groups consecutive pixels with the same owner into
 * runs for ShadeRun. Row and column scratch buffers come from the geometry's MeshRasterState and
 * are invalidated by stamps rather than cleared.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Multimedia.Image;
using static System.MathF;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>
/// Draws an explicitly triangulated mesh.
/// </summary>
/// <remarks>
/// The shader context precomputes all coordinate transformations for the active
/// clip, then bins triangles by their topmost scanline. A per-row ownership map
/// gives each pixel column to exactly one front triangle, so adjacent triangles
/// share edges without relying on antialiased seams and overlapping intersections
/// remain deterministic by index.
/// </remarks>
public sealed partial class MeshShader : Shader
{
    private readonly MeshGeometry _geometry;
    private readonly SampledImage? _image;
    private readonly SamplingMode _sampling;
    private readonly RectI _deviceHint;

    public MeshShader(MeshGeometry geometry, RectI deviceBoundsHint)
        : this(geometry, deviceBoundsHint, image: null, SamplingMode.Linear)
    {
    }

    public MeshShader(MeshGeometry geometry,
                      RectI deviceBoundsHint,
                      SampledImage? image,
                      SamplingMode sampling)
    {
        _geometry = geometry ?? throw new ArgumentNullException(nameof(geometry));
        _deviceHint = deviceBoundsHint;
        // A texture is kept only when the geometry reports texture coordinates; otherwise ShadeRun
        // treats the mesh as untextured even if an image was passed.
        _image = geometry.HasTexture ? image : null;
        _sampling = sampling;
    }

    /// <summary>
    /// This is the shader-level claim; the context it creates always reports false, because
    /// uncovered pixels are written transparent.
    /// </summary>
    public override bool IsOpaque => _geometry.IsOpaque && (_image is null || _image.IsOpaque);

    public override ShaderContext? CreateContext(in Matrix3x3 deviceToLocal, byte paintAlpha)
    {
        // An empty mesh yields no context, so nothing is shaded.
        if (_geometry.TriangleCount == 0)
            return null;

        // A singular device-to-local matrix has no inverse, so the vertices cannot be mapped to
        // device space and no context is produced.
        var localToDevice = deviceToLocal.Invert();
        if (localToDevice is null)
            return null;

        return new Context(this, _geometry, localToDevice.Value, deviceToLocal, _deviceHint, paintAlpha);
    }

    private sealed partial class Context : ShaderContext
    {
        /// <summary>
        /// Distance searched on either side of an unclaimed column for a
        /// neighbouring owner.
        /// </summary>
        private const int SearchRadius = 3;

        private readonly MeshShader _shader;
        private readonly MeshGeometry _geometry;
        /// <summary>
        /// Scratch buffers taken from the geometry: device-space vertices, per-triangle top and
        /// bottom, row buckets, the active list, and per-column owner and nearby maps with their
        /// stamps.
        /// </summary>
        private readonly MeshRasterState _state;
        private readonly Matrix3x3 _deviceToLocal;
        /// <summary>
        /// With an affine map, barycentric weights are computed from device-space vertices and
        /// stepped linearly along a run; otherwise each pixel centre is mapped back to local space.
        /// </summary>
        private readonly bool _affine;
        private readonly byte _paintAlpha;
        private readonly int _firstColumn;
        private readonly int _columnCount;
        private readonly int _firstRow;
        private readonly int _rowCount;
        /// <summary>
        /// Number of valid entries at the front of _state.Active.
        /// </summary>
        private int _activeCount;
        /// <summary>
        /// Index of the next bucket row not yet merged into the active list.
        /// </summary>
        private int _nextBucketRow;
        /// <summary>
        /// Starts below any real row, so the first EnsureRow call always builds the row state.
        /// </summary>
        private int _currentRow = int.MinValue;

        internal Context(MeshShader shader,
                         MeshGeometry geometry,
                         Matrix3x3 localToDevice,
                         in Matrix3x3 deviceToLocal,
                         RectI hint,
                         byte paintAlpha)
        {
            _shader = shader;
            _geometry = geometry;
            _state = geometry.State;
            _deviceToLocal = deviceToLocal;
            _affine = localToDevice.IsAffine;
            _paintAlpha = paintAlpha;

            int triangles = geometry.TriangleCount;
            // Called before MapToDevice, which writes device vertices and per-triangle tops and
            // bottoms into the state.
            _state.EnsureTriangles(triangles);
            RectI bounds = MapToDevice(in localToDevice, triangles).Intersect(hint);
            // Non-finite or fully clipped geometry falls back to a 1×1 rectangle at the hint's
            // top-left, so the row and column ranges are never zero.
            if (bounds.IsEmpty)
                bounds = new RectI(hint.Left, hint.Top, hint.Left + 1, hint.Top + 1);

            // Reserve one column outside the geometry on either side. A fragment
            // there can still belong to a triangle whose edge slightly overlaps
            // the composite clip, while its actual scanline span starts inside.
            _firstColumn = bounds.Left - 1;
            // Example: bounds.Left 10 and width 20 give _firstColumn 9 and _columnCount 22,
            // covering device columns 9 to 30.
            _columnCount = bounds.Width + 2;
            _firstRow = bounds.Top;
            _rowCount   = bounds.Height;
            _state.EnsureColumns(_columnCount);
            _state.EnsureRows(_rowCount);
            BucketByTopRow(triangles);
        }

        /// <summary>
        /// Pixels that no triangle or neighbour search covers are written transparent, so the
        /// context never promises opaque output, even with opaque colours and full paint alpha.
        /// </summary>
        public override bool IsOpaque => false;

        /// <summary>
        /// Triangle t reads positions 3t to 3t+2 and stores their device images at the same
        /// indices. It records each triangle's minimum and maximum device y, then returns the union
        /// box of all vertices rounded outward to whole pixels.
        /// </summary>
        private RectI MapToDevice(in Matrix3x3 localToDevice, int triangles)
        {
            var positions = _geometry.PositionBuffer;
            var points = _state.Device;
            var top = _state.Top;
            var bottom = _state.Bottom;
            float left = float.PositiveInfinity;
            float allTop = float.PositiveInfinity;
            float right = float.NegativeInfinity;
            float allBottom = float.NegativeInfinity;
            for (int triangle = 0; triangle < triangles; triangle++)
            {
                int index = triangle * 3;
                var a = localToDevice.MapPoint(positions[index]);
                var b = localToDevice.MapPoint(positions[index + 1]);
                var c = localToDevice.MapPoint(positions[index + 2]);
                points[index] = a;
                points[index + 1] = b;
                points[index + 2] = c;
                top[triangle] = Min(a.Y, Min(b.Y, c.Y));
                bottom[triangle] = Max(a.Y, Max(b.Y, c.Y));
                left = Min(left, Min(a.X, Min(b.X, c.X)));
                right = Max(right, Max(a.X, Max(b.X, c.X)));
                allTop = Min(allTop, top[triangle]);
                allBottom = Max(allBottom, bottom[triangle]);
            }
            // A NaN or infinite vertex makes the union non-finite; the empty result makes the
            // constructor use its 1×1 fallback.
            if (!float.IsFinite(left) || !float.IsFinite(allTop) ||
                !float.IsFinite(right) || !float.IsFinite(allBottom))
            {
                return RectI.Empty;
            }
            return new RectF(left, allTop, right, allBottom).RoundOut();
        }

        /// <summary>
        /// Converts a device y to a bucket row relative to _firstRow, clamped into the row range,
        /// with non-finite values mapped to row 0. Example: _firstRow 40 and y 43.7 give row 3.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private int RowOf(float y)
        {
            if (!float.IsFinite(y)) return 0;

            int row = (int)Floor(y) - _firstRow;
            return Math.Clamp(row, 0, Math.Max(0, _rowCount - 1));
        }

        /// <summary>
        /// Rebuilds the row state only when y changes, so several Shade calls for different runs on
        /// one scanline reuse the same ownership map.
        /// </summary>
        private void EnsureRow(int y)
        {
            if (y == _currentRow) return;
            if (y < _currentRow)
            {
                // The rasteriser normally moves downwards through runs and
                // scanlines. A rare backward step rebuilds the active list from
                // the first row instead of carrying stale triangle membership.
                _nextBucketRow = 0;
                _activeCount = 0;
            }
            _currentRow = y;
            // The active list must be current before BuildOwnership, which walks only the active
            // triangles.
            AdvanceActive(y);
            BuildOwnership(y);
        }

        /// <summary>
        /// Triangles are added when their bucket row is reached and kept until their bottom lies
        /// above y.
        /// </summary>
        private void AdvanceActive(int y)
        {
            var items = _state.BucketItems;
            var starts = _state.BucketStart;
            var active = _state.Active;
            var bottoms = _state.Bottom;
            // Rows above or below the bounds clamp to the first or last bucket, so a y below the
            // mesh has merged every bucket.
            int bucketRow = Math.Clamp(y - _firstRow, 0, _rowCount - 1);
            while (_nextBucketRow <= bucketRow)
            {
                // Bucket row r holds BucketItems[BucketStart[r]] up to, but not including,
                // BucketItems[BucketStart[r + 1]].
                for (int i = starts[_nextBucketRow]; i < starts[_nextBucketRow + 1]; i++)
                    active[_activeCount++] = items[i];
                _nextBucketRow += 1;
            }

            int write = 0;
            for (int i = 0; i < _activeCount; i++)
            {
                int triangle = active[i];
                // A final scanline at a triangle's bottom apex still owns that
                // end point. Therefore only strictly higher triangles retire.
                if (bottoms[triangle] >= y)
                    active[write++] = triangle;
            }
            _activeCount = write;
        }

        /// <summary>
        /// Each active triangle claims the columns whose pixel centres fall inside its span at y +
        /// 0.5. Where spans overlap, the higher triangle index wins regardless of active-list
        /// order. Triangles covering no pixel centre on this row go into the separate Nearby map
        /// instead.
        /// </summary>
        private void BuildOwnership(int y)
        {
            // A new stamp makes every owner and nearby entry from an earlier row compare unequal,
            // so those entries count as empty without clearing the arrays.
            int stamp = _state.NextStamp();
            var active = _state.Active;
            var owner = _state.Owner;
            var ownerStamp = _state.OwnerStamp;
            var nearby = _state.Nearby;
            var nearbyStamp = _state.NearbyStamp;
            var points = _state.Device;
            float sampleY = y + 0.5f;
            for (int at = 0; at < _activeCount; at++)
            {
                int triangle = active[at];
                int index = triangle * 3;
                var a = points[index];
                var b = points[index + 1];
                var c = points[index + 2];
                int spanLeft = 0;
                int spanRight = 0;
                if (CentreSpan(a, b, c, sampleY, out var low, out var high))
                {
                    // Column c has its centre at c + 0.5, so it is covered when c ≥ low − 0.5 and
                    // c < high − 0.5. Example: low 3.2 and high 7.5 give device columns 3 to 6.
                    // The _firstColumn offset then turns these into buffer indices clamped to the
                    // buffer.
                    spanLeft = Math.Max(0, (int)Ceiling(low - 0.5f) - _firstColumn);
                    spanRight = Math.Min(_columnCount, (int)Ceiling(high - 0.5f) - _firstColumn);
                }
                if (spanRight > spanLeft)
                {
                    for (int column = spanLeft; column < spanRight; column++)
                    {
                        if (ownerStamp[column] != stamp)
                        {
                            ownerStamp[column] = stamp;
                            owner[column] = triangle;
                        }
                        else if (triangle > owner[column])
                            owner[column] = triangle;
                    }
                }
                else
                {
                    // A conservative fallback for scanlines that touch the
                    // triangle only geometrically, not at a pixel centre.
                    if (!BandSpan(a, b, c, y, y + 1, out var bandLow, out var bandHigh))
                        continue;
                    // The band interval is rounded outward and widened by one column on each side
                    // before being clamped to the buffer.
                    int search0 = Math.Max(0, (int)Floor(bandLow) - 1 - _firstColumn);
                    int search1 = Math.Min(_columnCount, (int)Ceiling(bandHigh) + 1 - _firstColumn);
                    for (int column = search0; column < search1; column++)
                    {
                        if (nearbyStamp[column] != stamp)
                        {
                            nearbyStamp[column] = stamp;
                            nearby[column] = triangle;
                        }
                        else if (triangle > nearby[column])
                            nearby[column] = triangle;
                    }
                }
            }
        }

        /// <summary>
        /// Looks first for a pixel-centre owner, then a nearby owner. Failing both, it takes the
        /// nearest centre owner within SearchRadius, checking left before right at each distance.
        /// It returns -1 when none is found.
        /// </summary>
        private int Resolve(int column)
        {
            // The unsigned comparison also rejects negative columns.
            if ((uint)column >= (uint)_columnCount) return -1;
            int stamp = _state.Stamp;
            if (_state.OwnerStamp[column] == stamp) return _state.Owner[column];
            if (_state.NearbyStamp[column] == stamp) return _state.Nearby[column];

            var owner = _state.Owner;
            var ownerStamp = _state.OwnerStamp;
            for (int offset = 1; offset <= SearchRadius; offset++)
            {
                int left = column - offset;
                if (left >= 0 && ownerStamp[left] == stamp)
                    return owner[left];
                int right = column + offset;
                if (right < _columnCount && ownerStamp[right] == stamp)
                    return owner[right];
            }
            return -1;
        }

        /// <summary>
        /// Computes the triangle's conservative x interval at a pixel centre.
        /// A horizontal edge producing the same endpoint twice is counted once,
        /// while a true vertex intersection (including a triangle apex) is kept.
        /// </summary>
        private static bool CentreSpan(
            Vector2 a, Vector2 b, Vector2 c, float y, out float low, out float high)
        {
            low = float.PositiveInfinity;
            high = float.NegativeInfinity;
            int crossings = 0;
            crossings += Crossing(a, b, y, ref low, ref high);
            crossings += Crossing(b, c, y, ref low, ref high);
            crossings += Crossing(c, a, y, ref low, ref high);
            // False when no edge crosses the sampling line, i.e. the line lies above or below the
            // triangle.
            return crossings > 0 && high >= low;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static int Crossing(Vector2 u, Vector2 v, float y, ref float low, ref float high)
        {
            // Half-open test: an edge crosses only when exactly one endpoint has Y ≤ y, so a
            // horizontal edge never contributes.
            bool crosses = (u.Y <= y) != (v.Y <= y);
            if (!crosses) return 0;
            // Evaluate the same upper endpoint from every edge. Two adjacent
            // edges then generate a bitwise-equal coordinate at a shared vertex.
            if (v.Y < u.Y || (v.Y == u.Y && v.X < u.X))
                (u, v) = (v, u);
            // The crossing guarantees distinct endpoint Y values, so the divisor is non-zero.
            float x = u.X + (y - u.Y) * (v.X - u.X) / (v.Y - u.Y);
            if (x < low) low = x;
            if (x > high) high = x;
            return 1;
        }

        /// <summary>
        /// Includes any point of the closed triangle lying between two
        /// horizontal sampling boundaries.
        /// </summary>
        private static bool BandSpan(
            Vector2 a,
            Vector2 b,
            Vector2 c,
            float top,
            float bottom,
            out float low,
            out float high)
        {
            low = float.PositiveInfinity;
            high = float.NegativeInfinity;
            // A vertex may be the only weighted contribution of a mesh fragment.
            // Including it here prevents a nearby transparent fragment from
            // requiring an expensive whole-triangle barycentric probe.
            IncludeVertex(a, top, bottom, ref low, ref high);
            IncludeVertex(b, top, bottom, ref low, ref high);
            IncludeVertex(c, top, bottom, ref low, ref high);
            IncludeEdge(a, b, top, bottom, ref low, ref high);
            IncludeEdge(b, c, top, bottom, ref low, ref high);
            IncludeEdge(c, a, top, bottom, ref low, ref high);
            // False when no vertex or edge of the triangle reaches the band.
            return high >= low;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void IncludeVertex(Vector2 point, float top, float bottom, ref float low, ref float high)
        {
            if (point.Y < top || point.Y > bottom) return;
            if (point.X < low) low = point.X;
            if (point.X > high) high = point.X;
        }

        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private static void IncludeEdge(
            Vector2 u, Vector2 v, float top, float bottom, ref float low, ref float high)
        {
            // A horizontal edge adds nothing here; its endpoints are already included as vertices
            // when they lie in the band.
            if (u.Y == v.Y) return;
            float invSlope = (v.X - u.X) / (v.Y - u.Y);
            // An edge spanning the whole band crosses both boundaries, so its extreme x values
            // within the band are captured by these two intersections.
            if ((u.Y <= top) != (v.Y <= top))
            {
                float x = u.X + (top - u.Y) * invSlope;
                if (x < low) low = x;
                if (x > high) high = x;
            }
            if ((u.Y <= bottom) != (v.Y <= bottom))
            {
                float x = u.X + (bottom - u.Y) * invSlope;
                if (x < low) low = x;
                if (x > high) high = x;
            }
        }

        /// <summary>
        /// Pixel at offset i in output is device column x + i on row y.
        /// </summary>
        public override void Shade(int x, int y, Span<ColorElement> output)
        {
            EnsureRow(y);
            int at = 0;
            while (at < output.Length)
            {
                int triangle = Resolve(x + at - _firstColumn);
                if (triangle < 0)
                {
                    // Columns no triangle resolves to are written transparent.
                    output[at++] = default;
                    continue;
                }

                int length = 1;
                // Extends the run while the next pixel resolves to the same triangle, so ShadeRun
                // can step weights incrementally across it.
                while (at + length < output.Length &&
                       Resolve(x + at + length - _firstColumn) == triangle)
                    length += 1;
                ShadeRun(triangle, x + at, y, output.Slice(at, length));
                at += length;
            }
        }

        /// <summary>
        /// Vertex colours for triangle t sit at indices 3t to 3t+2, parallel to the positions.
        /// </summary>
        private void ShadeRun(int triangle, int x, int y, Span<ColorElement> output)
        {
            int index = triangle * 3;
            ReadOnlySpan<ColorElement> colors = _geometry.ColorBuffer;
            ColorElement c0 = colors[index];
            ColorElement c1 = colors[index + 1];
            ColorElement c2 = colors[index + 2];
            bool textured = _shader._image is not null;
            // An untextured triangle with three equal colours needs no interpolation.
            if (!textured && c0.Equals(c1) && c1.Equals(c2))
            {
                output.Fill(Scale(c0));
                return;
            }

            Vector2 v0, v1, v2;
            // Vertices are taken in the same space in which the pixel position will be expressed:
            // device space for affine maps, local space otherwise.
            if (_affine)
            {
                ReadOnlySpan<Vector2> points = _state.Device;
                v0 = points[index];
                v1 = points[index + 1];
                v2 = points[index + 2];
            }
            else
            {
                ReadOnlySpan<Vector2> positions = _geometry.PositionBuffer;
                v0 = positions[index];
                v1 = positions[index + 1];
                v2 = positions[index + 2];
            }
            // This is twice the signed area; a near-degenerate triangle is filled with its first
            // vertex colour.
            float area = (v1.X - v0.X) * (v2.Y - v0.Y) - (v2.X - v0.X) * (v1.Y - v0.Y);
            if (Abs(area) < 1e-12f)
            {
                output.Fill(Scale(c0));
                return;
            }

            float inv = 1f / area;
            Vector2[]? texture = textured ? _geometry.TextureBuffer : null;
            float initialW0 = 0f;
            float initialW1 = 0f;
            float deltaX0 = 0f;
            float deltaX1 = 0f;
            if (_affine)
            {
                float px = x + 0.5f;
                float py = y + 0.5f;
                // Each weight is the edge function of the opposite edge at the pixel centre over
                // the full area. Moving one pixel right changes w0 by (v1.Y − v2.Y)/area. Example:
                // v0 (0,0), v1 (4,0), v2 (0,4) give area 16; at centre (0.5,0.5) the weights are
                // w0 0.75, w1 0.125 and w2 0.125. deltaX0 is −0.25, so the next pixel has w0 0.5.
                initialW0 = ((v1.X - px) * (v2.Y - py) - (v2.X - px) * (v1.Y - py)) * inv;
                initialW1 = ((v2.X - px) * (v0.Y - py) - (v0.X - px) * (v2.Y - py)) * inv;
                deltaX0 = (v1.Y - v2.Y) * inv;
                deltaX1 = (v2.Y - v0.Y) * inv;
            }
            for (int column = 0; column < output.Length; column++)
            {
                if (!_affine)
                {
                    // For a projective map the weights are recomputed from the pixel centre mapped
                    // back to local space; the deltas stay zero here.
                    Vector2 inverse = _deviceToLocal.MapPoint(x + column + 0.5f, y + 0.5f);
                    initialW0 = ((v1.X - inverse.X) * (v2.Y - inverse.Y)
                                 - (v2.X - inverse.X) * (v1.Y - inverse.Y)) * inv;
                    initialW1 = ((v2.X - inverse.X) * (v0.Y - inverse.Y)
                                 - (v0.X - inverse.X) * (v2.Y - inverse.Y)) * inv;
                }

                float w0 = initialW0;
                float w1 = initialW1;
                float w2 = 1 - w0 - w1;
                if (w0 < 0 || w1 < 0 || w2 < 0)
                {
                    // The owning triangle edge is a conservative boundary. Keep
                    // non-negative weights for interpolation and sampling rather
                    // than extending the colour field beyond the triangle.
                    w0 = Math.Clamp(w0, 0f, 1f);
                    w1 = Math.Clamp(w1, 0f, 1f);
                    w2 = Math.Clamp(w2, 0f, 1f);
                    // Example: weights −0.2, 0.7 and 0.5 clamp to 0, 0.7 and 0.5, summing to 1.2.
                    // They renormalise to 0, 0.583 and 0.417.
                    float total = w0 + w1 + w2;
                    if (total > 0)
                    {
                        float invTotal = 1f / total;
                        w0 *= invTotal;
                        w1 *= invTotal;
                        w2 *= invTotal;
                    }
                }

                // Each channel is the weighted sum of the three vertex colours, treated as
                // premultiplied.
                var premultiplied = new ColorElement(
                    PixelMath.ToByte((c0.Red   * w0 + c1.Red   * w1 + c2.Red   * w2) / 255f),
                    PixelMath.ToByte((c0.Green * w0 + c1.Green * w1 + c2.Green * w2) / 255f),
                    PixelMath.ToByte((c0.Blue  * w0 + c1.Blue  * w1 + c2.Blue  * w2) / 255f),
                    PixelMath.ToByte((c0.Alpha * w0 + c1.Alpha * w1 + c2.Alpha * w2) / 255f));
                if (texture is not null)
                {
                    // Texture coordinates are interpolated with the same clamped weights and
                    // sampled with clamping on both axes. Sampling modes other than Nearest and
                    // Bicubic use linear sampling.
                    var uv = w0 * texture[index] + w1 * texture[index + 1] + w2 * texture[index + 2];
                    var sample = _shader._sampling switch
                    {
                        SamplingMode.Nearest => PixelSampling.SampleNearest(
                            _shader._image!, uv.X, uv.Y, ShaderTileMode.Clamp, ShaderTileMode.Clamp),
                        SamplingMode.Bicubic => PixelSampling.SampleBicubic(
                            _shader._image!, uv.X, uv.Y, ShaderTileMode.Clamp, ShaderTileMode.Clamp),
                        _ => PixelSampling.SampleLinear(
                            _shader._image!, uv.X, uv.Y, ShaderTileMode.Clamp, ShaderTileMode.Clamp),
                    };
                    // The texture sample is modulated by the interpolated colour, one channel at a
                    // time.
                    premultiplied = new ColorElement(
                        PixelMath.MultiplyAlpha(sample.Red, premultiplied.Red),
                        PixelMath.MultiplyAlpha(sample.Green, premultiplied.Green),
                        PixelMath.MultiplyAlpha(sample.Blue, premultiplied.Blue),
                        PixelMath.MultiplyAlpha(sample.Alpha, premultiplied.Alpha));
                }

                // Paint alpha is applied last, after colour and texture are combined.
                output[column] = Scale(premultiplied);
                initialW0 += deltaX0;
                initialW1 += deltaX1;
            }
        }

        /// <summary>
        /// Full paint alpha skips the scaling call.
        /// </summary>
        [MethodImpl(MethodImplOptions.AggressiveInlining)]
        private ColorElement Scale(ColorElement premultiplied)
            => _paintAlpha == 255 ? premultiplied : PixelMath.ScalePremultiplied(premultiplied, _paintAlpha);
    }
}
