using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Shaders;

/// <summary>
/// A ramp whose stops all agree: the whole layer is one pixel value.
/// </summary>
internal sealed class SolidRampContext : ShaderContext
{
    private readonly ColorElement _color;

    internal SolidRampContext(ColorElement color)
    {
        _color = color;
    }

    /// <summary>
    /// Only a fully opaque colour lets callers skip blending.
    /// </summary>
    public override bool IsOpaque => _color.Alpha == 255;

    /// <summary>
    /// The colour does not depend on position, so x and y are ignored.
    /// </summary>
    public override void Shade(int x, int y, Span<ColorElement> output) => output.Fill(_color);
}
