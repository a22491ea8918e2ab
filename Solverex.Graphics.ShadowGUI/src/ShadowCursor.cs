using System;
using System.Collections.Generic;
using System.Linq;
using System.Numerics;
using Solverex.Graphics.Canvas;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Surfaces;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// One image of a cursor animation, with the time it stays up before the
/// next one replaces it.
/// </summary>
public readonly record struct CursorFrame(PixelImage Image, float Seconds)
{
    /// <summary>A frame shown for a twelfth of a second.</summary>
    public CursorFrame(PixelImage image) : this(image, 1f / 12f)
    {
    }
}

/// <summary>
/// A picture the pointer wears, still or animated.
///
/// Its hotspot is the point of the picture that sits under the pointer; place
/// it with <see cref="WithHotspot(global::System.Numerics.Vector2)"/>.
///
/// Build one at startup —
/// <see cref="Static(PixelImage, global::System.Numerics.Vector2, string)"/>,
/// <see cref="Animated(global::System.Collections.Generic.IEnumerable{CursorFrame}, global::System.Numerics.Vector2, bool, string)"/>
/// or a drawn one — and reuse it: cursors are compared by reference to know
/// when there is nothing new to present.
/// </summary>
public sealed class ShadowCursor
{
    private readonly CursorFrame[] _frames;
    private readonly float[] _ends;
    private readonly Action<DrawingCanvas, int, float>? _painter;
    private readonly int _authoredWidth;
    private readonly int _authoredHeight;
    private readonly Vector2 _authoredHotspot;
    /// <summary>
    /// Only one scaled copy is kept; asking for a second factor replaces the first.
    /// </summary>
    private ShadowCursor? _scaledCache;
    private float _scaledCacheFactor;
    /// <summary>One still per frame, for hosts and layers that present one.</summary>
    private ShadowCursor?[]? _stills;

    /// <summary>
    /// authoredWidth, authoredHeight and authoredHotspot stay in logical pixels at scale 1, so any
    /// later rescale starts from them rather than from an already resized surface.
    /// </summary>
    private ShadowCursor(string name, CursorFrame[] frames, Vector2 hotspot, bool loops,
        Action<DrawingCanvas, int, float>? painter, int authoredWidth, int authoredHeight,
        Vector2 authoredHotspot, float scale)
    {
        // Every frame lookup below assumes at least one frame, so an empty list is rejected here
        // too.
        if (frames.Length == 0)
            throw new ArgumentException("A cursor needs at least one frame.", nameof(frames));
        Name = name;
        _frames = frames;
        Loops = loops;
        _painter = painter;
        _authoredWidth = authoredWidth;
        _authoredHeight = authoredHeight;
        _authoredHotspot = authoredHotspot;
        Scale = scale;

        Width = frames[0].Image.Columns;
        Height = frames[0].Image.Rows;
        // Clamped into the image: a hotspot outside its own cursor has no meaning.
        Hotspot = new Vector2(Math.Clamp(hotspot.X, 0f, Width), Math.Clamp(hotspot.Y, 0f, Height));

        _ends = new float[frames.Length];
        float t = 0f;
        for (int i = 0; i < frames.Length; i++)
        {
            // Each frame lasts at least 1/240 s, so a zero or negative duration can never make
            // Duration zero and the modulo below divide by zero.
            t += MathF.Max(1f / 240, frames[i].Seconds);
            _ends[i] = t;
        }
        // Frame end times are cumulative: durations 0.1, 0.2 and 0.1 give ends 0.1, 0.3 and 0.4,
        // with Duration 0.4.
        Duration = t;
    }

    /// <summary>Where the pointer came from, for diagnostics; names no contract.</summary>
    public string Name { get; }

    /// <summary>The frames, in draw order.</summary>
    public IReadOnlyList<CursorFrame> Frames => _frames;

    /// <summary>The width of the current surface, in pixels.</summary>
    public int Width { get; }

    /// <summary>The current surface's height in pixels.</summary>
    public int Height { get; }

    /// <summary>
    /// The point of the picture placed under the pointer, in surface pixels.
    /// Zero is the top-left corner.
    /// </summary>
    public Vector2 Hotspot { get; }

