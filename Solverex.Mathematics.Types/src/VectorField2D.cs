/*
 * Stores a width × height grid of fixed-length float vectors in one of two ways: as a flat array
 * ordered row by row, pixel by pixel, then channel by channel, or as a lazy node that records an
 * operation (scalar multiply or add, field add or subtract, or a per-pixel map or kernel) over one
 * or two input fields. Builder methods such as Multiply, Add and Apply only create new nodes.
 * Evaluate walks a node's inputs depth first, turns each into a fresh array and runs the operation
 * over whole arrays, using SIMD for the arithmetic kinds and optionally Parallel.For for the
 * per-pixel kinds. The indexer, GetVector and CopyVector instead compute a single pixel by
 * recursing through the graph, without building any array. Nodes are immutable and results are
 * never cached, so each Evaluate or pixel read recomputes every lazy node beneath it.
 */
using System;
using System.Numerics;
using System.Threading.Tasks;

namespace Solverex.Mathematics.Types;

/// <summary>
/// A lazy 2D vector field backed by either:
/// 1. an owned contiguous managed array, or
/// 2. a lazy expression graph that can be materialized on demand.
///
/// This is a single-frame / no-cache engine primitive.
/// It does not clear or persist inputs between operations.
/// </summary>
public sealed class VectorField2D
{
    /// <summary>
    /// Selects which operation this node performs. Materialized nodes use only _data; every other
    /// kind uses _opA, and field add and subtract also use _opB.
    /// </summary>
    private readonly NodeKind _kind;
    private readonly VectorField2D? _opA;
    private readonly VectorField2D? _opB;
    /// <summary>
    /// Operand for MultiplyScalar and AddScalar; it stays 0 for the other kinds.
    /// </summary>
    private readonly float _scalar;
    /// <summary>
    /// Flat pixel data in [y, x, channel] order. It is set only for materialized nodes and is null
    /// on lazy ones, which is how MaterializedData tells them apart.
    /// </summary>
    private readonly float[]? _data;
    /// <summary>
    /// At most one of these three delegates is set, and only on the Apply node kind that matches
    /// it.
    /// </summary>
    private readonly ChannelMap? _map;
    private readonly ChannelKernel? _kernel;
    private readonly IndexedChannelKernel? _indexedKernel;

    /// <summary>
    /// A lazy node copies Width and Height from its first input. Channels is the node's own output
    /// channel count, which can differ from its input's for Apply nodes.
    /// </summary>
    public int Width { get; }
    public int Height { get; }
    public int Channels { get; }

    /// <summary>
    /// True if this field currently has owned materialized data.
    /// </summary>
    public bool IsMaterialized => _kind == NodeKind.Materialized;

    /// <summary>
    /// Total number of scalar values.
    /// </summary>
    public int ScalarCount => Width * Height * Channels;

    /// <summary>
    /// Delegate for generic channel-level operations.
    /// Reads input vector, writes output vector.
    /// Output vector must have the same channel count unless the operation says otherwise.
    /// </summary>
    public delegate void ChannelKernel(
        ReadOnlySpan<float> source,
        Span<float> destination);

    /// <summary>
    /// Allocating per-pixel map. It receives the input vector and returns a new array, whose length
    /// must equal the node's output channel count or evaluation throws.
    /// </summary>
    public delegate float[] ChannelMap(
        ReadOnlySpan<float> source);

    /// <summary>
    /// Like ChannelKernel, but also receives the pixel's column x and row y, so the output can
    /// depend on position.
    /// </summary>
    public delegate void IndexedChannelKernel(
        int x,
        int y,
        ReadOnlySpan<float> source,
        Span<float> destination);

