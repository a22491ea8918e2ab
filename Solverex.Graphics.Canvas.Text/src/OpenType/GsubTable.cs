/*
 * Applies substitution lookups from the font's GSUB table, rewriting glyph ids in a GlyphBuffer
 * and, for multiple and contextual rules, changing the buffer's length. Apply walks forward for
 * most lookup types, moving past however many glyphs a match reports as consumed, and walks
 * backward for reverse chaining lookups. ApplyAt unwraps extension subtables and tries each
 * subtable until one applies. Contextual rules match a sequence through the GlyphIterator and then
 * run nested lookups through ApplyNestedLookups. ApplyNestedLookups re-enters ApplyAt with depth +
 * 1 and tracks how changes in length shift the later matched positions.
 */
using System;

namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>
/// Substitution subtables: single, multiple, alternate, ligature, contextual, chaining
/// contextual, extension, reverse chaining.
/// </summary>
public sealed partial class GsubTable : OpenTypeLayoutTable
{
    /// <summary>
    /// ApplyAt refuses depth above 8 and ApplyNestedLookups stops at depth 8, so chains of
    /// contextual lookups end there.
    /// </summary>
    const int MaximumRecursion = 8;

    GsubTable(OpenTypeReader reader) : base(reader) { }

    /// <summary>Loads the table, returning <c>null</c> when absent or empty.</summary>
    public static new GsubTable? Load(OpenTypeFontTables tables)
    {
        OpenTypeReader? reader = tables.GetTable("GSUB");
        if (reader is not { } r)
        {
            return null;
        }
        var gsub = new GsubTable(r);
        // A GSUB table with no lookups is treated as absent.
        return gsub.LookupCount > 0 ? gsub : null;
    }

    /// <summary>Applies a single substitution lookup to the whole buffer.</summary>
    public bool Apply(int lookupIndex, GlyphBuffer buffer, GdefTable? gdef, uint requiredMask)
    {
        // Feature value 1 selects the first alternate for Alternate Substitution; the other lookup
        // types ignore it.
        return Apply(lookupIndex, buffer, gdef, requiredMask, featureValue: 1);
    }

    /// <summary>
    /// Applies the lookup with the enabled feature's alternate selector; for Alternate
    /// Substitution the selector is a 1-based index into the alternate set, defaulting
    /// to the first alternate.
    /// </summary>
    public bool Apply(int lookupIndex, GlyphBuffer buffer, GdefTable? gdef, uint requiredMask, int featureValue)
    {
        LookupFlags flags = GetLookupFlags(lookupIndex);
        int markSet = (flags & LookupFlags.UseMarkFilteringSet) != 0
            ? GetMarkFilteringSet(lookupIndex) : 0;
        var iterator = new GlyphIterator(buffer, flags, gdef, markSet);
        bool any = false;
        // Reverse chaining lookups (type 8) run from the last glyph to the first, trying each
        // glyph once. That type only replaces glyph ids, so the count never shifts under the loop.
        if (GetLookupType(lookupIndex) == 8)
        {
            for (int i = buffer.Count - 1; i >= 0; i--)
            {
                if (iterator.IsSkipped(i) || !MaskAllows(buffer, i, requiredMask))
                {
                    continue;
                }
                any |= ApplyAt(lookupIndex, buffer, gdef, in iterator, i, 0, featureValue, out _);
            }
            return any;
        }

        int position = 0;
        // buffer.Count is re-read on each pass because multiple and contextual substitutions can
        // grow or shrink the buffer during the walk.
        while (position < buffer.Count)
        {
            if (iterator.IsSkipped(position) || !MaskAllows(buffer, position, requiredMask))
            {
                position++;
                continue;
            }
            if (ApplyAt(lookupIndex, buffer, gdef, in iterator, position, 0, featureValue, out int consumed))
            {
                any = true;
                // Contextual/ligature rules may consume several input glyphs; skipping past
                // the context avoids re-examining glyphs already rewritten.
                position += Math.Max(1, consumed);
            }
            else
            {
                position++;
            }
        }
        return any;
    }

