using System.Numerics;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas;

/// <summary>
/// Recordable vector sink. Operations accepted through the sink are restricted
/// to those expressible across all vector backends. Backend-specific
/// (pixel-only) effects are admitted through <see cref="Report"/> with a
/// warning, rather than being silently dropped or processed behind the scenes.
/// </summary>
public interface IGeometrySink
{
    /// <summary>
    /// When false, pixel-only effects should be passed to Report, not drawn.
    /// </summary>
    bool SupportsPixelEffects { get; }
    /// <summary>
    /// Holds the reported messages, so callers can list what a backend could not express.
    /// </summary>
    IReadOnlyList<string> Failures { get; }
    void Report(string what);

    /// <summary>
    /// The returned value can be passed to RestoreToCount to unwind to this level.
    /// </summary>
    int Save();
    void Restore();
    void RestoreToCount(int count);
    int SaveLayer(RectF? limit = null, Paint? paint = null);

    void Translate(float dx, float dy);
    void Scale(float sx, float sy);
    void Concat(Matrix3x3 matrix);

    /// <summary>
    /// Rectangle clips default to aliased edges, while path clips default to antialiased ones.
    /// </summary>
    void ClipRect(RectF rect, ClipOperation operation = ClipOperation.Intersect, bool antialias = false);
    void ClipPath(VectorPath path, ClipOperation operation = ClipOperation.Intersect, bool antialias = true);

    void DrawPath(VectorPath path, Paint paint);
    void DrawRect(RectF rect, Paint paint);
    void DrawLine(float x0, float y0, float x1, float y1, Paint paint);
    void DrawCircle(Vector2 center, float radius, Paint paint);

    void DrawImage(Solverex.Multimedia.Image.PixelImage image, RectF destination, Paint? paint = null);
    void DrawImage(Solverex.Multimedia.Image.PixelImage image, RectF source, RectF destination, Paint? paint = null);
}