    /// <summary>
    /// Example usage:
    ///
    /// var output = new VectorField2D(1024, 1024, 3, 1)
    ///     .Multiply(3)
    ///     .Apply(v => new[]
    ///     {
    ///         v[0] + 10,
    ///         v[1] * 2,
    ///         MathF.Sin(v[2])
    ///     })
    ///     .Evaluate();
    ///
    /// var color = output.GetVector(10, 20);
    ///
    /// The lambda allocates small arrays per pixel. Fine for simple graph/testing work,
    /// but for performance-sensitive graphs prefer the overload using ChannelKernel.
    /// </summary>
    static void Example()
    {
        // Builds a 1024 x 1024 field in which every pixel is the three-channel vector (1, 1, 1).
        VectorField2D field = new VectorField2D(1024, 1024, 3, [1f, 1f, 1f]);
        // After Multiply(3) each pixel is (3, 3, 3), and the map turns it into (13, 6, sin 3),
        // which GetVector(10, 20) returns.
        var output = field.Multiply(3).Apply(v => new[]
        {
            v[0] + 10,         v[1] * 2,
            MathF.Sin(v[2])
        }).Evaluate().GetVector(10, 20);
    }

    /// <summary>
    /// Zero-allocation custom channel kernel.
    ///
    /// Same as above, but without per-pixel output allocation.
    /// </summary>
    static void ZeroAllocation()
    {
        VectorField2D field = new VectorField2D(1024, 1024, 3, [1f, 1f, 1f]);
        var outputScreen= field.Multiply(3)
            .Apply(
                outputChannels: 3,
                kernel: (src, dst) =>
                {
                    // The kernel writes straight into the destination span, so the same (13, 6,
                    // sin 3) result is produced without allocating an array per pixel.
                    dst[0] = src[0] + 10;
                    dst[1] = src[1] * 2;
                    dst[2] = MathF.Sin(src[2]);
                })
            .Evaluate();
    }

    static void IndexedFunction()
    {
        VectorField2D field = new VectorField2D(1024, 1024, 3, [1f, 1f, 1f]);
        // The four-parameter lambda binds to the IndexedChannelKernel overload. Pixel (x, y)
        // becomes (1 + x, 1 + y, sin 1); for example x = 4, y = 7 gives (5, 8, sin 1).
        field.Apply(3, (x, y, source, destination) =>
            {
                destination[0] = source[0] + x;
                destination[1] = source[1] + y;
                destination[2] = MathF.Sin(source[2]);
            })
            .Evaluate();
    }

    /// <summary>
    /// Wraps a caller's [y, x, channel] array. By default the array is cloned, so later edits by
    /// the caller do not reach the field; with takeOwnership true the caller's own array is stored,
    /// and both sides share that storage.
    /// </summary>
    public static VectorField2D FromFlatArray(int width, int height, int channels, float[] data, bool takeOwnership = false)
    {
        return new VectorField2D(width, height, channels, data, takeOwnership);
    }

    /// <summary>
    /// Create an empty materialized field initialized to zero.
    /// </summary>
    public VectorField2D(int width, int height, int channels)
        : this(width, height, channels, default(float))
    {
    }

    /// <summary>
    /// Creates a materialized field in which every channel of every pixel holds initialValue.
    /// </summary>
    public VectorField2D(int width, int height, int channels, float initialValue)
    {
        ValidateShape(width, height, channels);

        Width = width;
        Height = height;
        Channels = channels;

        _kind = NodeKind.Materialized;
        _data = new float[width * height * channels];

        // A new float array is already all zero, so the fill is skipped for 0. Because -0 compares
        // equal to 0, passing -0 also skips the fill and leaves +0 values.
        if (initialValue != 0)
            Array.Fill(_data, initialValue);
    }

    /// <summary>
    /// Creates a materialized field in which every pixel holds a copy of the same vector.
    /// </summary>
    public VectorField2D(int width, int height, int channels, ReadOnlySpan<float> initialValue)
    {
        ValidateShape(width, height, channels);

        if (initialValue.Length != channels)
            throw new ArgumentException("Initial vector length must match channel count.", nameof(initialValue));

        Width = width;
        Height = height;
        Channels = channels;

        _kind = NodeKind.Materialized;
        _data = new float[width * height * channels];

        // Copies the vector once per pixel. With channels 3, pixel i occupies indices 3i to 3i +
        // 2.
        for (int i = 0; i < width * height; i++)
            initialValue.CopyTo(_data.AsSpan(i * channels, channels));
    }

