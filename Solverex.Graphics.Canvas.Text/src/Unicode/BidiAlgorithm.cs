/*
 * Assigns an embedding level to each code point of one paragraph so that mixed left-to-right and
 * right-to-left text can be laid out, then maps those levels to a visual order for each line.
 * Resolve fills shared per-index arrays that every later step reads and overwrites: original
 * classes, working classes, levels and isolate matches. It computes explicit levels first, then
 * groups units into isolating run sequences and passes each one through weak, bracket, neutral and
 * implicit resolution in that order. ApplyLineRules and GetVisualOrder read the levels left by the
 * last Resolve call, so they must follow it and stay within its length. ResolveUtf16 wraps Resolve
 * for strings and spreads each code point's level over its UTF-16 units.
 */
using System.Buffers;

namespace Solverex.Graphics.Canvas.Text.Unicode;

/// <summary>
/// Implements the Unicode Bidirectional Algorithm for a single paragraph.
/// </summary>
/// <remarks>
/// UAX #9 specifies the reference algorithm. This implementation follows the reference flow:
/// compute a paragraph level, process explicit formatting characters, split levels into isolating
/// run sequences, resolve weak and neutral classes, and then assign implicit levels.
/// </remarks>
public sealed class BidiAlgorithm
{
    /// <summary>
    /// Maximum explicit embedding depth required by the Unicode Bidirectional Algorithm.
    /// </summary>
    public const int MaximumDepth = 125;

    /// <summary>
    /// One entry of the explicit embedding stack. It holds the level for text inside the entry and
    /// the class forced onto that text, with ON meaning no override. It also records whether an
    /// isolate initiator opened it, so that a PDI can pop back to it.
    /// </summary>
    private readonly struct DirectionalStatus
    {
        public DirectionalStatus(byte level, BidiClass overrideStatus, bool isolate)
        {
            Level = level;
            OverrideStatus = overrideStatus;
            Isolate = isolate;
        }

        public byte Level { get; }
        public BidiClass OverrideStatus { get; }
        public bool Isolate { get; }
    }

    /// <summary>
    /// Paragraph indices processed as one unit by the resolution steps, in logical order, without
    /// units removed by X9. StartOfSequence and EndOfSequence are L or R and stand in for the
    /// strong type before the first member and after the last.
    /// </summary>
    private sealed class IsolatingRunSequence
    {
        public required int[] Indices { get; init; }
        public required byte Level { get; init; }
        public required BidiClass StartOfSequence { get; init; }
        public required BidiClass EndOfSequence { get; init; }
    }

    /// <summary>
    /// _originalClasses keeps the looked-up classes unchanged, while _classes is rewritten by
    /// overrides and resolution. The arrays may be longer than _length after reuse, so only the
    /// first _length entries are meaningful.
    /// </summary>
    private BidiClass[] _originalClasses = Array.Empty<BidiClass>();
    private BidiClass[] _classes = Array.Empty<BidiClass>();
    private byte[] _levels = Array.Empty<byte>();
    /// <summary>
    /// _matchingPdi maps an isolate initiator to its PDI index, or to _length when it has no match.
    /// _matchingIsolate maps a matched PDI back to its initiator. Every other entry is -1.
    /// </summary>
    private int[] _matchingPdi = Array.Empty<int>();
    private int[] _matchingIsolate = Array.Empty<int>();
    private int _length;

    /// <summary>
    /// Gets the effective embedding levels produced by explicit formatting and resolution.
    /// </summary>
    public ReadOnlySpan<byte> ResolvedLevels => _levels.AsSpan(0, _length);

    /// <summary>
    /// Gets the paragraph embedding level resolved by the most recent <see cref="Resolve"/> call.
    /// </summary>
    public byte ParagraphLevel { get; private set; }

