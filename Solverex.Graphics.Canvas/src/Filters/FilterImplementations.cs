using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Rasterization;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Filters;

/// <summary>Composites a constant color with the source through a separable blend mode.</summary>
public sealed class BlendModeColorFilter : ColorFilter
{
    private readonly ColorElement _color;
    private readonly BlendMode _mode;

    /// <summary>Creates a filter applying <paramref name="mode"/> as color composed over source.</summary>
    public BlendModeColorFilter(ColorElement color, BlendMode mode)
    {
        _color = color;
        _mode = mode;
    }

    /// <inheritdoc />
    public override ColorElement Filter(ColorElement color) =>
        PixelMath.Unpremultiply(Blender.Blend(
            _mode, PixelMath.Premultiply(_color), PixelMath.Premultiply(color)));
}

/// <summary>Applies the <c>multiply</c> then <c>add</c> lighting conventions.</summary>
public sealed class LightingColorFilter : ColorFilter
{
    private readonly ColorElement _multiply;
    private readonly ColorElement _add;

    /// <summary>Creates a lighting filter from RGB multiply and add constants.</summary>
    public LightingColorFilter(ColorElement multiply, ColorElement add)
    {
        _multiply = multiply;
        _add = add;
    }

    /// <inheritdoc />
    public override ColorElement Filter(ColorElement color)
    {
        // Each channel is scaled by the multiply byte as a fraction of 255, then the add byte is
        // summed and capped at 255, so the byte cast never wraps. Alpha passes through unchanged.
        return new ColorElement(
            (byte)Math.Min(255, PixelMath.MultiplyAlpha(color.Red, _multiply.Red) + _add.Red),
            (byte)Math.Min(255, PixelMath.MultiplyAlpha(color.Green, _multiply.Green) + _add.Green),
            (byte)Math.Min(255, PixelMath.MultiplyAlpha(color.Blue, _multiply.Blue) + _add.Blue),
            color.Alpha);
    }
}

/// <summary>
/// Maps each channel through a 256-entry table; a null table leaves that channel untouched.
/// </summary>
public sealed class TableColorFilter : ColorFilter
{
    private readonly byte[] _alpha;
    private readonly byte[] _red;
    private readonly byte[] _green;
    private readonly byte[] _blue;

    /// <summary>Creates a filter from four independent 256-entry channel tables.</summary>
    public TableColorFilter(byte[]? alpha, byte[]? red, byte[]? green, byte[]? blue)
    {
        // Tables are checked before any is stored, so a bad table leaves no partly built filter.
        ValidateTable(alpha, nameof(alpha));
        ValidateTable(red, nameof(red));
        ValidateTable(green, nameof(green));
        ValidateTable(blue, nameof(blue));
        _alpha = alpha!;
        _red = red!;
        _green = green!;
        _blue = blue!;
    }

    /// <inheritdoc />
    public override ColorElement Filter(ColorElement color)
    {
        // A null table is stored as given, and this per-channel null check is what leaves that
        // channel untouched.
        return new ColorElement(
            _red is null ? color.Red : _red[color.Red],
            _green is null ? color.Green : _green[color.Green],
            _blue is null ? color.Blue : _blue[color.Blue],
            _alpha is null ? color.Alpha : _alpha[color.Alpha]);
    }

    internal static void ValidateTable(byte[]? table, string name)
    {
        // Null is allowed here, and 256 entries make every byte value a valid index.
        if (table is not null && table.Length != 256)
        {
            throw new ArgumentException("A channel table has exactly 256 entries.", name);
        }
    }
}

/// <summary>Replaces color with luminance in the alpha channel and clears the color.</summary>
public sealed class LuminanceToAlphaColorFilter : ColorFilter
{
    /// <inheritdoc />
    public override ColorElement Filter(ColorElement color)
    {
        // Rec. 709 luma weights give a luminance in 0..1, which is then scaled by alpha.
        float luminance = (0.2126f * color.Red + 0.7152f * color.Green + 0.0722f * color.Blue) / 255f;
        return new ColorElement(0, 0, 0, PixelMath.ToByte(luminance * (color.Alpha / 255f)));
    }
}

/// <summary>Applies two color filters in order.</summary>
public sealed class ComposeColorFilter : ColorFilter
{
    private readonly ColorFilter _outer;
    private readonly ColorFilter _inner;

    /// <summary>
    /// Creates a filter equal to applying <paramref name="inner"/> first and then
    /// <paramref name="outer"/>.
    /// </summary>
    public ComposeColorFilter(ColorFilter outer, ColorFilter inner)
    {
        _outer = outer ?? throw new ArgumentNullException(nameof(outer));
        _inner = inner ?? throw new ArgumentNullException(nameof(inner));
    }

    /// <inheritdoc />
    public override ColorElement Filter(ColorElement color) => _outer.Filter(_inner.Filter(color));
}
