namespace Solverex.Graphics.Canvas;

/// <summary>
/// Selects which part of a blurred shape is kept.
/// </summary>
public enum BlurStyle
{
    /// <summary>Gaussian blur of the source.</summary>
    Normal,

    /// <summary>Blur kept only outside the shape.</summary>
    Outer,

    /// <summary>Blur kept only inside the shape.</summary>
    Inner,

    /// <summary>Like <see cref="Normal"/> but draws the original on top.</summary>
    Solid,
}