    /// <summary>
    /// True when the last frame's duration is followed by the first frame
    /// again; false when the animation stops on its last frame.
    /// </summary>
    public bool Loops { get; }

    /// <summary>One pass of the animation, in seconds.</summary>
    public float Duration { get; }

    /// <summary>True when there is more than one frame to show.</summary>
    public bool IsAnimated => _frames.Length > 1;

    /// <summary>
    /// How many surface pixels one logical pixel covers: the scale this
    /// cursor was rasterised or resized at.
    /// </summary>
    public float Scale { get; }

    /// <summary>
    /// The part of the painted logical surface the cursor occupies with its
    /// hotspot at <paramref name="pointer"/>.
    /// </summary>
    public RectF BoundsAt(Vector2 pointer) => RectF.FromXYWH(
        pointer.X - Hotspot.X / Scale, pointer.Y - Hotspot.Y / Scale, Width / Scale, Height / Scale);

    /// <summary>Which frame is up <paramref name="seconds"/> into the animation.</summary>
    public int FrameIndexAt(double seconds)
    {
        if (_frames.Length == 1)
            return 0;
        float s = (float)seconds;
        if (s <= 0f)
            return 0;
        if (s >= Duration)
        {
            // A non-looping animation holds its last frame once its time has run out.
            if (!Loops)
                return _frames.Length - 1;
            // Looping wraps the time into one pass; 0.5 s into a 0.4 s loop falls at 0.1 s, which
            // is frame 1.
            s %= Duration;
        }
        for (int i = 0; i < _ends.Length; i++)
            if (s < _ends[i])
                return i;
        // Reached only when float rounding leaves s at or past the last end; the last frame is the
        // right answer then.
        return _frames.Length - 1;
    }

    /// <summary>The image that is up <paramref name="seconds"/> into the animation.</summary>
    public PixelImage ImageAt(double seconds) => _frames[FrameIndexAt(seconds)].Image;

    /// <summary>
    /// How long until the frame at <paramref name="seconds"/> is over and the
    /// next replaces it — <see cref="float.PositiveInfinity"/> when nothing
    /// will replace it.
    /// </summary>
    public float SecondsUntilNextFrame(double seconds)
    {
        if (_frames.Length == 1)
            return float.PositiveInfinity;
        float into = (float)seconds;
        // A finished non-looping animation has nothing more to show.
        if (into >= Duration && !Loops)
            return float.PositiveInfinity;
        if (into >= Duration)
            into %= Duration;
        // Negative time counts as the start, so the wait is the first frame's whole length.
        if (into < 0f)
            into = 0f;
        for (int i = 0; i < _ends.Length; i++)
            if (into < _ends[i])
                return MathF.Max(0f, _ends[i] - into);
        // Reached only through float rounding at the very end of a pass; the next frame is due at
        // once.
        return 0f;
    }

    /// <summary>
    /// A cursor that is one fixed picture, with its hotspot in pixels of the
    /// picture as given.
    /// </summary>
    public static ShadowCursor Static(PixelImage image, Vector2 hotspot, string name = "custom")
    {
        ArgumentNullException.ThrowIfNull(image);
        // A still's one-second duration is never used for timing, since a single frame always
        // returns index 0.
        return new ShadowCursor(name, new CursorFrame[] { new(image, 1f) }, hotspot,
            false, null, image.Columns, image.Rows, hotspot, 1f);
    }

    public static ShadowCursor Static(PixelImage image, float hotspotX, float hotspotY, string name = "custom")
        => Static(image, new Vector2(hotspotX, hotspotY), name);