    /// <summary>
    /// Resolves directional classes in one paragraph.
    /// </summary>
    /// <param name="codePoints">Paragraph code points, excluding the paragraph separator.</param>
    /// <param name="direction">The caller selected paragraph direction.</param>
    public void Resolve(ReadOnlySpan<int> codePoints, TextDirection direction)
    {
        // Arrays are reused across calls and only ever grown, so a long paragraph followed by a
        // short one keeps the larger buffers.
        _length = codePoints.Length;
        EnsureCapacity(_length);

        for (int index = 0; index < _length; index++)
        {
            _originalClasses[index] = UnicodeData.GetBidiClass(codePoints[index]);
            _classes[index] = _originalClasses[index];
        }

        // Isolate matching must run before the paragraph level is computed, because the automatic
        // case skips over isolated content using _matchingPdi.
        ComputeMatchingIsolates();
        ParagraphLevel = direction switch
        {
            TextDirection.LeftToRight => 0,
            TextDirection.RightToLeft => 1,
            _ => ComputeParagraphLevel(0, _length),
        };

        // Explicit levels must exist before sequences are built, since runs are split by level.
        // Within each sequence the steps rewrite _classes in turn, and each later step reads what
        // the earlier ones wrote.
        ResolveExplicitLevels();
        foreach (IsolatingRunSequence sequence in BuildIsolatingRunSequences())
        {
            ResolveWeakTypes(sequence);
            ResolvePairedBrackets(sequence, codePoints);
            ResolveNeutralTypes(sequence);
            ResolveImplicitLevels(sequence);
        }
    }

    /// <summary>
    /// Applies the L1 line-boundary whitespace and isolate-format reset.
    /// </summary>
    /// <param name="start">Inclusive local paragraph index.</param>
    /// <param name="length">Number of code points covered by the line.</param>
    /// <remarks>
    /// The test uses the original classes of each code point, so overrides and earlier resolution
    /// stages do not affect which units are reset.
    /// </remarks>
    public void ApplyLineRules(int start, int length)
    {
        // Scanning backwards from the line end lets one flag track whether only whitespace-like
        // units have been seen since the end or since the last separator. For a line "a b"
        // followed by two spaces, both trailing spaces reset to ParagraphLevel, while the inner
        // space keeps its level.
        int end = start + length;
        bool resetWhitespace = true;
        for (int index = end - 1; index >= start; index--)
        {
            BidiClass original = _originalClasses[index];
            // Segment and paragraph separators reset and restart the trailing run, so whitespace
            // just before a tab is reset as well.
            if (original is BidiClass.B or BidiClass.S)
            {
                _levels[index] = ParagraphLevel;
                resetWhitespace = true;
            }
            else if (resetWhitespace && (original is BidiClass.WS or BidiClass.BN or BidiClass.LRE or BidiClass.RLE or BidiClass.LRO or BidiClass.RLO or BidiClass.PDF
                || UnicodeData.IsIsolateInitiator(original) || original == BidiClass.PDI))
            {
                _levels[index] = ParagraphLevel;
            }
            else
            {
                // Any other class ends the trailing run, and whitespace before it keeps its
                // resolved level until another separator is met.
                resetWhitespace = false;
            }
        }
    }

    /// <summary>
    /// Produces visual display positions for an original index range on this line.
    /// </summary>
    /// <param name="start">Inclusive local paragraph index.</param>
    /// <param name="length">Number of code points on the line.</param>
    /// <param name="visualToLogical">Destination span receiving original indices in visual order.</param>
    public void GetVisualOrder(int start, int length, Span<int> visualToLogical)
    {
        // ReorderVisual yields positions relative to the slice, and adding start turns them into
        // paragraph indices. visualToLogical must hold at least length entries.
        ReorderVisual(_levels.AsSpan(start, length), visualToLogical);
        for (int index = 0; index < length; index++)
        {
            visualToLogical[index] += start;
        }
    }

    /// <summary>
    /// Applies the L2 visual reordering algorithm to one contiguous logical level run.
    /// </summary>
    /// <param name="levels">Resolved levels for the contiguous logical units.</param>
    /// <param name="visualToLogical">Destination array receiving original array indices in visual order.</param>
    public static void ReorderVisual(ReadOnlySpan<byte> levels, Span<int> visualToLogical)
    {
        // Starts from the identity order, then reverses every maximal run at or above each level,
        // from the highest down to the lowest odd level. For levels [0,1,1,2] the highest is 2, so
        // the run at position 3 is reversed alone. At level 1, positions 1..3 are reversed, giving
        // [0,3,2,1].
        int count = levels.Length;
        for (int index = 0; index < count; index++)
        {
            visualToLogical[index] = index;
        }

        if (count == 0)
        {
            return;
        }

        byte highest = 0;
        // 127 serves as "no odd level seen". When every level is even, the loop condition fails at
        // once and the order stays the identity.
        byte lowestOdd = 127;
        for (int index = 0; index < count; index++)
        {
            byte level = levels[index];
            if (level > highest)
            {
                highest = level;
            }

            if ((level & 1) != 0 && level < lowestOdd)
            {
                lowestOdd = level;
            }
        }

        for (byte level = highest; level >= lowestOdd && level > 0; level--)
        {
            int index = 0;
            while (index < count)
            {
                // Each test reads the level of the unit now at that visual position, so reversals
                // from higher levels are taken into account.
                if (levels[visualToLogical[index]] < level)
                {
                    index++;
                    continue;
                }

                int runStart = index;
                while (index < count && levels[visualToLogical[index]] >= level)
                {
                    index++;
                }

                // Each maximal run whose levels are at or above the current level is reversed in
                // place.
                visualToLogical.Slice(runStart, index - runStart).Reverse();
            }
        }
    }

