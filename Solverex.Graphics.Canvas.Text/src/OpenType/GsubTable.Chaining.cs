namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>
/// Ligature (type 4) and chaining contextual (type 6) substitution.
/// </summary>
public sealed partial class GsubTable
{
    // --- Ligature Substitution (Type 4) --------------------------------------------

    /// <summary>
    /// Replaces a run of components with their ligature. Glyphs the lookup skips (marks) stay in
    /// the buffer after the ligature and remember which component they followed, for GPOS
    /// mark-to-ligature attachment.
    /// </summary>
    static bool ApplyLigature(OpenTypeReader table, GlyphBuffer buffer, in GlyphIterator iterator, int position, out int consumed)
    {
        consumed = 1;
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
        int ligatureCount = set.ReadUInt16(0);
        // Ligatures are listed by preference, so the first one that matches wins.
        for (int l = 0; l < ligatureCount; l++)
        {
            OpenTypeReader ligature = set.At(set.ReadUInt16(2 + l * 2));
            int componentCount = ligature.ReadUInt16(2);
            if (componentCount == 0)
            {
                continue;
            }
            var positions = new int[componentCount];
            positions[0] = position;
            if (componentCount > 1 && !iterator.TryCollectForward(position, componentCount - 1, positions.AsSpan(1)))
            {
                continue;
            }
            bool matches = true;
            for (int k = 1; k < componentCount; k++)
            {
                if (buffer[positions[k]].GlyphId != ligature.ReadUInt16(4 + (k - 1) * 2))
                {
                    matches = false;
                    break;
                }
            }
            if (!matches)
            {
                continue;
            }

            // Skipped glyphs between two components belong to the earlier one; marks right after
            // the last component belong to it.
            int last = positions[componentCount - 1];
            for (int k = 0; k + 1 < componentCount; k++)
            {
                for (int p = positions[k] + 1; p < positions[k + 1]; p++)
                {
                    buffer[p].LigatureComponent = (byte)k;
                }
            }
            for (int p = last + 1; p < buffer.Count && buffer[p].Class == GlyphClass.Mark; p++)
            {
                buffer[p].LigatureComponent = (byte)(componentCount - 1);
            }

            buffer[position].GlyphId = ligature.ReadUInt16(0);
            buffer[position].LigatureComponentCount = (byte)componentCount;
            // Removed from the end so the earlier positions stay valid.
            for (int k = componentCount - 1; k > 0; k--)
            {
                buffer.RemoveRange(positions[k], 1);
            }
            // The ligature and the skipped glyphs now inside it.
            consumed = last - position + 1 - (componentCount - 1);
            return true;
        }
        return false;
    }

    // --- Chaining Contextual (Type 6) ------------------------------------------------

