/*
 * Applies positioning lookups from the font's GPOS table to a glyph buffer, changing each glyph's
 * offsets and advances in place. Apply walks the buffer once, passing over glyphs the
 * GlyphIterator ignores under the lookup flags or that lack a required feature bit, and hands each
 * remaining position to ApplyAt. ApplyAt unwraps extension subtables and tries the lookup's
 * subtables in order until one applies. Chaining contextual subtables re-enter ApplyAt for their
 * nested lookups with a depth counter that stops past MaximumRecursion. Nothing here adds or
 * removes glyphs, so buffer positions stay valid throughout.
 */
using System;

namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>Positioning subtables: single, pair, cursive, mark-to-base/mark/ligature.</summary>
public sealed class GposTable : OpenTypeLayoutTable
{
    /// <summary>
    /// Deepest nesting ApplyAt accepts; a call with depth above 8 returns false, which ends chains
    /// of contextual lookups that keep referring to further lookups.
    /// </summary>
    const int MaximumRecursion = 8;

    GposTable(OpenTypeReader reader) : base(reader) { }

    /// <summary>Loads the table, returning <c>null</c> when absent or empty.</summary>
    public static new GposTable? Load(OpenTypeFontTables tables)
    {
        OpenTypeReader? reader = tables.GetTable("GPOS");
        if (reader is not { } r)
        {
            return null;
        }
        var gpos = new GposTable(r);
        // A GPOS table with no lookups is treated as absent, so callers can skip positioning
        // entirely.
        return gpos.LookupCount > 0 ? gpos : null;
    }

    /// <summary>Applies a positioning lookup to the whole buffer.</summary>
    public bool Apply(int lookupIndex, GlyphBuffer buffer, GdefTable? gdef, uint requiredMask)
    {
        // The iterator is built once from this lookup's flags and, when UseMarkFilteringSet is
        // set, from its mark filtering set. It decides which glyphs are ignored, both in this walk
        // and when subtables look for neighbouring glyphs.
        LookupFlags flags = GetLookupFlags(lookupIndex);
        int markSet = (flags & LookupFlags.UseMarkFilteringSet) != 0
            ? GetMarkFilteringSet(lookupIndex) : 0;
        var iterator = new GlyphIterator(buffer, flags, gdef, markSet);
        bool any = false;
        for (int i = 0; i < buffer.Count; i++)
        {
            if (iterator.IsSkipped(i))
            {
                continue;
            }
            // A requiredMask of 0 admits every glyph; otherwise the glyph needs at least one of
            // the mask's bits, e.g. mask 0x4 admits FeatureMask 0x6 but not 0x3.
            if (requiredMask != 0 && (buffer[i].FeatureMask & requiredMask) == 0)
            {
                continue;
            }
            // Each position is tried on its own, and the glyph count does not change, so
            // buffer.Count stays fixed during the walk.
            any |= ApplyAt(lookupIndex, buffer, gdef, in iterator, i, 0);
        }
        return any;
    }

    bool ApplyAt(int lookupIndex, GlyphBuffer buffer, GdefTable? gdef,
        in GlyphIterator iterator, int position, int depth)
    {
        if (depth > MaximumRecursion)
        {
            return false;
        }
        int lookupType = GetLookupType(lookupIndex);
        // Subtables are tried in order and the first one that applies ends the search, so later
        // subtables never see a glyph an earlier one already positioned.
        foreach (OpenTypeReader sub in GetSubTables(lookupIndex))
        {
            int t = lookupType;
            OpenTypeReader s = sub;
            // Type 9 is an extension wrapper: its real lookup type is at byte 2 and a 32-bit
            // offset to the real subtable at byte 4, so both are swapped in before dispatch.
            if (t == 9)
            {
                t = s.ReadUInt16(2);
                s = s.At((int)s.ReadUInt32(4));
            }
            bool applied = t switch
            {
                1 => ApplySingleAdjustment(s, buffer, position),
                2 => ApplyPairAdjustment(s, buffer, in iterator, position),
                3 => ApplyCursiveAttachment(s, buffer, in iterator, position,
                    (GetLookupFlags(lookupIndex) & LookupFlags.RightToLeft) != 0),
                4 => ApplyMarkToBase(s, buffer, in iterator, position),
                5 => ApplyMarkToLigature(s, buffer, in iterator, position),
                6 => ApplyMarkToMark(s, buffer, in iterator, position),
                8 => ApplyChainingContextual(s, buffer, gdef, in iterator, position, depth),
                _ => false,
            };
            if (applied)
            {
                return true;
            }
        }
        return false;
    }

