using Solverex.Graphics.Canvas.Text.OpenType;

namespace Solverex.Graphics.Canvas.Text;

/// <summary>
/// Text-specific font metric source selection.
/// </summary>
public enum FontMetricsSource
{
    /// <summary>
    /// Choose the best available source.
    /// </summary>
    Automatic,

    /// <summary>OS/2 sTypo* metrics.</summary>
    Typographic,

    /// <summary>OS/2 usWin* metrics.</summary>
    WindowsCompatible,

    /// <summary>hhea metrics.</summary>
    HorizontalHeader,
}
