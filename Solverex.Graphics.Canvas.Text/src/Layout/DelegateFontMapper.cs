namespace Solverex.Graphics.Canvas.Text.Layout;

/// <summary>
/// An <see cref="IFontMapper"/> backed by a delegate.
/// </summary>
public sealed class DelegateFontMapper : IFontMapper
{
    private readonly Func<TextStyle, FontManager?, Font?> _map;

    public DelegateFontMapper(Func<TextStyle, FontManager?, Font?> map)
    {
        _map = map ?? throw new ArgumentNullException(nameof(map));
    }

    /// <summary>
    /// Forwards both arguments unchanged; the delegate decides what a null manager or no match
    /// means.
    /// </summary>
    public Font? MapFont(TextStyle style, FontManager? manager) => _map(style, manager);
}
