using System.Numerics;

namespace Solverex.Graphics.ShadowGUI.Maui;

/// <summary>
/// The view's size in view pixels, the display density and the render scale, and the framebuffer
/// they give: framebuffer pixels = view pixels × render scale; one layout unit is DisplayScale
/// framebuffer pixels. The default value is empty.
/// </summary>
public readonly record struct SurfaceGeometry(int ViewPixelWidth, int ViewPixelHeight, float Density, float RenderScale)
{
    public const float MinimumRenderScale = 0.25f;

    public static float ClampRenderScale(float scale) => float.IsNaN(scale) ? 1f : Math.Clamp(scale, MinimumRenderScale, 1f);

    public bool IsEmpty => ViewPixelWidth <= 0 || ViewPixelHeight <= 0;

    public int FramebufferWidth => IsEmpty ? 0 : Math.Max(1, (int)MathF.Round(ViewPixelWidth * RenderScale));

    public int FramebufferHeight => IsEmpty ? 0 : Math.Max(1, (int)MathF.Round(ViewPixelHeight * RenderScale));

    public float DisplayScale => Density * RenderScale;

    /// <summary>View pixels → framebuffer pixels, rounded to the grid.</summary>
    public Vector2 ToFramebuffer(double viewPixelX, double viewPixelY)
        => new(MathF.Round((float)(viewPixelX * RenderScale)), MathF.Round((float)(viewPixelY * RenderScale)));

    /// <summary>Insets in view pixels → framebuffer pixels.</summary>
    public Thickness ToFramebuffer(double left, double top, double right, double bottom)
        => new((float)Math.Round(left * RenderScale), (float)Math.Round(top * RenderScale), (float)Math.Round(right * RenderScale), (float)Math.Round(bottom * RenderScale));

    public override string ToString() => $"{ViewPixelWidth}×{ViewPixelHeight} view px at density {Density}, framebuffer {FramebufferWidth}×{FramebufferHeight}";
}