    /// <summary>
    /// Create a materialized field from an existing flat array.
    /// Layout: [y, x, channel].
    /// </summary>
    private VectorField2D(int width, int height, int channels, float[] data, bool takeOwnership)
    {
        ValidateShape(width, height, channels);
        // The array must match the shape exactly; shorter and longer arrays are both rejected.
        if (data.Length != width * height * channels)
            throw new ArgumentException("Data length does not match field shape.", nameof(data));

        Width = width;
        Height = height;
        Channels = channels;
        _kind = NodeKind.Materialized;
        // Clone gives the field its own copy. Without it, the stored array is the caller's own.
        _data = takeOwnership ? data : (float[])data.Clone();
    }

    /// <summary>
    /// Builds a lazy node. It allocates no data and only records the operation, its inputs and
    /// settings. Field shapes are checked by the public builders before this runs; here only the
    /// output channel count is checked.
    /// </summary>
    private VectorField2D(
        NodeKind kind,
        VectorField2D a,
        VectorField2D? b,
        int outputChannels,
        float scalar = 0,
        ChannelMap? map = null,
        ChannelKernel? kernel = null,
        IndexedChannelKernel? indexedKernel = null)
    {
        if (outputChannels <= 0)
            throw new ArgumentOutOfRangeException(nameof(outputChannels));

        // The output keeps the first input's dimensions; only the channel count may change.
        Width = a.Width;
        Height = a.Height;
        Channels = outputChannels;

        _kind = kind;
        _opA = a;
        _opB = b;
        _scalar = scalar;
        _map = map;
        _kernel = kernel;
        _indexedKernel = indexedKernel;
    }

    /// <summary>
    /// Exposes the backing array as read-only memory without copying it. Lazy nodes throw here, so
    /// callers must read the field that Evaluate returns, not the node they called Evaluate on.
    /// </summary>
    public ReadOnlyMemory<float> MaterializedData
    {
        get
        {
            if (_data is null)
                throw new InvalidOperationException("Field is not materialized. Call Evaluate() first.");

            return _data;
        }
    }

    /// <summary>
    /// Reads one channel of one pixel. On a lazy field this computes the full vector for that pixel
    /// through the graph and then picks one channel.
    /// </summary>
    public float this[int x, int y, int channel]
    {
        get
        {
            ValidatePosition(x, y);
            ValidateChannel(channel);

            // Single-pixel fallback. For heavy use, call Evaluate() once
            // or copy vector with GetVector/CopyVector.
            Span<float> scratch = stackalloc float[Channels <= 32 ? Channels : 0];

            // For more than 32 channels the buffer moves to the heap, so large channel counts do
            // not put big buffers on the stack.
            if (scratch.Length == 0)
            {
                var heap = new float[Channels];
                CopyVector(x, y, heap);
                return heap[channel];
            }

            CopyVector(x, y, scratch);
            return scratch[channel];
        }
    }

    /// <summary>
    /// Returns a new array on each call. On a lazy field each call recomputes the pixel through the
    /// whole graph.
    /// </summary>
    public float[] GetVector(int x, int y)
    {
        ValidatePosition(x, y);

        var result = new float[Channels];
        CopyVector(x, y, result);
        return result;
    }

    /// <summary>
    /// The destination may be longer than Channels. Only its first Channels elements are written;
    /// the rest is left untouched.
    /// </summary>
    public void CopyVector(int x, int y, Span<float> destination)
    {
        ValidatePosition(x, y);

        if (destination.Length < Channels)
            throw new ArgumentException("Destination is smaller than channel count.", nameof(destination));

        CopyVectorUnchecked(x, y, destination.Slice(0, Channels));
    }

    /// <summary>
    /// Records a lazy scalar multiply. Nothing is computed until Evaluate or a pixel read.
    /// </summary>
    public VectorField2D Multiply(float value)
    {
        return new VectorField2D(
            NodeKind.MultiplyScalar,
            this,
            null,
            Channels,
            scalar: value);
    }

    public VectorField2D Add(float value)
    {
        return new VectorField2D(
            NodeKind.AddScalar,
            this,
            null,
            Channels,
            scalar: value);
    }

