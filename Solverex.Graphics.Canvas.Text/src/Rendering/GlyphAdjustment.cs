/*
 * Immutable drawing-time offset, rotation, uniform scale and alpha for one glyph; None holds the
 * neutral values.
 */
using System.Numerics;

namespace Solverex.Graphics.Canvas.Text.Rendering;

/// <summary>
/// Per-glyph rendering-only transform. It never changes layout metrics.
/// </summary>
public readonly struct GlyphAdjustment
{
    public static GlyphAdjustment None => new(Vector2.Zero, 0f, 1f, 255);

    public GlyphAdjustment(
        Vector2 offset,
        float rotationRadians,
        float scale,
        byte alpha)
    {
        Offset = offset;
        RotationRadians = rotationRadians;
        Scale = scale;
        Alpha = alpha;
    }

    public Vector2 Offset { get; }
    public float RotationRadians { get; }
    public float Scale { get; }
    public byte Alpha { get; }
    /// <summary>
    /// Uses exact float comparison, so only values equal to None's count as identity; a scale of
    /// 0.9999 still counts as an adjustment.
    /// </summary>
    public bool IsIdentity =>
        Offset == Vector2.Zero &&
        RotationRadians == 0f &&
        Scale == 1f &&
        Alpha == 255;
}
