namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The text sizes of a theme, one per <see cref="TextScale"/>, the line spacing, and the
/// family lists each <see cref="FontRole"/> is matched against, in order of preference.
/// </summary>
public sealed record Typography
{
    public float Body { get; init; }
    public float Caption { get; init; }
    public float Subtitle { get; init; }
    public float Title { get; init; }
    public float Display { get; init; }
    public float Code { get; init; }
    /// <summary>Line height as a multiple of the font's own.</summary>
    public float LineSpacing { get; init; } = 1f;
    public string[] UiFamilies { get; init; } = [];
    public string[] MonospaceFamilies { get; init; } = [];
    public string[] SerifFamilies { get; init; } = [];

    public static Typography Default() => new()
    {
        Body = 13f,
        Caption = 11f,
        Subtitle = 16f,
        Title = 20f,
        Display = 32f,
        Code = 13f,
        LineSpacing = 1.25f,
        UiFamilies = ["Inter", "Segoe UI", "SF Pro Text", "Helvetica Neue", "Roboto", "Noto Sans", "DejaVu Sans", "Arial", "sans-serif"],
        MonospaceFamilies = ["Cascadia Mono", "JetBrains Mono", "Consolas", "SF Mono", "Menlo", "DejaVu Sans Mono", "Liberation Mono", "monospace"],
        SerifFamilies = ["Georgia", "Times New Roman", "Noto Serif", "DejaVu Serif", "Liberation Serif", "serif"],
    };

    /// <summary>The sizes multiplied by <paramref name="factor"/>; spacing and families unchanged.</summary>
    public Typography Scaled(float factor) => this with
    {
        Body = Body * factor,
        Caption = Caption * factor,
        Subtitle = Subtitle * factor,
        Title = Title * factor,
        Display = Display * factor,
        Code = Code * factor,
    };
}
