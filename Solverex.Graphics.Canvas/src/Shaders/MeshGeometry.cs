/*
 * Collects triangles in parallel arrays, three consecutive slots per triangle, each holding a
 * position, a premultiplied colour and, in texture mode, a texture coordinate. It also tracks the
 * triangle count, a running bounding box and whether every vertex colour has full alpha. Reset
 * rewinds the count, bounds and opacity without freeing storage. Add appends one triangle, growing
 * the arrays by doubling, and AppendTo replays the triangles as closed contours of a VectorPath.
 * MeshRasterState is a set of reusable scratch arrays with a stamp counter, reached through State.
 */
using System;
using System.Numerics;
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>Indexable storage for triangle/quad mesh vertices before tessellation or direct raster fill.</summary>
public sealed class MeshGeometry
{
    /// <summary>
    /// The arrays are indexed alike and their length is capacity rather than content, so only the
    /// first TriangleCount * 3 entries are meaningful.
    /// </summary>
    private Vector2[] _positions = Array.Empty<Vector2>();
    private ColorElement[] _colors = Array.Empty<ColorElement>();
    private Vector2[] _texture = Array.Empty<Vector2>();
    private int _triangleCount;
    private bool _hasTexture;
    private bool _allOpaque = true;
    /// <summary>
    /// Infinite sentinels let the first Include set all four edges; Bounds reports Empty instead of
    /// these while no triangle exists.
    /// </summary>
    private float _left = float.PositiveInfinity;
    private float _top = float.PositiveInfinity;
    private float _right = float.NegativeInfinity;
    private float _bottom = float.NegativeInfinity;

    internal MeshRasterState State { get; } = new();

    public int TriangleCount => _triangleCount;
    public bool HasTexture => _hasTexture;
    public bool IsOpaque => _allOpaque;
    public RectF Bounds => _triangleCount == 0
        ? RectF.Empty
        : new RectF(_left, _top, _right, _bottom);

    // Immutable after add/reset for the caller's render scope; avoid mutating while drawing.
    internal Vector2[] PositionBuffer => _positions;
    /// <summary>
    /// These are the live backing arrays. Colours are premultiplied, and texture entries are
    /// written only for triangles added while HasTexture is true.
    /// </summary>
    internal ColorElement[] ColorBuffer => _colors;
    internal Vector2[] TextureBuffer => _texture;

    public void Reset(bool hasTexture = false)
    {
        _triangleCount = 0;
        _hasTexture = hasTexture;
        // Texture mode needs a texture slot for every position slot, and Grow resizes the texture
        // array only once it is in use, so it is brought up to size here.
        if (hasTexture && _texture.Length < _positions.Length)
            Array.Resize(ref _texture, _positions.Length);
        _allOpaque = true;
        _left = _top = float.PositiveInfinity;
        _right = _bottom = float.NegativeInfinity;
    }

    public void Add(Vector2 a, Vector2 b, Vector2 c, ColorElement colorA, ColorElement colorB, ColorElement colorC)
        => Add(a, b, c, colorA, colorB, colorC, default, default, default);

    public void Add(
        Vector2 a,
        Vector2 b,
        Vector2 c,
        ColorElement colorA,
        ColorElement colorB,
        ColorElement colorC,
        Vector2 textureA,
        Vector2 textureB,
        Vector2 textureC)
    {
        // Normalise to counter-clockwise (positive cross product).
        if ((b.X - a.X) * (c.Y - a.Y) - (c.X - a.X) * (b.Y - a.Y) < 0F)
        {
            (b, c) = (c, b);
            (colorB, colorC) = (colorC, colorB);
            (textureB, textureC) = (textureC, textureB);
        }

        // q is the new triangle's first slot. Zero-area triangles keep their given order, since
        // only a negative cross product swaps.
        var q = _triangleCount * 3;
        if (q + 3 > _positions.Length) Grow(q + 3);
        _positions[q] = a;
        _positions[q + 1] = b;
        _positions[q + 2] = c;
        // Colours are stored premultiplied, while the opacity flag below tests the original alpha
        // values.
        _colors[q] = Rasterization.PixelMath.Premultiply(colorA);
        _colors[q + 1] = Rasterization.PixelMath.Premultiply(colorB);
        _colors[q + 2] = Rasterization.PixelMath.Premultiply(colorC);
        if (_hasTexture)
        {
            _texture[q] = textureA;
            _texture[q + 1] = textureB;
            _texture[q + 2] = textureC;
        }

        // Any vertex below full alpha clears the flag until the next Reset.
        _allOpaque &= colorA.Alpha == byte.MaxValue && colorB.Alpha == byte.MaxValue && colorC.Alpha == byte.MaxValue;
        Include(a); Include(b); Include(c);
        _triangleCount++;
    }

