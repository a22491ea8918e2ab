using System.Numerics;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.DvkView.Rendering;

/// <summary>
/// How graph space maps onto the device: scaled by <paramref name="Zoom"/>, then moved by
/// <paramref name="Pan"/>, so device = world × Zoom + Pan.
/// </summary>
/// <param name="Zoom">Device pixels per graph unit.</param>
/// <param name="Pan">Where the graph's origin lands on the device.</param>
public readonly record struct Viewport(float Zoom, Vector2 Pan)
{
    /// <summary>The device x of a graph x.</summary>
    public float X(float x) => x * Zoom + Pan.X;

    /// <summary>The device y of a graph y.</summary>
    public float Y(float y) => y * Zoom + Pan.Y;

    /// <summary>The device point of a graph point.</summary>
    public Vector2 ToDevice(Vector2 world) => world * Zoom + Pan;

    /// <summary>The device rectangle of a graph rectangle.</summary>
    public RectF ToDevice(RectF world) => RectF.FromLTRB(X(world.Left), Y(world.Top), X(world.Right), Y(world.Bottom));

    /// <summary>The graph rectangle a device rectangle shows.</summary>
    public RectF ToWorld(RectF device) => RectF.FromLTRB(
        (device.Left - Pan.X) / Zoom, (device.Top - Pan.Y) / Zoom,
        (device.Right - Pan.X) / Zoom, (device.Bottom - Pan.Y) / Zoom);
}