    bool ApplyChainingContextual(OpenTypeReader table, GlyphBuffer buffer, GdefTable? gdef,
        in GlyphIterator iterator, int position, int depth, int featureValue, out int consumed)
    {
        consumed = 1;
        int format = table.ReadUInt16(0);
        if (format == 3)
        {
            // Every sequence, the first input glyph included, is a list of coverage offsets.
            return ApplyChainRule(table, 2, true, (_, value, glyph) => new CoverageTable(table.At(value)).Covers(glyph),
                buffer, gdef, in iterator, position, depth, featureValue, out consumed);
        }
        if (format != 1 && format != 2)
        {
            return false;
        }

        var coverage = new CoverageTable(table.At(table.ReadUInt16(2)));
        int index = coverage.GetIndex(buffer[position].GlyphId);
        if (index < 0)
        {
            return false;
        }

        RuleMatcher match;
        int ruleSetOffset;
        if (format == 1)
        {
            // Rule sets by coverage index; rules list glyph ids.
            if (index >= table.ReadUInt16(4))
            {
                return false;
            }
            ruleSetOffset = table.ReadUInt16(6 + index * 2);
            match = (_, value, glyph) => glyph == value;
        }
        else
        {
            // Rule sets by the input class of the first glyph; rules list classes from the
            // backtrack, input and lookahead class definitions.
            var classDefs = new[]
            {
                new ClassDefTable(table.At(table.ReadUInt16(4))),
                new ClassDefTable(table.At(table.ReadUInt16(6))),
                new ClassDefTable(table.At(table.ReadUInt16(8))),
            };
            int glyphClass = classDefs[1].GetClass(buffer[position].GlyphId);
            if (glyphClass >= table.ReadUInt16(10))
            {
                return false;
            }
            ruleSetOffset = table.ReadUInt16(12 + glyphClass * 2);
            match = (sequence, value, glyph) => classDefs[sequence].GetClass(glyph) == value;
        }
        // A zero offset means no rule set.
        if (ruleSetOffset == 0)
        {
            return false;
        }

        OpenTypeReader ruleSet = table.At(ruleSetOffset);
        int ruleCount = ruleSet.ReadUInt16(0);
        for (int r = 0; r < ruleCount; r++)
        {
            OpenTypeReader rule = ruleSet.At(ruleSet.ReadUInt16(2 + r * 2));
            if (ApplyChainRule(rule, 0, false, match, buffer, gdef, in iterator, position, depth, featureValue, out consumed))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>Tests one value of a chain rule: sequence 0 is backtrack, 1 input, 2 lookahead.</summary>
    delegate bool RuleMatcher(int sequence, int value, int glyphId);

    /// <summary>
    /// Matches a chain rule (backtrack, input, lookahead, then the nested lookup records) at a
    /// position and runs its nested lookups. Formats 1 and 2 leave the first input glyph out of the
    /// input list, since coverage already matched it.
    /// </summary>
    bool ApplyChainRule(OpenTypeReader rule, int offset, bool inputListsFirst, RuleMatcher match, GlyphBuffer buffer,
        GdefTable? gdef, in GlyphIterator iterator, int position, int depth, int featureValue, out int consumed)
    {
        consumed = 1;
        int o = offset;
        int backtrackCount = rule.ReadUInt16(o);
        int backtrackArray = o + 2;
        o = backtrackArray + backtrackCount * 2;
        int inputCount = rule.ReadUInt16(o);
        int inputArray = o + 2;
        int first = inputListsFirst ? 0 : 1;
        o = inputArray + (inputCount - first) * 2;
        int lookaheadCount = rule.ReadUInt16(o);
        int lookaheadArray = o + 2;
        o = lookaheadArray + lookaheadCount * 2;
        int recordCount = rule.ReadUInt16(o);
        if (inputCount == 0)
        {
            return false;
        }

        var positions = new int[inputCount];
        positions[0] = position;
        if (inputCount > 1 && !iterator.TryCollectForward(position, inputCount - 1, positions.AsSpan(1)))
        {
            return false;
        }
        for (int k = first; k < inputCount; k++)
        {
            if (!match(1, rule.ReadUInt16(inputArray + (k - first) * 2), buffer[positions[k]].GlyphId))
            {
                return false;
            }
        }
        // Backtrack glyphs are listed nearest first.
        var context = new int[Math.Max(backtrackCount, lookaheadCount)];
        if (backtrackCount > 0 && !iterator.TryCollectBackward(position, backtrackCount, context))
        {
            return false;
        }
        for (int k = 0; k < backtrackCount; k++)
        {
            if (!match(0, rule.ReadUInt16(backtrackArray + k * 2), buffer[context[k]].GlyphId))
            {
                return false;
            }
        }
        // Lookahead starts after the last input glyph.
        if (lookaheadCount > 0 && !iterator.TryCollectForward(positions[inputCount - 1], lookaheadCount, context))
        {
            return false;
        }
        for (int k = 0; k < lookaheadCount; k++)
        {
            if (!match(2, rule.ReadUInt16(lookaheadArray + k * 2), buffer[context[k]].GlyphId))
            {
                return false;
            }
        }

        int countBefore = buffer.Count;
        ApplyNestedLookups(rule, o + 2, recordCount, buffer, gdef, positions, depth, featureValue);
        // Moves past the input as it stands after the nested lookups grew or shrank it.
        consumed = positions[inputCount - 1] - position + 1 + buffer.Count - countBefore;
        return true;
    }
}
