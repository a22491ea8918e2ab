using System;
using System.Collections.Generic;
using System.Globalization;

namespace Solverex.Graphics.Canvas.Text.Unicode;

/// <summary>
/// Extension methods for text segmentation by grapheme clusters and words.
/// </summary>
/// <remarks>
/// Grapheme clusters come from <see cref="StringInfo"/>; word classes are derived from
/// <see cref="CharUnicodeInfo"/> categories. Line breaking is not handled here.
/// </remarks>
public static class TextSegmentation
{
    /// <summary>The class of a logical character, for the word-boundary class transition.</summary>
    private enum WordClass
    {
        Whitespace,
        Word,
        Punctuation,
    }

    /// <summary>
    /// The unit of movement and deletion for cursor operations: a <i>grapheme cluster</i> — a base
    /// character together with the combining marks, Hangul jamo sequences, ZWJ emoji sequences and
    /// regional-indicator pairs that render as one glyph. Moving or removing by a single UTF-16 code
    /// unit would strand or tear combining marks.
    /// </summary>
    /// <param name="text">The logical text.</param>
    /// <param name="index">The UTF-16 offset to start from; may be at or past the end.</param>
    /// <returns>
    /// The UTF-16 offset just after the grapheme cluster starting at <paramref name="index"/>, clamped
    /// to <c>text.Length</c>; already at the end, <c>text.Length</c> is returned.
    /// </returns>
    public static int NextGraphemeCluster(ReadOnlySpan<char> text, int index)
    {
        if (index >= text.Length)
        {
            return text.Length;
        }

        if (index < 0)
        {
            return 0;
        }

        // The slice starts at index, so the returned element length is added to index to give an
        // absolute offset.
        return index + StringInfo.GetNextTextElementLength(text[index..]);
    }

    /// <summary>
    /// The grapheme-cluster boundary before <paramref name="index"/>: the start of the cluster
    /// containing or just before it. Walks forward from the start of the text because a cluster
    /// boundary cannot be found reliably one code unit at a time from the right.
    /// </summary>
    public static int PreviousGraphemeCluster(ReadOnlySpan<char> text, int index)
    {
        if (index <= 0)
        {
            return 0;
        }

        if (index > text.Length)
        {
            index = text.Length;
        }

        // Each step walks a whole cluster from the start of the text, which is O(n) per call;
        // previous ends as the last cluster start below index.
        var previous = 0;
        var current = 0;
        while (current < index)
        {
            previous = current;
            // Clusters are always at least one unit long for non-empty input, so current strictly
            // increases and the loop ends.
            current += StringInfo.GetNextTextElementLength(text[current..]);
        }

        return previous;
    }

    /// <summary>
    /// Whether <paramref name="index"/> is a grapheme-cluster boundary: the start or end of the text,
    /// or the first code unit of a cluster. A position can miss a boundary only in the <i>middle</i>
    /// of a cluster, such as between the two halves of a surrogate pair or inside an emoji ZWJ sequence.
    /// </summary>
    public static bool IsGraphemeClusterBoundary(ReadOnlySpan<char> text, int index)
    {
        // Both ends, and positions outside the text, always count as boundaries.
        if (index <= 0 || index >= text.Length)
        {
            return true;
        }

        // Cluster lengths from the start are an accumulation, not an offset lookup, because
        // StringInfo exposes no "cluster length at offset" query — only the consuming walk below.
        var position = 0;
        while (position < index)
        {
            position += StringInfo.GetNextTextElementLength(text[position..]);
        }

        // If the walk jumps past index, the index lay inside a cluster.
        return position == index;
    }

    /// <summary>
    /// Every legal caret position in the text, in order, beginning at 0 and ending at
    /// <c>text.Length</c>. A zero-length input yields <c>{ 0 }</c>.
    /// </summary>
    public static int[] GetGraphemeClusterBoundaries(ReadOnlySpan<char> text)
    {
        // Capacity Length+1 is the most boundaries possible, reached when every unit is its own
        // cluster.
        var boundaries = new List<int>(text.Length + 1)
        {
            0,
        };

        var index = 0;
        while (index < text.Length)
        {
            index += StringInfo.GetNextTextElementLength(text[index..]);
            boundaries.Add(index);
        }

        return boundaries.ToArray();
    }

    /// <summary>The number of grapheme clusters in the text — the user-perceived character count,
    /// as distinct from <c>text.Length</c> code units.</summary>
    public static int CountGraphemeClusters(ReadOnlySpan<char> text)
    {
        var count = 0;
        var index = 0;
        while (index < text.Length)
        {
            index += StringInfo.GetNextTextElementLength(text[index..]);
            count++;
        }

        return count;
    }

    /// <summary>
    /// The UTF-16 offset of the <paramref name="clusterIndex"/>-th grapheme cluster (zero-based), or
    /// <c>text.Length</c> when there are fewer than <paramref name="clusterIndex"/> clusters.
    /// </summary>
    public static int GetClusterOffset(ReadOnlySpan<char> text, int clusterIndex)
    {
        if (clusterIndex <= 0)
        {
            return 0;
        }

        var offset = 0;
        var count = 0;
        // The loop stops at the end of the text, so an index past the last cluster returns
        // text.Length.
        while (offset < text.Length && count < clusterIndex)
        {
            offset += StringInfo.GetNextTextElementLength(text[offset..]);
            count++;
        }

        return offset;
    }

