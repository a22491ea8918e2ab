/*
 * Holds the metadata of one face in an SFNT file or collection: names, style, units per em and
 * line, cap, x-height, strikeout and underline metrics. Every value is set once through init
 * accessors.
 */
namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>
/// Minimal SFNT/TrueType collection face metadata: names, style, UPEM and
/// line and decoration metrics.
/// </summary>
public sealed class SfntFaceInfo
{
    public int Offset { get; init; }
    public string FamilyName { get; init; } = string.Empty;
    public string SubfamilyName { get; init; } = string.Empty;
    public string FullName { get; init; } = string.Empty;
    public string PostScriptName { get; init; } = string.Empty;
    public FontStyle Style { get; init; } = FontStyle.Normal;
    /// <summary>
    /// This defaults to 1000 when the initialiser does not set it.
    /// </summary>
    public int UnitsPerEm { get; init; } = 1000;
    public int CapHeight { get; init; }
    public int XHeight { get; init; }
    public bool HasOutlines { get; init; }
    /// <summary>
    /// The int metrics default to zero, so the Has flags are what separate an absent value from a
    /// real zero.
    /// </summary>
    public bool HasOs2Metrics { get; init; }
    public bool UseTypographicMetrics { get; init; }
    public int TypographicAscender { get; init; }
    public int TypographicDescender { get; init; }
    public int TypographicLineGap { get; init; }
    public int WindowsAscent { get; init; }
    public int WindowsDescent { get; init; }
    public int StrikeoutPosition { get; init; }
    public int StrikeoutSize { get; init; }
    public bool HasUnderlineMetrics { get; init; }
    public int UnderlinePosition { get; init; }
    public int UnderlineThickness { get; init; }
}
