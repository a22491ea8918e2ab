/*
 * Holds one theme's colours as named roles on an immutable record and builds four preset themes
 * from it. Each factory creates a fresh instance that sets every role; a role left out of an
 * object initializer keeps its type's default value. Widgets read roles from the palette handed to
 * them at draw time, as RadioButton and TabView do through painter.Colors. Series maps any
 * integer, negative ones included, onto SeriesColors by a wrapped remainder, and falls back to
 * Primary when the array is empty.
 */
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The colour roles of a theme. Controls ask for a role (Surface, Primary, Border, ...) and
/// never for a raw colour, so a palette swap restyles everything.
/// </summary>
public sealed record Palette
{
    public ColorElement AppBackground { get; init; }
    /// <summary>
    /// Base colour of an unchecked RadioButton dot. Hover is laid over it, faded by HoverAmount
    /// plus 0.35 of PressAmount; for example, half hover with a full press fades Hover by 0.5 +
    /// 0.35 = 0.85.
    /// </summary>
    public ColorElement Surface { get; init; }
    public ColorElement SurfaceMuted { get; init; }
    public ColorElement SurfaceSunken { get; init; }
    public ColorElement SurfaceRaised { get; init; }

    /// <summary>
    /// Label colour of an enabled RadioButton and of the selected TabView title. Unselected titles
    /// take TextMuted, and every disabled case takes DisabledText.
    /// </summary>
    public ColorElement Text { get; init; }
    public ColorElement TextMuted { get; init; }
    public ColorElement TextFaint { get; init; }
    public ColorElement TextSecondary { get; init; }
    public ColorElement TextInverse { get; init; }

    /// <summary>
    /// Fill of a checked, enabled RadioButton at rest. It is also the TabView underline while
    /// enabled, and what Series returns when SeriesColors is empty.
    /// </summary>
    public ColorElement Primary { get; init; }
    public ColorElement PrimaryHover { get; init; }
    /// <summary>
    /// A checked RadioButton moves from Primary toward this colour by PressAmount through
    /// Colors.Lerp. At PressAmount 0 it shows Primary alone, and at 1 this colour alone.
    /// </summary>
    public ColorElement PrimaryActive { get; init; }
    public ColorElement PrimarySoft { get; init; }
    /// <summary>Text and icons drawn on a Primary fill.</summary>
    public ColorElement OnPrimary { get; init; }
    public ColorElement Accent { get; init; }

    /// <summary>
    /// Ring of an unchecked RadioButton. While enabled it is blended toward BorderStrong by
    /// HoverAmount; while disabled it stays Border alone.
    /// </summary>
    public ColorElement Border { get; init; }
    public ColorElement BorderStrong { get; init; }
    /// <summary>
    /// TabView draws this as a hairline half a pixel above the bottom of its tab strip, before it
    /// draws the chosen tab's underline over it.
    /// </summary>
    public ColorElement Divider { get; init; }
    public ColorElement FocusRing { get; init; }

    /// <summary>Overlays laid over a surface while hovered or pressed (translucent).</summary>
    public ColorElement Hover { get; init; }
    /// <summary>
    /// RadioButton does not read this role for its press feedback; it strengthens the Hover overlay
    /// instead.
    /// </summary>
    public ColorElement Pressed { get; init; }
    public ColorElement Selection { get; init; }
    /// <summary>
    /// A disabled RadioButton fills its dot with this whether it is checked or not, so the check
    /// shows only through the DisabledText inner dot.
    /// </summary>
    public ColorElement Disabled { get; init; }
    /// <summary>
    /// Besides labels and titles, this also colours the TabView underline when the view is
    /// disabled.
    /// </summary>
    public ColorElement DisabledText { get; init; }

    public ColorElement Success { get; init; }
    public ColorElement SuccessSoft { get; init; }
    public ColorElement Warning { get; init; }
    public ColorElement WarningSoft { get; init; }
    public ColorElement Danger { get; init; }
    public ColorElement DangerSoft { get; init; }
    public ColorElement Info { get; init; }
    public ColorElement InfoSoft { get; init; }

    /// <summary>The key shadow under cards and popups, and the wider ambient one.</summary>
    public ColorElement Shadow { get; init; }
    public ColorElement ShadowAmbient { get; init; }
    /// <summary>The dimming laid behind a modal.</summary>
    public ColorElement Scrim { get; init; }

    /// <summary>The chart colours, in order; past the end the list repeats.</summary>
    public ColorElement[] SeriesColors { get; init; } = [];

    /// <summary>The colour of the chart series at <paramref name="index"/>.</summary>
    public ColorElement Series(int index) =>
        SeriesColors.Length == 0 ? Primary : SeriesColors[((index % SeriesColors.Length) + SeriesColors.Length) % SeriesColors.Length];