    /// <summary>
    /// Determines whether text contains any code point that can make bidi processing necessary.
    /// </summary>
    /// <param name="text">Source text to inspect.</param>
    /// <returns><c>true</c> when the source contains RTL scripts or bidi controls; otherwise <c>false</c>.</returns>
    /// <remarks>
    /// The ranges include Arabic, Hebrew, Thaana, Syriac, LRM/RLM, explicit embedding marks, and
    /// RTL-capable presentation forms. Astral RTL scripts are handled by the surrogate fallback.
    /// </remarks>
    public static bool MayRequireResolution(ReadOnlySpan<char> text)
    {
        // A single char in the listed ranges is enough to return true. Any surrogate counts, so
        // text outside the BMP always takes the full path. false means no code unit falls in these
        // ranges.
        foreach (char value in text)
        {
            if (value >= '\u0590' &&
                (value <= '\u08FF' ||
                 value is '\u200E' or '\u200F' or (>= '\u202A' and <= '\u202E') or (>= '\u2066' and <= '\u2069') ||
                 value is >= '\uFB1D' and <= '\uFDFF' or >= '\uFE70' and <= '\uFEFF' ||
                 char.IsSurrogate(value)))
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Resolves a UTF-16 paragraph into per-UTF-16-code-unit levels.
    /// </summary>
    /// <param name="text">Paragraph text.</param>
    /// <param name="direction">The caller selected paragraph direction.</param>
    /// <returns>One level per UTF-16 code unit.</returns>
    public byte[] ResolveUtf16(string text, TextDirection direction)
    {
        // The result has one byte per UTF-16 unit. An empty string still calls Resolve, so
        // ParagraphLevel and ResolvedLevels reflect this text.
        byte[] levels = new byte[text.Length];
        if (text.Length == 0)
        {
            Resolve(ReadOnlySpan<int>.Empty, direction);
            return levels;
        }

        // values holds code points and starts holds the UTF-16 offset where each one begins. Both
        // are sized for the worst case, in which there are no surrogate pairs.
        int[] values = new int[text.Length]; int[] starts = new int[text.Length]; int count = 0;
        for (int index = 0; index < text.Length;)
        {
            starts[count] = index;
            // Only a high surrogate followed by a low surrogate forms a pair. A lone surrogate is
            // passed on as its own code unit value.
            bool pair = char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]);
            values[count++] = pair ? char.ConvertToUtf32(text[index], text[index + 1]) : text[index];
            index += pair ? 2 : 1;
        }

        Resolve(values.AsSpan(0, count), direction);
        ReadOnlySpan<byte> resolved = ResolvedLevels;
        for (int unit = 0; unit < count; unit++)
        {
            // Each code point's level is copied to every unit it spans. For example, a pair at
            // offsets 4 and 5 gives both offsets that code point's level.
            int begin = starts[unit], end = unit + 1 < count ? starts[unit + 1] : text.Length;
            for (int offset = begin; offset < end; offset++) levels[offset] = resolved[unit];
        }
        return levels;
    }

    /// <summary>
    /// Returns 1 when the first strong class in [start, end) is R or AL, and 0 when it is L or when
    /// there is none. Isolate content is skipped by jumping to the matching PDI, after which the
    /// loop increment moves past that PDI. For an unmatched initiator the jump goes to _length,
    /// which ends the scan. FSI handling calls this with the range between the FSI and its PDI.
    /// </summary>
    private byte ComputeParagraphLevel(int start, int end)
    {
        for (int index = start; index < end; index++)
        {
            BidiClass value = _classes[index];
            if (UnicodeData.IsIsolateInitiator(value))
            {
                index = _matchingPdi[index];
            }
            else if (value == BidiClass.L)
            {
                return 0;
            }
            else if (value is BidiClass.R or BidiClass.AL)
            {
                return 1;
            }
        }

        return 0;
    }

