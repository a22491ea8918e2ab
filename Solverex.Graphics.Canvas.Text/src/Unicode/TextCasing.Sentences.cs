using System;
using System.Collections.Generic;
using System.Globalization;

namespace Solverex.Graphics.Canvas.Text.Unicode;

public static partial class TextCasing
{
    /// <summary>
    /// The sentence segments overlapping <c>[<paramref name="from"/>, <paramref name="to"/>)</c>,
    /// clipped to that range, for capitalising the first word of each sentence. Only the part of a
    /// sentence inside the range is returned, so a selection-scoped case change never rewrites text
    /// outside the selection.
    /// </summary>
    public static IEnumerable<(int Start, int End)> Sentences(string text, int from, int to)
    {
        ArgumentNullException.ThrowIfNull(text);
        var start = Math.Clamp(from, 0, text.Length);
        var selectionEnd = Math.Clamp(to, start, text.Length);
        if (start == selectionEnd)
        {
            yield break;
        }

        // The boundary table is built once here and reused for every lookup below.
        var boundaries = SentenceBoundaries(text);

        // Scan whole sentences, but clamp what is emitted to the selection: the enumeration starts at
        // the sentence that contains the selection start (or the next one, when the selection starts
        // in a gap), and stops with the sentence containing "to", clipped to it.
        var startOfSentence = BeginOfSentence(text, boundaries, selectionEnd);
        var lastSentenceEnd = Math.Min(selectionEnd, EndOfSentence(text, boundaries, startOfSentence));
        var currentStart = start;
        var currentEnd = EndOfSentence(text, boundaries, currentStart);
        if (currentEnd <= start)
        {
            // The selection starts past the current sentence's end (inside the gap that follows it),
            // so continue with the next sentence.
            var next = NextWordStart(text, currentEnd);
            currentStart = BeginOfSentence(text, boundaries, next);
            currentEnd = EndOfSentence(text, boundaries, currentStart);
        }

        // Clipping happens after the gap adjustment, so the first segment starts no earlier than
        // the selection.
        currentStart = Math.Max(start, currentStart);
        currentEnd = Math.Min(selectionEnd, currentEnd);

        // The sentence scan is monotone and bounded by the text, but a guard turns any defect in the
        // boundary logic into a terminating enumeration rather than a hang.
        var guard = 0;
        // The guard allows at most Length+1 iterations, which is enough for one segment per
        // character.
        while (currentStart < lastSentenceEnd && guard++ <= text.Length)
        {
            if (currentEnd > currentStart)
            {
                yield return (currentStart, currentEnd);
            }

            var nextStart = NextWordStart(text, currentEnd);
            // If there was no forward progress, for example at the end of the text, the
            // enumeration stops.
            if (nextStart <= currentStart)
            {
                yield break;
            }

            currentStart = nextStart;
            currentEnd = Math.Min(selectionEnd, EndOfSentence(text, boundaries, currentStart));
        }
    }

    /// <summary>
    /// The end of the sentence segment containing <paramref name="position"/>, with trailing
    /// whitespace trimmed off.
    /// </summary>
    public static int EndOfSentence(string text, int position)
    {
        ArgumentNullException.ThrowIfNull(text);
        return EndOfSentence(text, SentenceBoundaries(text), position);
    }

    /// <summary>
    /// The start of the sentence segment containing <paramref name="position"/>, with leading
    /// whitespace skipped.
    /// </summary>
    public static int BeginOfSentence(string text, int position)
    {
        ArgumentNullException.ThrowIfNull(text);
        return BeginOfSentence(text, SentenceBoundaries(text), position);
    }

    /// <summary>Sentence segment end over a caller-cached <see cref="SentenceBoundaries"/> result,
    /// so the sentence iterator computes the boundary table once and reuses it across segments.</summary>
    private static int EndOfSentence(string text, int[] boundaries, int position)
    {
        if (text.Length == 0)
        {
            return 0;
        }

        var at = Math.Clamp(position, 0, text.Length);
        // Position Length is moved back one unit so that the end of the text falls in the last
        // sentence instead of past all boundaries.
        if (at == text.Length)
        {
            at--;
        }

        var end = text.Length;
        // The first boundary above the position ends its segment; if none is found, the segment
        // runs to the end of the text.
        foreach (var boundary in boundaries)
        {
            if (boundary > at)
            {
                end = boundary;
                break;
            }
        }

        // Trailing whitespace and separators that belong to the segment are excluded from the
        // returned end.
        while (end > 0 && char.IsWhiteSpace(text[end - 1]))
        {
            end--;
        }

        return end;
    }

    /// <summary>Sentence segment start over a caller-cached <see cref="SentenceBoundaries"/> result.</summary>
    private static int BeginOfSentence(string text, int[] boundaries, int position)
    {
        if (text.Length == 0)
        {
            return 0;
        }

        var at = Math.Clamp(position, 0, text.Length);
        if (at == text.Length)
        {
            at--;
        }

        var start = 0;
        foreach (var boundary in boundaries)
        {
            if (boundary > at)
            {
                break;
            }

            // The last boundary at or before the position is the start of its segment.
            start = boundary;
        }

        // Skipping stops one unit before the end, so an all-whitespace tail still gives a valid
        // index in range.
        while (start + 1 < text.Length && char.IsWhiteSpace(text[start]))
        {
            start++;
        }

        return start;
    }