    /// <summary>
    /// Returns a new record on each call. A with expression copies references, so a variant derived
    /// from this palette shares its SeriesColors array unless that property is replaced too.
    /// </summary>
    public static Palette SkylightLight() => new()
    {
        AppBackground = Colors.Hex("#F3F5F9"),
        Surface = Colors.Hex("#FFFFFF"),
        SurfaceMuted = Colors.Hex("#F1F3F7"),
        SurfaceSunken = Colors.Hex("#E9ECF2"),
        SurfaceRaised = Colors.Hex("#FFFFFF"),
        Text = Colors.Hex("#1D2330"),
        TextMuted = Colors.Hex("#5B6475"),
        TextFaint = Colors.Hex("#8C94A3"),
        TextSecondary = Colors.Hex("#434B5C"),
        TextInverse = Colors.Hex("#FFFFFF"),
        Primary = Colors.Hex("#2F6FEB"),
        PrimaryHover = Colors.Hex("#255FD3"),
        PrimaryActive = Colors.Hex("#1D4FB5"),
        PrimarySoft = Colors.Hex("#E3ECFD"),
        OnPrimary = Colors.Hex("#FFFFFF"),
        Accent = Colors.Hex("#0E9F8E"),
        Border = Colors.Hex("#D5DAE3"),
        BorderStrong = Colors.Hex("#A9B1BF"),
        Divider = Colors.Hex("#E4E7EE"),
        FocusRing = Colors.Hex("#2F6FEB99"),
        Hover = Colors.Hex("#1D23300F"),
        Pressed = Colors.Hex("#1D23301F"),
        Selection = Colors.Hex("#2F6FEB40"),
        Disabled = Colors.Hex("#E6E9EF"),
        DisabledText = Colors.Hex("#A3AAB7"),
        Success = Colors.Hex("#1E8E4E"),
        SuccessSoft = Colors.Hex("#E2F4E9"),
        Warning = Colors.Hex("#B26A00"),
        WarningSoft = Colors.Hex("#FDF1DC"),
        Danger = Colors.Hex("#D13438"),
        DangerSoft = Colors.Hex("#FBE4E5"),
        Info = Colors.Hex("#0B72C2"),
        InfoSoft = Colors.Hex("#DFEFFB"),
        Shadow = Colors.Hex("#0B122040"),
        ShadowAmbient = Colors.Hex("#0B12201A"),
        Scrim = Colors.Hex("#0B122066"),
        SeriesColors = SkylightSeries(),
    };

    /// <summary>
    /// Sets the same roles as SkylightLight and takes its chart colours from the same
    /// SkylightSeries helper, so the two Skylight presets cycle through identical series.
    /// </summary>
    public static Palette SkylightDark() => new()
    {
        AppBackground = Colors.Hex("#12151C"),
        Surface = Colors.Hex("#1B1F28"),
        SurfaceMuted = Colors.Hex("#222733"),
        SurfaceSunken = Colors.Hex("#161A22"),
        SurfaceRaised = Colors.Hex("#252A36"),
        Text = Colors.Hex("#E8EBF2"),
        TextMuted = Colors.Hex("#A2AABB"),
        TextFaint = Colors.Hex("#6E7686"),
        TextSecondary = Colors.Hex("#C3C9D5"),
        TextInverse = Colors.Hex("#12151C"),
        Primary = Colors.Hex("#6B9BFF"),
        PrimaryHover = Colors.Hex("#82ABFF"),
        PrimaryActive = Colors.Hex("#99BBFF"),
        PrimarySoft = Colors.Hex("#23324F"),
        OnPrimary = Colors.Hex("#0C1424"),
        Accent = Colors.Hex("#3CCBB7"),
        Border = Colors.Hex("#343A48"),
        BorderStrong = Colors.Hex("#4E5667"),
        Divider = Colors.Hex("#2A303C"),
        FocusRing = Colors.Hex("#6B9BFFA0"),
        Hover = Colors.Hex("#FFFFFF12"),
        Pressed = Colors.Hex("#FFFFFF22"),
        Selection = Colors.Hex("#6B9BFF4D"),
        Disabled = Colors.Hex("#2A2F3A"),
        DisabledText = Colors.Hex("#5F6777"),
        Success = Colors.Hex("#4CC38A"),
        SuccessSoft = Colors.Hex("#1C3329"),
        Warning = Colors.Hex("#F0B35B"),
        WarningSoft = Colors.Hex("#3A2F1C"),
        Danger = Colors.Hex("#FF6B6E"),
        DangerSoft = Colors.Hex("#3D2225"),
        Info = Colors.Hex("#5AB2F5"),
        InfoSoft = Colors.Hex("#1B2E40"),
        Shadow = Colors.Hex("#00000080"),
        ShadowAmbient = Colors.Hex("#00000040"),
        Scrim = Colors.Hex("#00000099"),
        SeriesColors = SkylightSeries(),
    };