    /// <summary>
    /// For each initiator, counts nested initiators and PDIs forward until the depth returns to
    /// zero, and the PDI found there is the match. For LRI a RLI b PDI PDI at indices 0..5, this
    /// pairs 0 with 5 and 2 with 4. An initiator without a match points to _length.
    /// </summary>
    private void ComputeMatchingIsolates()
    {
        for (int index = 0; index < _length; index++)
        {
            _matchingPdi[index] = -1;
            _matchingIsolate[index] = -1;
        }

        for (int index = 0; index < _length; index++)
        {
            if (!UnicodeData.IsIsolateInitiator(_classes[index]))
            {
                continue;
            }

            int depth = 1;
            int match = index + 1;
            for (; match < _length; match++)
            {
                BidiClass value = _classes[match];
                if (UnicodeData.IsIsolateInitiator(value)) depth++;
                else if (value == BidiClass.PDI && --depth == 0) break;
            }

            _matchingPdi[index] = match < _length ? match : _length;
            if (match < _length) _matchingIsolate[match] = index;
        }
    }

    /// <summary>
    /// Walks the paragraph once with a stack of DirectionalStatus entries. Each unit gets its level
    /// from the top entry, and its class is replaced when that entry carries an override. The
    /// overflow counters track pushes refused because the next level would exceed MaximumDepth, so
    /// the matching PDF or PDI pops nothing. validIsolate counts the isolate entries on the stack,
    /// so a PDI without one is ignored.
    /// </summary>
    private void ResolveExplicitLevels()
    {
        var stack = new Stack<DirectionalStatus>(MaximumDepth + 2);
        // This base entry at ParagraphLevel with no override stays at the bottom. PDF needs at
        // least two entries to pop, and PDI only pops down through an isolate entry.
        stack.Push(new DirectionalStatus(ParagraphLevel, BidiClass.ON, false));
        int overflowIsolate = 0;
        int overflowEmbedding = 0;
        int validIsolate = 0;

        for (int index = 0; index < _length; index++)
        {
            BidiClass original = _originalClasses[index];
            switch (original)
            {
                case BidiClass.RLE:
                case BidiClass.LRE:
                case BidiClass.RLO:
                case BidiClass.LRO:
                {
                    bool rightToLeft = original is BidiClass.RLE or BidiClass.RLO;
                    // The embedding control itself takes the level outside the new embedding.
                    _levels[index] = stack.Peek().Level;
                    byte level = NextLevel(stack.Peek().Level, rightToLeft);
                    // A push is refused once the level would pass MaximumDepth or an earlier push
                    // has overflowed. Embedding overflow is counted only when no isolate overflow
                    // is pending.
                    if (level <= MaximumDepth && overflowIsolate == 0 && overflowEmbedding == 0)
                    {
                        BidiClass over = original switch { BidiClass.LRO => BidiClass.L, BidiClass.RLO => BidiClass.R, _ => BidiClass.ON };
                        stack.Push(new DirectionalStatus(level, over, false));
                    }
                    else if (overflowIsolate == 0)
                    {
                        overflowEmbedding++;
                    }
                    break;
                }
                case BidiClass.RLI:
                case BidiClass.LRI:
                case BidiClass.FSI:
                {
                    // FSI takes its direction from the first strong class between it and its
                    // matching PDI. When it has no match, the scan runs to the paragraph end.
                    bool rightToLeft = original == BidiClass.RLI;
                    if (original == BidiClass.FSI)
                    {
                        int match = _matchingPdi[index];
                        rightToLeft = ComputeParagraphLevel(index + 1, match) == 1;
                    }

                    _levels[index] = stack.Peek().Level;
                    // The initiator belongs to the enclosing embedding, so it takes that level and
                    // override before the new entry is pushed.
                    if (stack.Peek().OverrideStatus != BidiClass.ON) _classes[index] = stack.Peek().OverrideStatus;
                    byte level = NextLevel(stack.Peek().Level, rightToLeft);
                    if (level <= MaximumDepth && overflowIsolate == 0 && overflowEmbedding == 0)
                    {
                        validIsolate++;
                        stack.Push(new DirectionalStatus(level, BidiClass.ON, true));
                    }
                    else
                    {
                        overflowIsolate++;
                    }
                    break;
                }
                case BidiClass.PDI:
                    // A PDI first cancels an overflowed isolate. Otherwise, if a valid isolate is
                    // open, it drops any embeddings opened inside that isolate, clears their
                    // overflow count, and pops the isolate entry itself.
                    if (overflowIsolate > 0)
                    {
                        overflowIsolate--;
                    }
                    else if (validIsolate > 0)
                    {
                        overflowEmbedding = 0;
                        while (!stack.Peek().Isolate) stack.Pop();
                        stack.Pop();
                        validIsolate--;
                    }
                    // After popping, the PDI takes the level of the entry it returned to, which is
                    // the same level its initiator received.
                    _levels[index] = stack.Peek().Level;
                    if (stack.Peek().OverrideStatus != BidiClass.ON) _classes[index] = stack.Peek().OverrideStatus;
                    break;
                case BidiClass.PDF:
                    _levels[index] = stack.Peek().Level;
                    // PDF is ignored inside an overflowed isolate. Otherwise it cancels an
                    // overflowed embedding first, and it only pops an entry that is neither an
                    // isolate nor the base.
                    if (overflowIsolate == 0)
                    {
                        if (overflowEmbedding > 0) overflowEmbedding--;
                        else if (!stack.Peek().Isolate && stack.Count >= 2) stack.Pop();
                    }
                    break;
                // A paragraph separator restores the initial stack and counters and takes
                // ParagraphLevel.
                case BidiClass.B:
                    stack.Clear();
                    stack.Push(new DirectionalStatus(ParagraphLevel, BidiClass.ON, false));
                    overflowIsolate = 0; overflowEmbedding = 0; validIsolate = 0;
                    _levels[index] = ParagraphLevel;
                    break;
                // BN keeps its own class even when an override is active.
                case BidiClass.BN:
                    _levels[index] = stack.Peek().Level;
                    break;
                default:
                    _levels[index] = stack.Peek().Level;
                    if (stack.Peek().OverrideStatus != BidiClass.ON) _classes[index] = stack.Peek().OverrideStatus;
                    break;
            }
        }
    }