    /// <summary>
    /// Shapes are checked when the node is built, so a mismatch fails here rather than during
    /// evaluation.
    /// </summary>
    public VectorField2D Add(VectorField2D other)
    {
        ValidateSameShape(this, other);

        return new VectorField2D(
            NodeKind.AddField,
            this,
            other,
            Channels);
    }

    /// <summary>
    /// The result is this minus other, pixel by pixel and channel by channel.
    /// </summary>
    public VectorField2D Subtract(VectorField2D other)
    {
        ValidateSameShape(this, other);

        return new VectorField2D(
            NodeKind.SubtractField,
            this,
            other,
            Channels);
    }

    /// <summary>
    /// Generic vector operation.
    ///
    /// Example:
    ///
    /// var result = field.Apply(v => new[]
    /// {
    ///     v[0] + 10,
    ///     v[1] * 2,
    ///     v[2]
    /// });
    ///
    /// The input vector is copied into a small float[] before calling map.
    /// This is convenient but allocates. For performance-heavy channel work,
    /// prefer ChannelKernel when possible.
    /// </summary>
    [Obsolete("Bad performance. Use ChannelKernel instead.")]
    public VectorField2D Apply(ChannelMap map)
    {
        // Keeps the input channel count, so the map must return exactly Channels values for each
        // pixel.
        return Apply(Channels, map);
    }

    /// <summary>
    /// Generic vector operation with different output channel count.
    ///
    /// Example:
    ///
    /// 3-channel field -> 4-channel field:
    ///
    /// var result = field.Apply(4, v => new[]
    /// {
    ///     v[0],
    ///     v[1],
    ///     v[2],
    ///     Luma(v)
    /// });
    /// </summary>
    [Obsolete("Bad performance. Use ChannelKernel instead.")]
    public VectorField2D Apply(int outputChannels, ChannelMap map)
    {
        // A null map is rejected when the node is built, not when it is evaluated.
        if (map is null) throw new ArgumentNullException(nameof(map));

        return new VectorField2D(
            NodeKind.ApplyMap,
            this,
            null,
            outputChannels: outputChannels,
            scalar: 0,
            map: map);
    }

    /// <summary>
    /// Zero-allocation custom kernel.
    ///
    /// Reads input vector as a span and writes output directly into destination.
    /// </summary>
    public VectorField2D Apply(ChannelKernel kernel)
    {
        return Apply(Channels, kernel);
    }

    /// <summary>
    /// Zero-allocation custom kernel with explicit output channel count.
    /// </summary>
    public VectorField2D Apply(
        int outputChannels,
        ChannelKernel kernel)
    {
        // The kernel receives a source span of the input's channel count and a destination span of
        // exactly outputChannels floats.
        if (kernel is null) throw new ArgumentNullException(nameof(kernel));

        return new VectorField2D(
            NodeKind.ApplyKernel,
            this,
            null,
            outputChannels: outputChannels,
            scalar: 0,
            map: null,
            kernel: kernel);
    }

    /// <summary>
    /// Zero-allocation custom kernel when position matters.
    ///
    /// Useful for checkerboard fields, radial patterns, procedural wave fields,
    /// distance fields, or fields derived from x/y coordinates.
    /// </summary>
    public VectorField2D Apply(IndexedChannelKernel kernel)
    {
        return Apply(Channels, kernel);
    }

    /// <summary>
    /// The output channel count may differ from Channels. The kernel sees a destination span of
    /// outputChannels floats and must fill it.
    /// </summary>
    public VectorField2D Apply(
        int outputChannels,
        IndexedChannelKernel kernel)
    {
        if (kernel is null) throw new ArgumentNullException(nameof(kernel));

        return new VectorField2D(
            NodeKind.ApplyIndexedKernel,
            this,
            null,
            outputChannels: outputChannels,
            scalar: 0,
            map: null,
            kernel: null,
            indexedKernel: kernel);
    }

