/*
 * Reads the optional parts of a font's GDEF table once, then answers per-glyph questions about
 * glyph class, mark attachment class and mark glyph set membership. Load records which subtables
 * are present. Each query returns a neutral answer (Unclassified, 0 or false) when its subtable is
 * missing, so shaping code can call it without checking first.
 */
namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>GDEF parsing: glyph classes, mark attachment classes, mark glyph sets.</summary>
public sealed class GdefTable
{
    readonly ClassDefTable _glyphClasses;
    /// <summary>
    /// Each ClassDefTable or reader field is paired with a flag set from a nonzero header offset.
    /// An absent subtable is stored as a default value, and the getters must not query it.
    /// </summary>
    readonly bool _hasGlyphClasses;
    readonly ClassDefTable _markAttachmentClasses;
    readonly bool _hasMarkAttachmentClasses;
    readonly OpenTypeReader _markGlyphSets;
    readonly bool _hasMarkGlyphSets;

    GdefTable(ClassDefTable glyphClasses, bool hasGlyphClasses,
        ClassDefTable markAttachmentClasses, bool hasMarkAttachmentClasses,
        OpenTypeReader markGlyphSets, bool hasMarkGlyphSets)
    {
        _glyphClasses = glyphClasses;
        _hasGlyphClasses = hasGlyphClasses;
        _markAttachmentClasses = markAttachmentClasses;
        _hasMarkAttachmentClasses = hasMarkAttachmentClasses;
        _markGlyphSets = markGlyphSets;
        _hasMarkGlyphSets = hasMarkGlyphSets;
    }

    /// <summary>Loads GDEF, returning <c>null</c> when the table is absent.</summary>
    public static GdefTable? Load(OpenTypeFontTables tables)
    {
        OpenTypeReader? reader = tables.GetTable("GDEF");
        if (reader is not { } r)
        {
            return null;
        }
        // Header offsets are 16-bit and relative to the start of GDEF: glyph class definitions at
        // byte 4 and mark attachment classes at byte 10. An offset of 0 means the subtable is
        // absent.
        int classDefOffset = r.ReadUInt16(4);
        int markAttachOffset = r.ReadUInt16(10);
        int markSetsOffset;
        // A header version of 0x00010002 or later carries the mark glyph sets offset at byte 12.
        // Earlier headers end before it, so the offset stays 0 and IsInMarkGlyphSet reports false
        // for every set.
        if (r.ReadUInt32(0) >= 0x00010002)
        {
            markSetsOffset = r.ReadUInt16(12);
        }
        else
        {
            markSetsOffset = 0;
        }
        ClassDefTable glyphClasses = classDefOffset != 0 ? new ClassDefTable(r.At(classDefOffset)) : default;
        ClassDefTable markClasses = markAttachOffset != 0 ? new ClassDefTable(r.At(markAttachOffset)) : default;
        OpenTypeReader markSets = markSetsOffset != 0 ? r.At(markSetsOffset) : default;
        return new GdefTable(glyphClasses, classDefOffset != 0,
            markClasses, markAttachOffset != 0,
            markSets, markSetsOffset != 0);
    }

    /// <summary>The GDEF glyph class.</summary>
    public GlyphClass GetGlyphClass(int glyphId)
    {
        // Without glyph class definitions every glyph reports Unclassified, so IsMark is false for
        // all of them.
        if (!_hasGlyphClasses)
        {
            return GlyphClass.Unclassified;
        }
        return (GlyphClass)_glyphClasses.GetClass(glyphId);
    }

    /// <summary>Whether the glyph is a mark per GDEF.</summary>
    public bool IsMark(int glyphId) => GetGlyphClass(glyphId) == GlyphClass.Mark;

    /// <summary>The mark attachment class (0 when undeclared).</summary>
    public int GetMarkAttachmentClass(int glyphId)
    {
        if (!_hasMarkAttachmentClasses)
        {
            return 0;
        }
        return _markAttachmentClasses.GetClass(glyphId);
    }

    /// <summary>Whether the glyph belongs to a mark glyph set (version 1.2+).</summary>
    public bool IsInMarkGlyphSet(int glyphId, int setIndex)
    {
        if (!_hasMarkGlyphSets)
        {
            return false;
        }
        // The mark glyph sets table keeps its set count at byte 2, followed by 32-bit coverage
        // offsets from byte 4, so set 2 reads its offset at 4 + 2 * 4 = 12. The unsigned
        // comparison also rejects a negative setIndex.
        int count = _markGlyphSets.ReadUInt16(2);
        if ((uint)setIndex >= (uint)count)
        {
            return false;
        }
        int coverageOffset = (int)_markGlyphSets.ReadUInt32(4 + setIndex * 4);
        if (coverageOffset == 0)
        {
            return false;
        }
        return new CoverageTable(_markGlyphSets.At(coverageOffset)).Covers(glyphId);
    }
}
