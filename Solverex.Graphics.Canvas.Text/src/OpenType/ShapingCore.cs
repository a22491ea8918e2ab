using System.Buffers.Binary;

namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>
/// Flags on GSUB/GPOS lookups.
/// </summary>
[Flags]
public enum LookupFlags : ushort
{
    None = 0,
    RightToLeft = 0x0001,
    IgnoreBaseGlyphs = 0x0002,
    IgnoreLigatures = 0x0004,
    IgnoreMarks = 0x0008,
    UseMarkFilteringSet = 0x0010,
    /// <summary>
    /// The high byte carries a mark attachment class rather than a single flag.
    /// </summary>
    MarkAttachmentTypeMask = 0xFF00,
}

/// <summary>
/// A single glyph's state in the shaping buffer.
/// Carries normalized glyph identity, cluster mapping, feature masks,
/// and positioning state.
/// </summary>
public struct ShapingGlyph
{
    public int GlyphId;
    public int Cluster;
    public uint FeatureMask;

    // Positioning state
    public float XAdvance;
    public float YAdvance;
    public float XOffset;
    public float YOffset;
    /// <summary>
    /// The field is 16-bit, so attachment chains are limited to the short range.
    /// </summary>
    public short AttachmentChain;

    // Lookup bookkeeping
    public byte LigatureComponentCount;
    public byte LigatureComponent;

    // Classification
    public GlyphClass Class;
    public bool IsInvisible;
    public bool IsCombiningMark;
}