    /// <summary>
    /// Compute and materialize this node.
    ///
    /// Important: this does not clear anything. It materializes only this node.
    /// Dependencies are evaluated first.
    /// </summary>
    public VectorField2D Evaluate(bool parallel = true)
    {
        // A materialized field returns itself, not a copy.
        if (_kind == NodeKind.Materialized)
            return this;

        // The first operand is evaluated before any second operand. A node reached by two paths,
        // or passed as both operands, is evaluated once per path, because nothing is cached.
        var a = _opA!.Evaluate(parallel);

        VectorField2D result;

        switch (_kind)
        {
            case NodeKind.MultiplyScalar:
                result = EvaluateMultiplyScalar(a, _scalar);
                break;

            case NodeKind.AddScalar:
                result = EvaluateAddScalar(a, _scalar);
                break;

            case NodeKind.AddField:
                {
                    // The second operand is evaluated only for the two-field kinds; the other
                    // kinds leave _opB null.
                    var b = _opB!.Evaluate(parallel);
                    result = EvaluateAddField(a, b);
                    break;
                }

            case NodeKind.SubtractField:
                {
                    var b = _opB!.Evaluate(parallel);
                    result = EvaluateSubtractField(a, b);
                    break;
                }

            case NodeKind.ApplyMap:
                // Channels is this node's output count, and it sizes the destination array.
                result = EvaluateApplyMap(a, _map!, Channels, parallel);
                break;

            case NodeKind.ApplyKernel:
                result = EvaluateApplyKernel(a, _kernel!, Channels, parallel);
                break;

            case NodeKind.ApplyIndexedKernel:
                result = EvaluateApplyIndexedKernel(a, _indexedKernel!, Channels, parallel);
                break;

            // Reached only when a NodeKind value has no case here. Adding a kind needs a case both
            // here and in CopyVectorUnchecked.
            default:
                throw new InvalidOperationException("Unknown operation.");
        }

        // Important: this returns a materialized node that can be used as input
        // for another graph branch, but it is not automatically saved anywhere.
        return result;
    }

    /// <summary>
    /// Convert any lazy/materialized field into an owned materialized array.
    /// </summary>
    public VectorField2D CloneMaterialized()
    {
        // For lazy nodes Evaluate already returns a fresh array, yet the data is cloned again
        // below. That way the result never shares storage with this field or with a caller's
        // array.
        var mat = Evaluate(parallel: true);
        return new VectorField2D(Width, Height, Channels, mat._data!, takeOwnership: false);
    }

    /// <summary>
    /// Raw offset for [x, y, channel].
    /// Useful if you evaluate and then process data manually with SIMD.
    /// </summary>
    public int Offset(int x, int y, int channel = 0)
    {
        // Example: with Width 4 and Channels 3, (x 1, y 2, channel 1) gives ((2 * 4 + 1) * 3) + 1
        // = 28.
        ValidatePosition(x, y);
        ValidateChannel(channel);
        return ((y * Width + x) * Channels) + channel;
    }

    /// <summary>
    /// Reads only its argument a, which must already be materialized. The SIMD helper writes every
    /// element of dst, which matches a in length.
    /// </summary>
    private VectorField2D EvaluateMultiplyScalar(VectorField2D a, float scalar)
    {
        var dst = new float[a.ScalarCount];
        Simd.Multiply(a._data!, scalar, dst);
        return new VectorField2D(a.Width, a.Height, a.Channels, dst, takeOwnership: true);
    }

    private VectorField2D EvaluateAddScalar(VectorField2D a, float scalar)
    {
        var dst = new float[a.ScalarCount];
        Simd.Add(a._data!, scalar, dst);
        return new VectorField2D(a.Width, a.Height, a.Channels, dst, takeOwnership: true);
    }

    /// <summary>
    /// The shape is checked again because this step reads b's array over a's full length.
    /// </summary>
    private static VectorField2D EvaluateAddField(VectorField2D a, VectorField2D b)
    {
        ValidateSameShape(a, b);

        var dst = new float[a.ScalarCount];
        Simd.Add(a._data!, b._data!, dst);
        return new VectorField2D(a.Width, a.Height, a.Channels, dst, takeOwnership: true);
    }

    private static VectorField2D EvaluateSubtractField(VectorField2D a, VectorField2D b)
    {
        ValidateSameShape(a, b);

        var dst = new float[a.ScalarCount];
        Simd.Subtract(a._data!, b._data!, dst);
        return new VectorField2D(a.Width, a.Height, a.Channels, dst, takeOwnership: true);
    }