    /// <summary>
    /// Each triangle becomes its own closed three-point contour in the stored winding; a null path
    /// throws before anything is added.
    /// </summary>
    public void AppendTo(VectorPath path)
    {
        if (path is null) throw new ArgumentNullException(nameof(path));
        for (var triangle = 0; triangle < _triangleCount; triangle++)
        {
            var q = triangle * 3;
            path.MoveTo(_positions[q]);
            path.LineTo(_positions[q + 1]);
            path.LineTo(_positions[q + 2]);
            path.Close();
        }
    }

    [MethodImpl(MethodImplOptions.AggressiveInlining)]
    private void Include(Vector2 point)
    {
        if (point.X < _left) _left = point.X;
        if (point.Y < _top) _top = point.Y;
        if (point.X > _right) _right = point.X;
        if (point.Y > _bottom) _bottom = point.Y;
    }

    private void Grow(int required)
    {
        // Capacity starts at 64 and doubles until it fits: 0 slots needing 3 become 64, and 64
        // needing 67 become 128. Array.Resize keeps existing entries.
        var capacity = Math.Max(64, _positions.Length == 0 ? 64 : _positions.Length * 2);
        while (capacity < required) capacity *= 2;
        Array.Resize(ref _positions, capacity);
        Array.Resize(ref _colors, capacity);
        // The texture array also grows once it has been allocated, so it never falls behind the
        // position array.
        if (_hasTexture || _texture.Length != 0) Array.Resize(ref _texture, capacity);
    }
}

/// <summary>
/// Scratch arrays reused across rasterizations of one mesh; the fields are public and are written
/// directly by their users.
/// </summary>
internal sealed class MeshRasterState
{
    public Vector2[] Device = Array.Empty<Vector2>();
    public float[] Top = Array.Empty<float>();
    public float[] Bottom = Array.Empty<float>();
    public int[] BucketStart = Array.Empty<int>();
    public int[] BucketItems = Array.Empty<int>();
    public int[] Active = Array.Empty<int>();
    public int[] Owner = Array.Empty<int>();
    public int[] OwnerStamp = Array.Empty<int>();
    public int[] Nearby = Array.Empty<int>();
    public int[] NearbyStamp = Array.Empty<int>();
    public int Stamp;

    /// <summary>
    /// Advancing one counter retires every earlier OwnerStamp and NearbyStamp entry without
    /// clearing the arrays. Before the counter would overflow, both arrays are cleared and counting
    /// restarts. Because results start at 1, a zeroed entry never matches a live stamp.
    /// </summary>
    public int NextStamp()
    {
        if (Stamp == int.MaxValue)
        {
            Array.Clear(OwnerStamp);
            Array.Clear(NearbyStamp);
            Stamp = 0;
        }

        return ++Stamp;
    }

    /// <summary>
    /// Capacity is the larger of 64 and the current length, doubled until it fits. The arrays are
    /// reallocated rather than resized, so earlier contents are lost; Device holds three points per
    /// triangle.
    /// </summary>
    public void EnsureTriangles(int count)
    {
        if (Top.Length >= count) return;
        var capacity = Math.Max(64, Top.Length);
        while (capacity < count) capacity *= 2;
        Device = new Vector2[capacity * 3];
        Top = new float[capacity];
        Bottom = new float[capacity];
        BucketItems = new int[capacity];
        Active = new int[capacity];
    }

    public void EnsureRows(int rows)
    {
        // Needs rows + 1 entries; a large enough array is kept as is, and a new one starts zeroed.
        if (BucketStart.Length < rows + 1) BucketStart = new int[rows + 1];
    }

    public void EnsureColumns(int columns)
    {
        // New arrays start zeroed, so no column carries a stamp that NextStamp can return.
        if (Owner.Length >= columns) return;
        Owner = new int[columns];
        OwnerStamp = new int[columns];
        Nearby = new int[columns];
        NearbyStamp = new int[columns];
    }
}