    // --- Value records ------------------------------------------------------------

    static int ValueRecordSize(int format)
    {
        // Each set bit among the low eight format bits adds one 16-bit field, so format 0x0005
        // gives 4 bytes and 0x00FF gives 16.
        int size = 0;
        for (int bit = 0; bit < 8; bit++)
        {
            if ((format & (1 << bit)) != 0)
            {
                size += 2;
            }
        }
        return size;
    }

    static void ApplyValueRecord(OpenTypeReader reader, int offset, int format, ref ShapingGlyph glyph)
    {
        // Fields are stored in bit order and only the present ones take space, so the read offset
        // moves past each field the format includes. Values are added to what the glyph already
        // has, which lets several lookups add up.
        int o = offset;
        if ((format & 0x0001) != 0) { glyph.XOffset += reader.ReadInt16(o); o += 2; }
        if ((format & 0x0002) != 0) { glyph.YOffset += reader.ReadInt16(o); o += 2; }
        if ((format & 0x0004) != 0) { glyph.XAdvance += reader.ReadInt16(o); o += 2; }
        if ((format & 0x0008) != 0) { glyph.YAdvance += reader.ReadInt16(o); o += 2; }
        // Device/variation tables (0x10-0x80) are not applied.
    }

    // --- Subtable application -----------------------------------------------------

    static bool ApplySingleAdjustment(OpenTypeReader table, GlyphBuffer buffer, int position)
    {
        int format = table.ReadUInt16(0);
        var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
        int coverageIndex = coverage.GetIndex(buffer[position].GlyphId);
        if (coverageIndex < 0)
        {
            return false;
        }
        // Format 1 holds one value record at byte 6, shared by every covered glyph. Format 2 holds
        // a count at byte 6 and one record per coverage index from byte 8, e.g. valueFormat 0x0004
        // (2 bytes) and index 3 give offset 8 + 3 * 2 = 14.
        int valueFormat = table.ReadUInt16(4);
        // A zero value format has no fields and would change nothing, so the subtable reports no
        // match.
        if (valueFormat == 0)
        {
            return false;
        }
        if (format == 1)
        {
            ApplyValueRecord(table, 6, valueFormat, ref buffer[position]);
            return true;
        }
        if (format == 2)
        {
            int count = table.ReadUInt16(6);
            if (coverageIndex >= count)
            {
                return false;
            }
            ApplyValueRecord(table, 8 + coverageIndex * ValueRecordSize(valueFormat), valueFormat, ref buffer[position]);
            return true;
        }
        return false;
    }

