using System.Numerics;
using Solverex.Graphics.Canvas.Text.Layout;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Text.Rendering;

/// <summary>
/// Options shared by the DrawString helpers and text layout drawing.
/// </summary>
public sealed class TextRenderOptions
{
    /// <summary>
    /// Optional per-glyph effect pipeline. Effects may offset, rotate, scale, or fade glyph nodes before
    /// normal glyph culling. Effect output is cache-compatible because glyph bitmaps stay unchanged.
    /// </summary>
    public IGlyphEffect? GlyphEffect { get; set; }

    /// <summary>
    /// Number of visible characters, or -1 when every character is visible.
    /// </summary>
    public int VisibleCharacters { get; set; } = -1;

    /// <summary>
    /// Fraction of the last character's advance used as a visible fade gradient.
    /// </summary>
    public float BoundaryFade { get; set; } = 1f;

    /// <summary>
    /// Draw host-provided text backgrounds.
    /// </summary>
    public bool DrawBackgrounds { get; set; } = true;

    /// <summary>
    /// Draw underlines and strikethroughs.
    /// </summary>
    public bool DrawDecorations { get; set; } = true;

    /// <summary>
    /// Draw ruby annotations.
    /// </summary>
    public bool DrawRuby { get; set; } = true;

    /// <summary>
    /// Use the shared glyph cache when drawing layout glyphs.
    /// </summary>
    public bool UseGlyphCache { get; set; } = true;

    /// <summary>
    /// Optional text selection. Selected glyphs use <see cref="SelectedTextColor"/> and selections draw
    /// <see cref="SelectionColor"/> behind glyphs. Selection highlight rectangles are recorded; replay does
    /// not require the original text host.
    /// </summary>
    public TextRange? Selection { get; set; }

    /// <summary>
    /// Color applied to glyphs inside <see cref="Selection"/> when set.
    /// </summary>
    public ColorElement? SelectedTextColor { get; set; }

    /// <summary>
    /// Color used for the text selection highlight rectangle (offline-replay compatible). Defaults to
    /// a soft editor-style highlight; override for host-specific selection styling.
    /// </summary>
    public ColorElement SelectionColor { get; set; } = new(120, 170, 235, 128);

    /// <summary>
    /// When set, every drawn text glyph atom — plain glyph bitmap, COLR color layer and SVG glyph — is
    /// rendered with this fully opaque color, ignoring the runs' own normal/selected colors while keeping
    /// the atoms' per-atom coverage (anti-aliasing, italic shear) intact. The draw method's
    /// <c>colorOverride</c> argument still wins over this option. This is how a single glyph outline (for
    /// example from <see cref="TruthRendererTextExtensions.GetGlyphOutline"/>) is rendered as one solid
    /// color in any font — COLRv0 color fonts layers and SVG fonts glyphs included — without
    /// pre-substituting the glyph index.
    /// </summary>
    public ColorElement? ForcedColor { get; set; }

    /// <summary>
    /// Alpha multiplier applied to the drawn text color.
    /// </summary>
    public byte Alpha { get; set; } = 255;

    /// <summary>
    /// Shared instance returned to every caller; mutating its properties changes the defaults for
    /// all users, so callers wanting different settings should clone it or create their own.
    /// </summary>
    public static TextRenderOptions Default { get; } = new();

    /// <summary>
    /// Shallow copy: value settings are copied, but the GlyphEffect instance and any
    /// reference-typed Selection or colour values stay shared with the source options object.
    /// </summary>
    public TextRenderOptions Clone() => (TextRenderOptions)MemberwiseClone();
}