    /// <summary>
    /// The end of the word segment containing or following <paramref name="index"/>.
    /// </summary>
    /// <param name="text">The logical text.</param>
    /// <param name="index">The UTF-16 offset to start from.</param>
    /// <returns>
    /// The UTF-16 offset just after the run of same-class grapheme clusters starting at
    /// <paramref name="index"/>, extended past any following whitespace when that run is not itself
    /// whitespace.
    /// </returns>
    public static int NextWordBoundary(ReadOnlySpan<char> text, int index)
    {
        if (index >= text.Length)
        {
            return text.Length;
        }

        if (index < 0)
        {
            index = 0;
        }

        // A negative index was clamped above, so the class of the first cluster decides what
        // counts as the run.
        var wordClass = ClassifyAt(text, index);
        var next = index;
        // The class is read from the cluster's first unit only, and movement goes by whole
        // clusters so combining marks are never split.
        while (next < text.Length && ClassifyAt(text, next) == wordClass)
        {
            next = NextGraphemeCluster(text, next);
        }

        // Moving forward over a word also skips the whitespace after it, so the next stop is the
        // start of the following word; punctuation runs stay as their own segments.
        if (wordClass != WordClass.Whitespace)
        {
            while (next < text.Length && ClassifyAt(text, next) == WordClass.Whitespace)
            {
                next = NextGraphemeCluster(text, next);
            }
        }

        return next;
    }

    /// <summary>
    /// The start of the word segment containing <i>or preceding</i> <paramref name="index"/> — the
    /// backward counterpart of <see cref="NextWordBoundary"/> that word-wise backspace and ctrl+Left
    /// need.
    /// </summary>
    public static int PreviousWordBoundary(ReadOnlySpan<char> text, int index)
    {
        if (index <= 0)
        {
            return 0;
        }

        if (index > text.Length)
        {
            index = text.Length;
        }

        // Stepping back one cluster first means a caret already at a word start moves to the
        // previous word instead of staying put.
        var boundary = PreviousGraphemeCluster(text, index);

        // Skip back over whitespace first, then to the start of the run that precedes it.
        while (boundary > 0 && ClassifyAt(text, boundary) == WordClass.Whitespace)
        {
            boundary = PreviousGraphemeCluster(text, boundary);
        }

        // If only whitespace lies before the caret, the caret goes to the start of the text.
        if (boundary == 0)
        {
            return 0;
        }

        var wordClass = ClassifyAt(text, boundary);
        while (boundary > 0)
        {
            var previous = PreviousGraphemeCluster(text, boundary);
            // The loop stops at the first earlier cluster whose class differs, so the result is
            // the start of the same-class run.
            if (ClassifyAt(text, previous) != wordClass)
            {
                break;
            }

            boundary = previous;
        }

        return boundary;
    }

    /// <summary>
    /// Every word-segment boundary in the text as reached by <see cref="NextWordBoundary"/>, beginning
    /// with 0 and ending with <c>text.Length</c>.
    /// </summary>
    public static int[] GetWordBoundaries(ReadOnlySpan<char> text)
    {
        var boundaries = new List<int> { 0 };

        var index = 0;
        while (index < text.Length)
        {
            // NextWordBoundary always moves forward when index is below Length, so this loop ends.
            index = NextWordBoundary(text, index);
            boundaries.Add(index);
        }

        return boundaries.ToArray();
    }

    /// <summary>
    /// The word class at <paramref name="index"/>: whitespace (also past the end), word (letters,
    /// digits, underscore, and astral letters, digits and symbols), or punctuation for everything else.
    /// </summary>
    private static WordClass ClassifyAt(ReadOnlySpan<char> text, int index)
    {
        if (index >= text.Length)
        {
            // Treating past-the-end as whitespace lets the run loops stop without a separate
            // bounds check.
            return WordClass.Whitespace;
        }

        var current = text[index];
        // A lone surrogate is neither whitespace nor a letter, so it falls through to the pair
        // test below.
        if (char.IsWhiteSpace(current))
        {
            return WordClass.Whitespace;
        }

        // Alphanumerics, and '_' which joins words.
        if (char.IsLetterOrDigit(current) || current == '_')
        {
            return WordClass.Word;
        }

        // Astral code points (CJK extensions, emoji) arrive as a surrogate pair, and a unit inspected
        // on its own would read as an unpaired surrogate, so the pair is classified by its code point.
        if (char.IsHighSurrogate(current) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
        {
            var codePoint = char.ConvertToUtf32(current, text[index + 1]);

            // OtherSymbol counts as Word so that emoji join neighbouring word runs instead of
            // being punctuation.
            return CharUnicodeInfo.GetUnicodeCategory(codePoint)
                is UnicodeCategory.UppercaseLetter
                or UnicodeCategory.LowercaseLetter
                or UnicodeCategory.OtherLetter
                or UnicodeCategory.DecimalDigitNumber
                or UnicodeCategory.OtherSymbol
                ? WordClass.Word
                : WordClass.Punctuation;
        }

        // Everything else — punctuation, symbols, separators — is its own run: % # / , .
        return WordClass.Punctuation;
    }
}