    /// <summary>
    /// A cursor that animates through <paramref name="frames"/>.
    /// </summary>
    /// <param name="frames">One pass of the animation, in order. Every image must share the first one's size: a cursor has one hotspot, and the hotspot is placed with image pixels.</param>
    /// <param name="loops">True to play again from the start; false to stop on the last frame.</param>
    /// <exception cref="ArgumentException">No frames, or frames of different sizes.</exception>
    public static ShadowCursor Animated(IEnumerable<CursorFrame> frames, Vector2 hotspot,
        bool loops = true, string name = "custom")
    {
        ArgumentNullException.ThrowIfNull(frames);
        CursorFrame[] array = frames.ToArray();
        if (array.Length == 0)
            throw new ArgumentException("A cursor needs at least one frame.", nameof(frames));
        int width = array[0].Image.Columns;
        int height = array[0].Image.Rows;
        // Frames must match the first one's size, since Width, Height and the hotspot come from
        // frame 0 only.
        foreach (CursorFrame frame in array)
            if (frame.Image.Columns != width || frame.Image.Rows != height)
                throw new ArgumentException(
                    $"Every frame of a cursor must be the same size. The first is {width}×{height} and " +
                    $"another is {frame.Image.Columns}×{frame.Image.Rows}.", nameof(frames));
        return new ShadowCursor(name, array, hotspot, loops, null, width, height, hotspot, 1f);
    }

    /// <summary>
    /// A cursor drawn at runtime: rasterised once at one surface pixel per
    /// logical pixel, and again at the factor asked of <see cref="ForScale"/>.
    ///
    /// <para>
    /// <paramref name="paint"/> runs once per frame on a transparent canvas
    /// scaled so its geometry is in logical pixels, with the frame's index
    /// and its fraction of the animation.
    /// </para>
    ///
    /// <para>
    /// <paramref name="hotspot"/>, <paramref name="width"/> and
    /// <paramref name="height"/> are in logical pixels.
    /// </para>
    /// </summary>
    public static ShadowCursor Draw(int width, int height, Vector2 hotspot,
        Action<DrawingCanvas, int, float> paint, int frames = 1,
        float secondsPerFrame = 1f / 12f, bool loops = true, string name = "drawn")
    {
        ArgumentNullException.ThrowIfNull(paint);
        if (width <= 0 || height <= 0)
            throw new ArgumentOutOfRangeException(nameof(width), "A cursor needs a positive size.");
        if (frames <= 0)
            throw new ArgumentOutOfRangeException(nameof(frames), "A cursor needs at least one frame.");
        CursorFrame[] rasterised = Rasterise(width, height, paint, frames, secondsPerFrame, 1f);
        // A single drawn frame never loops, whatever was asked.
        return new ShadowCursor(name, rasterised, hotspot,
            loops && frames > 1, paint, width, height, hotspot, 1f);
    }

    /// <summary>A drawn cursor of one static frame.</summary>
    public static ShadowCursor Draw(int width, int height, Vector2 hotspot,
        Action<DrawingCanvas> paint, string name = "drawn")
    {
        ArgumentNullException.ThrowIfNull(paint);
        return Draw(width, height, hotspot,
            (canvas, _, _) => paint(canvas), 1, 1f / 12f, true, name);
    }

    /// <summary>
    /// Rasterises every frame of a drawn cursor at <paramref name="scale"/>,
    /// each from a fresh surface painted by <paramref name="paint"/> in
    /// logical coordinates scaled by the presentation factor.
    /// </summary>
    private static CursorFrame[] Rasterise(int width, int height,
        Action<DrawingCanvas, int, float> paint, int frames, float secondsPerFrame, float scale)
    {
        // At scale 1.5 a 20x20 cursor rasterises onto a 30x30 surface; very small scales still get
        // at least one pixel.
        int pixelWidth = Math.Max(1, (int)MathF.Round(width * scale));
        int pixelHeight = Math.Max(1, (int)MathF.Round(height * scale));
        var rasterised = new CursorFrame[frames];
        for (int i = 0; i < frames; i++)
        {
            using PixelSurface surface = PixelSurface.Create(pixelWidth, pixelHeight);
            DrawingCanvas canvas = surface.Canvas;
            canvas.Clear(new ColorElement(0, 0, 0, 0));
            // The canvas is only scaled when the factor really differs from 1, so the unscaled
            // raster is drawn without a transform.
            if (MathF.Abs(scale - 1f) > 1e-3f)
                canvas.Scale(scale, scale);
            // The fraction is i / frames, so with four frames the painter sees 0, 0.25, 0.5 and
            // 0.75; it never reaches 1.
            paint(canvas, i, frames == 1 ? 0f : (float)i / frames);
            surface.Flush();
            rasterised[i] = new CursorFrame(surface.Snapshot(), MathF.Max(1f / 240, secondsPerFrame));
        }
        return rasterised;
    }