    /// <summary>
    /// Gives the least odd level above level for right-to-left, or the least even level above it
    /// for left-to-right. From 2, RTL gives (3|1)=3 and LTR gives (4&amp;~1)=4. From 1, RTL gives 3
    /// and LTR gives 2.
    /// </summary>
    private static byte NextLevel(byte level, bool rightToLeft)
        => rightToLeft ? (byte)((level + 1) | 1) : (byte)((level + 2) & ~1);

    /// <summary>
    /// First splits the paragraph into level runs: maximal stretches of equal level that ignore
    /// units removed by X9, so a removed control between two same-level units does not split them.
    /// Then it chains runs: a run ending in an isolate initiator continues with the run that starts
    /// at its matching PDI. Runs beginning with a matched PDI are not used as starting points,
    /// because they are reached through their initiator's chain.
    /// </summary>
    private List<IsolatingRunSequence> BuildIsolatingRunSequences()
    {
        var result = new List<IsolatingRunSequence>();
        var runs = new List<int[]>();
        var runByStart = new Dictionary<int, int>();
        int scan = 0;

        while (scan < _length)
        {
            if (UnicodeData.IsRemovedByX9(_originalClasses[scan])) { scan++; continue; }
            byte level = _levels[scan];
            var members = new List<int>();
            while (scan < _length)
            {
                if (UnicodeData.IsRemovedByX9(_originalClasses[scan])) { scan++; continue; }
                if (_levels[scan] != level) break;
                members.Add(scan);
                scan++;
            }

            if (members.Count > 0)
            {
                // runByStart lets a matching PDI index be looked up as the first member of a run.
                runByStart[members[0]] = runs.Count;
                runs.Add(members.ToArray());
            }
        }

        var used = new bool[runs.Count];
        for (int start = 0; start < runs.Count; start++)
        {
            if (used[start] || (_classes[runs[start][0]] == BidiClass.PDI && _matchingIsolate[runs[start][0]] >= 0))
                continue;

            var merged = new List<int>();
            int currentRun = start;
            while (true)
            {
                used[currentRun] = true;
                int[] current = runs[currentRun];
                merged.AddRange(current);
                int last = current[^1];
                if (!UnicodeData.IsIsolateInitiator(_originalClasses[last])) break;
                int pdi = _matchingPdi[last];
                // The chain ends when the initiator has no match, when its PDI does not begin a
                // run, or when that run has already been used.
                if (pdi >= _length || !runByStart.TryGetValue(pdi, out int next) || used[next]) break;
                currentRun = next;
            }

            if (merged.Count > 0)
            {
                result.Add(BuildSequence(merged.ToArray()));
            }
        }

        return result;
    }