    /// <summary>
    /// Runs the allocating map once per pixel over a materialized source and builds a new
    /// materialized field with outputChannels channels.
    /// </summary>
    private static VectorField2D EvaluateApplyMap(
        VectorField2D source,
        ChannelMap map,
        int outputChannels,
        bool parallel)
    {
        var dst = new float[source.Width * source.Height * outputChannels];
        int pixelCount = source.Width * source.Height;

        // Each iteration handles one pixel index i and writes only its own slice of dst, so
        // parallel iterations never write the same element.
        Action<int> body = i =>
        {
            var src = source._data.AsSpan(i * source.Channels, source.Channels);
            var dstPixel = dst.AsSpan(i * outputChannels, outputChannels);

            // When parallel is true the map may run on several threads at once, so any state it
            // shares must tolerate concurrent calls.
            var result = map(src);

            if (result.Length != outputChannels)
            {
                throw new InvalidOperationException(
                    $"Map returned {result.Length} channels, expected {outputChannels}.");
            }

            result.CopyTo(dstPixel);
        };

        // In parallel mode an exception thrown in body reaches the caller wrapped in an
        // AggregateException; in the sequential loop it propagates unchanged.
        if (parallel)
            Parallel.For(0, pixelCount, body);
        else
            for (int i = 0; i < pixelCount; i++)
                body(i);

        return new VectorField2D(source.Width, source.Height, outputChannels, dst, takeOwnership: true);
    }

    private static VectorField2D EvaluateApplyKernel(
        VectorField2D source,
        ChannelKernel kernel,
        int outputChannels,
        bool parallel)
    {
        var dst = new float[source.Width * source.Height * outputChannels];
        int pixelCount = source.Width * source.Height;

        Action<int> body = i =>
        {
            var src = source._data.AsSpan(i * source.Channels, source.Channels);
            var dstPixel = dst.AsSpan(i * outputChannels, outputChannels);

            // The kernel must fill all of dstPixel. The array starts at zero, so any channel it
            // skips stays 0.
            kernel(src, dstPixel);
        };

        if (parallel)
            Parallel.For(0, pixelCount, body);
        else
            for (int i = 0; i < pixelCount; i++)
                body(i);

        return new VectorField2D(source.Width, source.Height, outputChannels, dst, takeOwnership: true);
    }

    private static VectorField2D EvaluateApplyIndexedKernel(
        VectorField2D source,
        IndexedChannelKernel kernel,
        int outputChannels,
        bool parallel)
    {
        var dst = new float[source.Width * source.Height * outputChannels];
        int pixelCount = source.Width * source.Height;

        Action<int> body = i =>
        {
            // The flat index is split into column and row. For example, with Width 1024, i = 2050
            // gives x = 2 and y = 2.
            int x = i % source.Width;
            int y = i / source.Width;

            var src = source._data.AsSpan(i * source.Channels, source.Channels);
            var dstPixel = dst.AsSpan(i * outputChannels, outputChannels);

            kernel(x, y, src, dstPixel);
        };

        if (parallel)
            Parallel.For(0, pixelCount, body);
        else
            for (int i = 0; i < pixelCount; i++)
                body(i);

        return new VectorField2D(source.Width, source.Height, outputChannels, dst, takeOwnership: true);
    }

