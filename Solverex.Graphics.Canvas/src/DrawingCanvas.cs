/*
 * Draws paths, shapes, images, meshes and masks into a pixel surface on the CPU, with a transform,
 * a clip and nested offscreen layers. Every draw call ends up in DrawPath, which flattens the
 * geometry through the current matrix, rasterizes it inside the clip rectangle and hands coverage
 * spans to a SurfaceBlitter that applies colour, shader, colour filter, blend mode and clip mask.
 * Save and SaveLayer push records of the matrix, clip rect and clip mask, and Restore pops them in
 * stack order. When a restored record owns a layer, Restore composites the layer's surface back
 * into its parent.
 */
using System.Buffers;
using System.Numerics;
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Filters;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Painting;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Graphics.Canvas.Scheduling;
using Solverex.Graphics.Canvas.Shaders;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas;

/// <summary>
/// CPU canvas with save/restore, transform stack, clipping, layers and the full drawing vocabulary.
/// Every operation clips to the active surface/clip bounds.
/// </summary>
public sealed class DrawingCanvas : IGeometrySink
{
    /// <summary>
    /// Every draw writes to ActiveSurface, which is the top open layer. This base surface is used
    /// only when no layer is open, and by Flush, Snapshot and the image-filter bounds limits.
    /// </summary>
    private readonly PixelSurface _baseSurface;
    /// <summary>
    /// This is a stack of canvas states. A LayerIndex of -1 marks a plain Save; any other value
    /// points into _layers at the layer that the record's Restore must composite.
    /// </summary>
    private readonly List<SaveRecord> _saveStack = new();
    private readonly List<CanvasLayer> _layers = new();

    /// <summary>
    /// The rasterizer and the flattened-path buffer are reused by every fill and clip. Each call
    /// flattens into _flattened and rasterizes it before anything else can overwrite it.
    /// </summary>
    private readonly ScanlineRasterizer _rasterizer = new();
    private readonly FlattenedPath _flattened = new();
    /// <summary>
    /// This is a scratch path reset by DrawRect, DrawOval, DrawCircle, DrawLine, DrawArc,
    /// DrawPoints, DrawPaint and DrawSampledImage. Its contents are only valid until the next of
    /// those calls.
    /// </summary>
    private readonly VectorPath _scratchPath = new();
    /// <summary>
    /// DrawMesh builds its triangle outline here, separate from _scratchPath. _mesh keeps the
    /// triangles that the MeshShader samples during that same DrawPath.
    /// </summary>
    private readonly VectorPath _meshPath = new();
    private readonly MeshGeometry _mesh = new();

    /// <summary>
    /// This matrix maps local coordinates to the pixels of ActiveSurface. Inside a layer it
    /// includes the shift applied by SaveLayer.
    /// </summary>
    private Matrix3x3 _matrix = Matrix3x3.Identity;
    /// <summary>
    /// This integer clip is in ActiveSurface pixels. When _clipMask is set, it also holds per-pixel
    /// coverage inside this rectangle; null means the rectangle alone is the clip.
    /// </summary>
    private RectI _clipRect;
    private AlphaMask? _clipMask;

    public DrawingCanvas(PixelSurface surface)
    {
        _baseSurface = surface ?? throw new ArgumentNullException(nameof(surface));
        // A new canvas clips to the full surface and starts with the identity matrix and no mask.
        _clipRect = surface.Bounds;
    }

    public PixelSurface Surface => _baseSurface;
    public int Width => _baseSurface.Width;
    public int Height => _baseSurface.Height;

    /// <summary>The total device transform (local -> device).</summary>
    public Matrix3x3 TotalMatrix => _matrix;
    public RectI DeviceClipBounds => _clipRect;
    /// <summary>
    /// The device clip rectangle is mapped back through the inverse matrix. A matrix with no
    /// inverse yields an empty rectangle, so DrawPaint draws nothing in that case.
    /// </summary>
    public RectF LocalClipBounds => _matrix.Invert() is { } inverse ? inverse.MapRect(_clipRect.ToRectF()) : RectF.Empty;

    private PixelSurface ActiveSurface => _layers.Count > 0 ? _layers[_layers.Count - 1].Surface : _baseSurface;

    #region Pixel interface (geometry <-> pixels)

    /// <summary>Reads a device-space region as un-premultiplied pixels; outside the surface is transparent.</summary>
    public PixelImage ReadPixels(RectI region)
    {
        // Negative region sizes are clamped to an empty image rather than throwing.
        var image = new PixelImage(Math.Max(0, region.Width), Math.Max(0, region.Height));
        ReadPixels(region, image);
        return image;
    }