    /// <summary>
    /// The start class comes from the higher of the sequence level and the level of the nearest
    /// unremoved unit before it, or ParagraphLevel at the paragraph start: odd gives R and even
    /// gives L. For level 2 after a level 1 unit the higher is 2, so the start is L. The end class
    /// is found the same way from the next unremoved unit.
    /// </summary>
    private IsolatingRunSequence BuildSequence(int[] indices)
    {
        byte level = _levels[indices[0]];
        int previous = indices[0] - 1;
        while (previous >= 0 && UnicodeData.IsRemovedByX9(_originalClasses[previous]))
        {
            previous--;
        }

        byte previousLevel = previous >= 0 ? _levels[previous] : ParagraphLevel;
        BidiClass start = (Math.Max(level, previousLevel) & 1) != 0 ? BidiClass.R : BidiClass.L;
        int last = indices[^1];
        // A sequence ending in an unmatched isolate initiator compares its level with
        // ParagraphLevel instead of the next unit.
        if (UnicodeData.IsIsolateInitiator(_classes[last]) && _matchingPdi[last] >= _length)
        {
            return new IsolatingRunSequence { Indices = indices, Level = level, StartOfSequence = start, EndOfSequence = (Math.Max(level, ParagraphLevel) & 1) != 0 ? BidiClass.R : BidiClass.L };
        }

        int next = last + 1;
        while (next < _length && UnicodeData.IsRemovedByX9(_originalClasses[next])) next++;
        byte nextLevel = next < _length ? _levels[next] : ParagraphLevel;
        BidiClass end = (Math.Max(level, nextLevel) & 1) != 0 ? BidiClass.R : BidiClass.L;
        return new IsolatingRunSequence { Indices = indices, Level = level, StartOfSequence = start, EndOfSequence = end };
    }

    // W1-W7 rules.
    private void ResolveWeakTypes(IsolatingRunSequence sequence)
    {
        // Each pass reads classes written by the passes before it, so the order of these loops
        // matters.
        int[] idx = sequence.Indices;
        BidiClass previous = sequence.StartOfSequence;
        foreach (int i in idx)
        {
            // NSM copies the class of the unit before it in the sequence, or the start class for
            // the first member, and becomes ON after an isolate initiator or PDI. Because previous
            // holds the rewritten class, a chain of NSMs all take the same class.
            if (_classes[i] == BidiClass.NSM)
            {
                _classes[i] = UnicodeData.IsIsolateInitiator(previous) || previous == BidiClass.PDI ? BidiClass.ON : previous;
            }
            previous = _classes[i];
        }

        // EN becomes AN when the most recent class accepted by IsStrong, starting from the start
        // class, is AL.
        BidiClass strong = sequence.StartOfSequence;
        foreach (int i in idx)
        {
            BidiClass value = _classes[i];
            if (UnicodeData.IsStrong(value))
            {
                strong = value;
            }
            else if (value == BidiClass.EN && strong == BidiClass.AL)
            {
                _classes[i] = BidiClass.AN;
            }
        }

        // AL is folded into R only after the EN check above has used it.
        foreach (int i in idx)
        {
            if (_classes[i] == BidiClass.AL)
            {
                _classes[i] = BidiClass.R;
            }
        }

        // A single separator between two numbers of the same kind joins them: EN ES EN and EN CS
        // EN give EN, and AN CS AN gives AN. The first and last members are skipped because each
        // lacks a neighbour on one side.
        for (int position = 1; position < idx.Length - 1; position++)
        {
            BidiClass value = _classes[idx[position]];
            if (value is not (BidiClass.ES or BidiClass.CS))
            {
                continue;
            }

            BidiClass before = _classes[idx[position - 1]];
            BidiClass after = _classes[idx[position + 1]];
            if (before == BidiClass.EN && after == BidiClass.EN)
            {
                _classes[idx[position]] = BidiClass.EN;
            }
            else if (value == BidiClass.CS && before == BidiClass.AN && after == BidiClass.AN)
            {
                _classes[idx[position]] = BidiClass.AN;
            }
        }

        for (int position = 0; position < idx.Length; position++)
        {
            if (_classes[idx[position]] != BidiClass.ET)
            {
                continue;
            }

            // A whole run of ET becomes EN when either end touches EN, so ET ET EN yields EN EN
            // EN. position then skips past the run.
            int start = position, end = position;
            while (end + 1 < idx.Length && _classes[idx[end + 1]] == BidiClass.ET) end++;
            bool adjacent = (start > 0 && _classes[idx[start - 1]] == BidiClass.EN) || (end + 1 < idx.Length && _classes[idx[end + 1]] == BidiClass.EN);
            if (adjacent)
            {
                for (int inner = start; inner <= end; inner++) _classes[idx[inner]] = BidiClass.EN;
            }

            position = end;
        }

        // Separators and terminators left over after the number rules become ON, so the neutral
        // rules handle them.
        foreach (int i in idx)
        {
            BidiClass value = _classes[i];
            if (value is BidiClass.ES or BidiClass.ET or BidiClass.CS)
            {
                _classes[i] = BidiClass.ON;
            }
        }

        // EN becomes L when the most recent L or R, counting the start class, is L. Other classes
        // do not change the tracked value.
        previous = sequence.StartOfSequence;
        foreach (int i in idx)
        {
            BidiClass value = _classes[i];
            if (value is BidiClass.L or BidiClass.R)
            {
                previous = value;
            }
            else if (value == BidiClass.EN && previous == BidiClass.L)
            {
                _classes[i] = BidiClass.L;
            }
        }
    }