    /// <summary>
    /// Computes one pixel by recursing down the graph without materializing it. It has no position
    /// checks, so public callers validate first. Field and Apply kinds allocate small arrays on
    /// every call, and the work always runs on the calling thread.
    /// </summary>
    private void CopyVectorUnchecked(int x, int y, Span<float> destination)
    {
        switch (_kind)
        {
            case NodeKind.Materialized:
                {
                    // Materialized leaves copy Channels floats straight from their array.
                    int o = OffsetUnchecked(x, y, 0);
                    _data!.AsSpan(o, Channels).CopyTo(destination);
                    return;
                }

            case NodeKind.MultiplyScalar:
                {
                    _opA!.CopyVectorUnchecked(x, y, destination);

                    // Here destination is exactly Channels long, as sliced by CopyVector or
                    // allocated by a parent node.
                    for (int c = 0; c < destination.Length; c++)
                        destination[c] *= _scalar;

                    return;
                }

            case NodeKind.AddScalar:
                {
                    _opA!.CopyVectorUnchecked(x, y, destination);

                    for (int c = 0; c < destination.Length; c++)
                        destination[c] += _scalar;

                    return;
                }

            case NodeKind.AddField:
                {
                    // Each operand is read into its own new array, so each pixel read of this node
                    // allocates two arrays.
                    var aVec = new float[Channels];
                    var bVec = new float[Channels];

                    _opA!.CopyVectorUnchecked(x, y, aVec);
                    _opB!.CopyVectorUnchecked(x, y, bVec);

                    for (int c = 0; c < Channels; c++)
                        destination[c] = aVec[c] + bVec[c];

                    return;
                }

            case NodeKind.SubtractField:
                {
                    var aVec = new float[Channels];
                    var bVec = new float[Channels];

                    _opA!.CopyVectorUnchecked(x, y, aVec);
                    _opB!.CopyVectorUnchecked(x, y, bVec);

                    for (int c = 0; c < Channels; c++)
                        destination[c] = aVec[c] - bVec[c];

                    return;
                }

            case NodeKind.ApplyMap:
                {
                    // The input buffer uses the operand's channel count, which can differ from
                    // this node's output count.
                    var inVec = new float[_opA!.Channels];
                    _opA.CopyVectorUnchecked(x, y, inVec);

                    // The same length check as in EvaluateApplyMap keeps per-pixel reads and
                    // Evaluate consistent.
                    var result = _map!(inVec);

                    if (result.Length != Channels)
                    {
                        throw new InvalidOperationException(
                            $"Map returned {result.Length} channels, expected {Channels}.");
                    }

                    result.CopyTo(destination);
                    return;
                }

            case NodeKind.ApplyKernel:
                {
                    var inVec = new float[_opA!.Channels];
                    _opA.CopyVectorUnchecked(x, y, inVec);

                    // The kernel receives the input array as a span and writes into the caller's
                    // destination.
                    _kernel!(inVec, destination);
                    return;
                }

            case NodeKind.ApplyIndexedKernel:
                {
                    var inVec = new float[_opA!.Channels];
                    _opA.CopyVectorUnchecked(x, y, inVec);

                    _indexedKernel!(x, y, inVec, destination);
                    return;
                }

            default:
                throw new InvalidOperationException("Unknown operation.");
        }
    }

    /// <summary>
    /// No bounds checks are done here; callers must already have validated x and y.
    /// </summary>
    private int OffsetUnchecked(int x, int y, int channel)
    {
        return ((y * Width + x) * Channels) + channel;
    }

    private void ValidatePosition(int x, int y)
    {
        // Casting to uint turns negatives into values above any int, so one comparison rejects
        // both -1 and Width.
        if ((uint)x >= (uint)Width)
            throw new ArgumentOutOfRangeException(nameof(x));

        if ((uint)y >= (uint)Height)
            throw new ArgumentOutOfRangeException(nameof(y));
    }

    private void ValidateChannel(int channel)
    {
        if ((uint)channel >= (uint)Channels)
            throw new ArgumentOutOfRangeException(nameof(channel));
    }

    private static void ValidateShape(int width, int height, int channels)
    {
        if (width <= 0) throw new ArgumentOutOfRangeException(nameof(width));
        if (height <= 0) throw new ArgumentOutOfRangeException(nameof(height));
        if (channels <= 0) throw new ArgumentOutOfRangeException(nameof(channels));

        // Multiplying in long avoids int overflow. For example, 50000 x 50000 x 1 = 2,500,000,000
        // exceeds int.MaxValue (2,147,483,647) and is rejected.
        long count = (long)width * height * channels;

        if (count > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(width), "Field is too large for a single managed float array.");
    }

    private static void ValidateSameShape(VectorField2D a, VectorField2D b)
    {
        if (a.Width != b.Width || a.Height != b.Height || a.Channels != b.Channels)
            throw new ArgumentException("Fields must have identical width, height, and channel count.");
    }