    static bool ApplyPairAdjustment(OpenTypeReader table, GlyphBuffer buffer,
        in GlyphIterator iterator, int position)
    {
        // The second glyph of the pair is the next glyph the iterator does not skip. Advance
        // returns a position at or beyond Count when there is none.
        int secondPosition = iterator.Advance(position);
        if (secondPosition >= buffer.Count)
        {
            return false;
        }
        int format = table.ReadUInt16(0);
        var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
        int coverageIndex = coverage.GetIndex(buffer[position].GlyphId);
        if (coverageIndex < 0)
        {
            return false;
        }
        int valueFormat1 = table.ReadUInt16(4);
        int valueFormat2 = table.ReadUInt16(6);
        int record1Size = ValueRecordSize(valueFormat1);
        int record2Size = ValueRecordSize(valueFormat2);
        if (format == 1)
        {
            int pairSetCount = table.ReadUInt16(8);
            if (coverageIndex >= pairSetCount)
            {
                return false;
            }
            // Format 1 has one PairSet per coverage index, with its 16-bit offset at byte 10 +
            // index * 2.
            OpenTypeReader pairSet = table.At(table.ReadUInt16(10 + coverageIndex * 2));
            ushort pairCount = pairSet.ReadUInt16(0);
            // Each pair record is the second glyph id followed by the two value records, e.g.
            // sizes 2 and 0 give 4-byte records, so record 3 starts at 2 + 3 * 4 = 14.
            int recordSize = 2 + record1Size + record2Size;
            int target = buffer[secondPosition].GlyphId;
            int low = 0;
            int high = pairCount - 1;
            // Binary search over the second glyph ids, which depends on the records being sorted
            // by glyph id. On a hit, each glyph of the pair gets its own value record.
            while (low <= high)
            {
                int mid = (low + high) >> 1;
                int recordOffset = 2 + mid * recordSize;
                int secondGlyph = pairSet.ReadUInt16(recordOffset);
                if (target < secondGlyph)
                {
                    high = mid - 1;
                }
                else if (target > secondGlyph)
                {
                    low = mid + 1;
                }
                else
                {
                    ApplyValueRecord(pairSet, recordOffset + 2, valueFormat1, ref buffer[position]);
                    ApplyValueRecord(pairSet, recordOffset + 2 + record1Size, valueFormat2, ref buffer[secondPosition]);
                    return true;
                }
            }
            return false;
        }
        if (format == 2)
        {
            var classDef1 = new ClassDefTable(table.At(table.ReadUInt16(8)));
            var classDef2 = new ClassDefTable(table.At(table.ReadUInt16(10)));
            int class1Count = table.ReadUInt16(12);
            int class2Count = table.ReadUInt16(14);
            int class1 = classDef1.GetClass(buffer[position].GlyphId);
            int class2 = classDef2.GetClass(buffer[secondPosition].GlyphId);
            // Class values outside the declared counts would point outside the matrix, so no
            // record is read.
            if (class1 >= class1Count || class2 >= class2Count)
            {
                return false;
            }
            int recordSize = record1Size + record2Size;
            // Format 2 stores a class1Count by class2Count matrix of record pairs from byte 16,
            // with rows chosen by the first glyph's class. For example, class2Count 4, class1 2,
            // class2 1 and 2-byte records give 16 + (2 * 4 + 1) * 2 = 34.
            int offset = 16 + (class1 * class2Count + class2) * recordSize;
            ApplyValueRecord(table, offset, valueFormat1, ref buffer[position]);
            ApplyValueRecord(table, offset + record1Size, valueFormat2, ref buffer[secondPosition]);
            return true;
        }
        return false;
    }

    static (float X, float Y) ReadAnchor(OpenTypeReader reader, int offset)
    {
        if (offset == 0)
        {
            return (0, 0);
        }
        // Only the design-unit x and y of the anchor are read; points and device tables
        // of formats 2 and 3 are not used.
        OpenTypeReader anchor = reader.At(offset);
        return (anchor.ReadInt16(2), anchor.ReadInt16(4));
    }