    static bool MaskAllows(GlyphBuffer buffer, int index, uint requiredMask)
    {
        // A zero mask admits every glyph; otherwise a single shared bit is enough.
        return requiredMask == 0 || (buffer[index].FeatureMask & requiredMask) != 0;
    }

    bool ApplyAt(int lookupIndex, GlyphBuffer buffer, GdefTable? gdef,
        in GlyphIterator iterator, int position, int depth, int featureValue, out int consumed)
    {
        // consumed starts at 1, so a failed or depth-limited call still lets the caller step
        // forward one glyph.
        consumed = 1;
        if (depth > MaximumRecursion)
        {
            return false;
        }
        int lookupType = GetLookupType(lookupIndex);
        // Subtables are tried in order and the first that applies wins; its consumed value is what
        // the caller sees.
        foreach (OpenTypeReader sub in GetSubTables(lookupIndex))
        {
            int t = lookupType;
            OpenTypeReader s = sub;
            // Type 7 is an extension wrapper holding the real type at byte 2 and a 32-bit offset
            // to the real subtable at byte 4.
            if (t == 7)
            {
                t = s.ReadUInt16(2);
                s = s.At((int)s.ReadUInt32(4));
            }
            bool applied = t switch
            {
                1 => ApplySingle(s, buffer, position),
                2 => ApplyMultiple(s, buffer, position, out consumed),
                3 => ApplyAlternate(s, buffer, position, featureValue),
                4 => ApplyLigature(s, buffer, in iterator, position, out consumed),
                5 => ApplyContextual(s, buffer, gdef, in iterator, position, depth, featureValue, out consumed),
                6 => ApplyChainingContextual(s, buffer, gdef, in iterator, position, depth, featureValue, out consumed),
                8 => ApplyReverseChainingSingle(s, buffer, in iterator, position),
                _ => false,
            };
            if (applied)
            {
                return true;
            }
        }
        return false;
    }

    // --- Single Substitution (Type 1) ----------------------------------------------

    static bool ApplySingle(OpenTypeReader table, GlyphBuffer buffer, int position)
    {
        int format = table.ReadUInt16(0);
        var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
        int index = coverage.GetIndex(buffer[position].GlyphId);
        if (index < 0)
        {
            return false;
        }
        if (format == 1)
        {
            short delta = table.ReadInt16(4);
            // Format 1 adds a signed delta and wraps modulo 65536, e.g. glyph 10 with delta -12
            // becomes 65534.
            buffer[position].GlyphId = (ushort)((buffer[position].GlyphId + delta) & 0xFFFF);
            return true;
        }
        if (format == 2)
        {
            int count = table.ReadUInt16(4);
            if (index >= count)
            {
                return false;
            }
            // Format 2 stores one substitute per coverage index, starting at byte 6.
            buffer[position].GlyphId = table.ReadUInt16(6 + index * 2);
            return true;
        }
        return false;
    }

    // --- Multiple Substitution (Type 2) --------------------------------------------

    static bool ApplyMultiple(OpenTypeReader table, GlyphBuffer buffer, int position, out int consumed)
    {
        consumed = 1;
        if (table.ReadUInt16(0) != 1)
        {
            return false;
        }
        var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
        int index = coverage.GetIndex(buffer[position].GlyphId);
        // The coverage index must also fall below the sequence count at byte 4; the sequence
        // offsets follow from byte 6.
        if (index < 0 || index >= table.ReadUInt16(4))
        {
            return false;
        }
        OpenTypeReader sequence = table.At(table.ReadUInt16(6 + index * 2));
        int count = sequence.ReadUInt16(0);
        // An empty sequence would delete the glyph; here it is treated as no match.
        if (count == 0)
        {
            return false;
        }
        // Up to 16 glyphs are held on the stack; longer sequences use a heap array.
        Span<int> glyphs = count <= 16 ? stackalloc int[count] : new int[count];
        for (int i = 0; i < count; i++)
        {
            glyphs[i] = sequence.ReadUInt16(2 + i * 2);
        }
        // The buffer grows by count - 1 glyphs, so positions after this one shift; the caller moves
        // past all count output glyphs, so none of them is substituted again.
        buffer.Expand(position, glyphs);
        // For example, a glyph replaced by 3 glyphs reports 3, so Apply moves past all three.
        consumed = count;
        return true;
    }