    /// <summary>
    /// Each value other than Materialized needs matching cases in Evaluate and CopyVectorUnchecked.
    /// </summary>
    private enum NodeKind
    {
        Materialized,
        MultiplyScalar,
        AddScalar,
        AddField,
        SubtractField,
        ApplyMap,
        ApplyKernel,
        ApplyIndexedKernel,
    }

    /// <summary>
    /// Element-wise helpers over flat spans. Each writes dst[i] for every index of the first input.
    /// </summary>
    private static class Simd
    {
        public static void Multiply(
            ReadOnlySpan<float> src,
            float scalar,
            Span<float> dst)
        {
            int i = 0;

            // Vector<float>.Count is the hardware lane count, and limit rounds the length down to
            // a multiple of it. For example, with 8 lanes and 10 elements the vector loop covers
            // indices 0 to 7.
            if (Vector.IsHardwareAccelerated && src.Length >= Vector<float>.Count)
            {
                var vec = new Vector<float>(scalar);
                int limit = src.Length - (src.Length % Vector<float>.Count);

                for (; i < limit; i += Vector<float>.Count)
                {
                    var a = new Vector<float>(src.Slice(i, Vector<float>.Count));
                    var r = a * vec;
                    r.CopyTo(dst.Slice(i, Vector<float>.Count));
                }
            }

            // The scalar tail finishes the remainder, or handles every element when vectors are
            // not accelerated or the input is shorter than one vector.
            for (; i < src.Length; i++)
                dst[i] = src[i] * scalar;
        }

        public static void Add(
            ReadOnlySpan<float> src,
            float scalar,
            Span<float> dst)
        {
            int i = 0;

            // Same pattern as Multiply: the scalar is broadcast to every lane, then added to full
            // vectors, with a scalar tail for what is left.
            if (Vector.IsHardwareAccelerated && src.Length >= Vector<float>.Count)
            {
                var vec = new Vector<float>(scalar);
                int limit = src.Length - (src.Length % Vector<float>.Count);

                for (; i < limit; i += Vector<float>.Count)
                {
                    var a = new Vector<float>(src.Slice(i, Vector<float>.Count));
                    var r = a + vec;
                    r.CopyTo(dst.Slice(i, Vector<float>.Count));
                }
            }

            for (; i < src.Length; i++)
                dst[i] = src[i] + scalar;
        }

        /// <summary>
        /// b and dst are read and written over a's full length; callers pass arrays of identical
        /// shape.
        /// </summary>
        public static void Add(
            ReadOnlySpan<float> a,
            ReadOnlySpan<float> b,
            Span<float> dst)
        {
            int i = 0;

            if (Vector.IsHardwareAccelerated && a.Length >= Vector<float>.Count)
            {
                int limit = a.Length - (a.Length % Vector<float>.Count);

                for (; i < limit; i += Vector<float>.Count)
                {
                    var av = new Vector<float>(a.Slice(i, Vector<float>.Count));
                    var bv = new Vector<float>(b.Slice(i, Vector<float>.Count));
                    var r = av + bv;
                    r.CopyTo(dst.Slice(i, Vector<float>.Count));
                }
            }

            for (; i < a.Length; i++)
                dst[i] = a[i] + b[i];
        }

        /// <summary>
        /// Computes a minus b element by element, with the same full-vector loop and scalar tail as
        /// Add.
        /// </summary>
        public static void Subtract(
            ReadOnlySpan<float> a,
            ReadOnlySpan<float> b,
            Span<float> dst)
        {
            int i = 0;

            if (Vector.IsHardwareAccelerated && a.Length >= Vector<float>.Count)
            {
                int limit = a.Length - (a.Length % Vector<float>.Count);

                for (; i < limit; i += Vector<float>.Count)
                {
                    var av = new Vector<float>(a.Slice(i, Vector<float>.Count));
                    var bv = new Vector<float>(b.Slice(i, Vector<float>.Count));
                    var r = av - bv;
                    r.CopyTo(dst.Slice(i, Vector<float>.Count));
                }
            }

            for (; i < a.Length; i++)
                dst[i] = a[i] - b[i];
        }
    }
}