    // N0: resolve paired brackets from the strong directions enclosed by and preceding each pair.
    private void ResolvePairedBrackets(IsolatingRunSequence sequence, ReadOnlySpan<int> codePoints)
    {
        // Only units still classed ON can be brackets, so brackets already overridden or resolved
        // to another class are ignored.
        int[] idx = sequence.Indices;
        var pairs = new List<(int Open, int Close)>();
        var stack = new Stack<(int Pair, int Position)>();
        for (int position = 0; position < idx.Length; position++)
        {
            int i = idx[position];
            if (_classes[i] != BidiClass.ON) continue;
            (int pair, bool open)? bracket = UnicodeData.GetBracketPair(codePoints[i]);
            if (bracket is null) continue;
            if (bracket.Value.open)
            {
                // When 63 openers are pending, the method stops before resolving any pair. All
                // brackets in the sequence are then left to the neutral rules.
                if (stack.Count >= 63) return;
                stack.Push((bracket.Value.pair, position));
            }
            else
            {
                // Stack enumeration runs from the top, so a closer matches the nearest pending
                // opener of the same pair. That opener and everything pushed after it are
                // discarded, and a closer with no matching opener is ignored.
                foreach (var item in stack)
                {
                    int pair = item.Pair, opening = item.Position;
                    if (pair != bracket.Value.pair) continue;
                    pairs.Add((opening, position)); while (stack.Count > 0 && stack.Peek().Position != opening) stack.Pop(); if (stack.Count > 0) stack.Pop(); break;
                }
            }
        }

        // Pairs are resolved in the order of their openers. An outer opener is therefore already
        // resolved when a nested pair looks back for a preceding strong type.
        pairs.Sort(static (a, b) => a.Open.CompareTo(b.Open));
        BidiClass embed = (sequence.Level & 1) == 0 ? BidiClass.L : BidiClass.R;
        BidiClass oppositeEmbed = embed == BidiClass.L ? BidiClass.R : BidiClass.L;
        foreach (var (open, close) in pairs)
        {
            bool sawEmbedding = false;
            bool sawOpposite = false;
            for (int position = open + 1; position < close; position++)
            {
                // StrongDirectionOf counts EN and AN as R, so numbers inside the pair act as
                // right-to-left content.
                BidiClass direction = StrongDirectionOf(_classes[idx[position]]);
                if (direction == embed)
                {
                    sawEmbedding = true;
                    break;
                }

                // Any strong type other than the embedding direction counts as opposite.
                if (direction != BidiClass.ON) sawOpposite = true;
            }

            BidiClass resolved;
            if (sawEmbedding)
            {
                resolved = embed;
            }
            else if (sawOpposite)
            {
                // With only opposite-direction content inside, the pair takes the opposite
                // direction when the first strong type before the opener (or the start class) is
                // also opposite. Otherwise it takes the embedding direction.
                BidiClass previous = sequence.StartOfSequence;
                for (int position = open - 1; position >= 0; position--)
                {
                    BidiClass direction = StrongDirectionOf(_classes[idx[position]]);
                    if (direction != BidiClass.ON)
                    {
                        previous = direction;
                        break;
                    }
                }

                resolved = previous == oppositeEmbed ? oppositeEmbed : embed;
            }
            else
            {
                // A pair with no strong content inside stays ON for the neutral rules.
                continue;
            }

            _classes[idx[open]] = resolved;
            _classes[idx[close]] = resolved;
            // NSMs after either bracket, judged by their original class, take the bracket's
            // resolved class as well.
            PropagateToFollowingMarks(idx, open, resolved);
            PropagateToFollowingMarks(idx, close, resolved);
        }
    }