    // --- Alternate Substitution (Type 3) -------------------------------------------

    static bool ApplyAlternate(OpenTypeReader table, GlyphBuffer buffer, int position, int featureValue)
    {
        if (table.ReadUInt16(0) != 1)
        {
            return false;
        }
        var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
        int index = coverage.GetIndex(buffer[position].GlyphId);
        if (index < 0 || index >= table.ReadUInt16(4))
        {
            return false;
        }
        OpenTypeReader set = table.At(table.ReadUInt16(6 + index * 2));
        int count = set.ReadUInt16(0);
        // The 1-based feature value becomes a 0-based index. A value of 0 gives -1, which the
        // unsigned comparison rejects along with values past the set. For example, featureValue 2
        // reads the second alternate at byte 2 + 1 * 2 = 4.
        int selector = featureValue - 1;
        if (count == 0 || (uint)selector >= (uint)count)
        {
            return false;
        }
        buffer[position].GlyphId = set.ReadUInt16(2 + selector * 2);
        return true;
    }

    // --- Contextual (Type 5) and Chaining Contextual (Type 6) ----------------------

    bool ApplyContextual(OpenTypeReader table, GlyphBuffer buffer, GdefTable? gdef,
        in GlyphIterator iterator, int position, int depth, int featureValue, out int consumed)
    {
        consumed = 1;
        // Recording the length before matching lets consumed include glyphs that the nested
        // lookups add or remove.
        int countBefore = buffer.Count;
        int format = table.ReadUInt16(0);
        switch (format)
        {
            case 1:
            {
                var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
                int index = coverage.GetIndex(buffer[position].GlyphId);
                if (index < 0 || index >= table.ReadUInt16(4))
                {
                    return false;
                }
                // In format 1 the coverage index picks a rule set. Each rule holds glyphCount and
                // nestedCount, then glyphCount - 1 glyph ids for the inputs after the first (which
                // coverage has already matched), then the nested records.
                OpenTypeReader ruleSet = table.At(table.ReadUInt16(6 + index * 2));
                int ruleCount = ruleSet.ReadUInt16(0);
                for (int r = 0; r < ruleCount; r++)
                {
                    OpenTypeReader rule = ruleSet.At(ruleSet.ReadUInt16(2 + r * 2));
                    int glyphCount = rule.ReadUInt16(0);
                    int nestedCount = rule.ReadUInt16(2);
                    // positions always has at least one slot for the current glyph, even for a
                    // rule that declares zero glyphs.
                    Span<int> positions = new int[Math.Max(1, glyphCount)];
                    positions[0] = position;
                    if (glyphCount > 1 && !iterator.TryCollectForward(position, glyphCount - 1,
                        positions.Slice(1)))
                    {
                        // A rule that cannot gather enough following glyphs is skipped and the
                        // next rule is tried; the first rule that matches wins.
                        continue;
                    }
                    bool matches = true;
                    for (int k = 1; k < glyphCount; k++)
                    {
                        if (buffer[positions[k]].GlyphId != rule.ReadUInt16(4 + (k - 1) * 2))
                        {
                            matches = false;
                            break;
                        }
                    }
                    if (matches)
                    {
                        ApplyNestedLookups(rule, 4 + (glyphCount - 1) * 2, nestedCount,
                            buffer, gdef, positions, depth, featureValue);
                        // All matched input glyphs count as consumed, so the caller moves past the
                        // whole sequence as it stands after the nested lookups.
                        consumed = positions[positions.Length - 1] - position + 1 + buffer.Count - countBefore;
                        return true;
                    }
                }
                return false;
            }
            case 2:
            {
                var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
                if (!coverage.Covers(buffer[position].GlyphId))
                {
                    return false;
                }
                // Format 2 compares classes instead of glyph ids. The first glyph's class selects
                // the rule set, and each rule lists the classes expected for the following inputs,
                // all read from this one class definition.
                var classDef = new ClassDefTable(table.At(table.ReadUInt16(4)));
                int glyphClass = classDef.GetClass(buffer[position].GlyphId);
                int class1Count = table.ReadUInt16(6);
                if (glyphClass >= class1Count)
                {
                    return false;
                }
                int ruleSetOffset = table.ReadUInt16(8 + glyphClass * 2);
                // A zero rule set offset means that class has no rules.
                if (ruleSetOffset == 0)
                {
                    return false;
                }
                OpenTypeReader ruleSet = table.At(ruleSetOffset);
                int ruleCount = ruleSet.ReadUInt16(0);
                for (int r = 0; r < ruleCount; r++)
                {
                    OpenTypeReader rule = ruleSet.At(ruleSet.ReadUInt16(2 + r * 2));
                    int glyphCount = rule.ReadUInt16(0);
                    int nestedCount = rule.ReadUInt16(2);
                    Span<int> positions = new int[Math.Max(1, glyphCount)];
                    positions[0] = position;
                    if (glyphCount > 1 && !iterator.TryCollectForward(position, glyphCount - 1,
                        positions.Slice(1)))
                    {
                        continue;
                    }
                    bool matches = true;
                    for (int k = 1; k < glyphCount; k++)
                    {
                        if (classDef.GetClass(buffer[positions[k]].GlyphId) != rule.ReadUInt16(4 + (k - 1) * 2))
                        {
                            matches = false;
                            break;
                        }
                    }
                    if (matches)
                    {
                        ApplyNestedLookups(rule, 4 + (glyphCount - 1) * 2, nestedCount,
                            buffer, gdef, positions, depth, featureValue);
                        consumed = positions[positions.Length - 1] - position + 1 + buffer.Count - countBefore;
                        return true;
                    }
                }
                return false;
            }
            case 3:
            {
                // Format 3 has one coverage table per input position, with offsets from byte 6 and
                // the nested records right after them at 6 + glyphCount * 2.
                int glyphCount = table.ReadUInt16(2);
                int nestedCount = table.ReadUInt16(4);
                if (glyphCount == 0)
                {
                    return false;
                }
                Span<int> positions = glyphCount <= 16 ? stackalloc int[glyphCount] : new int[glyphCount];
                positions[0] = position;
                if (glyphCount > 1 && !iterator.TryCollectForward(position, glyphCount - 1,
                    positions.Slice(1)))
                {
                    return false;
                }
                for (int k = 0; k < glyphCount; k++)
                {
                    var coverage = new CoverageTable(table.At(table.ReadUInt16(6 + k * 2)));
                    if (!coverage.Covers(buffer[positions[k]].GlyphId))
                    {
                        return false;
                    }
                }
                ApplyNestedLookups(table, 6 + glyphCount * 2, nestedCount, buffer, gdef, positions, depth, featureValue);
                consumed = positions[positions.Length - 1] - position + 1 + buffer.Count - countBefore;
                return true;
            }
            default:
                return false;
        }
    }