    /// <summary>
    /// Sentence-break offsets: 0, the end of each sentence segment, and <c>text.Length</c>. A segment
    /// ends after a line separator, or after a terminator together with its closing punctuation, the
    /// spaces that follow and at most one line separator. A full stop does not end a sentence before a
    /// digit, between two upper-case letters, or when a lower-case letter follows it; no terminator
    /// does when another terminator or a continuation mark follows.
    /// </summary>
    public static int[] SentenceBoundaries(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var boundaries = new List<int> { 0 };
        var position = 0;
        while (position < text.Length)
        {
            var character = text[position];
            if (IsSep(character))
            {
                var following = position + 1;
                // CRLF is treated as one separator so that no boundary falls between CR and LF.
                if (character == '\r' && following < text.Length && text[following] == '\n')
                {
                    following++;
                }

                boundaries.Add(following);
                position = following;
                continue;
            }

            var isATerm = IsATerm(character);
            if (!isATerm && !IsSTerm(character))
            {
                position++;
                continue;
            }

            var after = position + 1;
            var afterClose = after;
            while (afterClose < text.Length && IsClose(text[afterClose]))
            {
                afterClose++;
            }

            var afterSpace = afterClose;
            while (afterSpace < text.Length && IsSpace(text[afterSpace]))
            {
                afterSpace++;
            }

            // ATerm Numeric: a full stop immediately before a digit is a decimal separator, not a break.
            if (isATerm && after < text.Length && char.IsDigit(text[after]))
            {
                position = after;
                continue;
            }

            // ATerm between upper-case letters (initials such as "U.S."): no break.
            if (isATerm && position > 0 && IsUpper(text[position - 1]) && after < text.Length && IsUpper(text[after]))
            {
                position = after;
                continue;
            }

            // STerm/ATerm followed (past closers and spaces) by a SContinue/STerm/ATerm: no break yet.
            if (afterSpace < text.Length && (IsSTerm(text[afterSpace]) || IsATerm(text[afterSpace]) || IsSContinue(text[afterSpace])))
            {
                position = afterSpace;
                continue;
            }

            // ATerm followed (past its closers) by a lower-case letter: the sentence continues there.
            if (isATerm)
            {
                var lower = afterSpace;
                // This scans past anything that is not a letter, separator or terminator, so in
                // "etc. (see" the lower-case "s" keeps the sentence going.
                while (lower < text.Length && !IsLetterClass(text[lower]) && !IsSep(text[lower]) && !IsSTerm(text[lower]) && !IsATerm(text[lower]))
                {
                    lower++;
                }

                if (lower < text.Length && IsLower(text[lower]))
                {
                    position = afterSpace;
                    continue;
                }
            }

            // The break comes after the spaces and one line separator, if present.
            var end = afterSpace;
            if (end < text.Length && IsSep(text[end]))
            {
                var separator = text[end];
                end++;
                if (separator == '\r' && end < text.Length && text[end] == '\n')
                {
                    end++;
                }
            }

            // end always lies past position here, so the else branch only guards against a stall.
            if (end > position)
            {
                boundaries.Add(end);
                position = end;
            }
            else
            {
                position++;
            }
        }

        // An empty text gives { 0 } only, because the last boundary already equals Length.
        if (boundaries[^1] != text.Length)
        {
            boundaries.Add(text.Length);
        }

        return boundaries.ToArray();
    }

    /// <summary>A mandatory line or paragraph separator: LF, CR, NEL, LS or PS.</summary>
    private static bool IsSep(char c) => c is '\n' or '\r' or '\u0085' or '\u2028' or '\u2029';

    /// <summary>Whitespace that is not a line or paragraph separator.</summary>
    private static bool IsSpace(char c) => char.IsWhiteSpace(c) && !IsSep(c);

    /// <summary>A Sentence_Break <c>ATerm</c>: full stop, one dot leader, small and fullwidth full stop.</summary>
    private static bool IsATerm(char c) => c is '.' or '\u2024' or '\uFE52' or '\uFF0E';

    /// <summary>A Sentence_Break <c>STerm</c>: a sentence terminator from <see cref="STermRanges"/>.</summary>
    private static bool IsSTerm(char c) => InRanges(STermRanges, c);

    /// <summary>A Sentence_Break <c>SContinue</c>: a mark from <see cref="SContinueRanges"/>.</summary>
    private static bool IsSContinue(char c) => InRanges(SContinueRanges, c);

    /// <summary>Quotes and brackets that stay with a preceding terminator (Sentence_Break <c>Close</c>).</summary>
    private static bool IsClose(char c) => c is '"' or '\'' || CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.OpenPunctuation or UnicodeCategory.ClosePunctuation or UnicodeCategory.InitialQuotePunctuation or UnicodeCategory.FinalQuotePunctuation;

    private static bool IsLower(char c) => CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.LowercaseLetter;

    private static bool IsUpper(char c) => CharUnicodeInfo.GetUnicodeCategory(c) is UnicodeCategory.UppercaseLetter or UnicodeCategory.TitlecaseLetter;

    private static bool IsLetterClass(char c) => char.IsLetter(c);

    /// <summary>Whether <paramref name="codePoint"/> lies in one of the half-open ranges of a sorted pair table.</summary>
    private static bool InRanges(int[] ranges, int codePoint)
    {
        // The table is read as pairs, so hi indexes pairs, not ints; an odd-length table would
        // lose its last value.
        int lo = 0, hi = ranges.Length / 2 - 1;
        while (lo <= hi)
        {
            var mid = (lo + hi) / 2;
            // Each range is half-open: a code point equal to a range's end value falls outside
            // that range.
            if (codePoint < ranges[mid * 2])
            {
                hi = mid - 1;
            }
            else if (codePoint >= ranges[mid * 2 + 1])
            {
                lo = mid + 1;
            }
            else
            {
                return true;
            }
        }

        return false;
    }
}
