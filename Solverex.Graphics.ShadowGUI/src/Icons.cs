/*
 * Turns each Icon value into a vector outline and draws it on a DrawingCanvas, fitted to a
 * caller's box. Outlines start as SVG path-data strings on a 24-unit square grid, kept in a
 * switch. On first request they are parsed into VectorPath objects and kept for the life of the
 * process in a lock-guarded dictionary. Draw and DrawFilled both get their path through GetPath,
 * map the 24-unit grid onto the largest square centred in the box, and then stroke or fill it.
 * Register puts a caller's own path data into the same dictionary, replacing any built-in or
 * earlier outline for that Icon value.
 */
using System;
using System.Collections.Generic;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// All mutable state is the Cache dictionary, and every read or write of it happens inside a lock
/// on CacheLock.
/// </summary>
public static class Icons
{
    /// <summary>
    /// Side length of the square grid the path strings are written on. Draw and DrawFilled divide
    /// the target size by it, so a 48-unit box gives scale 2 and a 12-unit box gives 0.5.
    /// Coordinates such as the status circle centred at 12,12 with radius 9 assume this value.
    /// </summary>
    public const float DesignSize = 24;

    /// <summary>
    /// Parsed outlines keyed by Icon, filled lazily by GetPath and eagerly by Register. Entries are
    /// never removed and only non-null paths are stored, so an Icon with no data goes through the
    /// switch again on each request.
    /// </summary>
    private static readonly Dictionary<Icon, VectorPath> Cache = new();
    /// <summary>
    /// Dedicated lock object for Cache. Dictionary is not built for concurrent writes, so every
    /// access goes through this lock, including the read in GetPath.
    /// </summary>
    private static readonly object CacheLock = new();

    /// <summary>
    /// Returns the outline for icon, parsing and caching it on first use, or null when there is
    /// nothing to draw. Every caller gets the same VectorPath instance for a given Icon until
    /// Register replaces the entry.
    /// </summary>
    public static VectorPath? GetPath(Icon icon)
    {
        // Icon.None returns before the cache is checked, so a path registered under None is stored
        // but never returned here.
        if (icon == Icon.None)
        {
            return null;
        }

        // Lookup, parse and insert run under one lock, so two threads asking for the same uncached
        // icon parse it once: the second thread finds the entry the first stored.
        lock (CacheLock)
        {
            // A hit covers both lazily parsed entries and ones stored by Register.
            if (Cache.TryGetValue(icon, out VectorPath? existing))
            {
                return existing;
            }

            // Null means the switch has no string for this value and Register has stored nothing
            // for it. Returning without storing keeps null out of the cache.
            string? data = PathData(icon);
            if (data == null)
            {
                return null;
            }

            // If Parse throws, the exception leaves through the lock statement, which releases the
            // lock. Nothing is stored, so the next call tries again.
            VectorPath parsed = SvgPathData.Parse(data);
            Cache[icon] = parsed;
            return parsed;
        }
    }

    /// <summary>
    /// Strokes the icon's outline fitted into box. strokeWidth is in the units of box, not of the
    /// 24-unit grid, so the default 1.6 gives the same line thickness at any icon size. Does
    /// nothing for Icon.None, for an icon with no path, or for an empty box.
    /// </summary>
    public static void Draw(
        DrawingCanvas canvas,
        Icon icon,
        RectF box,
        ColorElement color,
        float strokeWidth = 1.6F)
    {
        VectorPath? path = GetPath(icon);
        // Both early exits happen before Save, so no canvas state is left to restore.
        if (path == null || box.IsEmpty)
        {
            return;
        }

        // The icon stays square: the smaller side of the box sets its size and the longer side is
        // left as margin. For a 100 by 48 box, size is 48.
        float size = MathF.Min(box.Width, box.Height);
        float scale = size / DesignSize;
        // Stops the draw when the box side is zero or negative, which also keeps strokeWidth /
        // scale below from dividing by zero.
        if (scale <= 0)
        {
            return;
        }

        // The width is divided by scale because the canvas scale below also scales the stroke. For
        // a box side of 48, scale is 2, so the paint width is 0.8 grid units and is drawn as 1.6
        // box units.
        Paint paint = Paint.CreateStroke(color, strokeWidth / scale);
        // Round caps do more than shape the ends. Many outlines draw dots as subpaths like h0.01,
        // a 0.01-unit segment that only shows as a round dot of stroke-width diameter when its
        // ends are capped round.
        paint.StrokeCap = StrokeCap.Round;
        // Round joins keep the corners of polylines such as chevrons and arrowheads from forming
        // sharp mitre spikes.
        paint.StrokeJoin = StrokeJoin.Round;

        // Save and Restore bracket the transform changes so that the translate and scale apply to
        // this one DrawPath.
        canvas.Save();
        // Moves the origin to the top-left corner of the size-by-size square centred on the box.
        // For a box at 10,20 that is 100 by 48, MidX is 60 and MidY is 44, so the origin moves to
        // 36,20 and the icon spans x from 36 to 84.
        canvas.Translate(box.MidX - size * 0.5F, box.MidY - size * 0.5F);
        // Maps grid coordinates onto that square. With scale 2, the grid point 24,24 lands 48
        // units from the new origin, at the square's far corner.
        canvas.Scale(scale, scale);
        canvas.DrawPath(path, paint);
        canvas.Restore();
    }

    /// <summary>
    /// Uses the same fitting as Draw, but fills the outline in color with no stroke. Subpaths that
    /// enclose no area, such as the h0.01 dots and lone lines, add nothing to a fill.
    /// </summary>
    public static void DrawFilled(DrawingCanvas canvas, Icon icon, RectF box, ColorElement color)
    {
        VectorPath? path = GetPath(icon);
        if (path == null || box.IsEmpty)
        {
            return;
        }

        // Size and scale follow the same rule as Draw: the smaller box side divided by DesignSize.
        float size = MathF.Min(box.Width, box.Height);
        float scale = size / DesignSize;
        if (scale <= 0)
        {
            return;
        }

        canvas.Save();
        canvas.Translate(box.MidX - size * 0.5F, box.MidY - size * 0.5F);
        canvas.Scale(scale, scale);
        // A fill paint is created on each call. Unlike Draw, there is no stroke width to correct
        // for scale.
        canvas.DrawPath(path, Paint.CreateFill(color));
        canvas.Restore();
    }

    /// <summary>
    /// Parses svgPathData right away and stores it under icon, overwriting any cached or built-in
    /// outline for that value. Later GetPath calls return the registered path, while callers
    /// already holding the old instance keep it. The string must use the same 24-unit grid, because
    /// Draw and DrawFilled scale by DesignSize.
    /// </summary>
    public static void Register(Icon icon, string svgPathData)
    {
        lock (CacheLock)
        {
            // Parse runs before the assignment, so a string that fails to parse throws and leaves
            // the previous entry in place.
            Cache[icon] = SvgPathData.Parse(svgPathData);
        }
    }