    /// <summary>
    /// Runs the nested lookup records of a matched rule in the order given, each at its
    /// position in the matched input sequence.
    /// </summary>
    void ApplyNestedLookups(OpenTypeReader rule, int recordOffset, int recordCount, GlyphBuffer buffer,
        GdefTable? gdef, ReadOnlySpan<int> sequence, int depth, int featureValue)
    {
        // At the recursion limit the matched rule still counts as applied, but none of its nested
        // lookups run.
        if (depth >= MaximumRecursion)
        {
            return;
        }
        // Records run in the order given. A record that changes the number of glyphs shifts the
        // recorded positions after its target by the same amount.
        Span<int> positions = sequence.Length <= 16 ? stackalloc int[sequence.Length] : new int[sequence.Length];
        sequence.CopyTo(positions);
        for (int r = 0; r < recordCount; r++)
        {
            int sequenceIndex = rule.ReadUInt16(recordOffset + r * 4);
            int nestedLookup = rule.ReadUInt16(recordOffset + r * 4 + 2);
            if (sequenceIndex >= sequence.Length)
            {
                continue;
            }
            int target = positions[sequenceIndex];
            // A target that now lies past the end, because earlier records shrank the buffer, is
            // skipped.
            if ((uint)target >= (uint)buffer.Count)
            {
                continue;
            }
            LookupFlags flags = GetLookupFlags(nestedLookup);
            int markSet = (flags & LookupFlags.UseMarkFilteringSet) != 0
                ? GetMarkFilteringSet(nestedLookup) : 0;
            var nestedIterator = new GlyphIterator(buffer, flags, gdef, markSet);
            int before = buffer.Count;
            // Each nested lookup is applied at one position only, with its own iterator, and its
            // consumed count is not used.
            ApplyAt(nestedLookup, buffer, gdef, in nestedIterator, target, depth + 1, featureValue, out _);
            int delta = buffer.Count - before;
            // Example: with positions 3 and 5, a record at 3 that expands one glyph into three
            // gives delta 2, so the second position becomes 7 while the target itself stays at 3.
            if (delta != 0)
            {
                for (int k = 0; k < positions.Length; k++)
                {
                    if (positions[k] > target)
                    {
                        positions[k] += delta;
                    }
                }
            }
        }
    }