    /// <summary>
    /// This cursor showing the frame at <paramref name="seconds"/> alone, as a
    /// single-frame cursor. The still is cached per frame, so hosts that compare
    /// cursors by reference see every frame's still as the same object.
    /// </summary>
    public ShadowCursor StillAt(double seconds)
    {
        if (_frames.Length == 1)
            return this;
        int frame = FrameIndexAt(seconds);
        _stills ??= new ShadowCursor[_frames.Length];
        // Filling the slot through a reference creates each frame's still once and returns that
        // same object every time after.
        ref ShadowCursor? still = ref _stills[frame];
        return still ?? (still = new ShadowCursor($"{Name}[{frame}]", new CursorFrame[] { _frames[frame] with { Seconds = 1f } },
            Hotspot, false, null, _authoredWidth, _authoredHeight, _authoredHotspot, Scale));
    }

    /// <summary>
    /// This cursor with its placement changed — same image, so a host's
    /// cache of the upload still applies.
    /// </summary>
    public ShadowCursor WithHotspot(Vector2 hotspot)
        => new(Name, _frames, hotspot, Loops, _painter, _authoredWidth, _authoredHeight,
            hotspot / MathF.Max(1e-3f, Scale), Scale);

    public ShadowCursor WithHotspot(float x, float y) => WithHotspot(new Vector2(x, y));

    /// <summary>
    /// This cursor's surface at presentation factor <paramref name="scale"/>
    /// — surface pixels per logical one: a drawn cursor is re-rasterised, an
    /// image cursor resized. The last result is cached.
    /// </summary>
    public ShadowCursor ForScale(float scale)
    {
        // Factors are limited to between 0.25 and 8, and anything within 0.01 of the current scale
        // reuses this cursor as is.
        scale = Math.Clamp(scale, 0.25f, 8f);
        if (MathF.Abs(scale - Scale) < 0.01f)
            return this;
        if (_scaledCache is not null && MathF.Abs(_scaledCacheFactor - scale) < 0.01f)
            return _scaledCache!;
        CursorFrame[] frames;
        if (_painter is not null)
            frames = Rasterise(_authoredWidth, _authoredHeight, _painter, _frames.Length,
                _frames[0].Seconds, scale);
        else
        {
            frames = new CursorFrame[_frames.Length];
            // Image cursors are resampled from the current frames up to the authored size times
            // the factor.
            int pixelWidth = Math.Max(1, (int)MathF.Round(_authoredWidth * scale));
            int pixelHeight = Math.Max(1, (int)MathF.Round(_authoredHeight * scale));
            for (int i = 0; i < _frames.Length; i++)
            {
                using PixelSurface surface = PixelSurface.Create(pixelWidth, pixelHeight);
                surface.Canvas.Clear(new ColorElement(0, 0, 0, 0));
                surface.Canvas.DrawImage(_frames[i].Image,
                    RectF.FromXYWH(0f, 0f, pixelWidth, pixelHeight));
                surface.Flush();
                frames[i] = new CursorFrame(surface.Snapshot(), _frames[i].Seconds);
            }
        }
        // The hotspot scales with the picture: an authored (4, 2) at factor 2 becomes (8, 4).
        var cursor = new ShadowCursor(Name, frames, _authoredHotspot * scale,
            Loops, _painter, _authoredWidth, _authoredHeight, _authoredHotspot, scale);
        _scaledCache = cursor;
        _scaledCacheFactor = scale;
        return cursor;
    }

    public override string ToString()
        => $"{Name} {Width}×{Height} at ({Hotspot.X:0.#}, {Hotspot.Y:0.#})"
            + (IsAnimated ? $", {_frames.Length} frames over {Duration:0.##}s" : string.Empty);
}