    public void ReadPixels(RectI region, PixelImage destination)
    {
        if (destination is null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        // Pixels are read from ActiveSurface, so inside a layer the region is taken in that
        // layer's own pixel coordinates.
        var buffer = ActiveSurface.Buffer;
        // Only the overlap of the region and the destination image is filled. Destination pixels
        // beyond that overlap are left untouched.
        var rows = Math.Min(region.Height, destination.Rows);
        var columns = Math.Min(region.Width, destination.Columns);
        ScanlineBands.ForEach(rows, ScanlineBands.RowsPerBandFor(columns), (firstRow, lastRow) =>
        {
            for (var localRow = firstRow; localRow < lastRow; localRow++)
            {
                var surfaceRow = buffer.GetRow(region.Top + localRow);
                var destinationRow = destination.GetRowSpan(localRow).Slice(0, columns);
                // inLeft..inRight is the part of the row that falls on real surface columns. For
                // example, with region.Left = -3, columns = 10 and a 5-pixel row: inLeft = 3 and
                // inRight = clamp(8, 3, 10) = 8. Columns 0-2 and 8-9 are cleared, and columns 3-7
                // copy surface columns 0-4.
                var inLeft = Math.Clamp(-region.Left, 0, columns);
                var inRight = Math.Clamp(surfaceRow.Length - region.Left, inLeft, columns);

                destinationRow.Slice(0, inLeft).Clear();
                for (var column = inLeft; column < inRight; column++)
                {
                    destinationRow[column] = PixelMath.Unpremultiply(surfaceRow[region.Left + column]);
                }

                destinationRow.Slice(inRight).Clear();
            }
        });
    }

    /// <summary>Writes un-premultiplied pixels back into the device region, honouring the clip mask.</summary>
    public void WritePixels(RectI region, PixelImage pixels)
    {
        if (pixels is null)
        {
            throw new ArgumentNullException(nameof(pixels));
        }

        // Pixels are written in device space with no matrix, shader or blend. Each pixel replaces
        // the surface value, weighted only by the clip mask.
        var activeBuffer = ActiveSurface.Buffer;
        var clip = _clipRect.Intersect(region);
        if (clip.IsEmpty)
        {
            return;
        }

        var mask = _clipMask;
        ScanlineBands.ForEach(clip, ScanlineBands.RowsPerBandFor(clip.Width), strip =>
        {
            for (var row = strip.Top; row < strip.Bottom; row++)
            {
                var surfaceRow = activeBuffer.GetRow(row);
                if (surfaceRow.IsEmpty)
                {
                    continue;
                }

                var sourceRow = pixels.GetRowReadOnlySpan(row - region.Top);
                // The right edge stops at the strip, at the end of the surface row and at the end
                // of the source row. This keeps a short source image from being indexed past its
                // width.
                var rightEdge = Math.Min(strip.Right, Math.Min(surfaceRow.Length, region.Left + sourceRow.Length));
                for (var column = strip.Left; column < rightEdge; column++)
                {
                    var source = PixelMath.Premultiply(sourceRow[column - region.Left]);
                    if (mask is null)
                    {
                        surfaceRow[column] = source;
                        continue;
                    }

                    // With full coverage the pixel is replaced and with zero coverage it is kept.
                    // Any coverage in between mixes old and new channel by channel through
                    // BlendByCoverage.
                    var coverage = mask.GetAlpha(column, row);
                    if (coverage == 255)
                    {
                        surfaceRow[column] = source;
                    }
                    else if (coverage != 0)
                    {
                        surfaceRow[column] = BlendByCoverage(surfaceRow[column], source, coverage);
                    }
                }
            }
        });
    }
    #endregion

    #region Save / restore and layers

    /// <summary>
    /// This returns the stack depth before the push. Passing that value to RestoreToCount undoes
    /// this save and every later one.
    /// </summary>
    public int Save()
    {
        var saveCount = _saveStack.Count;
        _saveStack.Add(new SaveRecord { Matrix = _matrix, ClipRect = _clipRect, ClipMask = _clipMask, LayerIndex = -1 });
        return saveCount;
    }

    /// <summary>Saves and opens an offscreen layer; restore composites it back with the paint's blend / alpha / color filter.</summary>
    public int SaveLayer(RectF? limit = null, Paint? paint = null)
    {
        // The layer starts as the current clip rectangle, so nothing outside the clip is ever
        // allocated. An optional limit rectangle is mapped to device space and rounded out to
        // shrink it further.
        var layerBounds = _clipRect;
        if (limit is { } limitBounds)
        {
            var mapped = _matrix.MapRect(limitBounds);
            layerBounds = layerBounds.Intersect(mapped.RoundOut());
        }

        if (paint?.ImageFilter is { } imageFilter)
        {
            // An image filter such as a blur can spread pixels outward, so the layer grows to the
            // filter's output bounds. That growth is capped at 1024 pixels beyond the base surface
            // on every side.
            var expanded = imageFilter.ComputeOutputBounds(layerBounds);
            expanded = expanded.Union(layerBounds);
            var surfaceBounds = _baseSurface.Bounds;
            layerBounds = expanded.Intersect(surfaceBounds.Inflate(1024, 1024));
        }

        if (layerBounds.IsEmpty)
        {
            // An empty intersection is normalised to a zero rectangle at the origin;
            // CompositeLayer skips empty bounds, so nothing drawn into such a layer reaches the
            // parent.
            layerBounds = new RectI(0, 0, 0, 0);
        }

        // The surface is at least 1×1 even for empty bounds, so draws into the layer still have a
        // target.
        var surface = PixelSurface.Create(Math.Max(1, layerBounds.Width), Math.Max(1, layerBounds.Height));
        _layers.Add(new CanvasLayer { Surface = surface, Bounds = layerBounds, Paint = paint });

        var saveCount = _saveStack.Count;
        _saveStack.Add(new SaveRecord { Matrix = _matrix, ClipRect = _clipRect, ClipMask = _clipMask, LayerIndex = _layers.Count - 1 });

        // Inside the layer, local coordinate (0,0) corresponds to layerBounds.TopLeft in the parent.
        _matrix = _matrix.PostConcat(Matrix3x3.CreateTranslation(-layerBounds.Left, -layerBounds.Top));
        // Example: with the clip at (0,0,800,600) and an identity matrix, SaveLayer(limit
        // (100,50,300,250)) makes a 200×200 surface. The matrix gains a (-100,-50) shift and the
        // clip becomes (0,0,200,200) in layer pixels.
        _clipRect = _clipRect.Offset(-layerBounds.Left, -layerBounds.Top).Intersect(new RectI(0, 0, surface.Width, surface.Height));
        // A clip mask is copied into the layer's coordinates, so the mask of the record stays
        // untouched for Restore.
        _clipMask = _clipMask is null ? null : OffsetMask(_clipMask, -layerBounds.Left, -layerBounds.Top);

        return saveCount;
    }

    public void Restore()
    {
        // An unbalanced Restore with no saves is silently ignored.
        if (_saveStack.Count == 0)
        {
            return;
        }

        var record = _saveStack[_saveStack.Count - 1];
        _saveStack.RemoveAt(_saveStack.Count - 1);

        // The layer must be composited after the matrix, clip rect and clip mask are restored,
        // because CompositeLayerPixels clips against the parent's state and writes to
        // ActiveSurface, which is the parent only once the layer is removed.
        if (record.LayerIndex >= 0 && _layers.Count > record.LayerIndex)
        {
            var layer = _layers[record.LayerIndex];
            // This removes the record's layer together with any layers above it. Only the record's
            // own layer is composited.
            _layers.RemoveRange(record.LayerIndex, _layers.Count - record.LayerIndex);
            _matrix = record.Matrix;
            _clipRect = record.ClipRect;
            _clipMask = record.ClipMask;
            CompositeLayer(layer);
        }
        else
        {
            _matrix = record.Matrix;
            _clipRect = record.ClipRect;
            _clipMask = record.ClipMask;
        }
    }

    public void RestoreToCount(int count)
    {
        // A count of zero or less pops everything. A count at or above the current depth does
        // nothing.
        while (_saveStack.Count > count && _saveStack.Count > 0)
        {
            Restore();
        }
    }

    public int SaveCount => _saveStack.Count;
    #endregion

    #region Transforms and clips

    /// <summary>
    /// The transform calls compose with PreConcat, so the new transform acts on local coordinates
    /// before the existing matrix. SaveLayer's device shift instead uses PostConcat.
    /// </summary>
    public void Translate(float dx, float dy) => _matrix = _matrix.PreConcat(Matrix3x3.CreateTranslation(dx, dy));
    public void Translate(Vector2 delta) => Translate(delta.X, delta.Y);

    public void Scale(float scale) => Scale(scale, scale);
    public void Scale(float sx, float sy) => _matrix = _matrix.PreConcat(Matrix3x3.CreateScale(sx, sy));
    public void Scale(float sx, float sy, float pivotX, float pivotY) => _matrix = _matrix.PreConcat(Matrix3x3.CreateScale(sx, sy, pivotX, pivotY));

    public void RotateDegrees(float degrees) => _matrix = _matrix.PreConcat(Matrix3x3.CreateRotationDegrees(degrees));
    public void RotateDegrees(float degrees, float pivotX, float pivotY) => _matrix = _matrix.PreConcat(Matrix3x3.CreateRotationDegrees(degrees, pivotX, pivotY));
    public void RotateRadians(float radians) => _matrix = _matrix.PreConcat(Matrix3x3.CreateRotationRadians(radians));
    public void RotateRadians(float radians, float pivotX, float pivotY) => _matrix = _matrix.PreConcat(Matrix3x3.CreateRotationRadians(radians, pivotX, pivotY));

    public void Skew(float sx, float sy) => _matrix = _matrix.PreConcat(Matrix3x3.CreateSkew(sx, sy));

    public void Concat(Matrix3x3 matrix) => _matrix = _matrix.PreConcat(matrix);
    /// <summary>
    /// SetMatrix and ResetMatrix replace the whole matrix. Inside a layer this also drops the
    /// layer's offset from SaveLayer, so coordinates then address the layer surface directly.
    /// </summary>
    public void SetMatrix(Matrix3x3 matrix) => _matrix = matrix;
    public void ResetMatrix() => _matrix = Matrix3x3.Identity;

    public void ClipRect(RectF rect, ClipOperation operation = ClipOperation.Intersect, bool antialias = false)
    {
        var deviceRect = _matrix.MapRect(rect);
        // The fast path handles an intersecting clip under a matrix without rotation or skew, when
        // the rectangle either needs no antialiasing or already lies on whole pixels. In those
        // cases the clip is a plain integer rectangle and no mask is needed.
        var axisAligned = _matrix.PreservesAxisAlignment;
        var pixelSnapped = axisAligned && deviceRect.Left == MathF.Floor(deviceRect.Left) && deviceRect.Top == MathF.Floor(deviceRect.Top)
                           && deviceRect.Right == MathF.Floor(deviceRect.Right) && deviceRect.Bottom == MathF.Floor(deviceRect.Bottom);

        if (operation == ClipOperation.Intersect && (pixelSnapped || !antialias) && axisAligned)
        {
            // Only whole-pixel edges reach the antialiased branch here, so RoundOut and Round give
            // the same rectangle in that case.
            _clipRect = _clipRect.Intersect(antialias ? deviceRect.RoundOut() : deviceRect.Round());
            if (_clipMask is not null)
            {
                // An existing mask is cropped to the smaller rectangle so its bounds stay inside
                // _clipRect.
                _clipMask = _clipMask.Crop(_clipRect);
            }

            return;
        }

        // A difference clip, or a rotated or fractional antialiased rectangle, needs per-pixel
        // coverage. It is handled as a path clip instead.
        var path = new VectorPath();
        path.AddRect(rect);
        ClipPath(path, operation, antialias);
    }

    public void ClipRoundRect(RoundRectF roundRect, ClipOperation operation = ClipOperation.Intersect, bool antialias = true)
    {
        var path = new VectorPath();
        path.AddRoundRect(roundRect);
        ClipPath(path, operation, antialias);
    }

    public void ClipPath(VectorPath path, ClipOperation operation = ClipOperation.Intersect, bool antialias = true)
    {
        if (path is null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        var bounds = _matrix.MapRect(path.Bounds).RoundOut();
        var clipRect = _clipRect.Intersect(bounds);
        // If the path cannot touch the clip, an intersect clip leaves nothing drawable, while a
        // difference clip removes nothing and changes nothing.
        if (clipRect.IsEmpty)
        {
            if (operation == ClipOperation.Intersect)
            {
                _clipRect = RectI.Empty;
                _clipMask = null;
            }

            return;
        }

        PathFlattener.Flatten(path, _flattened, FlatteningTolerance(), _matrix);
        // Coverage is rasterized only inside the path's device bounds within the clip. With
        // antialias off it is snapped to 0 or 255 at a threshold of 128.
        var coverage = _rasterizer.RasterizeToMask(_flattened, path.FillType, clipRect);
        if (!antialias)
        {
            ThresholdMask(coverage);
        }

        if (operation == ClipOperation.Difference)
        {
            if (coverage.IsEmpty())
            {
                return;
            }

            // Start from "everything inside the clip" and subtract the path.
            _clipMask = _clipMask is null ? AlphaMask.OpaqueExcept(_clipRect, coverage) : _clipMask.Subtract(coverage);
            return;
        }

        // An intersect clip shrinks the rectangle to the path bounds and multiplies the coverage
        // into any existing mask.
        _clipRect = clipRect;
        _clipMask = _clipMask is null ? coverage : _clipMask.Crop(clipRect).Intersect(coverage);
        // A mask that is fully opaque over exactly the clip rectangle adds nothing. Dropping it
        // lets later draws skip the per-pixel mask lookups.
        if (_clipMask is not null && _clipMask.Bounds == _clipRect && _clipMask.IsFullyOpaque())
        {
            _clipMask = null;
        }
    }

    /// <summary>True when the path's device bounds cannot touch the clip.</summary>
    public bool QuickReject(RectF rect) => !_matrix.MapRect(rect).RoundOut().IntersectsWith(_clipRect);
    public bool QuickReject(VectorPath path) => QuickReject(path.Bounds);
    #endregion

    #region Clear and color

    /// <summary>
    /// Clear fills every clipped pixel with the Src blend mode, replacing the old pixel rather than
    /// blending over it. The matrix plays no part.
    /// </summary>
    public void Clear(ColorElement color)
    {
        if (color.Alpha != 255)
        {
            EnsureTransparencyCapableSurface();
        }

        FillClip(PixelMath.Premultiply(color), BlendMode.Src);
    }

    public void Clear() => Clear(default);

    public void DrawColor(ColorElement color, BlendMode mode = BlendMode.SrcOver)
    {
        // EnsureOwnedBuffer is called on the active surface whenever the blend mode can change an
        // opaque destination or the colour is not fully opaque.
        if (!Blender.PreservesOpaqueDestination(mode) || color.Alpha != 255)
        {
            EnsureTransparencyCapableSurface();
        }

        FillClip(PixelMath.Premultiply(color), mode);
    }

    public void DrawPaint(Paint paint)
    {
        var bounds = LocalClipBounds;
        if (bounds.IsEmpty)
        {
            return;
        }

        var path = _scratchPath.Reset();
        // Inflating by one local unit makes the rectangle cover the clip's edge pixels after
        // rasterization. Drawing it as a path lets shaders, filters and blend modes of the paint
        // apply across the whole clip.
        path.AddRect(bounds.Inflate(1, 1));
        DrawPath(path, paint);
    }

    private void FillClip(ColorElement premultiplied, BlendMode mode)
    {
        if (_clipRect.IsEmpty)
        {
            return;
        }

        // FillClip bypasses the rasterizer. It blits one solid run per clip row, with the clip
        // mask scaling each pixel.
        var blitter = new SurfaceBlitter(ActiveSurface.Buffer, premultiplied, mode, clipMask: _clipMask);
        for (var row = _clipRect.Top; row < _clipRect.Bottom; row++)
        {
            blitter.BlitSolidRun(row, _clipRect.Left, _clipRect.Width);
        }
    }
    #endregion

    #region Drawing

    public void DrawPath(VectorPath path, Paint paint)
    {
        if (path is null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        if (paint is null)
        {
            throw new ArgumentNullException(nameof(paint));
        }

        if (_clipRect.IsEmpty || paint.IsNoOp)
        {
            return;
        }

        // Image-filtered paints are drawn in full by DrawThroughImageFilter. That method redraws
        // this path with a copy of the paint that has no filter, so it comes back here only once.
        if (paint.ImageFilter is not null)
        {
            DrawThroughImageFilter(path, paint);
            return;
        }

        EnsureSurfaceSupports(paint);

        var geometry = path;
        if (paint.PathEffect is not null)
        {
            // The path effect runs once, and both the fill and the stroke use its output.
            geometry = paint.PathEffect.Apply(path, FlatteningTolerance());
        }

        if (paint.DrawsFill)
        {
            FillGeometry(geometry, geometry.FillType, paint);
        }

        // When a paint both fills and strokes, the fill is drawn first and the stroke on top. The
        // stroke outline is filled with Winding so that overlapping parts of the outline do not
        // cancel.
        if (paint.DrawsStroke)
        {
            var outline = PathStroker.CreateStrokeOutline(geometry, ResolveStrokeWidth(paint), paint.StrokeCap, paint.StrokeJoin, paint.MiterLimit, FlatteningTolerance());
            FillGeometry(outline, PathFillType.Winding, paint);
        }
    }

    public void DrawRect(RectF rect, Paint paint)
    {
        var path = _scratchPath.Reset();
        path.AddRect(rect);
        DrawPath(path, paint);
    }

    public void DrawRect(float x, float y, float width, float height, Paint paint) => DrawRect(RectF.FromXYWH(x, y, width, height), paint);

    public void DrawRoundRect(RoundRectF roundRect, Paint paint)
    {
        var path = _scratchPath.Reset();
        path.AddRoundRect(roundRect);
        DrawPath(path, paint);
    }

    public void DrawRoundRect(RectF rect, float radiusX, float radiusY, Paint paint) => DrawRoundRect(RoundRectF.FromRect(rect, radiusX, radiusY), paint);
    public void DrawRoundRect(float x, float y, float width, float height, float radiusX, float radiusY, Paint paint) =>
        DrawRoundRect(new RectF(x, y, x + width, y + height), radiusX, radiusY, paint);

    /// <summary>Draws the outer round rect with <paramref name="inner"/> removed (even/odd fill).</summary>
    public void DrawRoundRectDifference(RoundRectF outer, RoundRectF inner, Paint paint)
    {
        var path = _scratchPath.Reset();
        // With even/odd fill, the area covered by both round rects is left unpainted. An inner
        // shape lying outside the outer one is painted as well.
        path.FillType = PathFillType.EvenOdd;
        path.AddRoundRect(outer);
        path.AddRoundRect(inner);
        DrawPath(path, paint);
    }

    public void DrawOval(RectF oval, Paint paint)
    {
        var path = _scratchPath.Reset();
        path.AddOval(oval);
        DrawPath(path, paint);
    }

    public void DrawOval(float centerX, float centerY, float radiusX, float radiusY, Paint paint) =>
        DrawOval(new RectF(centerX - radiusX, centerY - radiusY, centerX + radiusX, centerY + radiusY), paint);

    public void DrawCircle(float centerX, float centerY, float radius, Paint paint)
    {
        var path = _scratchPath.Reset();
        path.AddCircle(centerX, centerY, radius);
        DrawPath(path, paint);
    }

    public void DrawCircle(Vector2 center, float radius, Paint paint) => DrawCircle(center.X, center.Y, radius, paint);

    public void DrawLine(float x0, float y0, float x1, float y1, Paint paint)
    {
        var path = _scratchPath.Reset();
        path.MoveTo(x0, y0);
        path.LineTo(x1, y1);
        // A line encloses no area, so a fill-only paint is cloned as a stroke. A stroke width of
        // zero or less becomes a one-pixel hairline through ResolveStrokeWidth.
        if (!paint.DrawsStroke)
        {
            // A line with a fill-only paint is stroked by the paint's own stroke width.
            var stroked = paint.Clone();
            stroked.Style = PaintStyle.Stroke;
            DrawPath(path, stroked);
            return;
        }

        DrawPath(path, paint);
    }

    public void DrawLine(Vector2 from, Vector2 to, Paint paint) => DrawLine(from.X, from.Y, to.X, to.Y, paint);

    public void DrawArc(RectF oval, float startAngleDegrees, float sweepAngleDegrees, bool useCenter, Paint paint)
    {
        var path = _scratchPath.Reset();
        path.AddArc(oval, startAngleDegrees, sweepAngleDegrees, useCenter);
        DrawPath(path, paint);
    }

    public void DrawPoints(PointMode mode, ReadOnlySpan<Vector2> points, Paint paint)
    {
        if (points.Length == 0)
        {
            return;
        }

        switch (mode)
        {
            case PointMode.Points:
                {
                    // Each point becomes a dot whose size equals the stroke width: a circle for
                    // round caps, or a square for any other cap. All dots go into one path and are
                    // filled in a single draw.
                    var radius = ResolveStrokeWidth(paint) / 2f;
                    var dots = _scratchPath.Reset();
                    foreach (var point in points)
                    {
                        if (paint.StrokeCap == StrokeCap.Round)
                        {
                            dots.AddCircle(point.X, point.Y, radius);
                        }
                        else
                        {
                            dots.AddRect(new RectF(point.X - radius, point.Y - radius, point.X + radius, point.Y + radius));
                        }
                    }

                    var fill = paint.Clone();
                    fill.Style = PaintStyle.Fill;
                    DrawPath(dots, fill);
                    break;
                }

            case PointMode.Lines:
                {
                    var lines = _scratchPath.Reset();
                    // Points are paired into separate segments, and an odd last point is dropped.
                    // For example, 5 points draw segments 0-1 and 2-3.
                    for (var index = 0; index + 1 < points.Length; index += 2)
                    {
                        lines.MoveTo(points[index]);
                        lines.LineTo(points[index + 1]);
                    }

                    DrawStrokeOnly(lines, paint);
                    break;
                }

            default:
                {
                    // Any other mode draws one open polyline through all points in order.
                    var polyline = _scratchPath.Reset();
                    polyline.AddPoly(points, close: false);
                    DrawStrokeOnly(polyline, paint);
                    break;
                }
        }
    }

    private void DrawStrokeOnly(VectorPath path, Paint paint)
    {
        // A paint that already strokes is used as is, so a paint that also fills will fill these
        // open paths too.
        if (paint.DrawsStroke)
        {
            DrawPath(path, paint);
        }
        else
        {
            var stroked = paint.Clone();
            stroked.Style = PaintStyle.Stroke;
            DrawPath(path, stroked);
        }
    }

    public void DrawImage(PixelImage image, float x, float y, Paint? paint = null)
    {
        // The source is the whole image, and the destination has the same size at (x, y), so the
        // image is drawn 1:1 in local units.
        DrawImage(image, RectF.FromXYWH(0, 0, image.Columns, image.Rows), RectF.FromXYWH(x, y, image.Columns, image.Rows), paint);
    }

    public void DrawImage(PixelImage image, RectF destination, Paint? paint = null) =>
        DrawImage(image, RectF.FromXYWH(0, 0, image.Columns, image.Rows), destination, paint);

    public void DrawImage(PixelImage image, RectF source, RectF destination, Paint? paint = null)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }

        DrawSampledImage(new SampledImage(image), source, destination, paint);
    }

    /// <summary>Draws a sampled source (image / render source) mapping <paramref name="source"/> onto <paramref name="destination"/>.</summary>
    public void DrawSampledImage(SampledImage image, RectF source, RectF destination, Paint? paint = null)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }

        if (destination.IsEmpty || source.IsEmpty || _clipRect.IsEmpty)
        {
            return;
        }

        paint ??= new Paint();
        if (paint.IsNoOp)
        {
            return;
        }

        // This matrix maps the source rectangle onto the destination in local space. For example,
        // source (0,0,10,10) onto (0,0,20,20) scales by 2. CreateBlitter later pairs the shader
        // with the inverse canvas matrix.
        var sourceToDevice = Matrix3x3.CreateRectToRect(source, destination);
        var imagePaint = paint.Clone();
        imagePaint.Style = PaintStyle.Fill;
        // Any shader already on the paint is replaced. Clamp tiling repeats edge pixels when
        // sampling reaches beyond the image.
        imagePaint.Shader = new ImageShader(image, ShaderTileMode.Clamp, ShaderTileMode.Clamp, paint.Sampling, sourceToDevice);

        var path = _scratchPath.Reset();
        path.AddRect(destination);
        DrawPath(path, imagePaint);
    }

    /// <summary>NinePatch: the image's <paramref name="center"/> stretches over <paramref name="destination"/>, corners stay fixed.</summary>
    public void DrawImageNinePatch(PixelImage image, RectI center, RectF destination, Paint? paint = null)
    {
        if (image is null)
        {
            throw new ArgumentNullException(nameof(image));
        }

        var sampled = new SampledImage(image);
        // Four stops per axis split the source and destination into a 3×3 grid. For example, an
        // image 30 wide with center columns 10-20, drawn 100 wide, gives destination stops 0, 10,
        // 90 and 100: corners keep 10 pixels and the middle stretches from 10 to 80.
        var sourceColumns = new[] { 0f, center.Left, center.Right, image.Columns };
        var sourceRows = new[] { 0f, center.Top, center.Bottom, image.Rows };
        var destColumns = new[] { destination.Left, destination.Left + center.Left, destination.Right - (image.Columns - center.Right), destination.Right };
        var destRows = new[] { destination.Top, destination.Top + center.Top, destination.Bottom - (image.Rows - center.Bottom), destination.Bottom };

        // Degenerate destination collapses to the midpoints.
        if (destColumns[2] < destColumns[1])
        {
            destColumns[2] = destColumns[1] = (destination.Left + destination.Right) / 2f;
        }

        if (destRows[2] < destRows[1])
        {
            destRows[2] = destRows[1] = (destination.Top + destination.Bottom) / 2f;
        }

        for (var rowIndex = 0; rowIndex < 3; rowIndex++)
        {
            for (var columnIndex = 0; columnIndex < 3; columnIndex++)
            {
                var srcRect = new RectF(sourceColumns[columnIndex], sourceRows[rowIndex], sourceColumns[columnIndex + 1], sourceRows[rowIndex + 1]);
                var dstRect = new RectF(destColumns[columnIndex], destRows[rowIndex], destColumns[columnIndex + 1], destRows[rowIndex + 1]);
                if (srcRect.IsEmpty || dstRect.IsEmpty)
                {
                    continue;
                }

                DrawSampledImage(sampled, srcRect, dstRect, paint);
            }
        }
    }

    /// <summary>Draws a snapshot of another surface at (<paramref name="x"/>, <paramref name="y"/>).</summary>
    public void DrawSurface(PixelSurface surface, float x, float y, Paint? paint = null)
    {
        if (surface is null)
        {
            throw new ArgumentNullException(nameof(surface));
        }

        DrawImage(surface.Snapshot(), x, y, paint);
    }

    #region Meshes and vertices

    public void DrawMesh(VertexMode mode, ReadOnlySpan<Vector2> vertices, ReadOnlySpan<ColorElement> colors, ReadOnlySpan<Vector2> textureCoordinates, ReadOnlySpan<ushort> indices, PixelImage? texture, Paint paint)
    {
        if (paint is null)
        {
            throw new ArgumentNullException(nameof(paint));
        }

        var vertexCount = vertices.Length;
        // Fewer than 3 vertices, an empty clip or a no-op paint draws nothing.
        if (vertexCount < 3 || _clipRect.IsEmpty || paint.IsNoOp)
        {
            return;
        }

        // Per-vertex colours and texture coordinates are used only when there is at least one per
        // vertex. Otherwise every vertex takes the paint colour, or the mesh draws untextured.
        var hasColors = colors.Length >= vertexCount;
        var hasTexture = texture is not null && textureCoordinates.Length >= vertexCount;
        var triangles = _mesh;
        triangles.Reset(hasTexture);

        // With an index array, triangles are counted from the number of indices rather than the
        // number of vertices.
        var triangleCount = CountTriangles(mode, indices.Length > 0 ? indices.Length : vertexCount);
        for (var triangleIndex = 0; triangleIndex < triangleCount; triangleIndex++)
        {
            var (index0, index1, index2) = GetTriangleIndices(mode, triangleIndex, indices);
            // A triangle that names a vertex beyond the array is skipped rather than failing the
            // whole mesh.
            if (index0 >= vertexCount || index1 >= vertexCount || index2 >= vertexCount)
            {
                continue;
            }

            var color0 = hasColors ? colors[index0] : paint.Color;
            var color1 = hasColors ? colors[index1] : paint.Color;
            var color2 = hasColors ? colors[index2] : paint.Color;

            if (hasTexture)
            {
                triangles.Add(vertices[index0], vertices[index1], vertices[index2], color0, color1, color2, textureCoordinates[index0], textureCoordinates[index1], textureCoordinates[index2]);
            }
            else
            {
                triangles.Add(vertices[index0], vertices[index1], vertices[index2], color0, color1, color2);
            }
        }

        if (triangles.TriangleCount == 0)
        {
            return;
        }

        var meshPaint = paint.Clone();
        meshPaint.Style = PaintStyle.Fill;
        // The shader interpolates colours and texture over the triangles, while the winding-filled
        // outline of the same triangles decides which pixels receive coverage.
        meshPaint.Shader = new MeshShader(triangles, _clipRect, hasTexture ? new SampledImage(texture!) : null, paint.Sampling);

        var meshPath = _meshPath.Reset();
        meshPath.FillType = PathFillType.Winding;
        triangles.AppendTo(meshPath);
        DrawPath(meshPath, meshPaint);
    }

    public void DrawMesh(VertexMode mode, ReadOnlySpan<Vector2> vertices, ReadOnlySpan<ColorElement> colors, Paint paint) =>
        DrawMesh(mode, vertices, colors, ReadOnlySpan<Vector2>.Empty, ReadOnlySpan<ushort>.Empty, null, paint);

    public void DrawVertices(VertexMode mode, ReadOnlySpan<Vector2> vertices, ReadOnlySpan<ColorElement> colors, ReadOnlySpan<Vector2> textureCoordinates, ReadOnlySpan<ushort> indices, PixelImage? texture, Paint paint) =>
        DrawMesh(mode, vertices, colors, textureCoordinates, indices, texture, paint);

    public void DrawVertices(VertexMode mode, ReadOnlySpan<Vector2> vertices, ReadOnlySpan<ColorElement> colors, Paint paint) =>
        DrawMesh(mode, vertices, colors, ReadOnlySpan<Vector2>.Empty, ReadOnlySpan<ushort>.Empty, null, paint);

    /// <summary>
    /// Examples: 7 vertices as Triangles make 2 triangles, 5 vertices as a strip or fan make 3, and
    /// an unknown mode makes 0.
    /// </summary>
    private static int CountTriangles(VertexMode mode, int vertexCount) => mode switch
    {
        VertexMode.Triangles => vertexCount / 3,
        VertexMode.TriangleStrip => Math.Max(0, vertexCount - 2),
        VertexMode.TriangleFan => Math.Max(0, vertexCount - 2),
        _ => 0,
    };

    private static (int Index0, int Index1, int Index2) GetTriangleIndices(VertexMode mode, int triangle, ReadOnlySpan<ushort> indices)
    {
        int raw0, raw1, raw2;
        switch (mode)
        {
            case VertexMode.TriangleStrip:
                raw0 = triangle;
                // Strip triangles swap their last two vertices on odd steps to keep a consistent
                // winding. For example, triangle 0 is (0,1,2), triangle 1 is (1,3,2) and triangle
                // 2 is (2,3,4).
                raw1 = triangle % 2 == 0 ? triangle + 1 : triangle + 2;
                raw2 = triangle % 2 == 0 ? triangle + 2 : triangle + 1;
                break;
            case VertexMode.TriangleFan:
                raw0 = 0;
                raw1 = triangle + 1;
                raw2 = triangle + 2;
                break;
            default:
                raw0 = triangle * 3;
                raw1 = triangle * 3 + 1;
                raw2 = triangle * 3 + 2;
                break;
        }

        if (indices.Length == 0)
        {
            return (raw0, raw1, raw2);
        }

        // With an index array, the raw values are positions in that array. A position past its end
        // yields (0,0,0), a zero-area triangle.
        return raw0 >= indices.Length || raw1 >= indices.Length || raw2 >= indices.Length
            ? (0, 0, 0)
            : (indices[raw0], indices[raw1], indices[raw2]);
    }
    #endregion

    /// <summary>Fills with the paint's color/shader wherever <paramref name="mask"/> covers it (shadow & image fill).</summary>
    public void DrawAlphaMask(AlphaMask mask, Paint paint)
    {
        if (mask is null)
        {
            throw new ArgumentNullException(nameof(mask));
        }

        if (paint is null)
        {
            throw new ArgumentNullException(nameof(paint));
        }

        // The mask is in device pixels and ignores the matrix. Only its overlap with the clip
        // rectangle is blitted, with its coverage values used as-is.
        var region = mask.Bounds.Intersect(_clipRect);
        if (region.IsEmpty || paint.IsNoOp)
        {
            return;
        }

        EnsureSurfaceSupports(paint);
        var blitter = CreateBlitter(paint, region);
        for (var row = region.Top; row < region.Bottom; row++)
        {
            var maskRow = mask.GetRow(row);
            if (maskRow.IsEmpty)
            {
                continue;
            }

            // Each mask row starts at mask.Bounds.Left, so the slice is shifted to begin at the
            // first clipped column.
            var offset = region.Left - mask.Bounds.Left;
            blitter.BlitCoverageRun(row, region.Left, maskRow.Slice(offset, region.Width));
        }
    }
    #endregion

    #region Geometry internals

    private void FillGeometry(VectorPath geometry, PathFillType fillType, Paint paint)
    {
        var clipRect = _clipRect;
        // An inverse-fill path paints outside its outline, so only a normal fill may narrow the
        // clip to the geometry's bounds. Those bounds are widened by any mask-filter margin.
        if (!geometry.IsInverseFillType)
        {
            var deviceBounds = _matrix.MapRect(geometry.Bounds).RoundOut();
            if (paint.MaskFilter is { } maskFilter)
            {
                var margin = maskFilter.GetMargin();
                deviceBounds = deviceBounds.Inflate(margin, margin);
            }

            clipRect = clipRect.Intersect(deviceBounds);
        }

        if (clipRect.IsEmpty)
        {
            return;
        }

        PathFlattener.Flatten(geometry, _flattened, FlatteningTolerance(), _matrix);

        // MaskFilter: rasterize the coverage (expanded by the filter margin), blur / transform it, then fill.
        if (paint.MaskFilter is { } maskFilter2)
        {
            var margin = maskFilter2.GetMargin();
            var deviceBounds = _matrix.MapRect(geometry.Bounds).RoundOut();
            deviceBounds = deviceBounds.Inflate(margin, margin);
            // Coverage is rasterized up to one margin beyond the clip, so geometry just outside
            // the clip can still spread into it through the mask filter. DrawAlphaMask later trims
            // the result back to _clipRect.
            var expandedRect = deviceBounds.Intersect(_clipRect.Inflate(margin, margin));
            var coverage = _rasterizer.RasterizeToMask(_flattened, fillType, expandedRect);
            var filteredCoverage = maskFilter2.Filter(coverage);
            DrawAlphaMask(filteredCoverage, StripMaskFilter(paint));
            return;
        }

        var blitter = CreateBlitter(paint, clipRect);
        // For non-antialiased paints, the AliasedSpanBlitter wrapper sits between the rasterizer
        // and the surface blitter.
        ISpanBlitter span = paint.IsAntialias ? blitter : new AliasedSpanBlitter(blitter);
        _rasterizer.Rasterize(_flattened, fillType, clipRect, span);
    }

    private SurfaceBlitter CreateBlitter(Paint paint, RectI bounds)
    {
        ShaderContext? shaderContext = null;
        if (paint.Shader is { } shader)
        {
            // The shader needs device-to-local mapping. If the matrix cannot be inverted,
            // shaderContext stays null and the blitter gets only the premultiplied paint colour.
            if (_matrix.Invert() is { } inverse)
            {
                shaderContext = shader.CreateContext(inverse, paint.Alpha);
            }
        }

        var color = PixelMath.Premultiply(paint.Color);
        return new SurfaceBlitter(ActiveSurface.Buffer, color, paint.BlendMode, shaderContext, paint.ColorFilter, _clipMask);
    }
    #endregion

    #region MaskFilter and ImageFilter

    /// <summary>Renders the geometry without its ImageFilter onto a temporary surface, then filters that pass like an image.</summary>
    private void DrawThroughImageFilter(VectorPath path, Paint paint)
    {
        var inner = paint.Clone();
        inner.ImageFilter = null;
        // The inner pass draws with SrcOver into an empty temporary surface. The real blend mode
        // is applied only when the filtered result is composited.
        inner.BlendMode = BlendMode.SrcOver;

        // Stroke outlines extend beyond the geometry; include the stroke radius when computing the filter input.
        var geometryBounds = path.Bounds;
        if (paint.DrawsStroke)
        {
            // Half the stroke width plus one pixel is added so that the stroke outline and its
            // antialiased edge fall inside the filter input.
            var strokeRadius = ResolveStrokeWidth(paint) / 2f + 1f;
            geometryBounds = geometryBounds.Inflate(strokeRadius, strokeRadius);
        }

        var inputBounds = _matrix.MapRect(geometryBounds).RoundOut();
        var expanded = paint.ImageFilter!.ComputeOutputBounds(inputBounds);
        // The filter output is kept only within one pixel of the clip.
        var layerBounds = expanded.Union(inputBounds).Intersect(_clipRect.Inflate(1, 1));
        if (layerBounds.IsEmpty)
        {
            return;
        }

        // The temporary surface covers the input bounds only. For example, if a filter's output
        // grows 8 pixels beyond (10,10,50,50), the surface is still 40×40 at (10,10), and only the
        // filter result spans (2,2,58,58).
        var surfaceBounds = inputBounds.Intersect(_baseSurface.Bounds.Union(layerBounds));
        if (surfaceBounds.IsEmpty)
        {
            return;
        }

        var temp = PixelSurface.Create(surfaceBounds.Width, surfaceBounds.Height);
        var tempCanvas = temp.Canvas;
        // The temporary canvas uses the same matrix shifted so that surfaceBounds' top-left corner
        // lands on its pixel (0,0).
        tempCanvas.SetMatrix(_matrix.PostConcat(Matrix3x3.CreateTranslation(-surfaceBounds.Left, -surfaceBounds.Top)));
        tempCanvas.DrawPath(path, inner);

        var input = new PremultipliedLayer(surfaceBounds);
        for (var row = 0; row < surfaceBounds.Height; row++)
        {
            // Rows are copied into a layer placed at device coordinates, so the filter and the
            // compositing step share this canvas's pixel space.
            temp.Buffer.GetRow(row).CopyTo(input.GetRow(surfaceBounds.Top + row));
        }

        var filtered = paint.ImageFilter.Apply(input);
        // The filtered result is blended with the paint's blend mode at full alpha; the paint's
        // alpha was already used when drawing into the temporary surface.
        CompositeLayerPixels(filtered, paint.BlendMode, 255, null);
    }

    private void CompositeLayer(CanvasLayer layer)
    {
        var bounds = layer.Bounds;
        // Layers opened with empty bounds stop here, so their content is discarded.
        if (bounds.IsEmpty)
        {
            return;
        }

        var pixels = new PremultipliedLayer(bounds);
        // Layer rows are placed at the layer's bounds in parent coordinates. The filter can then
        // produce a result with different bounds before compositing.
        for (var row = 0; row < bounds.Height && row < layer.Surface.Height; row++)
        {
            layer.Surface.Buffer.GetRow(row).CopyTo(pixels.GetRow(bounds.Top + row));
        }

        if (layer.Paint?.ImageFilter is { } imageFilter)
        {
            pixels = imageFilter.Apply(pixels);
        }

        // A layer without a paint composites with SrcOver at full alpha and no colour filter.
        CompositeLayerPixels(pixels, layer.Paint?.BlendMode ?? BlendMode.SrcOver, layer.Paint?.Alpha ?? 255, layer.Paint?.ColorFilter);
    }

    private void CompositeLayerPixels(PremultipliedLayer pixels, BlendMode mode, byte alpha, ColorFilter? colorFilter)
    {
        // Only pixels inside both the layer and the parent clip rectangle are touched.
        var region = pixels.Bounds.Intersect(_clipRect);
        if (region.IsEmpty)
        {
            return;
        }

        if (!Blender.PreservesOpaqueDestination(mode))
        {
            EnsureTransparencyCapableSurface();
        }

        var buffer = ActiveSurface.Buffer;
        for (var row = region.Top; row < region.Bottom; row++)
        {
            var destinationRow = buffer.GetRow(row);
            var sourceRow = pixels.GetRow(row);
            if (destinationRow.IsEmpty || sourceRow.IsEmpty)
            {
                continue;
            }

            for (var column = region.Left; column < region.Right; column++)
            {
                var source = sourceRow[column - pixels.Bounds.Left];
                // The order of per-pixel steps matters: colour filter first, then layer alpha,
                // then clip-mask coverage, all on premultiplied values. Zero coverage leaves the
                // destination untouched.
                if (colorFilter is not null)
                {
                    source = colorFilter.FilterPremultiplied(source);
                }

                if (alpha != 255)
                {
                    source = PixelMath.ScalePremultiplied(source, alpha);
                }

                if (_clipMask is not null)
                {
                    var coverage = _clipMask.GetAlpha(column, row);
                    if (coverage == 0)
                    {
                        continue;
                    }

                    source = PixelMath.ScalePremultiplied(source, coverage);
                }

                // A fully transparent source is skipped for blend modes that treat it as leaving
                // the destination unchanged.
                if (source.Alpha == 0 && Blender.IsTransparentSourceIdentity(mode))
                {
                    continue;
                }

                destinationRow[column] = Blender.Blend(mode, source, destinationRow[column]);
            }
        }
    }
    #endregion

    #region Helpers

    private float FlatteningTolerance()
    {
        var scale = _matrix.GetMaxScale();
        // The tolerance is 0.3 device pixels expressed in local units. For example, at a maximum
        // scale of 2 it is 0.15. A scale of zero or less falls back to 0.3.
        return scale > 0 ? 0.3f / scale : 0.3f;
    }

    private float ResolveStrokeWidth(Paint paint)
    {
        // A width of zero or less means hairline. For example, under a scale of 4 it resolves to
        // 0.25 local units, which is one device pixel.
        if (paint.StrokeWidth > 0)
        {
            return paint.StrokeWidth;
        }

        // Hairline: one device pixel, expressed in local units.
        var scale = _matrix.GetMaxScale();
        return scale > 0 ? 1f / scale : 1f;
    }

    private void EnsureSurfaceSupports(Paint paint)
    {
        if (!Blender.PreservesOpaqueDestination(paint.BlendMode))
        {
            EnsureTransparencyCapableSurface();
        }
    }

    private void EnsureTransparencyCapableSurface()
    {
        ActiveSurface.EnsureOwnedBuffer();
    }

    private static void ThresholdMask(AlphaMask mask)
    {
        var data = mask.Alpha;
        for (var index = 0; index < data.Length; index++)
        {
            // The mask is changed in place: 128 and above becomes 255, and 127 and below becomes
            // 0.
            data[index] = data[index] >= 128 ? (byte)255 : (byte)0;
        }
    }

    private static Paint StripMaskFilter(Paint paint)
    {
        var clone = paint.Clone();
        clone.MaskFilter = null;
        return clone;
    }

    private static AlphaMask OffsetMask(AlphaMask mask, int dx, int dy)
    {
        // The copy has the same size with its bounds shifted. Each source row lands at row + dy;
        // for example, dx = -100 and dy = -50 move a mask at (100,50) to (0,0).
        var moved = new AlphaMask(mask.Bounds.Offset(dx, dy));
        for (var row = mask.Bounds.Top; row < mask.Bounds.Bottom; row++)
        {
            mask.GetRow(row).CopyTo(moved.GetRow(row + dy));
        }

        return moved;
    }

    /// <summary>Flushes the base surface.</summary>
    public void Flush() => _baseSurface.Flush();
    public PixelImage Snapshot() => _baseSurface.Snapshot();

    /// <summary>Device pixels; the canvas is the fully-supported pixel sink.</summary>
    bool IGeometrySink.SupportsPixelEffects => true;
    /// <summary>
    /// As a geometry sink, this canvas never reports failures and discards any reports it receives.
    /// </summary>
    IReadOnlyList<string> IGeometrySink.Failures => Array.Empty<string>();
    void IGeometrySink.Report(string what) { }

    int IGeometrySink.Save() => Save();
    void IGeometrySink.Restore() => Restore();
    void IGeometrySink.RestoreToCount(int count) => RestoreToCount(count);
    int IGeometrySink.SaveLayer(RectF? limit, Paint? paint) => SaveLayer(limit, paint);
    void IGeometrySink.Translate(float dx, float dy) => Translate(dx, dy);
    void IGeometrySink.Scale(float sx, float sy) => Scale(sx, sy);
    void IGeometrySink.Concat(Matrix3x3 matrix) => Concat(matrix);
    void IGeometrySink.ClipRect(RectF rect, ClipOperation operation, bool antialias) => ClipRect(rect, operation, antialias);
    void IGeometrySink.ClipPath(VectorPath path, ClipOperation operation, bool antialias) => ClipPath(path, operation, antialias);
    void IGeometrySink.DrawPath(VectorPath path, Paint paint) => DrawPath(path, paint);
    void IGeometrySink.DrawRect(RectF rect, Paint paint) => DrawRect(rect, paint);
    void IGeometrySink.DrawLine(float x0, float y0, float x1, float y1, Paint paint) => DrawLine(x0, y0, x1, y1, paint);
    void IGeometrySink.DrawCircle(Vector2 center, float radius, Paint paint) => DrawCircle(center, radius, paint);
    void IGeometrySink.DrawImage(PixelImage image, RectF destination, Paint? paint) => DrawImage(image, destination, paint);
    void IGeometrySink.DrawImage(PixelImage image, RectF source, RectF destination, Paint? paint) => DrawImage(image, source, destination, paint);
    #endregion

    /// <summary>
    /// Bounds are in the coordinates of the surface that was active when the layer opened. They are
    /// empty when nothing in the layer can reach its parent, while Surface is always at least 1×1.
    /// </summary>
    private sealed class CanvasLayer
    {
        public required PixelSurface Surface { get; init; }
        public required RectI Bounds { get; init; }
        public required Paint? Paint { get; init; }
    }

    /// <summary>
    /// This holds the canvas state from just before the matching Save or SaveLayer. Restore copies
    /// these values back.
    /// </summary>
    private struct SaveRecord
    {
        public Matrix3x3 Matrix;
        public RectI ClipRect;
        public AlphaMask? ClipMask;
        public int LayerIndex;
    }

    #region Diagnostics

    /// <summary>True while a SaveLayer is open.</summary>
    public bool IsLayerOpen => _layers.Count > 0;

    /// <summary>True while a clip mask restricts drawing.</summary>
    public bool HasClipMask => _clipMask is not null;

    /// <summary>True when drawing goes straight to the base surface (no open layer, no clip mask).</summary>
    public bool WritesDirectlyToSurface => _layers.Count == 0 && _clipMask is null;
    #endregion

    /// <summary>
    /// WritePixels uses this to mix each premultiplied channel of the old pixel toward the new one
    /// by the clip-mask coverage.
    /// </summary>
    internal static ColorElement BlendByCoverage(ColorElement under, ColorElement over, byte coverage) =>
        new(PixelMath.Lerp(under.Red, over.Red, coverage), PixelMath.Lerp(under.Green, over.Green, coverage), PixelMath.Lerp(under.Blue, over.Blue, coverage), PixelMath.Lerp(under.Alpha, over.Alpha, coverage));
}