    // --- Reverse Chaining Contextual Single Substitution (Type 8) ------------------

    static bool ApplyReverseChainingSingle(OpenTypeReader table, GlyphBuffer buffer,
        in GlyphIterator iterator, int position)
    {
        if (table.ReadUInt16(0) != 1)
        {
            return false;
        }
        var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
        int index = coverage.GetIndex(buffer[position].GlyphId);
        if (index < 0)
        {
            return false;
        }

        // From byte 4 the subtable lists the backtrack coverages, then the lookahead coverages,
        // then the substitute count and the substitutes; each count decides where the next part
        // begins.
        int o = 4;
        int backtrackCount = table.ReadUInt16(o);
        o += 2;
        int backtrackArray = o;
        o += backtrackCount * 2;
        int lookaheadCount = table.ReadUInt16(o);
        o += 2;
        int lookaheadArray = o;
        o += lookaheadCount * 2;
        int substitutes = table.ReadUInt16(o);
        o += 2;
        // Substitutes are indexed by the current glyph's coverage index.
        if (index >= substitutes)
        {
            return false;
        }

        if (backtrackCount > 0)
        {
            var backtrackPositions = new int[backtrackCount];
            if (!iterator.TryCollectBackward(position, backtrackCount, backtrackPositions))
            {
                return false;
            }
            for (int i = 0; i < backtrackCount; i++)
            {
                var context = new CoverageTable(table.At(table.ReadUInt16(backtrackArray + i * 2)));
                if (!context.Covers(buffer[backtrackPositions[i]].GlyphId))
                {
                    return false;
                }
            }
        }

        if (lookaheadCount > 0)
        {
            var lookaheadPositions = new int[lookaheadCount];
            // Lookahead starts right after the current glyph, because this type has exactly one
            // input glyph.
            if (!iterator.TryCollectForward(position, lookaheadCount, lookaheadPositions))
            {
                return false;
            }
            for (int i = 0; i < lookaheadCount; i++)
            {
                var context = new CoverageTable(table.At(table.ReadUInt16(lookaheadArray + i * 2)));
                if (!context.Covers(buffer[lookaheadPositions[i]].GlyphId))
                {
                    return false;
                }
            }
        }

        // Only the glyph id changes, so the buffer length stays fixed and the backward walk in
        // Apply stays in step.
        buffer[position].GlyphId = table.ReadUInt16(o + index * 2);
        return true;
    }
}