    private void PropagateToFollowingMarks(int[] indices, int position, BidiClass resolved)
    {
        for (int next = position + 1; next < indices.Length && _originalClasses[indices[next]] == BidiClass.NSM; next++)
        {
            _classes[indices[next]] = resolved;
        }
    }

    private static BidiClass StrongDirectionOf(BidiClass type) => type switch
    {
        BidiClass.L => BidiClass.L,
        BidiClass.R or BidiClass.EN or BidiClass.AN => BidiClass.R,
        _ => BidiClass.ON,
    };

    // N1-N2: resolve contiguous separators/isolates as L, R, or the paragraph/isolate-run edge.
    private void ResolveNeutralTypes(IsolatingRunSequence sequence)
    {
        // A maximal run of neutrals and isolate controls takes the strong direction on both sides
        // when those directions agree, with EN and AN counting as R and the start and end classes
        // used at the sequence edges. Otherwise the run takes the embedding direction. At level 0,
        // R ON EN resolves the ON to R, while L ON R resolves it to L.
        int[] idx = sequence.Indices;
        BidiClass embed = (sequence.Level & 1) == 0 ? BidiClass.L : BidiClass.R;
        for (int position = 0; position < idx.Length; position++)
        {
            if (!IsNeutralOrIsolate(_classes[idx[position]]))
            {
                continue;
            }

            int start = position, end = position;
            while (end + 1 < idx.Length && IsNeutralOrIsolate(_classes[idx[end + 1]])) end++;
            BidiClass before = start > 0 ? StrongDirectionOf(_classes[idx[start - 1]]) : sequence.StartOfSequence;
            BidiClass after = end + 1 < idx.Length ? StrongDirectionOf(_classes[idx[end + 1]]) : sequence.EndOfSequence;
            BidiClass resolved = before == after && before != BidiClass.ON ? before : embed;
            for (int inner = start; inner <= end; inner++) _classes[idx[inner]] = resolved;
            position = end;
        }
    }

    private static bool IsNeutralOrIsolate(BidiClass type)
        => type is BidiClass.WS or BidiClass.ON or BidiClass.B or BidiClass.S
            or BidiClass.LRI or BidiClass.RLI or BidiClass.FSI or BidiClass.PDI;

    // I1/I2 rules for even and odd embedding levels, then levels for characters removed by X9.
    private void ResolveImplicitLevels(IsolatingRunSequence sequence)
    {
        // At even levels R rises by one and EN or AN by two. At odd levels L, EN and AN rise by
        // one. For example, EN at level 0 ends at 2, and L at level 1 also ends at 2.
        bool evenLevel = (sequence.Level & 1) == 0;
        foreach (int i in sequence.Indices)
        {
            BidiClass value = _classes[i];
            if (evenLevel)
            {
                if (value == BidiClass.R) _levels[i] += 1;
                else if (value is BidiClass.EN or BidiClass.AN) _levels[i] += 2;
            }
            else if (value is BidiClass.L or BidiClass.EN or BidiClass.AN)
            {
                _levels[i] += 1;
            }
        }

        // Units removed by X9 belong to no sequence, so they copy the level of the unit before
        // them, or ParagraphLevel at index 0. The forward scan lets a run of such units pass that
        // level along.
        for (int i = 0; i < _length; i++)
        {
            if (UnicodeData.IsRemovedByX9(_originalClasses[i]))
            {
                _levels[i] = i > 0 ? _levels[i - 1] : ParagraphLevel;
            }
        }
    }

    /// <summary>
    /// Grows all five arrays together, to at least 64 entries and otherwise by doubling, so a
    /// request for 100 with capacity 64 gives 128. The old contents are dropped, because Resolve
    /// refills every entry it later reads.
    /// </summary>
    private void EnsureCapacity(int length)
    {
        if (_originalClasses.Length >= length) return;
        int capacity = Math.Max(length, Math.Max(64, _originalClasses.Length * 2));
        _originalClasses = new BidiClass[capacity]; _classes = new BidiClass[capacity]; _levels = new byte[capacity];
        _matchingPdi = new int[capacity]; _matchingIsolate = new int[capacity];
    }
}