    static bool ApplyCursiveAttachment(OpenTypeReader table, GlyphBuffer buffer,
        in GlyphIterator iterator, int position, bool rightToLeft)
    {
        // Only format 1 is read for this type; any other format is rejected.
        if (table.ReadUInt16(0) != 1)
        {
            return false;
        }
        var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
        int entryIndex = coverage.GetIndex(buffer[position].GlyphId);
        if (entryIndex < 0)
        {
            return false;
        }
        // The current glyph is linked to the next non-skipped glyph, and both must appear in the
        // coverage table for a connection to be made.
        int nextPosition = iterator.Advance(position);
        if (nextPosition >= buffer.Count)
        {
            return false;
        }
        int exitIndex = coverage.GetIndex(buffer[nextPosition].GlyphId);
        if (exitIndex < 0)
        {
            return false;
        }
        int count = table.ReadUInt16(4);
        if (entryIndex >= count || exitIndex >= count)
        {
            return false;
        }
        // Each record is 4 bytes and holds two anchor offsets. The current glyph's anchor comes
        // from the second offset of its record, and the next glyph's anchor from the first offset
        // of its record. A zero offset means no anchor, so no connection is made.
        int entryOffset = table.ReadUInt16(6 + entryIndex * 4 + 2);
        int exitOffset = table.ReadUInt16(6 + exitIndex * 4);
        if (entryOffset == 0 || exitOffset == 0)
        {
            return false;
        }
        (float entryX, float entryY) = ReadAnchor(table, entryOffset);
        (float exitX, float exitY) = ReadAnchor(table, exitOffset);
        if (rightToLeft)
        {
            // The current glyph's advance is replaced by its anchor x plus its own x offset. The
            // next glyph gives up exitX plus its x offset from its advance and moves left by
            // exitX.
            buffer[position].XAdvance = entryX + buffer[position].XOffset;
            buffer[nextPosition].XAdvance -= exitX + buffer[nextPosition].XOffset;
            buffer[nextPosition].XOffset -= exitX;
        }
        else
        {
            buffer[position].XAdvance = entryX + buffer[position].XOffset;
            buffer[nextPosition].XAdvance -= exitX + buffer[nextPosition].XOffset;
            buffer[nextPosition].XOffset -= exitX;
        }
        // The next glyph's vertical offset is set, not added, to the difference between the two
        // anchor y values.
        buffer[nextPosition].YOffset = entryY - exitY;
        // AttachmentChain holds the signed distance back to the glyph this one hangs from, e.g. -2
        // when a skipped glyph sits between positions 3 and 5.
        buffer[nextPosition].AttachmentChain = (short)(position - nextPosition);
        return true;
    }

    static bool ApplyMarkToBase(OpenTypeReader table, GlyphBuffer buffer,
        in GlyphIterator iterator, int position)
    {
        // The three mark attachment types share one subtable layout. Each wrapper only chooses how
        // the attachment glyph is found and how its anchor array is read.
        return ApplyMarkAttachment(table, buffer, in iterator, position, findLigatureComponent: false, markToMark: false);
    }

    static bool ApplyMarkToLigature(OpenTypeReader table, GlyphBuffer buffer,
        in GlyphIterator iterator, int position)
    {
        return ApplyMarkAttachment(table, buffer, in iterator, position, findLigatureComponent: true, markToMark: false);
    }

    static bool ApplyMarkToMark(OpenTypeReader table, GlyphBuffer buffer,
        in GlyphIterator iterator, int position)
    {
        return ApplyMarkAttachment(table, buffer, in iterator, position, findLigatureComponent: false, markToMark: true);
    }