    /// <summary>
    /// Sets Shadow and ShadowAmbient to Colors.Transparent and lists six chart colours inline, so
    /// Series wraps every six: Series(6) returns the first entry and Series(-1) the last.
    /// </summary>
    public static Palette HighContrastLight() => new()
    {
        AppBackground = Colors.White,
        Surface = Colors.White,
        SurfaceMuted = Colors.White,
        SurfaceSunken = Colors.Hex("#F2F2F2"),
        SurfaceRaised = Colors.White,
        Text = Colors.Black,
        TextMuted = Colors.Black,
        TextFaint = Colors.Hex("#333333"),
        TextSecondary = Colors.Black,
        TextInverse = Colors.White,
        Primary = Colors.Hex("#0000C8"),
        PrimaryHover = Colors.Hex("#00009A"),
        PrimaryActive = Colors.Hex("#000070"),
        PrimarySoft = Colors.Hex("#D6D6FF"),
        OnPrimary = Colors.White,
        Accent = Colors.Hex("#6A00A8"),
        Border = Colors.Black,
        BorderStrong = Colors.Black,
        Divider = Colors.Black,
        FocusRing = Colors.Hex("#C80000"),
        Hover = Colors.Hex("#00000026"),
        Pressed = Colors.Hex("#00000040"),
        Selection = Colors.Hex("#0000C8"),
        Disabled = Colors.Hex("#E0E0E0"),
        DisabledText = Colors.Hex("#5A5A5A"),
        Success = Colors.Hex("#006400"),
        SuccessSoft = Colors.Hex("#D8F0D8"),
        Warning = Colors.Hex("#7A4A00"),
        WarningSoft = Colors.Hex("#FFF0C8"),
        Danger = Colors.Hex("#B00000"),
        DangerSoft = Colors.Hex("#FFD8D8"),
        Info = Colors.Hex("#00008B"),
        InfoSoft = Colors.Hex("#D8E4FF"),
        Shadow = Colors.Transparent,
        ShadowAmbient = Colors.Transparent,
        Scrim = Colors.Hex("#00000099"),
        SeriesColors = [Colors.Hex("#0000C8"), Colors.Hex("#B00000"), Colors.Hex("#006400"), Colors.Hex("#7A4A00"), Colors.Hex("#6A00A8"), Colors.Black],
    };

    /// <summary>
    /// Has the same shape as HighContrastLight, with transparent shadows and six inline series
    /// colours, so the same wrap applies and Series(7) gives the second entry.
    /// </summary>
    public static Palette HighContrastDark() => new()
    {
        AppBackground = Colors.Black,
        Surface = Colors.Black,
        SurfaceMuted = Colors.Black,
        SurfaceSunken = Colors.Hex("#0D0D0D"),
        SurfaceRaised = Colors.Black,
        Text = Colors.White,
        TextMuted = Colors.White,
        TextFaint = Colors.Hex("#D0D0D0"),
        TextSecondary = Colors.White,
        TextInverse = Colors.Black,
        Primary = Colors.Hex("#FFFF00"),
        PrimaryHover = Colors.Hex("#FFFF66"),
        PrimaryActive = Colors.Hex("#FFFF99"),
        PrimarySoft = Colors.Hex("#3A3A00"),
        OnPrimary = Colors.Black,
        Accent = Colors.Hex("#00FFFF"),
        Border = Colors.White,
        BorderStrong = Colors.White,
        Divider = Colors.White,
        FocusRing = Colors.Hex("#00FFFF"),
        Hover = Colors.Hex("#FFFFFF33"),
        Pressed = Colors.Hex("#FFFFFF4D"),
        Selection = Colors.Hex("#00FFFF"),
        Disabled = Colors.Hex("#1A1A1A"),
        DisabledText = Colors.Hex("#8F8F8F"),
        Success = Colors.Hex("#3FFF3F"),
        SuccessSoft = Colors.Hex("#003300"),
        Warning = Colors.Hex("#FFB000"),
        WarningSoft = Colors.Hex("#332300"),
        Danger = Colors.Hex("#FF5050"),
        DangerSoft = Colors.Hex("#330000"),
        Info = Colors.Hex("#66B3FF"),
        InfoSoft = Colors.Hex("#001A33"),
        Shadow = Colors.Transparent,
        ShadowAmbient = Colors.Transparent,
        Scrim = Colors.Hex("#000000B3"),
        SeriesColors = [Colors.Hex("#FFFF00"), Colors.Hex("#00FFFF"), Colors.Hex("#FF5050"), Colors.Hex("#3FFF3F"), Colors.Hex("#FF66FF"), Colors.White],
    };

    /// <summary>
    /// Builds a new eight-entry array on every call, so the two Skylight palettes never hold the
    /// same array. With eight entries, Series(10) computes 10 % 8 = 2, then (2 + 8) % 8 = 2.
    /// Series(-3) computes -3 % 8 = -3, then (-3 + 8) % 8 = 5, which is the sixth entry.
    /// </summary>
    private static ColorElement[] SkylightSeries() =>
    [
        Colors.Hex("#2F6FEB"), Colors.Hex("#0E9F8E"), Colors.Hex("#E8833A"), Colors.Hex("#C2417F"),
        Colors.Hex("#7D5BD6"), Colors.Hex("#5E9E2E"), Colors.Hex("#D1A11F"), Colors.Hex("#3C8FB8"),
    ];
}
