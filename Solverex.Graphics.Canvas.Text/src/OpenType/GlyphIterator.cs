/*
 * Moves through the glyph buffer's indices for a lookup and steps over glyphs that the lookup's
 * flags exclude. IsSkipped decides each glyph from its class, the high byte of the flags and the
 * GDEF mark data. Next, Advance and Previous are built on it, and the two Collect methods gather
 * runs of matching indices in either direction.
 */
namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>Walks glyph-buffer indices skipping glyphs ignored by lookup flags.</summary>
public readonly struct GlyphIterator
{
    private readonly GlyphBuffer _buffer;
    private readonly LookupFlags _flags;
    private readonly GdefTable? _gdef;
    private readonly int _markFilteringSet;

    public GlyphIterator(GlyphBuffer buffer, LookupFlags flags, GdefTable? gdef, int markFilteringSet)
    {
        _buffer = buffer;
        _flags = flags;
        _gdef = gdef;
        _markFilteringSet = markFilteringSet;
    }

    public bool IsSkipped(int index)
    {
        // An index outside the buffer is never treated as skipped, so the Next and Previous loops
        // stop there.
        if ((uint)index >= (uint)_buffer.Count)
        {
            return false;
        }

        var glyphClass = _buffer[index].Class;

        if ((_flags & LookupFlags.IgnoreBaseGlyphs) != 0 && glyphClass == GlyphClass.Base)
        {
            return true;
        }

        if ((_flags & LookupFlags.IgnoreLigatures) != 0 && glyphClass == GlyphClass.Ligature)
        {
            return true;
        }

        if ((_flags & LookupFlags.IgnoreMarks) != 0 && glyphClass == GlyphClass.Mark)
        {
            return true;
        }

        if (glyphClass == GlyphClass.Mark)
        {
            // The high byte of the flags holds a mark attachment class. Zero turns this filter
            // off, and with no GDEF table no marks are filtered this way.
            var attachmentClass = ((ushort)_flags & 0xFF00) >> 8;
            if (attachmentClass != 0 && _gdef != null && _gdef.GetMarkAttachmentClass(_buffer[index].GlyphId) != attachmentClass)
            {
                return true;
            }

            // The mark filtering set applies only to marks, and only when GDEF is present.
            if ((_flags & LookupFlags.UseMarkFilteringSet) != 0 && _gdef != null &&
                !_gdef.IsInMarkGlyphSet(_buffer[index].GlyphId, _markFilteringSet))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>Next non-skipped index at or after <paramref name="index"/> (may be buffer count).</summary>
    public int Next(int index)
    {
        // Can return Count when every remaining glyph is skipped, so callers must check the result
        // against the buffer length.
        while (index < _buffer.Count && IsSkipped(index))
        {
            index++;
        }

        return index;
    }

    /// <summary>Next non-skipped index strictly after <paramref name="index"/>.</summary>
    public int Advance(int index) => Next(index + 1);

    /// <summary>Previous non-skipped index strictly before <paramref name="index"/> (-1 if none).</summary>
    public int Previous(int index)
    {
        index--;
        while (index >= 0 && IsSkipped(index))
        {
            index--;
        }

        return index;
    }

    /// <summary>Collects <paramref name="count"/> forward non-skipped indices after <paramref name="start"/>.</summary>
    public bool TryCollectForward(int start, int count, Span<int> indices)
    {
        // Collection begins strictly after start. For example, with start 2, count 2 and glyph 3
        // skipped, indices receives 4 and 5. The span must hold at least count items.
        int index = start;
        for (int i = 0; i < count; i++)
        {
            index = Advance(index);
            if (index >= _buffer.Count)
            {
                // Running off the end fails the whole match, but slots already written stay in
                // indices.
                return false;
            }

            indices[i] = index;
        }

        return true;
    }

    /// <summary>Collects <paramref name="count"/> backward non-skipped indices before <paramref name="start"/>.</summary>
    public bool TryCollectBackward(int start, int count, Span<int> indices)
    {
        int index = start;
        for (int i = 0; i < count; i++)
        {
            // Indices are stored nearest first, so indices[0] is the closest matching glyph before
            // start.
            index = Previous(index);
            if (index < 0)
            {
                return false;
            }

            indices[i] = index;
        }

        return true;
    }
}