    /// <summary>
    /// Maps each Icon value to its SVG path-data string on the 24-unit grid. Uppercase commands M,
    /// L, H, V, A and C take absolute coordinates, lowercase h moves relative to the current point,
    /// and Z closes a subpath back to its last M. Each M starts a separate subpath, so one string
    /// can hold several unconnected strokes.
    /// </summary>
    private static string? PathData(Icon icon)
    {
        switch (icon)
        {
            // Chevrons are open three-point polylines. ChevronLeft runs from 15,6 to the tip at
            // 9,12 and back out to 15,18, and the other three are the same shape mirrored or
            // rotated about the grid centre 12,12.
            case Icon.ChevronLeft: return "M15 6 L9 12 L15 18";
            case Icon.ChevronRight: return "M9 6 L15 12 L9 18";
            case Icon.ChevronUp: return "M6 15 L12 9 L18 15";
            case Icon.ChevronDown: return "M6 9 L12 15 L18 9";
            // The double chevrons are two single chevrons in one string, each starting with its
            // own M so the two strokes are not joined.
            case Icon.ChevronsLeft: return "M11 6 L5 12 L11 18 M19 6 L13 12 L19 18";
            case Icon.ChevronsRight: return "M13 6 L19 12 L13 18 M5 6 L11 12 L5 18";
            // Arrows are a shaft drawn with H or V, which changes one coordinate and keeps the
            // other, plus a separate chevron head at the shaft's end. ArrowLeft's shaft runs from
            // 20,12 to 4,12, and its head's tip is also at 4,12.
            case Icon.ArrowLeft: return "M20 12 H4 M10 6 L4 12 L10 18";
            case Icon.ArrowRight: return "M4 12 H20 M14 6 L20 12 L14 18";
            case Icon.ArrowUp: return "M12 20 V4 M6 10 L12 4 L18 10";
            case Icon.ArrowDown: return "M12 4 V20 M6 14 L12 20 L18 14";
            // Carets end with Z, so the triangle is closed. Stroked it is an outline, and through
            // DrawFilled it becomes a solid triangle.
            case Icon.CaretRight: return "M9 5 L17 12 L9 19 Z";
            case Icon.CaretDown: return "M5 9 L12 17 L19 9 Z";

            // Close is two crossing diagonals between the corners of the square from 6 to 18.
            case Icon.Close: return "M6 6 L18 18 M18 6 L6 18";
            case Icon.Check: return "M5 13 L9.5 17.5 L19 7";
            case Icon.Plus: return "M12 5 V19 M5 12 H19";
            case Icon.Minus: return "M5 12 H19";
            // Each h0.01 draws a 0.01-unit segment that the round caps set in Draw turn into a
            // dot. More places three of them on the row y = 12, at x 6, 12 and 18.
            case Icon.More: return "M6 12 h0.01 M12 12 h0.01 M18 12 h0.01";
            case Icon.MoreVertical: return "M12 6 h0.01 M12 12 h0.01 M12 18 h0.01";
            // A full circle is drawn as two half-circle arcs, because an SVG arc whose end equals
            // its start draws nothing. Here the radius is 7 and the path goes from 11,4 to 11,18
            // and back, giving a circle centred at 11,11, followed by a separate handle from 16,16
            // to 21,21.
            case Icon.Search: return "M11 4 A7 7 0 1 0 11 18 A7 7 0 1 0 11 4 Z M16 16 L21 21";
            // An inner circle of radius 3 centred on 12,12, then one closed subpath that circles
            // the centre, alternating short lines with arcs of radius 2 and 1.65 until Z returns
            // it to 19.4,15.
            case Icon.Settings: return "M12 9 A3 3 0 1 0 12 15 A3 3 0 1 0 12 9 Z M19.4 15 A1.65 1.65 0 0 0 19.73 16.82 L19.79 16.88 A2 2 0 1 1 16.96 19.71 L16.9 19.65 A1.65 1.65 0 0 0 15.08 19.32 A1.65 1.65 0 0 0 14.08 20.83 L14.08 21 A2 2 0 1 1 10.08 21 L10.08 20.91 A1.65 1.65 0 0 0 9 19.4 A1.65 1.65 0 0 0 7.18 19.73 L7.12 19.79 A2 2 0 1 1 4.29 16.96 L4.35 16.9 A1.65 1.65 0 0 0 4.68 15.08 A1.65 1.65 0 0 0 3.17 14.08 L3 14.08 A2 2 0 1 1 3 10.08 L3.09 10.08 A1.65 1.65 0 0 0 4.6 9 A1.65 1.65 0 0 0 4.27 7.18 L4.21 7.12 A2 2 0 1 1 7.04 4.29 L7.1 4.35 A1.65 1.65 0 0 0 8.92 4.68 A1.65 1.65 0 0 0 9.92 3.17 L9.92 3 A2 2 0 1 1 13.92 3 L13.92 3.09 A1.65 1.65 0 0 0 14.92 4.6 A1.65 1.65 0 0 0 16.74 4.27 L16.8 4.21 A2 2 0 1 1 19.63 7.04 L19.57 7.1 A1.65 1.65 0 0 0 19.24 8.92 A1.65 1.65 0 0 0 20.75 9.92 L21 9.92 A2 2 0 1 1 21 13.92 L20.91 13.92 A1.65 1.65 0 0 0 19.4 15 Z";
            case Icon.Filter: return "M3 5 H21 L14 13 V20 L10 18 V13 Z";
            case Icon.SortAscending: return "M4 7 H14 M4 12 H11 M4 17 H8 M17 18 V7 M14 10 L17 7 L20 10";
            case Icon.SortDescending: return "M4 7 H8 M4 12 H11 M4 17 H14 M17 6 V17 M14 14 L17 17 L20 14";
            // The arc has radius 8 and a large-arc flag of 1, so from 20,12 it sweeps the long way
            // round to 17.6,6.3 and leaves a gap. The second subpath adds a corner from 20,4 down
            // to 20,9 and across to 15,9.
            case Icon.Refresh: return "M20 12 A8 8 0 1 1 17.6 6.3 M20 4 V9 H15";
            // Undo and Redo mirror each other about x = 12. Besides the mirrored coordinates, the
            // arc sweep flag flips from 1 to 0 so the curve is mirrored too.
            case Icon.Undo: return "M9 7 L4 12 L9 17 M4 12 H14 A6 6 0 0 1 14 22 H11";
            case Icon.Redo: return "M15 7 L20 12 L15 17 M20 12 H10 A6 6 0 0 0 10 22 H13";
            // Copy is a closed rectangle from 9,3 to 20,15 plus an open three-sided path for the
            // sheet behind it. That path stops at 7,9 instead of crossing the front rectangle.
            case Icon.Copy: return "M9 3 H20 V15 H9 Z M15 18 V21 H4 V9 H7";
            // The two radius-2.5 circles are built the same two-arc way, centred at 6.5,17.5 and
            // 17.5,17.5.
            case Icon.Cut: return "M6 4 L18 18 M18 4 L6 18 M6.5 20 A2.5 2.5 0 1 0 6.5 15 A2.5 2.5 0 1 0 6.5 20 Z M17.5 20 A2.5 2.5 0 1 0 17.5 15 A2.5 2.5 0 1 0 17.5 20 Z";
            case Icon.Paste: return "M9 3 H15 V6 H9 Z M8 5 H6 V21 H18 V5 H16";
            case Icon.Edit: return "M4 20 H8 L19 9 A2.8 2.8 0 0 0 15 5 L4 16 Z M14 6 L18 10";
            case Icon.Trash: return "M4 7 H20 M9 7 V4 H15 V7 M6 7 L7 21 H17 L18 7 M10 11 V17 M14 11 V17";
            case Icon.Save: return "M4 4 H17 L20 7 V20 H4 Z M8 4 V10 H15 V4 M8 20 V14 H16 V20";
            case Icon.Download: return "M12 3 V15 M7 11 L12 16 L17 11 M4 20 H20";
            case Icon.Upload: return "M12 16 V4 M7 8 L12 3 L17 8 M4 20 H20";
            // Three radius-2.6 circles centred on 18,6.6, 6,12 and 18,17.4, joined by two lines
            // from 8,12 to 16,7 and to 16,17.
            case Icon.Share: return "M8 12 L16 7 M8 12 L16 17 M18 4 A2.6 2.6 0 1 0 18 9.2 A2.6 2.6 0 1 0 18 4 Z M6 9.4 A2.6 2.6 0 1 0 6 14.6 A2.6 2.6 0 1 0 6 9.4 Z M18 14.8 A2.6 2.6 0 1 0 18 20 A2.6 2.6 0 1 0 18 14.8 Z";
            case Icon.Link: return "M10 14 A4 4 0 0 1 10 8 L13 5 A4.5 4.5 0 0 1 19 11 L17 13 M14 10 A4 4 0 0 1 14 16 L11 19 A4.5 4.5 0 0 1 5 13 L7 11";
            case Icon.ExternalLink: return "M14 4 H20 V10 M20 4 L12 12 M17 14 V19 H5 V7 H10";
            case Icon.Print: return "M7 8 V3 H17 V8 M6 8 H18 A2 2 0 0 1 20 10 V16 H17 V21 H7 V16 H4 V10 A2 2 0 0 1 6 8 Z";
            // ZoomIn and ZoomOut reuse the Search outline and add a plus or a minus centred on the
            // lens at 11,11.
            case Icon.ZoomIn: return "M11 4 A7 7 0 1 0 11 18 A7 7 0 1 0 11 4 Z M16 16 L21 21 M8 11 H14 M11 8 V14";
            case Icon.ZoomOut: return "M11 4 A7 7 0 1 0 11 18 A7 7 0 1 0 11 4 Z M16 16 L21 21 M8 11 H14";
            case Icon.Maximize: return "M4 9 V4 H9 M15 4 H20 V9 M20 15 V20 H15 M9 20 H4 V15";
            case Icon.Minimize: return "M9 4 V9 H4 M20 9 H15 V4 M15 20 V15 H20 M4 15 H9 V20";
            case Icon.Fullscreen: return "M4 4 H20 V20 H4 Z M8 8 H16 V16 H8 Z";
            case Icon.Pin: return "M12 21 V14 M8 3 H16 L14.5 9 L18 12 H6 L9.5 9 Z";

            // These outlines round their corners with quarter arcs of radius 1.5. In Folder the
            // tab slopes from 9.5,4.5 to 11.5,7 before the top edge continues to the right.
            case Icon.Folder: return "M3 6 A1.5 1.5 0 0 1 4.5 4.5 H9.5 L11.5 7 H19.5 A1.5 1.5 0 0 1 21 8.5 V18 A1.5 1.5 0 0 1 19.5 19.5 H4.5 A1.5 1.5 0 0 1 3 18 Z";
            case Icon.FolderOpen: return "M3 18 V6 A1.5 1.5 0 0 1 4.5 4.5 H9.5 L11.5 7 H18 A1.5 1.5 0 0 1 19.5 8.5 V10 M3 18 L6 10 H22 L19 18 Z";
            // File draws a page with a cut corner from 14,3 to 19,8, plus the fold as a separate
            // open path. FileText through FileArchive begin with this same outline and add their
            // own marks inside it.
            case Icon.File: return "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19";
            case Icon.FileText: return "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19 M9 12 H16 M9 15.5 H16 M9 19 H13";
            case Icon.FileImage: return "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19 M9.5 12.5 h0.01 M8 19 L11.5 15 L14 17.5 L16 15.5 L17.5 17";
            case Icon.FileCode: return "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19 M10.5 13 L8.5 15.5 L10.5 18 M14 13 L16 15.5 L14 18";
            // FileArchive uses h1, a relative one-unit line, for four short marks at x 10 to 11,
            // and adds a small radius-1.5 circle centred at 10.5,17.5.
            case Icon.FileArchive: return "M6 3 H14 L19 8 V21 H6 Z M14 3 V8 H19 M10 4 h1 M10 7 h1 M10 10 h1 M10 13 h1 M10.5 16 A1.5 1.5 0 0 0 10.5 19 A1.5 1.5 0 0 0 10.5 16 Z";
            case Icon.Home: return "M3 11 L12 3 L21 11 M5.5 9 V20 H18.5 V9 M10 20 V14 H14 V20";
            case Icon.Desktop: return "M3 4 H21 V16 H3 Z M8 20 H16 M12 16 V20";
            case Icon.Documents: return "M7 2 H14 L18 6 V17 H7 Z M14 2 V6 H18 M5 6 V21 H16";
            case Icon.Downloads: return "M12 3 V13 M8 9.5 L12 13.5 L16 9.5 M4 15 V20 H20 V15";
            case Icon.Drive: return "M3 12 L5.5 5 H18.5 L21 12 V19 H3 Z M3 12 H21 M17 15.5 h0.01";
            // Database uses no arcs. Its elliptical top and bands are pairs of cubic C curves; for
            // example, the curve from 12,3 to 20,6.5 has control points 17,3 and 20,4.5.
            case Icon.Database: return "M12 3 C17 3 20 4.5 20 6.5 C20 8.5 17 10 12 10 C7 10 4 8.5 4 6.5 C4 4.5 7 3 12 3 Z M4 6.5 V17.5 C4 19.5 7 21 12 21 C17 21 20 19.5 20 17.5 V6.5 M4 12 C4 14 7 15.5 12 15.5 C17 15.5 20 14 20 12";
            // Cloud is one closed subpath of three arcs, of radius 4.5, 6 and 4, each starting
            // where the last ended, closed by Z.
            case Icon.Cloud: return "M7 19 A4.5 4.5 0 0 1 7 10 A6 6 0 0 1 18.5 11 A4 4 0 0 1 18 19 Z";
            case Icon.Server: return "M3 4 H21 V10 H3 Z M3 14 H21 V20 H3 Z M7 7 h0.01 M7 17 h0.01";

            // Play is a closed triangle, so DrawFilled makes it solid. Pause is two open vertical
            // lines, which a fill would not show.
            case Icon.Play: return "M7 4.5 L19 12 L7 19.5 Z";
            case Icon.Pause: return "M8 4.5 V19.5 M16 4.5 V19.5";
            case Icon.Stop: return "M5.5 5.5 H18.5 V18.5 H5.5 Z";
            case Icon.SkipBack: return "M18 5 L8 12 L18 19 Z M5 5 V19";
            case Icon.SkipForward: return "M6 5 L16 12 L6 19 Z M19 5 V19";
            case Icon.Rewind: return "M12 6 L4 12 L12 18 Z M21 6 L13 12 L21 18 Z";
            case Icon.FastForward: return "M3 6 L11 12 L3 18 Z M12 6 L20 12 L12 18 Z";
            case Icon.Repeat: return "M6 8 H16 A4 4 0 0 1 20 12 M16 4 L20 8 L16 12 M18 16 H8 A4 4 0 0 1 4 12 M8 20 L4 16 L8 12";
            case Icon.Shuffle: return "M3 7 H7 L17 17 H21 M17 3 L21 7 L17 11 M3 17 H7 L10 14 M14 10 L17 7 M17 13 L21 17 L17 21";
            // The volume icons share a closed speaker shape through 4,9, 12,5 and 12,19.
            // VolumeHigh adds arcs of radius 4 and 8, VolumeLow one arc of radius 3.5, and
            // VolumeMute a cross instead.
            case Icon.VolumeHigh: return "M4 9 H7.5 L12 5 V19 L7.5 15 H4 Z M15.5 9 A4 4 0 0 1 15.5 15 M18 6.5 A8 8 0 0 1 18 17.5";
            case Icon.VolumeLow: return "M4 9 H7.5 L12 5 V19 L7.5 15 H4 Z M15.5 9.5 A3.5 3.5 0 0 1 15.5 14.5";
            case Icon.VolumeMute: return "M4 9 H7.5 L12 5 V19 L7.5 15 H4 Z M16 9.5 L21 14.5 M21 9.5 L16 14.5";
            case Icon.Image: return "M3.5 4.5 H20.5 V19.5 H3.5 Z M8.5 9.5 h0.01 M4 18 L9.5 12 L13 16 L16 13 L20 17";
            case Icon.Music: return "M9 18 V5.5 L20 3 V15.5 M9 18 A2.5 2.5 0 1 1 6.5 15.5 A2.5 2.5 0 0 1 9 18 Z M20 15.5 A2.5 2.5 0 1 1 17.5 13 A2.5 2.5 0 0 1 20 15.5 Z M9 9 L20 6.5";
            case Icon.Video: return "M3 6 H15 V18 H3 Z M15 10.5 L21 7 V17 L15 13.5 Z";
            case Icon.Camera: return "M3 7.5 H7 L9 5 H15 L17 7.5 H21 V19 H3 Z M12 9.5 A3.5 3.5 0 1 0 12 16.5 A3.5 3.5 0 1 0 12 9.5 Z";

            // The status icons share a radius-9 circle centred on 12,12, drawn from 12,3 to 12,21
            // and back. The same circle recurs in Clock, Globe, Crosshair and Contrast.
            case Icon.Info: return "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M12 11 V16.5 M12 7.5 h0.01";
            case Icon.Warning: return "M12 3.5 L22 20 H2 Z M12 9.5 V14.5 M12 17.5 h0.01";
            case Icon.Error: return "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M8.5 8.5 L15.5 15.5 M15.5 8.5 L8.5 15.5";
            case Icon.Success: return "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M8 12.2 L11 15.2 L16.2 9";
            // The radius-2.7 arc uses flags 1 1, so it runs the long way from 9.4,9.5 to 12,13
            // before the V line drops to 14.5.
            case Icon.Question: return "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M9.4 9.5 A2.7 2.7 0 1 1 12 13 V14.5 M12 17.5 h0.01";

            case Icon.Bell: return "M6 10 A6 6 0 0 1 18 10 C18 15 20 17 20 17 H4 C4 17 6 15 6 10 Z M10 20 A2.2 2.2 0 0 0 14 20";
            case Icon.Bookmark: return "M6 3 H18 V21 L12 16 L6 21 Z";
            // Star is a closed polygon of ten vertices, alternating outer points and inner
            // corners, starting at the top point 12,3.
            case Icon.Star: return "M12 3 L15 9.3 L22 10.3 L17 15.2 L18.2 22 L12 18.8 L5.8 22 L7 15.2 L2 10.3 L9 9.3 Z";
            // Heart's two lobes are arcs of radius 4.7 that meet at 12,6.7, joined to the point at
            // 12,20.5 by cubic curves. The first C uses its start point as its first control
            // point.
            case Icon.Heart: return "M12 20.5 C12 20.5 3 15 3 9 A4.7 4.7 0 0 1 12 6.7 A4.7 4.7 0 0 1 21 9 C21 15 12 20.5 12 20.5 Z";
            case Icon.User: return "M12 4 A4 4 0 1 0 12 12 A4 4 0 1 0 12 4 Z M4.5 20.5 A7.5 7.5 0 0 1 19.5 20.5";
            case Icon.Users: return "M9 4 A3.6 3.6 0 1 0 9 11.2 A3.6 3.6 0 1 0 9 4 Z M2.5 20 A6.5 6.5 0 0 1 15.5 20 M16 5 A3.2 3.2 0 0 1 16 11 M17.5 13.5 A6.5 6.5 0 0 1 21.5 19.5";
            case Icon.Calendar: return "M4 6 H20 V20 H4 Z M4 10 H20 M8 3.5 V7 M16 3.5 V7 M8 14 h0.01 M12 14 h0.01 M16 14 h0.01";
            case Icon.Clock: return "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M12 7 V12 L15.5 14.5";
            case Icon.Tag: return "M11 3 H21 V13 L12 22 L2 12 Z M17 7 h0.01";
            case Icon.Layers: return "M12 3 L21 8 L12 13 L3 8 Z M3 12.5 L12 17.5 L21 12.5 M3 16.5 L12 21.5 L21 16.5";
            case Icon.Palette: return "M12 3 A9 9 0 0 0 12 21 A2 2 0 0 0 13.6 17.8 A2 2 0 0 1 15.2 14.6 H17.5 A3.5 3.5 0 0 0 21 11 A9 9 0 0 0 12 3 Z M7.5 10.5 h0.01 M10.5 7 h0.01 M15 7.5 h0.01";
            case Icon.Grid: return "M4 4 H10 V10 H4 Z M14 4 H20 V10 H14 Z M4 14 H10 V20 H4 Z M14 14 H20 V20 H14 Z";
            case Icon.List: return "M4 6 h0.01 M4 12 h0.01 M4 18 h0.01 M9 6 H20 M9 12 H20 M9 18 H20";
            case Icon.Columns: return "M4 4 H20 V20 H4 Z M9.5 4 V20 M14.5 4 V20";
            // Eye's outline is four cubic curves meeting at 2,12 and 22,12, around a radius-3
            // pupil circle centred on 12,12.
            case Icon.Eye: return "M2 12 C5 7 8.5 5 12 5 C15.5 5 19 7 22 12 C19 17 15.5 19 12 19 C8.5 19 5 17 2 12 Z M12 9 A3 3 0 1 0 12 15 A3 3 0 1 0 12 9 Z";
            // EyeOff reuses parts of Eye's curves but breaks them where the diagonal from 4,4 to
            // 20,20 crosses, so those pieces are separate open subpaths.
            case Icon.EyeOff: return "M4 4 L20 20 M9.5 9.7 A3 3 0 0 0 13.9 13.9 M6.5 6.8 C4.7 8 3.2 9.8 2 12 C5 17 8.5 19 12 19 C13.8 19 15.6 18.5 17.3 17.4 M20 15 C20.8 14.1 21.5 13.1 22 12 C19 7 15.5 5 12 5 C11.3 5 10.6 5.1 9.9 5.3";
            // Lock's shackle is a radius-4 half arc from 8,7.5 to 16,7.5 with both legs down to y
            // 11. Unlock ends its arc at 15.8,6.2 and has no right leg.
            case Icon.Lock: return "M5 11 H19 V21 H5 Z M8 11 V7.5 A4 4 0 0 1 16 7.5 V11 M12 15 V17.5";
            case Icon.Unlock: return "M5 11 H19 V21 H5 Z M8 11 V7.5 A4 4 0 0 1 15.8 6.2 M12 15 V17.5";
            case Icon.Menu: return "M4 6 H20 M4 12 H20 M4 18 H20";
            case Icon.Terminal: return "M3 4 H21 V20 H3 Z M6.5 9 L9.5 12 L6.5 15 M12.5 15.5 H17";
            case Icon.Code: return "M8.5 7 L3.5 12 L8.5 17 M15.5 7 L20.5 12 L15.5 17";
            case Icon.Globe: return "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M3 12 H21 M12 3 C14.5 6 15.5 9 15.5 12 C15.5 15 14.5 18 12 21 C9.5 18 8.5 15 8.5 12 C8.5 9 9.5 6 12 3 Z";
            // Wifi's three arcs have radii 14, 9 and 4.5 and all curve the same way, with a dot at
            // 12,19.
            case Icon.Wifi: return "M2.5 8.5 A14 14 0 0 1 21.5 8.5 M6 12 A9 9 0 0 1 18 12 M9.3 15.5 A4.5 4.5 0 0 1 14.7 15.5 M12 19 h0.01";
            case Icon.Sun: return "M12 7.5 A4.5 4.5 0 1 0 12 16.5 A4.5 4.5 0 1 0 12 7.5 Z M12 2 V4 M12 20 V22 M2 12 H4 M20 12 H22 M5 5 L6.5 6.5 M17.5 17.5 L19 19 M19 5 L17.5 6.5 M6.5 17.5 L5 19";
            // Moon is two arcs sharing the endpoints 20,14.5 and 9.5,4. The large radius-9 arc
            // forms the outer edge and the radius-7 arc cuts back in.
            case Icon.Moon: return "M20 14.5 A9 9 0 1 1 9.5 4 A7 7 0 0 0 20 14.5 Z";
            case Icon.Sliders: return "M4 7 H14 M18 7 H20 M4 17 H10 M14 17 H20 M16 4.5 V9.5 M12 14.5 V19.5";
            case Icon.Move: return "M12 3 V21 M3 12 H21 M9 6 L12 3 L15 6 M9 18 L12 21 L15 18 M6 9 L3 12 L6 15 M18 9 L21 12 L18 15";
            case Icon.Crosshair: return "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M12 2 V7 M12 17 V22 M2 12 H7 M17 12 H22";
            case Icon.Command: return "M9 3 A3 3 0 1 0 9 9 H15 A3 3 0 1 0 15 3 A3 3 0 0 0 15 9 V15 A3 3 0 1 0 9 15 V9";
            case Icon.Keyboard: return "M3 6 H21 V18 H3 Z M6.5 9.5 h0.01 M10 9.5 h0.01 M13.5 9.5 h0.01 M17 9.5 h0.01 M7.5 14 H16.5";
            case Icon.Monitor: return "M3 4 H21 V16 H3 Z M8.5 20 H15.5 M12 16 V20";
            case Icon.Wrench: return "M14.5 6.5 A4.5 4.5 0 0 0 20 12.5 L11 21.5 A2.8 2.8 0 0 1 7 17.5 L16 8.5 A4.5 4.5 0 0 1 14.5 6.5 L18 3 L21 6 Z";

            // Bold's two bowls are half arcs of radius 3.5. Each starts and ends on a horizontal
            // line from the stem at x = 8, reaching 13.4 and 14.4 before turning.
            case Icon.Bold: return "M8 5 V19 M8 5 H13.4 A3.5 3.5 0 0 1 13.4 12 H8 M8 12 H14.4 A3.5 3.5 0 0 1 14.4 19 H8";
            case Icon.Italic: return "M10 5 H18 M6 19 H14 M14.5 5 L9.5 19";
            case Icon.Underline: return "M7 4 V11 A5 5 0 0 0 17 11 V4 M6 20 H18";
            // Arcs given two radii, here 3.6 and 2.8, are elliptical. Under SVG rules, radii too
            // small to reach the endpoint are scaled up.
            case Icon.Strikethrough: return "M15.6 7.6 A3.6 2.8 0 0 0 8.4 8.1 C8.4 10.2 10.9 10.9 13 11.5 M11 12.6 C13.6 13.4 15.6 14 15.6 16 A3.6 2.8 0 0 1 8.4 16.6 M4 12 H20";
            case Icon.Superscript: return "M4 7 L12.5 18 M12.5 7 L4 18 M16.6 6 A2 2 0 0 1 20 7.5 C20 9.1 16.6 9.8 16.6 11.4 H20";
            case Icon.Subscript: return "M4 6 L12.5 17 M12.5 6 L4 17 M16.6 13.6 A2 2 0 0 1 20 15.1 C20 16.7 16.6 17.4 16.6 19 H20";
            case Icon.TextColor: return "M5 15 L10.2 4.5 H11.8 L17 15 M7.2 11.2 H14.8 M4 19.5 H20";
            case Icon.HighlightColor: return "M4 20.5 H20 M6.5 16.5 L4.5 19.5 H8.5 L10 16.5 M8.5 15.5 L15 5.5 A2.6 2.6 0 0 1 19 8 L12.5 17.5 Z";
            case Icon.ClearFormatting: return "M4 5.5 H16 M10 5.5 V18 M6.5 18 H13.5 M15 13 L21 19 M21 13 L15 19";
            // The four text-alignment icons are horizontal lines at y 6, 10, 14 and 18. Only the
            // start and end x of the second and fourth lines change from icon to icon.
            case Icon.AlignLeft: return "M4 6 H20 M4 10 H14 M4 14 H20 M4 18 H14";
            case Icon.AlignCenter: return "M4 6 H20 M7 10 H17 M4 14 H20 M7 18 H17";
            case Icon.AlignRight: return "M4 6 H20 M10 10 H20 M4 14 H20 M10 18 H20";
            case Icon.AlignJustify: return "M4 6 H20 M4 10 H20 M4 14 H20 M4 18 H20";
            // Object-alignment icons draw a reference line plus two closed bars that touch or
            // straddle it.
            case Icon.AlignObjectLeft: return "M3 3 V21 M3 6 H16 V10 H3 Z M3 14 H11 V18 H3 Z";
            case Icon.AlignObjectCentre: return "M12 3 V21 M5.5 6 H18.5 V10 H5.5 Z M8 14 H16 V18 H8 Z";
            case Icon.AlignObjectRight: return "M21 3 V21 M8 6 H21 V10 H8 Z M13 14 H21 V18 H13 Z";
            case Icon.AlignObjectTop: return "M3 3 H21 M6 3 H10 V16 H6 Z M14 3 H18 V11 H14 Z";
            case Icon.AlignObjectMiddle: return "M3 12 H21 M6 5 H10 V19 H6 Z M14 8 H18 V16 H14 Z";
            case Icon.AlignObjectBottom: return "M3 21 H21 M6 8 H10 V21 H6 Z M14 13 H18 V21 H14 Z";
            case Icon.AlignTop: return "M4 4 H20 M12 20 V8 M8 12 L12 8 L16 12";
            case Icon.AlignMiddle: return "M4 12 H20 M12 4 V9 M9 7 L12 4 L15 7 M12 20 V15 M9 17 L12 20 L15 17";
            case Icon.AlignBottom: return "M4 20 H20 M12 4 V16 M8 12 L12 16 L16 12";
            case Icon.LineSpacing: return "M4 5 V19 M2 7 L4 5 L6 7 M2 17 L4 19 L6 17 M9 6 H20 M9 12 H20 M9 18 H20";
            case Icon.BulletList: return "M4 6 h0.01 M4 12 h0.01 M4 18 h0.01 M8 6 H20 M8 12 H20 M8 18 H20";
            // NumberedList draws three small marks from lines, arcs and a cubic curve at x 4 to
            // 6.5, beside three list lines from x 9 to 20.
            case Icon.NumberedList: return "M4.4 4.8 L5.8 4 V8.4 M9 6 H20 M4 10.8 A1.3 1.3 0 0 1 6.5 11.4 C6.5 12.6 4 13.2 4 14.4 H6.5 M9 12 H20 M4 16.6 A1.3 1.3 0 0 1 6.4 17.3 A1.1 1.1 0 0 1 5.2 18.2 A1.2 1.2 0 0 1 6.4 19.3 A1.3 1.3 0 0 1 4 20 M9 18 H20";
            case Icon.IndentIncrease: return "M4 6 H20 M9 10 H20 M9 14 H20 M4 18 H20 M4 10 L7 12 L4 14";
            case Icon.IndentDecrease: return "M4 6 H20 M9 10 H20 M9 14 H20 M4 18 H20 M7 10 L4 12 L7 14";
            case Icon.ParagraphSpacingIncrease: return "M4 4 H20 M4 20 H20 M9 11 H15 M9 13 H15 M12 9 V6 M10 8 L12 6 L14 8 M12 15 V18 M10 16 L12 18 L14 16";
            case Icon.ParagraphSpacingDecrease: return "M4 4 H20 M4 20 H20 M9 11 H15 M9 13 H15 M12 6 V9 M10 7 L12 9 L14 7 M12 18 V15 M10 17 L12 15 L14 17";
            case Icon.Pilcrow: return "M18 5 H11 A4 4 0 0 0 11 13 H14 M14 5 V19 M18 5 V19";
            // Table divides the frame with two inner horizontal and two inner vertical lines,
            // making a 3 by 3 grid.
            case Icon.Table: return "M3 5 H21 V19 H3 Z M3 10 H21 M3 14.5 H21 M9 5 V19 M15 5 V19";
            case Icon.MergeCells: return "M3 5 H21 V19 H3 Z M12 5 V8 M12 16 V19 M4.5 12 H9.5 M7.5 10 L9.5 12 L7.5 14 M19.5 12 H14.5 M16.5 10 L14.5 12 L16.5 14";
            case Icon.SplitCells: return "M3 5 H21 V19 H3 Z M12 5 V19 M4.5 12 H9.5 M6.5 10 L4.5 12 L6.5 14 M19.5 12 H14.5 M17.5 10 L19.5 12 L17.5 14";
            case Icon.InsertRow: return "M3 4 H21 V9 H3 Z M3 15 H21 V20 H3 Z M12 10.5 V13.5 M10.5 12 H13.5";
            case Icon.InsertColumn: return "M4 3 H9 V21 H4 Z M15 3 H20 V21 H15 Z M12 10.5 V13.5 M10.5 12 H13.5";
            case Icon.DeleteRow: return "M3 4 H21 V9 H3 Z M3 15 H21 V20 H3 Z M10.4 10.6 L13.6 13.4 M13.6 10.6 L10.4 13.4";
            case Icon.DeleteColumn: return "M4 3 H9 V21 H4 Z M15 3 H20 V21 H15 Z M10.4 10.6 L13.6 13.4 M13.6 10.6 L10.4 13.4";
            case Icon.BorderAll: return "M4 4 H20 V20 H4 Z M12 4 V20 M4 12 H20";
            // The border icons mark the edges that are not drawn with h0.01 dots at grid points 4,
            // 12 and 20. BorderNone is nine such dots and no lines.
            case Icon.BorderOuter: return "M4 4 H20 V20 H4 Z M12 8 h0.01 M12 12 h0.01 M12 16 h0.01 M8 12 h0.01 M16 12 h0.01";
            case Icon.BorderNone: return "M4 4 h0.01 M12 4 h0.01 M20 4 h0.01 M4 12 h0.01 M12 12 h0.01 M20 12 h0.01 M4 20 h0.01 M12 20 h0.01 M20 20 h0.01";
            case Icon.BorderBottom: return "M4 20 H20 M4 4 h0.01 M12 4 h0.01 M20 4 h0.01 M4 12 h0.01 M12 12 h0.01 M20 12 h0.01";
            case Icon.WrapText: return "M4 6 H20 M4 12 H16 A3 3 0 0 1 16 18 H10 M12 16 L10 18 L12 20 M4 18 H7";
            case Icon.FreezePanes: return "M3 5 H21 V19 H3 Z M3 10 H21 M9 5 V19 M12.5 13.5 h0.01 M17 16 h0.01";

            // A radius-4.4 circle centred on 12,12, with four diagonal strokes at its corners,
            // each reaching 3.3 units inward along both axes from 5.6 or 18.4.
            case Icon.Currency: return "M12 7.6 A4.4 4.4 0 1 0 12 16.4 A4.4 4.4 0 1 0 12 7.6 Z M5.6 5.6 L8.9 8.9 M18.4 5.6 L15.1 8.9 M5.6 18.4 L8.9 15.1 M18.4 18.4 L15.1 15.1";
            case Icon.Percent: return "M7 5 A2.2 2.2 0 1 0 7 9.4 A2.2 2.2 0 1 0 7 5 Z M17 14.6 A2.2 2.2 0 1 0 17 19 A2.2 2.2 0 1 0 17 14.6 Z M18.5 5.5 L5.5 18.5";
            // The decimal icons share a dot and a closed oval made of two elliptical arcs of radii
            // 2.2 and 3 with straight sides. They differ only in which way the arrowhead between x
            // 14.5 and 21 points.
            case Icon.DecimalIncrease: return "M3.5 17.5 h0.01 M7 11 A2.2 3 0 0 1 11.4 11 V15.5 A2.2 3 0 0 1 7 15.5 Z M14.5 13.2 H21 M18.4 10.6 L21 13.2 L18.4 15.8";
            case Icon.DecimalDecrease: return "M3.5 17.5 h0.01 M7 11 A2.2 3 0 0 1 11.4 11 V15.5 A2.2 3 0 0 1 7 15.5 Z M14.5 13.2 H21 M17.1 10.6 L14.5 13.2 L17.1 15.8";
            case Icon.Sum: return "M17.5 7 V5 H7 L13 12 L7 19 H17.5 V17";
            case Icon.Function: return "M12.5 4.5 A3 3 0 0 0 9.5 7.5 V19.5 M7 10 H13 M15 11 L20.5 18 M20.5 11 L15 18";
            case Icon.PageBreak: return "M6 3 H14 L18 7 V9.5 M14 3 V7 H18 M18 14.5 V21 H6 V14.5 M3 12 H6.5 M9.5 12 H14.5 M17.5 12 H21";
            case Icon.Comment: return "M4 5 H20 V16 H13 L9 20 V16 H4 Z";
            case Icon.SpellCheck: return "M3.5 15 L7.5 5 H9 L13 15 M5.3 11.8 H11.2 M13.5 18 L16.5 21 L21 15";
            case Icon.Chart: return "M4 4 V20 H20 M8 17 V12 M12 17 V8 M16 17 V14";
            case Icon.HeaderFooter: return "M4 4 H20 V20 H4 Z M4 8.5 H20 M4 15.5 H20";
            case Icon.Footnote: return "M3 13.5 L7.6 4 H8.4 L13 13.5 M4.9 10 H11.1 M16.2 5.6 L18 4.2 V9.6 M16.4 9.6 H19.8 M4 17.5 H10 M4 20.5 H20";
            case Icon.Endnote: return "M3 13.5 L7.6 4 H8.4 L13 13.5 M4.9 10 H11.1 M16.2 5.6 L18 4.2 V9.6 M16.4 9.6 H19.8 M4 17 H20 M4 20.5 H20";
            case Icon.SectionBreak: return "M4 4 H20 M4 8 H14 M3 12.5 H8 M11 12.5 H21 M4 17 H20 M4 21 H14";
            case Icon.ColumnBreak: return "M4 4 V20 M20 4 V20 M12 4 V9 M12 15 V20 M9 12 H15 M13 10 L15 12 L13 14";
            case Icon.PageNumber: return "M5 3.5 H15 L19 7.5 V20.5 H5 Z M15 3.5 V7.5 H19 M9 17 L11 15.5 V20 M9.4 20 H13";
            case Icon.Hyperlink: return "M10 14 A4 4 0 0 1 10 8.5 L13 5.5 A4 4 0 0 1 18.5 11 L17 12.5 M14 10 A4 4 0 0 1 14 15.5 L11 18.5 A4 4 0 0 1 5.5 13 L7 11.5";
            case Icon.SpecialCharacter: return "M12 4 A5 5 0 0 0 8.5 12.8 L8.5 17 H4 M15.5 17 H20 L15.5 12.8 A5 5 0 0 0 12 4 M4 20.5 H20";
            case Icon.TextBox: return "M3 5 H21 V19 H3 Z M7 9 H17 M7 12.5 H17 M7 16 H13";

            // Slideshow is a screen rectangle, a stand and a closed triangle inside the screen.
            case Icon.Slideshow: return "M3 4.5 H21 V16 H3 Z M12 16 V19.5 M8 19.5 H16 M10 8 L14.5 10.5 L10 13 Z";
            case Icon.SlideLayout: return "M3 4.5 H21 V19.5 H3 Z M3 9 H21 M9 9 V19.5";
            case Icon.Presentation: return "M12 2.5 V4.5 M3 4.5 H21 V16 H3 Z M9 19.5 L12 16 L15 19.5";
            case Icon.Shapes: return "M4 13 H12 V21 H4 Z M9 4 L13.5 11 H4.5 Z M17.5 11 A3.5 3.5 0 1 0 17.5 4 A3.5 3.5 0 1 0 17.5 11";
            // Line is a single diagonal from 4,20 to 20,4, and Arrow adds a corner at its 20,4
            // end.
            case Icon.Line: return "M4 20 L20 4";
            case Icon.Arrow: return "M4 20 L20 4 M13.5 4 H20 V10.5";
            case Icon.Rectangle: return "M3.5 6 H20.5 V18 H3.5 Z";
            // Radii 8.5 and 6 with two half arcs from 12,6 to 12,18 and back give an ellipse
            // centred on 12,12 that is 17 wide and 12 tall. There is no Z, so the stroke ends meet
            // with round caps instead of a join.
            case Icon.Ellipse: return "M12 6 A8.5 6 0 1 0 12 18 A8.5 6 0 1 0 12 6";
            case Icon.Polygon: return "M12 3.5 L20.5 9.7 L17.3 19.7 H6.7 L3.5 9.7 Z";
            // Freeform is one open path of two cubic curves that meet at 12,12.
            case Icon.Freeform: return "M4 16.5 C6.5 8 9.5 20 12 12 C14 5.5 17.5 15 20 7.5";
            // Each end circle is a single large arc whose end sits 0.1 below its start, so it
            // sweeps nearly all the way round. The result is a radius-2 circle centred about 2
            // units to one side of the start point.
            case Icon.Connector: return "M5.5 6.5 A2 2 0 1 0 5.5 6.6 M18.5 17.4 A2 2 0 1 0 18.5 17.5 M6 8.5 V14 A2 2 0 0 0 8 16 H16.5";
            case Icon.FillColor: return "M4.5 11.5 L11 5 L17.5 11.5 L11 18 Z M17.5 11.5 L20 15.5 A2.4 2.4 0 1 1 15 15.5 Z M3 21.5 H21";
            case Icon.LineColor: return "M4 12 H20 M3 21.5 H21";
            case Icon.LineWidth: return "M4 6.5 H20 M4 11 H20 M4 16.5 H20 M4 21 H20";
            // Group draws four 5-unit corner squares with lines connecting them. Ungroup is the
            // same four squares without those lines.
            case Icon.Group: return "M3 3 H8 V8 H3 Z M16 3 H21 V8 H16 Z M3 16 H8 V21 H3 Z M16 16 H21 V21 H16 Z M8 5.5 H16 M8 18.5 H16 M5.5 8 V16 M18.5 8 V16";
            case Icon.Ungroup: return "M3 3 H8 V8 H3 Z M16 3 H21 V8 H16 Z M3 16 H8 V21 H3 Z M16 16 H21 V21 H16 Z";
            case Icon.BringForward: return "M8 3.5 H20.5 V16 H8 Z M15.5 19.5 H3.5 V8";
            case Icon.SendBackward: return "M3.5 8 H16 V20.5 H3.5 Z M8 4 H20.5 V16";
            case Icon.FlipHorizontal: return "M12 3 V21 M9 7 H4 V17 H9 Z M15 7 H20 V17 H15 Z";
            case Icon.FlipVertical: return "M3 12 H21 M7 9 V4 H17 V9 Z M7 15 V20 H17 V15 Z";
            // RotateLeft and RotateRight mirror each other about x = 12, with the arc sweep flag
            // flipped. The radius-8 arc leaves a gap where the corner mark at x 4 or 20 sits.
            case Icon.RotateLeft: return "M4 9 A8 8 0 1 1 6.5 17.5 M4 4 V9 H9";
            case Icon.RotateRight: return "M20 9 A8 8 0 1 0 17.5 17.5 M20 4 V9 H15";
            case Icon.Distribute: return "M3 3 V21 M21 3 V21 M10 7 H14 V17 H10 Z";
            case Icon.Crop: return "M6.5 2.5 V17.5 H21.5 M2.5 6.5 H17.5 V21.5";
            case Icon.FindReplace: return "M10.5 4 A6 6 0 1 0 10.5 16 A6 6 0 1 0 10.5 4 M15 14.5 L20.5 20 M17 3 H21 M19 1.5 L21 3 L19 4.5";
            case Icon.PageSetup: return "M6 2.5 H18 V21.5 H6 Z M9 6.5 H15 M9 10 H15 M9 13.5 H13 M3 2.5 V21.5 M21 2.5 V21.5";
            case Icon.Paragraph: return "M18 4 H11 A4 4 0 0 0 11 12 H14 M14 4 V18 M18 4 V18 M4 20.5 H20";
            case Icon.Character: return "M4.5 17 L10.4 4 H12.1 L18 17 M7 12.5 H15.5 M4 20.5 H20";
            case Icon.ClearContents: return "M3.5 5 H20.5 V19 H3.5 Z M8 9 L16 15 M16 9 L8 15";
            case Icon.AutoFilter: return "M3.5 4.5 H20.5 L13.5 12.5 V20 L10.5 17.5 V12.5 Z";

            // Brush stacks two closed rectangles above an open tip made of two lines and a
            // radius-4 arc.
            case Icon.Brush: return "M10 2.5 H14 V10 H10 Z M9 10 H15 V13 H9 Z M9.5 13 L8 19.5 A4 4 0 0 0 16 19.5 L14.5 13";
            case Icon.Pencil: return "M9 2.5 H15 V15 L12 21 L9 15 Z M9 15 H15 M10.6 18 H13.4";
            case Icon.Eraser: return "M8.5 20.5 L3.5 15.5 A1.8 1.8 0 0 1 3.5 13 L13 3.5 A1.8 1.8 0 0 1 15.5 3.5 L20.5 8.5 A1.8 1.8 0 0 1 20.5 11 L11 20.5 Z M8.5 20.5 H20.5 M7 9.5 L14.5 17";
            // The drop at the right is a closed shape of two cubic curves and a radius-1.5 arc.
            // Each C uses its start point as its first control point.
            case Icon.PaintBucket: return "M3.5 11.5 L11.5 3.5 L20.5 12.5 L12.5 20.5 Z M8 7 L5.5 4.5 A2 2 0 0 1 8.3 1.7 L10.8 4.2 M20.8 15 C20.8 15 22.3 17 22.3 18 A1.5 1.5 0 0 1 19.3 18 C19.3 17 20.8 15 20.8 15 Z";
            // The vertical lines get closer together from left to right: 3.5 units from the left
            // edge to the first, then gaps of 3, 2.5, 2, 1.5 and 1.
            case Icon.Gradient: return "M3.5 4 H20.5 V20 H3.5 Z M7 4 V20 M10 4 V20 M12.5 4 V20 M14.5 4 V20 M16 4 V20 M17 4 V20";
            case Icon.CloneStamp: return "M8 3.5 H16 L14.5 10 H9.5 Z M6 10 H18 V13 H6 Z M8 13 V16.5 H4.5 V20.5 H19.5 V16.5 H16 V13";
            case Icon.Heal: return "M14 3.4 L20.6 10 A3.4 3.4 0 0 1 20.6 14.8 L14.8 20.6 A3.4 3.4 0 0 1 10 20.6 L3.4 14 A3.4 3.4 0 0 1 3.4 9.2 L9.2 3.4 A3.4 3.4 0 0 1 14 3.4 Z M6.8 10.2 L13.8 17.2 M10.2 6.8 L17.2 13.8";
            case Icon.Smudge: return "M20 6 C13 3 5 7.5 5 12.5 A5 5 0 0 0 15 12.5 C15 9.8 12.2 8.6 10.5 10.3 M4 20.5 H20";
            case Icon.Dodge: return "M12 3.5 A5 5 0 1 0 12 13.5 A5 5 0 1 0 12 3.5 Z M12 13.5 V20.5 M9 20.5 H15";
            case Icon.Burn: return "M13.5 2.5 C13.5 7 10 8.5 8.5 11.5 C7.8 10.8 7.4 9.6 7.4 8.4 C5.8 10.2 4.8 12.6 4.8 14.8 A7.2 7.2 0 0 0 19.2 14.8 C19.2 9.8 16 6 13.5 2.5 Z";
            case Icon.Sponge: return "M4 9 A8 5.5 0 0 1 20 9 V17 A2.5 2.5 0 0 1 17.5 19.5 H6.5 A2.5 2.5 0 0 1 4 17 Z M8 8.5 h0.01 M13 7.5 h0.01 M17 10 h0.01 M9.5 12.5 h0.01 M15 13 h0.01";
            case Icon.BlurTool: return "M12 3 C12 3 5.5 10.4 5.5 14.5 A6.5 6.5 0 0 0 18.5 14.5 C18.5 10.4 12 3 12 3 Z";
            case Icon.SharpenTool: return "M12 2.5 L20.5 20.5 H3.5 Z M12 2.5 V20.5";
            case Icon.Eyedropper: return "M18.6 2.8 A2.6 2.6 0 0 1 21.2 5.4 L17.4 9.2 L14.8 6.6 Z M15.6 7.4 L5.8 17.2 L3.5 20.5 L6.8 18.2 L16.6 8.4 M13.4 8 L16 10.6";
            case Icon.Hand: return "M17 11 V6.5 A1.8 1.8 0 0 0 13.4 6.5 M13.4 10 V4.5 A1.8 1.8 0 0 0 9.8 4.5 V6.5 M9.8 10.5 V6.5 A1.8 1.8 0 0 0 6.2 6.5 V14 M6.2 14 A7.3 7.3 0 0 0 13.5 21.3 A7.3 7.3 0 0 0 20.8 14 V11 A1.8 1.8 0 0 0 17.2 11";
            case Icon.MagicWand: return "M3.5 20.5 L13 11 M10.8 8.8 L15.2 13.2 M17.5 2.5 V6 M15.75 4.25 H19.25 M20 10.5 V13.5 M18.5 12 H21.5 M7 2.5 V5 M5.75 3.75 H8.25";
            case Icon.Lasso: return "M12 3.5 A8 4.5 0 1 0 12 12.5 A8 4.5 0 1 0 12 3.5 Z M6.5 11.5 C5 14 6 17 8 18 M8 18 A1.8 1.8 0 1 0 8 21.6 A1.8 1.8 0 1 0 8 18 Z";
            case Icon.LassoPolygon: return "M3.5 17 L6.5 8 L13 4.5 L20 8.5 L18 16 L11.5 19.5 M3.5 17 h0.01 M6.5 8 h0.01 M13 4.5 h0.01 M20 8.5 h0.01 M18 16 h0.01 M11.5 19.5 h0.01";
            // MarqueeRect draws the rectangle from 3.5,4.5 to 20.5,19.5 as separate corner and
            // mid-edge segments with gaps between them. SelectAll, SelectNone and SelectInvert
            // begin with this exact string and add an inner square, a cross or corner diagonals.
            case Icon.MarqueeRect: return "M3.5 6.5 V4.5 H5.5 M9.5 4.5 H14.5 M18.5 4.5 H20.5 V6.5 M20.5 10.5 V13.5 M20.5 17.5 V19.5 H18.5 M14.5 19.5 H9.5 M5.5 19.5 H3.5 V17.5 M3.5 13.5 V10.5";
            // Four eighth-circle arcs of radius 8 centred on 12,12. Each starts at the top, right,
            // bottom or left point and stops 45 degrees further on, leaving equal gaps; 12,4 to
            // 17.7,6.3 is the first.
            case Icon.MarqueeEllipse: return "M12 4 A8 8 0 0 1 17.7 6.3 M20 12 A8 8 0 0 1 17.7 17.7 M12 20 A8 8 0 0 1 6.3 17.7 M4 12 A8 8 0 0 1 6.3 6.3";
            case Icon.Measure: return "M3 15.5 L15.5 3 L21 8.5 L8.5 21 Z M6.5 12 L9 14.5 M9.5 9 L12 11.5 M12.5 6 L15 8.5";
            case Icon.SelectAll: return "M3.5 6.5 V4.5 H5.5 M9.5 4.5 H14.5 M18.5 4.5 H20.5 V6.5 M20.5 10.5 V13.5 M20.5 17.5 V19.5 H18.5 M14.5 19.5 H9.5 M5.5 19.5 H3.5 V17.5 M3.5 13.5 V10.5 M8 8 H16 V16 H8 Z";
            case Icon.SelectNone: return "M3.5 6.5 V4.5 H5.5 M9.5 4.5 H14.5 M18.5 4.5 H20.5 V6.5 M20.5 10.5 V13.5 M20.5 17.5 V19.5 H18.5 M14.5 19.5 H9.5 M5.5 19.5 H3.5 V17.5 M3.5 13.5 V10.5 M8.5 8.5 L15.5 15.5 M15.5 8.5 L8.5 15.5";
            case Icon.SelectInvert: return "M3.5 6.5 V4.5 H5.5 M9.5 4.5 H14.5 M18.5 4.5 H20.5 V6.5 M20.5 10.5 V13.5 M20.5 17.5 V19.5 H18.5 M14.5 19.5 H9.5 M5.5 19.5 H3.5 V17.5 M3.5 13.5 V10.5 M8 8 H16 V16 H8 Z M4.6 9.5 L9.5 4.6 M14.5 4.6 L19.4 9.5 M4.6 14.5 L9.5 19.4 M14.5 19.4 L19.4 14.5";
            case Icon.SelectGrow: return "M8 8 H16 V16 H8 Z M12 7 V3 M10.5 4.5 L12 3 L13.5 4.5 M12 17 V21 M10.5 19.5 L12 21 L13.5 19.5 M7 12 H3 M4.5 10.5 L3 12 L4.5 13.5 M17 12 H21 M19.5 10.5 L21 12 L19.5 13.5";
            case Icon.SelectShrink: return "M8 8 H16 V16 H8 Z M12 3 V7 M10.5 5.5 L12 7 L13.5 5.5 M12 21 V17 M10.5 18.5 L12 17 L13.5 18.5 M3 12 H7 M5.5 10.5 L7 12 L5.5 13.5 M21 12 H17 M18.5 10.5 L17 12 L18.5 13.5";
            // Feather is two nested rounded rectangles whose corners are quarter arcs of radius 4
            // and 3.
            case Icon.Feather: return "M4 8 A4 4 0 0 1 8 4 H16 A4 4 0 0 1 20 8 V16 A4 4 0 0 1 16 20 H8 A4 4 0 0 1 4 16 Z M7 11 A3 3 0 0 1 10 8 H14 A3 3 0 0 1 17 11 V13 A3 3 0 0 1 14 16 H10 A3 3 0 0 1 7 13 Z";
            case Icon.QuickMask: return "M3.5 5 H20.5 V19 H3.5 Z M12 8 A4 4 0 1 0 12 16 A4 4 0 1 0 12 8 Z M3.5 8.5 L7 5 M3.5 13 L8.2 8.3 M3.5 17.5 L6.3 14.7 M8.5 19 L11 16.5";

            // LayerAdd and LayerDelete share the top diamond and a partial second layer. That
            // layer stops at 16,13.9, leaving room for the plus or cross at the lower right.
            case Icon.LayerAdd: return "M12 2.5 L20.5 7 L12 11.5 L3.5 7 Z M3.5 11.5 L12 16 L16 13.9 M18.5 15 V21 M15.5 18 H21.5";
            case Icon.LayerDelete: return "M12 2.5 L20.5 7 L12 11.5 L3.5 7 Z M3.5 11.5 L12 16 L16 13.9 M16.4 15.9 L21.1 20.6 M21.1 15.9 L16.4 20.6";
            case Icon.LayerDuplicate: return "M13.5 3.5 H20.5 V10.5 M10.5 6.5 H17.5 V13.5 M3.5 9.5 H14.5 V20.5 H3.5 Z";
            case Icon.LayerGroup: return "M3 6 A1.5 1.5 0 0 1 4.5 4.5 H9 L11 7 H19.5 A1.5 1.5 0 0 1 21 8.5 V18 A1.5 1.5 0 0 1 19.5 19.5 H4.5 A1.5 1.5 0 0 1 3 18 Z M8 11.5 L12 13.5 L16 11.5 M8 15 L12 17 L16 15";
            case Icon.LayerMergeDown: return "M5 3.5 H19 V9 H5 Z M5 15 H19 V20.5 H5 Z M12 9.5 V14.5 M9.5 12 L12 14.5 L14.5 12";
            case Icon.LayerFlatten: return "M12 2.5 L19.5 6.5 L12 10.5 L4.5 6.5 Z M12 12 V16 M9.5 13.5 L12 16 L14.5 13.5 M3.5 18.5 H20.5 V21 H3.5 Z";
            case Icon.LayerMask: return "M2.5 5.5 H11 V18.5 H2.5 Z M13 5.5 H21.5 V18.5 H13 Z M17.25 9 A3 3 0 1 0 17.25 15 A3 3 0 1 0 17.25 9 Z M4.5 16.5 L7 13.5 L9 15.5";
            case Icon.AdjustmentLayer: return "M3.5 4.5 H20.5 V19.5 H3.5 Z M12 7.5 A4.5 4.5 0 1 0 12 16.5 A4.5 4.5 0 1 0 12 7.5 Z M12 7.5 V16.5 M14 8.2 V15.8 M15.8 9.8 V14.2";
            case Icon.Transparency: return "M3.5 3.5 H20.5 V20.5 H3.5 Z M3.5 12 H12 V3.5 M12 20.5 V12 H20.5";

            // ImageSize pairs a picture frame with two dimension lines, each capped by small
            // chevrons at both ends.
            case Icon.ImageSize: return "M3.5 3 H17 V16.5 H3.5 Z M6.5 12.5 L9.5 9 L12.5 12.5 M3.5 20 H14 M5 18.5 L3.5 20 L5 21.5 M12.5 18.5 L14 20 L12.5 21.5 M20 3 V16.5 M18.5 4.5 L20 3 L21.5 4.5 M18.5 15 L20 16.5 L21.5 15";
            case Icon.CanvasSize: return "M3.5 3.5 H20.5 V20.5 H3.5 Z M8.5 8.5 H15.5 V15.5 H8.5 Z M7.5 7.5 L4.5 4.5 M4.5 7 V4.5 H7 M16.5 7.5 L19.5 4.5 M17 4.5 H19.5 V7 M7.5 16.5 L4.5 19.5 M4.5 17 V19.5 H7 M16.5 16.5 L19.5 19.5 M17 19.5 H19.5 V17";
            case Icon.Straighten: return "M2.5 18.5 H21.5 M4 20.5 L20 5.5 M8.6 18.5 A6 6 0 0 0 6.7 14.2";
            case Icon.TrimEdges: return "M7.5 7.5 H16.5 V16.5 H7.5 Z M3.5 5.5 V3.5 H5.5 M18.5 3.5 H20.5 V5.5 M20.5 18.5 V20.5 H18.5 M5.5 20.5 H3.5 V18.5 M10.5 3.5 H13.5 M10.5 20.5 H13.5 M3.5 10.5 V13.5 M20.5 10.5 V13.5";
            case Icon.Transform: return "M6 6 H18 V18 H6 Z M4 4 H8 V8 H4 Z M16 4 H20 V8 H16 Z M4 16 H8 V20 H4 Z M16 16 H20 V20 H16 Z";
            case Icon.Perspective: return "M3 20 L8 4 H16 L21 20 Z M6.2 9.5 H17.8 M4.6 14.5 H19.4 M12 4 V20";
            // Histogram is one open stepped path built only from H and V moves, starting at the
            // baseline corner 3.5,20.5.
            case Icon.Histogram: return "M3.5 20.5 H20.5 M3.5 20.5 V16 H6 V12 H8.5 V6.5 H11 V4 H13.5 V8 H16 V13.5 H18.5 V18 H20.5";
            case Icon.Curves: return "M3.5 3.5 H20.5 V20.5 H3.5 Z M3.5 20.5 C9 20.5 8.5 12.5 12 12 C15.5 11.5 15 3.5 20.5 3.5 M8 17.5 h0.01 M16 6.5 h0.01";
            case Icon.Levels: return "M3.5 15 V11 H6 V7 H8.5 V4.5 H11 V6 H13.5 V9.5 H16 V12.5 H18.5 V15 M3.5 15 H20.5 M5 17 L7 21 H3 Z M12 17 L14 21 H10 Z M19 17 L21 21 H17 Z";
            case Icon.Brightness: return "M12 6.5 A5.5 5.5 0 1 0 12 17.5 A5.5 5.5 0 1 0 12 6.5 Z M12 6.5 V17.5 M14 7.2 V16.8 M16 8.8 V15.2 M17.6 11.5 V12.5 M12 2.5 V4.5 M12 19.5 V21.5 M2.5 12 H4.5 M19.5 12 H21.5";
            // Contrast fills one half of the circle with vertical lines whose lengths follow the
            // circle's edge, from the full diameter at x = 12 down to 3 units at x = 19.
            case Icon.Contrast: return "M12 3 A9 9 0 1 0 12 21 A9 9 0 1 0 12 3 Z M12 3 V21 M14.5 4.6 V19.4 M17 7 V17 M19 10.5 V13.5";
            case Icon.Saturation: return "M12 2.5 C12 2.5 5 10.2 5 14.6 A7 7 0 0 0 19 14.6 C19 10.2 12 2.5 12 2.5 Z M12 6 V20.5 M14.5 10 V19.5 M16.8 13.5 V17.5";
            case Icon.Temperature: return "M10 14.8 V5.5 A2 2 0 0 1 14 5.5 V14.8 A4 4 0 1 1 10 14.8 Z M12 9 V16.5 M15 7 H17.5 M15 10 H17.5";
            case Icon.Exposure: return "M3.5 3.5 H20.5 V20.5 H3.5 Z M3.5 20.5 L20.5 3.5 M6 8 H11 M8.5 5.5 V10.5 M13.5 16 H18.5";
            case Icon.Invert: return "M4 4 H20 V20 H4 Z M4 20 L20 4 M6.5 17.5 L17.5 6.5 M9 17.5 L17.5 9 M11.5 17.5 L17.5 11.5 M14 17.5 L17.5 14";
            case Icon.Threshold: return "M3.5 4 H20.5 V16 H3.5 Z M12 4 V16 M14 5.5 V14.5 M16 5.5 V14.5 M18 5.5 V14.5 M12 17.5 L13.8 20.5 H10.2 Z";
            case Icon.Posterize: return "M3.5 3.5 H20.5 V20.5 H3.5 Z M3.5 17.5 H8 V13.5 H12.5 V9.5 H17 V5.5 H20.5";
            case Icon.WhiteBalance: return "M12 5 A7.5 7.5 0 1 0 12 20 A7.5 7.5 0 1 0 12 5 Z M12 5 V20 M6.5 9 H9.5 M5.5 12 H9.5 M6.5 15 H9.5 M14.5 12 H18.5 M12 2 L13.8 4.5 H10.2 Z";
            case Icon.Vignette: return "M3.5 4.5 H20.5 V19.5 H3.5 Z M12 7 A7 5.5 0 1 0 12 18 A7 5.5 0 1 0 12 7 Z M4.5 6 L6.5 8 M19.5 6 L17.5 8 M4.5 18 L6.5 16 M19.5 18 L17.5 16";
            // NoiseGrain scatters eleven h0.01 dots inside the frame.
            case Icon.NoiseGrain: return "M3.5 4.5 H20.5 V19.5 H3.5 Z M7 7.5 h0.01 M11.5 6.5 h0.01 M16.5 8 h0.01 M6 12 h0.01 M9.5 10.5 h0.01 M13.5 11.5 h0.01 M18 12.5 h0.01 M7.5 16 h0.01 M11 15 h0.01 M15 16.5 h0.01 M18.5 16 h0.01";
            case Icon.Emboss: return "M3.5 3.5 H20.5 V20.5 H3.5 Z M8 8 H16 V16 H8 Z M3.5 3.5 L8 8 M20.5 3.5 L16 8 M3.5 20.5 L8 16 M20.5 20.5 L16 16";
            case Icon.Distort: return "M4 5 C8 3 10 7 14 5 C18 3 20 6.5 20 6.5 M4 12 C8 10 10 14 14 12 C18 10 20 13.5 20 13.5 M4 19 C8 17 10 21 14 19 C18 17 20 20.5 20 20.5";
            case Icon.Stylize: return "M12 2.5 L21.5 12 L12 21.5 L2.5 12 Z M12 6 L18 12 L12 18 L6 12 Z M12 9.5 L14.5 12 L12 14.5 L9.5 12 Z";
            case Icon.Sepia: return "M3 3.5 H17 V16.5 H3 Z M3 13 L7.5 8.5 L11 12 L13.5 9.5 L17 13 M7 6.5 h0.01 M19 12.5 C19 12.5 16.5 15.5 16.5 17.5 A2.5 2.5 0 0 0 21.5 17.5 C21.5 15.5 19 12.5 19 12.5 Z";
            case Icon.Dice: return "M7 4.5 H17 A2.5 2.5 0 0 1 19.5 7 V17 A2.5 2.5 0 0 1 17 19.5 H7 A2.5 2.5 0 0 1 4.5 17 V7 A2.5 2.5 0 0 1 7 4.5 Z M8.5 8.5 h0.01 M15.5 8.5 h0.01 M12 12 h0.01 M8.5 15.5 h0.01 M15.5 15.5 h0.01";
            // Reset is Refresh mirrored about x = 12, with the arc sweep flag flipped.
            case Icon.Reset: return "M4 12 A8 8 0 1 0 6.4 6.3 M4 4 V9 H9";
            case Icon.Preset: return "M3.5 6.5 H12.5 M3.5 12 H10 M3.5 17.5 H14 M15.5 3.5 H21.5 V13.5 L18.5 11 L15.5 13.5 Z";
            case Icon.BeforeAfter: return "M3.5 4.5 H20.5 V19.5 H3.5 Z M12 3 V21 M6 16.5 L9 13 L11 15 M13.5 16.5 L16 13 L18 15.5 M7 8.5 h0.01 M17 8.5 h0.01";
            case Icon.SwapColors: return "M3.5 11.5 H11.5 V19.5 H3.5 Z M9.5 7.5 H17.5 V15.5 H11.5 M15 3 H21 V9 M21 3 L16.5 7.5";
            case Icon.DefaultColors: return "M4.5 4.5 H12.5 V12.5 H4.5 Z M11.5 11.5 H19.5 V19.5 H11.5 Z";
            case Icon.Magnet: return "M6 3 H10 V13 A2 2 0 0 0 14 13 V3 H18 V13 A6 6 0 0 1 6 13 Z M6 7 H10 M14 7 H18";
            // Each guide line is drawn as 3-unit dashes with 2-unit gaps inside the frame.
            case Icon.Guides: return "M3.5 3.5 H20.5 V20.5 H3.5 Z M9 4 V7 M9 9 V12 M9 14 V17 M9 19 V20.5 M4 14 H7 M9 14 H12 M14 14 H17 M19 14 H20.5";
            case Icon.FitScreen: return "M3.5 4.5 H20.5 V19.5 H3.5 Z M7 8 L10 11 M10 8 H7 V11 M17 8 L14 11 M14 8 H17 V11 M7 16 L10 13 M7 13 V16 H10 M17 16 L14 13 M17 13 V16 H14";
            case Icon.ActualPixels: return "M3.5 4.5 H20.5 V19.5 H3.5 Z M7 10 L8.5 8.5 V15.5 M7 15.5 H10 M12 11 h0.01 M12 14 h0.01 M14.5 10 L16 8.5 V15.5 M14.5 15.5 H17.5";
            case Icon.Anchor: return "M4 4 H20 V20 H4 Z M9.3 4 V20 M14.7 4 V20 M4 9.3 H20 M4 14.7 H20 M10.6 10.6 H13.4 V13.4 H10.6 Z";
            case Icon.Scanner: return "M3.5 12.5 H20.5 M5.5 12.5 V6.5 A2 2 0 0 1 7.5 4.5 H16.5 A2 2 0 0 1 18.5 6.5 V12.5 M3.5 12.5 V17.5 A2 2 0 0 0 5.5 19.5 H18.5 A2 2 0 0 0 20.5 17.5 V12.5 M8 16 H16";
            case Icon.Batch: return "M3 8.5 H11 V20 H3 Z M5.5 6 H13.5 V17.5 M8 3.5 H16 V15 M14.5 19 H21 M18.8 16.8 L21 19 L18.8 21.2";
            case Icon.Record: return "M12 3.5 A8.5 8.5 0 1 0 12 20.5 A8.5 8.5 0 1 0 12 3.5 Z M12 8 A4 4 0 1 0 12 16 A4 4 0 1 0 12 8 Z";
            case Icon.Macro: return "M6 3.5 H14 L18 7.5 V20.5 H6 Z M14 3.5 V7.5 H18 M10 11.5 L15 14.5 L10 17.5 Z";
            // Three overlapping radius-5.5 circles centred on 12,9.5, 8,14.5 and 16,14.5.
            case Icon.Channels: return "M12 4 A5.5 5.5 0 1 0 12 15 A5.5 5.5 0 1 0 12 4 Z M8 9 A5.5 5.5 0 1 0 8 20 A5.5 5.5 0 1 0 8 9 Z M16 9 A5.5 5.5 0 1 0 16 20 A5.5 5.5 0 1 0 16 9 Z";

            // Icon.None and any value without a case land here, including values outside the
            // enum's named members. For values other than None, GetPath then returns null unless
            // Register has stored a path.
            default: return null;
        }
    }
}
