using System;
using System.Numerics;

using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Where — and at what scale — the logical surface is drawn inside the
/// window: the single mapping between the two coordinate spaces a windowed
/// host has (see <see cref="SurfaceScaleMode"/>).
/// </summary>
public readonly struct SurfaceScaling : IEquatable<SurfaceScaling>
{
    /// <summary>A mapping for <paramref name="logicalWidth"/> × <paramref name="logicalHeight"/> logical pixels inside a <paramref name="windowWidth"/> × <paramref name="windowHeight"/> window, placed according to <paramref name="mode"/>.</summary>
    public SurfaceScaling(int windowWidth, int windowHeight, int logicalWidth, int logicalHeight,
        SurfaceScaleMode mode)
    {
        // Window sizes are clamped to zero so a minimised window gives an empty destination rather
        // than a negative one.
        WindowWidth  = Math.Max(0, windowWidth);
        WindowHeight = Math.Max(0, windowHeight);
        // Logical sizes never drop below one, so every division by LogicalWidth or LogicalHeight
        // below has a nonzero divisor.
        LogicalWidth  = Math.Max(1, logicalWidth);
        LogicalHeight = Math.Max(1, logicalHeight);
        Mode = mode;
        Destination = Place(WindowWidth, WindowHeight, LogicalWidth, LogicalHeight, mode);
    }

    /// <summary>A mapping with no scaling at all: the framebuffer at its own size in the window's top-left corner.</summary>
    private SurfaceScaling(int windowWidth, int windowHeight, int framebufferWidth, int framebufferHeight)
    {
        WindowWidth  = Math.Max(0, windowWidth);
        WindowHeight = Math.Max(0, windowHeight);
        LogicalWidth  = Math.Max(1, framebufferWidth);
        LogicalHeight = Math.Max(1, framebufferHeight);
        Mode = SurfaceScaleMode.Fit;
        Destination = new RectI(0, 0, LogicalWidth, LogicalHeight);
    }

    /// <summary>
    /// The no-scaling mapping: the framebuffer drawn at its own size,
    /// in the window's top-left corner, one framebuffer pixel per window pixel.
    /// </summary>
    public static SurfaceScaling Unscaled(int windowWidth, int windowHeight,
        int framebufferWidth, int framebufferHeight)
    {
        return new SurfaceScaling(windowWidth, windowHeight, framebufferWidth, framebufferHeight);
    }

    public int WindowWidth { get; }
    public int WindowHeight { get; }
    public int LogicalWidth  { get; }
    public int LogicalHeight { get; }
    public SurfaceScaleMode Mode { get; }

    /// <summary>The window rectangle the surface is drawn into.</summary>
    public RectI Destination { get; }

    /// <summary>True when the surface is not drawn 1:1 — bars, or a stretch.</summary>
    public bool IsScaled => Destination.Width != LogicalWidth || Destination.Height != LogicalHeight;

    /// <summary>True when there are no bars: the surface covers the whole window.</summary>
    public bool CoversWindow => Destination.Left <= 0 && Destination.Top <= 0
        && Destination.Right >= WindowWidth && Destination.Bottom >= WindowHeight;

    /// <summary>Window units per logical unit, horizontally. Uniform in every mode except <c>Stretch</c>.</summary>
    public double ScaleX => (double)Destination.Width / LogicalWidth;

    /// <summary>Window units per logical unit, vertically.</summary>
    public double ScaleY => (double)Destination.Height / LogicalHeight;

    /// <summary>A window position in logical units. May lie outside <c>[0, Logical)</c> for a point over a bar or beyond a window edge.</summary>
    public Vector2 ToLogical(double windowX, double windowY)
    {
        // An empty destination, as for a zero-sized window, has no scale to invert; positions pass
        // through unchanged instead of dividing by zero.
        if (Destination.Width <= 0 || Destination.Height <= 0)
            return new Vector2((float)windowX, (float)windowY);
        return new Vector2(
            (float)((windowX - Destination.Left) * LogicalWidth / Destination.Width),
            (float)((windowY - Destination.Top) * LogicalHeight / Destination.Height));
    }

    /// <summary>
    /// <see cref="ToLogical"/> for a pointer position: taken at the centre of
    /// the window pixel the pointer is over when the surface is scaled, and
    /// unchanged when it is not.
    /// </summary>
    public Vector2 PointerToLogical(double windowX, double windowY)
    {
        if (!IsScaled)
            return ToLogical(windowX, windowY);
        // Adding half a pixel samples the pointer at its pixel's centre, so at scale 3 window
        // pixel 10 maps to logical (10.5 - Left) / 3 rather than its edge.
        return ToLogical(windowX + 0.5, windowY + 0.5);
    }

    /// <summary>A logical position in window units.</summary>
    public Vector2 ToWindow(double logicalX, double logicalY)
        => new((float)(Destination.Left + logicalX * Destination.Width / LogicalWidth),
               (float)(Destination.Top + logicalY * Destination.Height / LogicalHeight));

    /// <summary>
    /// A logical rectangle in window units, edges rounded.
    /// </summary>
    public RectI ToWindow(RectI logical)
    {
        int left = Round(Destination.Left + (double)logical.Left * Destination.Width / LogicalWidth);
        int top = Round(Destination.Top + (double)logical.Top * Destination.Height / LogicalHeight);
        int right = Round(Destination.Left + (double)logical.Right * Destination.Width / LogicalWidth);
        int bottom = Round(Destination.Top + (double)logical.Bottom * Destination.Height / LogicalHeight);
        // Rounding can make right fall below left for a degenerate input; taking the maximum keeps
        // width and height at least zero.
        return new RectI(left, top, Math.Max(left, right), Math.Max(top, bottom));
    }

    private static RectI Place(int windowWidth, int windowHeight, int logicalWidth, int logicalHeight,
        SurfaceScaleMode mode)
    {
        // A zero or negative window gets an empty rectangle, which ToLogical treats as the
        // no-scaling case.
        if (windowWidth <= 0 || windowHeight <= 0)
            return new RectI(0, 0, 0, 0);
        if (mode == SurfaceScaleMode.Stretch)
            return new RectI(0, 0, windowWidth, windowHeight);
        // The smaller of the two ratios is the largest uniform scale that fits both sides, e.g.
        // 1920x1080 over 320x240 gives min(6, 4.5) = 4.5.
        double factor = Math.Min((double)windowWidth / logicalWidth, (double)windowHeight / logicalHeight);
        int width, height;
        // Integer mode truncates the factor to a whole number, 4.5 becoming 4 for a 1280x960
        // destination; below 1 it falls through to plain fit, since truncation would give zero.
        if (mode == SurfaceScaleMode.Integer && factor >= 1)
        {
            width = logicalWidth * (int)factor;
            height = logicalHeight * (int)factor;
        }
        else if ((long)windowWidth * logicalHeight <= (long)windowHeight * logicalWidth)
        {
            // Fit to width: the width is the limiting side, so height follows it.
            width = windowWidth;
            // The clamp keeps at least one pixel and never exceeds the window, even when rounding
            // would push the height past it.
            height = Math.Clamp(Round((double)logicalHeight * windowWidth / logicalWidth), 1, windowHeight);
        }
        else
        {
            width = Math.Clamp(Round((double)logicalWidth * windowHeight / logicalHeight), 1, windowWidth);
            height = windowHeight;
        }
        // Integer division centres the surface; an odd leftover pixel goes to the right or bottom
        // bar.
        int left = (windowWidth - width) / 2;
        int top = (windowHeight - height) / 2;
        return new RectI(left, top, left + width, top + height);
    }

    private static int Round(double value) => (int)Math.Round(value, MidpointRounding.AwayFromZero);

    /// <summary>
    /// Mode is left out on purpose of the comparison: two mappings with the same rectangles map
    /// positions identically whatever mode produced them.
    /// </summary>
    public bool Equals(SurfaceScaling other)
        => WindowWidth == other.WindowWidth && WindowHeight == other.WindowHeight
           && LogicalWidth == other.LogicalWidth && LogicalHeight == other.LogicalHeight
           && Destination == other.Destination;

    public override bool Equals(object? obj) => obj is SurfaceScaling other && Equals(other);

    public override int GetHashCode()
        => HashCode.Combine(WindowWidth, WindowHeight, LogicalWidth, LogicalHeight,
            Destination.Left, Destination.Top, Destination.Right, Destination.Bottom);

    public static bool operator ==(SurfaceScaling a, SurfaceScaling b) => a.Equals(b);
    public static bool operator !=(SurfaceScaling a, SurfaceScaling b) => !a.Equals(b);

    public override string ToString()
        => $"logical {LogicalWidth}x{LogicalHeight} in window {WindowWidth}x{WindowHeight} -> {Destination}";
}