    static bool ApplyMarkAttachment(OpenTypeReader table, GlyphBuffer buffer,
        in GlyphIterator iterator, int position, bool findLigatureComponent, bool markToMark)
    {
        if (table.ReadUInt16(0) != 1)
        {
            return false;
        }
        var markCoverage = new CoverageTable(table.At(table.ReadUInt16(2)));
        // Only glyphs in the mark coverage table are attached; their coverage index later selects
        // their MarkRecord.
        int markIndex = markCoverage.GetIndex(buffer[position].GlyphId);
        if (markIndex < 0)
        {
            return false;
        }
        var baseCoverage = new CoverageTable(table.At(table.ReadUInt16(4)));

        // Find the preceding attachment-capable glyph: a base (mark-to-base) or the
        // nearest preceding mark (mark-to-mark).
        int basePosition = -1;
        // The scan reads the Class stored on each glyph rather than asking the iterator. For base
        // and ligature lookups it passes over marks and stops at the first other glyph. For
        // mark-to-mark it stops at the first preceding glyph that is not a mark. In both cases
        // only the first candidate reached is checked against the base coverage, and a miss ends
        // the search.
        for (int p = position - 1; p >= 0; p--)
        {
            bool isMark = buffer[p].Class == GlyphClass.Mark;
            if (markToMark ? !isMark : isMark)
            {
                if (markToMark)
                {
                    break;
                }
                continue;
            }
            if (!baseCoverage.Covers(buffer[p].GlyphId))
            {
                break;
            }
            basePosition = p;
            break;
        }
        if (basePosition < 0)
        {
            return false;
        }
        int baseCoverageIndex = baseCoverage.GetIndex(buffer[basePosition].GlyphId);
        if (baseCoverageIndex < 0)
        {
            return false;
        }

        // The subtable header gives the mark class count at byte 6, then offsets to the mark array
        // at byte 8 and to the base, ligature or mark2 array at byte 10.
        int classCount = table.ReadUInt16(6);
        OpenTypeReader markArray = table.At(table.ReadUInt16(8));
        OpenTypeReader attachArray = table.At(table.ReadUInt16(10));
        int markCount = markArray.ReadUInt16(0);
        if (markIndex >= markCount)
        {
            return false;
        }
        // Each MarkRecord is 4 bytes: the mark's class, then the offset of its anchor, relative to
        // the mark array.
        int markClass = markArray.ReadUInt16(2 + markIndex * 4);
        if (markClass >= classCount)
        {
            return false;
        }
        int markAnchorOffset = markArray.ReadUInt16(2 + markIndex * 4 + 2);
        if (markAnchorOffset == 0)
        {
            return false;
        }
        (float markX, float markY) = ReadAnchor(markArray, markAnchorOffset);

        // Base offset is an array of BaseRecords; each holds a BaseAnchor offset per mark
        // class, and a mark-to-ligature table first selects a LigatureAttach table.
        int baseAnchorOffset;
        float baseX;
        float baseY;
        if (findLigatureComponent)
        {
            int ligatureCount = attachArray.ReadUInt16(0);
            if (baseCoverageIndex >= ligatureCount)
            {
                return false;
            }
            // In the ligature case the array has one LigatureAttach offset per covered ligature.
            // Inside it, each component carries one anchor offset per mark class.
            OpenTypeReader ligatureAttach = attachArray.At(attachArray.ReadUInt16(2 + baseCoverageIndex * 2));
            int componentCount = ligatureAttach.ReadUInt16(0);
            if (componentCount == 0)
            {
                return false;
            }
            // The glyph's LigatureComponent picks the component and is clamped to the last one,
            // e.g. component 5 on a 3-component ligature uses component 2.
            int component = Math.Min(buffer[position].LigatureComponent, componentCount - 1);
            baseAnchorOffset = ligatureAttach.ReadUInt16(2 + (component * classCount + markClass) * 2);
            if (baseAnchorOffset == 0)
            {
                return false;
            }
            (baseX, baseY) = ReadAnchor(ligatureAttach, baseAnchorOffset);
        }
        else
        {
            int baseCount = attachArray.ReadUInt16(0);
            if (baseCoverageIndex >= baseCount)
            {
                return false;
            }
            // Base anchors form one row of classCount offsets per base, e.g. classCount 3, base
            // index 2 and mark class 1 read from 2 + (2 * 3 + 1) * 2 = 16.
            baseAnchorOffset = attachArray.ReadUInt16(2 + (baseCoverageIndex * classCount + markClass) * 2);
            if (baseAnchorOffset == 0)
            {
                return false;
            }
            (baseX, baseY) = ReadAnchor(attachArray, baseAnchorOffset);
        }

        // Glyph-local offsets: zero advance at the mark, then pull it back over everything
        // between the base and the mark (which keep their own advances).
        float backward = 0;
        // Example: a base with advance 500 directly followed by the mark, with baseX 250 and markX
        // 100, gives XOffset 250 - 100 - 500 = -350.
        for (int p = basePosition; p < position; p++)
        {
            backward += buffer[p].XAdvance;
        }
        buffer[position].XOffset = baseX - markX - backward;
        buffer[position].YOffset = baseY - markY;
        buffer[position].XAdvance = 0;
        // The mark records how far back its base is, as a negative distance in the same form as
        // the cursive chain.
        buffer[position].AttachmentChain = (short)(basePosition - position);
        return true;
    }

