using Solverex.Multimedia.Image;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// An editor's report of its current caret / selection: which fonts, sizes,
/// character appearance and paragraph settings are active there. Every property is
/// <see langword="null"/> when that aspect isn't determinable, and the
/// record is plain data, so a control can keep a snapshot of it.
/// </summary>
public readonly record struct TextFormatState
{
    /// <summary>The effective font family, or null when unknown.</summary>
    public string? FontFamily { get; init; }
    /// <summary>The effective size in layout units, or null.</summary>
    public float? FontSize { get; init; }
    /// <summary>
    /// Null means mixed or unknown across the selection; false means known to be off.
    /// </summary>
    public bool? Bold { get; init; }
    public bool? Italic { get; init; }
    public bool? Underline { get; init; }
    public bool? Strikethrough { get; init; }
    public bool? Superscript { get; init; }
    public bool? Subscript { get; init; }
    /// <summary>The effective foreground color, or null when unknown.</summary>
    public ColorElement? Color { get; init; }
    /// <summary>The effective highlight (background) color, or null when unknown.</summary>
    public ColorElement? Highlight { get; init; }
    /// <summary>
    /// Null when the selection spans paragraphs whose alignment isn't determinable as one value.
    /// </summary>
    public ParagraphAlign? Alignment { get; init; }
    public TextListKind? List { get; init; }
    /// <summary>The text box anchor, or null.</summary>
    public TextBoxAnchor? Anchor { get; init; }
    /// <summary>Line spacing, or null.</summary>
    public float? LineSpacing { get; init; }
    /// <summary>Character spacing, or null.</summary>
    public float? CharacterSpacing { get; init; }
    /// <summary>
    /// The paragraph style name, or null when it isn't determinable.
    /// </summary>
    public string? ParagraphStyle { get; init; }

    /// <summary>Nothing known.</summary>
    public static TextFormatState Unknown => default;
}
