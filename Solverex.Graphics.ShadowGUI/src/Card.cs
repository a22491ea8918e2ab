using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// An opaque, elevated surface: filled, bordered, rounded, shadowed, padded. Nested
/// <see cref="Card"/>s should set <see cref="Flat"/> to keep a single elevation level
/// instead of stacking shadows.
/// </summary>
public class Card : Border
{
    public Card(Widget? child = null) : base(child)
    {
        // Defaults set through the base setters; callers can still change them after construction.
        CornerRadius = new CornerRadius(8);
        Padding = new Thickness(16);
        ClipContent = true;
    }

    /// <summary>When true, no shadow is painted unless one is set explicitly (use inside another card).</summary>
    public bool Flat { get; set; }

    /// <summary>
    /// A null Background or BorderColor falls back to the palette, so a card is never transparent
    /// or outline-free by default.
    /// </summary>
    protected override ColorElement? EffectiveBackground => Background ?? Palette.Surface;
    protected override ColorElement? EffectiveBorderColor => BorderColor ?? Palette.Border;
    /// <summary>
    /// An explicit shadow wins only when its strength is above zero; otherwise Flat picks none over
    /// the card default.
    /// </summary>
    protected override ShadowSpec EffectiveShadow =>
        Shadow.Strength > 0f ? Shadow : (Flat ? ShadowSpec.None : Metrics.ShadowCard);
}