    bool ApplyChainingContextual(OpenTypeReader table, GlyphBuffer buffer, GdefTable? gdef,
        in GlyphIterator iterator, int position, int depth)
    {
        int format = table.ReadUInt16(0);
        // Only format 3, which uses a coverage table for every position, is handled; formats 1 and
        // 2 report no match.
        if (format != 3)
        {
            return false;
        }
        // The subtable is read in sequence because each array's length decides where the next
        // count sits, e.g. 2 backtrack coverages put the input count at 2 + 2 + 2 * 2 = 8.
        int o = 2;
        int backtrackCount = table.ReadUInt16(o);
        o += 2;
        int backtrackArray = o;
        o += backtrackCount * 2;
        int inputCount = table.ReadUInt16(o);
        o += 2;
        int inputArray = o;
        o += inputCount * 2;
        int lookaheadCount = table.ReadUInt16(o);
        o += 2;
        int lookaheadArray = o;
        o += lookaheadCount * 2;
        int recordCount = table.ReadUInt16(o);
        o += 2;
        int recordArray = o;

        if (inputCount == 0)
        {
            return false;
        }
        // Input glyphs after the first are found through the iterator, so ignored glyphs between
        // them are stepped over. If too few glyphs remain, the rule fails.
        var inputPositions = new int[inputCount];
        inputPositions[0] = position;
        if (inputCount > 1 && !iterator.TryCollectForward(position, inputCount - 1,
            inputPositions.AsSpan(1)))
        {
            return false;
        }
        for (int k = 0; k < inputCount; k++)
        {
            var coverage = new CoverageTable(table.At(table.ReadUInt16(inputArray + k * 2)));
            if (!coverage.Covers(buffer[inputPositions[k]].GlyphId))
            {
                return false;
            }
        }
        if (backtrackCount > 0)
        {
            var backtrackPositions = new int[backtrackCount];
            // Backtrack glyphs are collected backward from the first input glyph; lookahead glyphs
            // are collected forward from the last input glyph.
            if (!iterator.TryCollectBackward(position, backtrackCount, backtrackPositions))
            {
                return false;
            }
            for (int k = 0; k < backtrackCount; k++)
            {
                var coverage = new CoverageTable(table.At(table.ReadUInt16(backtrackArray + k * 2)));
                if (!coverage.Covers(buffer[backtrackPositions[k]].GlyphId))
                {
                    return false;
                }
            }
        }
        if (lookaheadCount > 0)
        {
            var lookaheadPositions = new int[lookaheadCount];
            if (!iterator.TryCollectForward(inputPositions[inputCount - 1], lookaheadCount,
                    lookaheadPositions))
            {
                return false;
            }
            for (int k = 0; k < lookaheadCount; k++)
            {
                var coverage = new CoverageTable(table.At(table.ReadUInt16(lookaheadArray + k * 2)));
                if (!coverage.Covers(buffer[lookaheadPositions[k]].GlyphId))
                {
                    return false;
                }
            }
        }
        // Each 4-byte record names an input index and a lookup, and a record pointing beyond the
        // input is skipped. Every nested lookup gets its own iterator built from its own flags.
        // Its result is ignored: once the context matches, the subtable reports success even if no
        // nested lookup changed anything.
        for (int r = 0; r < recordCount; r++)
        {
            int sequenceIndex = table.ReadUInt16(recordArray + r * 4);
            int nestedLookup = table.ReadUInt16(recordArray + r * 4 + 2);
            if (sequenceIndex >= inputCount)
            {
                continue;
            }
            LookupFlags flags = GetLookupFlags(nestedLookup);
            int markSet = (flags & LookupFlags.UseMarkFilteringSet) != 0
                ? GetMarkFilteringSet(nestedLookup) : 0;
            var nestedIterator = new GlyphIterator(buffer, flags, gdef, markSet);
            // Passing depth + 1 lets ApplyAt's recursion check end deep chains.
            ApplyAt(nestedLookup, buffer, gdef, in nestedIterator, inputPositions[sequenceIndex], depth + 1);
        }
        return true;
    }
}
