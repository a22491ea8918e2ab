namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// Describes a box shadow in the same terms as CSS: vertical offset, blur, spread
/// and strength.
///
/// ALL magnitude values are in the editing coordinate space.
/// </summary>
public readonly record struct ShadowSpec : IEquatable<ShadowSpec>
{
    /// <summary>
    /// Blur radius in editing pixels.
    /// </summary>
    public float Blur { get; init; }

    /// <summary>
    /// Y offset of the shadow, in editing pixels.
    /// Scaled by <see cref="Scaled"/> like other magnitude values.
    /// </summary>
    public float OffsetY { get; init; }

    /// <summary>
    /// Edge deflation/inflation of the shadow, in editing pixels.
    /// </summary>
    public float Spread { get; init; }

    /// <summary>
    /// Opacity contribution in [0,1].
    /// </summary>
    public float Strength { get; init; }

    /// <summary>
    /// Parameter names match the property names so callers can use named arguments; the body must
    /// qualify with this. to assign the properties rather than the parameters.
    /// </summary>
    public ShadowSpec(float Blur, float OffsetY, float Spread, float Strength)
    {
        this.Blur = Blur;
        this.OffsetY = OffsetY;
        this.Spread = Spread;
        this.Strength = Strength;
    }

    /// <summary>True when the shadow contributes something observable.</summary>
    public bool IsVisible => Strength > 0.001f && (Blur > 0f || Spread > 0f || OffsetY != 0f);

    /// <summary>
    /// All-zero spec; IsVisible is false for it, and Scaled by any factor keeps it invisible
    /// because strength stays zero.
    /// </summary>
    public static readonly ShadowSpec None = new(0f, 0f, 0f, 0f);

    /// <summary>
    /// Proportionally scales a spec's magnitudes (offset, blur, spread);
    /// the strength is kept as it is.
    /// </summary>
    public ShadowSpec Scaled(float f) =>
        new(Blur * f, OffsetY * f, Spread * f, Strength);

    /// <summary>
    /// Out parameters follow constructor order (blur, offset, spread, strength), so positional
    /// deconstruction lines up with positional construction.
    /// </summary>
    public void Deconstruct(out float Blur, out float OffsetY, out float Spread, out float Strength)
    {
        Blur = this.Blur;
        OffsetY = this.OffsetY;
        Spread = this.Spread;
        Strength = this.Strength;
    }
}
