using System;
using System.Collections.Generic;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Filters;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Shaders;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// One rendered box shadow, kept ready to be painted again at any size.
///
/// A shadow is the blur of the <i>box edge</i>, so its shape is decided by the
/// radius, the blur and the colour alone.
/// </summary>
internal sealed class ShadowTile
{
    public required SampledImage Sampled { get; init; }

    /// <summary>From the tile's edge to its centre.</summary>
    public required float Border { get; init; }

    /// <summary>How far from the box the shadow still reaches — the blur's margin.</summary>
    public required float Margin { get; init; }

    /// <summary>The smallest square of it that can be stretched back to a shadow.</summary>
    public required float MinimumSide { get; init; }

    /// <summary>
    /// Reaching the capacity drops the whole cache rather than evicting one entry, so memory stays
    /// bounded without tracking use order.
    /// </summary>
    private const int Capacity = 64;
    private static readonly Dictionary<Key, ShadowTile?> Cache = new();
    private static readonly object Gate = new();

    /// <summary>
    /// Alpha is left out because Build always paints at full opacity. Two colours that differ only
    /// in alpha therefore share one tile.
    /// </summary>
    private readonly record struct Key(
        float TopLeft, float TopRight, float BottomRight, float BottomLeft,
        float Sigma, byte Red, byte Green, byte Blue);

    /// <summary>
    /// Returns null for a non-positive sigma, or when Build refuses. That null is cached like a
    /// tile, so a refused shape is not rebuilt on every call.
    /// </summary>
    public static ShadowTile? For(CornerRadius radius, float sigma, ColorElement color)
    {
        if (sigma <= 0f) return null;

        // The offset is not part of the key: it cannot change the shape — only
        // where the tile lands.
        var key = new Key(
            radius.TopLeft, radius.TopRight, radius.BottomRight, radius.BottomLeft,
            sigma, color.Red, color.Green, color.Blue);

        // The lookup, the clear and the build run under one lock. Concurrent callers with the same
        // key therefore build it once, at the cost of serialising every build.
        lock (Gate)
        {
            if (Cache.TryGetValue(key, out var tile)) return tile;
            // A miss on a full cache clears it before the new tile is added, so the count never
            // goes past Capacity.
            if (Cache.Count >= Capacity) Cache.Clear();
            var built = Build(radius, sigma, color);
            Cache[key] = built;
            return built;
        }
    }

    /// <summary>Forgets every tile.</summary>
    internal static void ClearCache()
    {
        lock (Gate) Cache.Clear();
    }

    private static ShadowTile? Build(CornerRadius radius, float sigma, ColorElement color)
    {
        var filter = MaskFilter.CreateBlur(BlurStyle.Normal, sigma);
        var border = filter.GetMargin();
        // Without a positive margin there is no blur to cache.
        if (border <= 0) return null;

        // The tile centre lies past the largest corner and the blur's margin,
        // inside the solid part of the box.
        var centre = (int)MathF.Ceiling(radius.Max) + border + 1;
        // Worked example: largest corner 4 and blur margin 6 give centre 11, size 23 and edge 35.
        // Border is then 17 and MinimumSide is 23.
        var size = 2 * centre + 1;
        var edge = size + 2 * border;
        // Tiles wider than 1024 pixels are refused, so a huge radius or sigma yields null instead
        // of a large surface.
        if (edge > 1024) return null;

        using var surface = PixelSurface.Create(edge, edge);
        var paint = new Paint
        {
            Style = PaintStyle.Fill,
            IsAntialias = true,
            Color = new ColorElement(color.Red, color.Green, color.Blue, 255),
            MaskFilter = filter,
        };

        // The box is inset by the blur margin on every side, so the blur fits inside the surface
        // without clipping.
        var box = RectF.FromXYWH(border, border, size, size);
        surface.Canvas.DrawRoundRect(radius.ToRoundRect(box), paint);
        var pixels = surface.Snapshot();

        var sampled = new SampledImage(pixels);
        return new ShadowTile
        {
            Sampled = sampled,
            Border = border + centre,
            Margin = border,
            MinimumSide = 2 * centre + 1,
        };
    }
}
