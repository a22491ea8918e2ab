using System;
using System.Collections.Generic;
using System.Globalization;

namespace Solverex.Graphics.Canvas.Text.Unicode;

/// <summary>
/// Unicode case operations over a UTF-16 range of a string:
/// <list type="bullet">
/// <item><description><c>from</c>/<c>to</c> are UTF-16 offsets into the text.</description></item>
/// <item><description>Case conversion is <i>length-changing</i> (ligatures and other SpecialCasing
/// expansions), so every operation produces a map from each input UTF-16 unit to its replacement
/// rather than mutating a shared buffer.</description></item>
/// <item><description>Supported changes are lower, upper, toggle, title (per word) and sentence
/// (first word of each sentence).</description></item>
/// </list>
/// </summary>
public static partial class TextCasing
{
    /// <summary>LATIN CAPITAL LETTER SHARP S (U+1E9E).</summary>
    private const string CapitalSharpS = "ẞ";

    /// <summary>
    /// Applies <paramref name="change"/> to the whole of <paramref name="text"/>; a null or empty text
    /// is returned as an empty string.
    /// </summary>
    public static string Apply(string text, LetterCase change)
    {
        if (string.IsNullOrEmpty(text))
        {
            // A null text comes back as the empty string, so callers never receive null from this
            // overload.
            return text ?? string.Empty;
        }

        // Converting the whole text is the range [0, Length); the range overload holds all of the
        // actual logic.
        return Apply(text, 0, text.Length, change);
    }

    /// <summary>
    /// Applies <paramref name="change"/> to the UTF-16 range <c>[<paramref name="from"/>,
    /// <paramref name="to"/>)</c> of <paramref name="text"/>, returning the whole text with that range
    /// converted. A multi-unit mapping is emitted once under the surrogate pair's first unit; the
    /// remaining units map to an empty string.
    /// </summary>
    public static string Apply(string text, int from, int to, LetterCase change)
    {
        ArgumentNullException.ThrowIfNull(text);

        // The map is indexed by input UTF-16 unit and holds null for units that are kept as they
        // are.
        var map = Map(text, from, to, change);
        // The capacity is only an initial guess, since expansions such as "ﬃ" to "FFI" make the
        // output longer than the input.
        var builder = new System.Text.StringBuilder(text.Length);
        for (var i = 0; i < text.Length; i++)
        {
            // A null entry keeps the original unit, and an empty entry drops the trailing half of
            // a pair whose replacement was already emitted.
            builder.Append(map[i] ?? text[i].ToString());
        }

        return builder.ToString();
    }

    /// <summary>
    /// Computes the UTF-16-unit replacement for every character of <paramref name="text"/> within
    /// <c>[<paramref name="from"/>, <paramref name="to"/>)</c>: <c>null</c> for no change, a string
    /// for the new characters, and an empty string for units already emitted by the leading unit of
    /// the same surrogate pair.
    /// </summary>
    public static string[] Map(string text, int from, int to, LetterCase change)
    {
        ArgumentNullException.ThrowIfNull(text);

        // Every slot starts as null, meaning "unchanged", so units outside the range need no
        // writes.
        var map = new string[text.Length];
        // Out-of-range bounds are clamped rather than rejected, and end is never below start, so
        // an inverted range becomes empty.
        var start = Math.Clamp(from, 0, text.Length);
        var end = Math.Clamp(to, start, text.Length);
        if (start == end)
        {
            return map;
        }

        switch (change)
        {
            case LetterCase.Lower:
                // The range bounds are passed down so the final-sigma check never looks at letters
                // outside the selection.
                ForEachCodePoint(text, start, end, (i, cp, len) => Put(map, text, i, len, LowerOf(cp, text, i, len, start, end)));
                break;

            case LetterCase.Upper:
                ForEachCodePoint(text, start, end, (i, cp, len) => Put(map, text, i, len, UpperOf(cp)));
                break;

            case LetterCase.Toggle:
                ForEachCodePoint(text, start, end, (i, cp, len) =>
                    Put(map, text, i, len, CharUnicodeInfo.GetUnicodeCategory(char.ConvertFromUtf32(cp), 0) == UnicodeCategory.LowercaseLetter ? UpperOf(cp) : LowerOf(cp, text, i, len, start, end)));
                break;

            // Title case capitalises the first character of every *word* and lowercases the rest of
            // it. Words are runs of letters and digits, with an apostrophe between two letters kept
            // inside the word, so a contraction such as "don't" is one unit.
            case LetterCase.Title:
                // Word spans come from Words and are already clipped to [start, end), so text
                // outside the selection is never touched.
                foreach (var (wordStart, wordEnd) in Words(text, start, end))
                {
                    Capitalise(map, text, wordStart, wordEnd);
                }

                break;

            // Any other value, including LetterCase.Sentence, capitalises the first character of
            // each sentence segment and lowers the rest of it.
            default:
                // Each sentence span is clipped to the selection, so a partial selection
                // capitalises from its own first character.
                foreach (var (sentenceStart, sentenceEnd) in Sentences(text, start, end))
                {
                    Capitalise(map, text, sentenceStart, sentenceEnd);
                }

                break;
        }

        return map;
    }

    /// <summary>
    /// Title-cases the first character of the half-open range <c>[<paramref name="start"/>,
    /// <paramref name="end"/>)</c> and lower-cases the remainder.
    /// </summary>
    private static void Capitalise(string[] map, string text, int start, int end)
    {
        if (start >= end)
        {
            return;
        }

        var first = start;
        // The pair test looks past end up to text.Length, so a selection ending between the halves
        // of a pair still title-cases the whole code point.
        var firstLength = char.IsHighSurrogate(text[first]) && first + 1 < text.Length && char.IsLowSurrogate(text[first + 1]) ? 2 : 1;
        var codePoint = firstLength == 2 ? char.ConvertToUtf32(text[first], text[first + 1]) : text[first];
        Put(map, text, first, firstLength, TitleOf(codePoint));

        // The lowered rest starts after the first code point, and the final-sigma context is
        // limited to this span, so a leading Σ cannot see a letter before it.
        ForEachCodePoint(text, first + firstLength, end, (i, cp, len) => Put(map, text, i, len, LowerOf(cp, text, i, len, first + firstLength, end)));
    }

    /// <summary>
    /// Stores the replacement for a code point at <c>text[index..index+length)</c>: null if a single
    /// unit is unchanged, otherwise the new string, with empty strings for the trailing half of a
    /// surrogate pair already emitted once at its leading half.
    /// </summary>
    private static void Put(string[] map, string text, int index, int length, string replacement)
    {
        // A single unit that maps to itself is stored as null so that Apply copies the original
        // instead of allocating a string.
        if (length == 1 && replacement.Length == 1 && replacement[0] == text[index])
        {
            // The null-forgiving operator only silences nullability; storing null here is
            // deliberate and means "unchanged".
            map[index] = null!;
            return;
        }

        map[index] = replacement;
        // The replacement belongs to the first unit of the pair; the trailing unit becomes empty
        // so the pair is not emitted twice.
        for (var i = 1; i < length; i++)
        {
            map[index + i] = string.Empty;
        }
    }

    /// <summary>
    /// Visits every code point's full span inside <c>[<paramref name="start"/>, <paramref name="end"/>)</c>,
    /// handling astral pairs as <i>one</i> unit.
    /// </summary>
    private static void ForEachCodePoint(string text, int start, int end, Action<int, int, int> visit)
    {
        var index = start;
        while (index < end)
        {
            // The pair test looks past end up to text.Length, so a range ending between two
            // halves still converts the whole code point.
            var high = char.IsHighSurrogate(text[index]) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]);
            var length = high ? 2 : 1;
            // A lone surrogate is passed as its own code unit value; ConvertFromUtf32 in LowerOf
            // and UpperOf may throw on such a value.
            visit(index, high ? char.ConvertToUtf32(text[index], text[index + 1]) : text[index], length);
            index += length;
        }
    }

    /// <summary>
    /// Lower-cases a code point, resolving two context cases: Greek capital sigma Σ (<c>ς</c> when it
    /// ends a word, <c>σ</c> otherwise) and dotted capital I İ (<c>i</c> followed by a combining dot).
    /// </summary>
    private static string LowerOf(int codePoint, string text, int index, int length, int from, int to)
    {
        return codePoint switch
        {
            '\u03a3' => IsFinalSigma(text, index, length, from, to) ? "ς" : "σ",
            '\u0130' => "\u0069\u0307",
            _ => char.ConvertFromUtf32(codePoint).ToLowerInvariant(),
        };
    }

    /// <summary>
    /// Σ lower-cases to ς when it is preceded by a cased letter and <i>not</i> followed by one, and to
    /// σ in every other context.
    /// </summary>
    private static bool IsFinalSigma(string text, int index, int length, int from, int to)
    {
        // The neighbours are single UTF-16 units, so an astral cased letter next to Σ is not
        // recognised as cased.
        var precededByCased = index > from && IsCased(text[index - 1]);
        var followingIndex = index + length;
        // Letters beyond the range end are ignored, so "ΑΣ|Α" with the selection ending after Σ
        // gives "ας", a final sigma.
        var followedByCased = followingIndex < to && IsCased(text[followingIndex]);
        return precededByCased && !followedByCased;
    }

    /// <summary>
    /// Whether a UTF-16 unit counts as a cased letter for the final-sigma rule: an upper, lower or
    /// title-case letter, or any unit that has a different upper or lower form.
    /// </summary>
    private static bool IsCased(char character)
    {
        return char.IsUpper(character) || char.IsLower(character)
            || CharUnicodeInfo.GetUnicodeCategory(character) == UnicodeCategory.TitlecaseLetter
            || (char.ToUpperInvariant(character) != character || char.ToLowerInvariant(character) != character);
    }

    /// <summary>
    /// Upper-cases a code point: ß becomes <c>ẞ</c>, the one-to-many SpecialCasing entries expand
    /// (ligatures such as ﬀ ﬁ ﬂ and the Armenian ﬓ–ﬗ), everything else uses the invariant mapping.
    /// </summary>
    private static string UpperOf(int codePoint)
    {
        // ß is checked before the expansion table, so its "SS" entry there is never used; the
        // result is always "ẞ".
        if (codePoint == 'ß')
        {
            return CapitalSharpS;
        }

        return UpperExpansions.TryGetValue(codePoint, out var expansion)
            ? expansion
            : char.ConvertFromUtf32(codePoint).ToUpperInvariant();
    }

    /// <summary>
    /// Title-cases a code point: ß becomes <c>ẞ</c>; otherwise the title expansion if one exists, else
    /// the upper expansion with all but its first character lowered, else the invariant culture's
    /// title case of the lowered character.
    /// </summary>
    private static string TitleOf(int codePoint)
    {
        if (codePoint == 'ß')
        {
            return CapitalSharpS;
        }

        // ß never reaches this lookup, so its "Ss" title entry is never used.
        if (TitleExpansions.TryGetValue(codePoint, out var title))
        {
            return title;
        }

        var text = char.ConvertFromUtf32(codePoint);
        // For example, ﬀ has no title entry but upper "FF", which gives "F" plus "f", so "Ff".
        return UpperExpansions.TryGetValue(codePoint, out var expanded)
            ? expanded[..1] + expanded[1..].ToLowerInvariant()
            : CultureInfo.InvariantCulture.TextInfo.ToTitleCase(text.ToLowerInvariant());
    }

    /// <summary>
    /// The words inside <c>[<paramref name="from"/>, <paramref name="to"/>)</c>: runs of letters and
    /// digits, with an apostrophe between two letters joining the run.
    /// </summary>
    public static IEnumerable<(int Start, int End)> Words(string text, int from, int to)
    {
        ArgumentNullException.ThrowIfNull(text);
        var start = Math.Clamp(from, 0, text.Length);
        var end = Math.Clamp(to, start, text.Length);
        var index = start;
        while (index < end)
        {
            // Astral letters are tested as whole code points at their high surrogate; a lone low
            // surrogate is not a word character and is skipped here.
            if (!IsWordCharacter(text, index))
            {
                index++;
                continue;
            }

            var wordStart = index;
            // The joining-apostrophe test needs a letter at index+1 before end, so an apostrophe
            // at the range edge ends the word there.
            while (index < end && (IsWordCharacter(text, index) || IsJoiningApostrophe(text, index, end)))
            {
                index += char.IsSurrogatePair(text, index) ? 2 : 1;
            }

            yield return (wordStart, Math.Min(index, end));
        }
    }

    private static bool IsWordCharacter(string text, int index)
    {
        // The index bounds checks let callers probe positions just outside the text without first
        // checking for them.
        return index >= 0 && index < text.Length && char.IsLetterOrDigit(text, index);
    }

    /// <summary>An apostrophe (ASCII or U+2019) with a letter on both sides, as in "don't".</summary>
    private static bool IsJoiningApostrophe(string text, int index, int end)
    {
        // Neighbours must be letters; digits do not join, so "1'2" is two words.
        return index > 0 && index + 1 < end
            && text[index] is '\'' or '\u2019'
            && char.IsLetter(text[index - 1]) && char.IsLetter(text[index + 1]);
    }

    /// <summary>
    /// The start of the next word after <paramref name="position"/>: skips the rest of the word at
    /// the position, then everything that is not a word character.
    /// </summary>
    public static int NextWordStart(string text, int position)
    {
        ArgumentNullException.ThrowIfNull(text);
        var index = Math.Clamp(position, 0, text.Length);
        // This skips the remainder of the current word including joined apostrophes, then skips
        // the gap after it; at the end of the text it returns text.Length.
        while (index < text.Length && (IsWordCharacter(text, index) || IsJoiningApostrophe(text, index, text.Length)))
        {
            index++;
        }

        while (index < text.Length && !IsWordCharacter(text, index))
        {
            index++;
        }

        return index;
    }

    /// <summary>
    /// The word strictly containing <paramref name="position"/>, or an empty range at the position
    /// when it is at a text edge or not inside a word.
    /// </summary>
    public static (int Start, int End) WordAround(string text, int position)
    {
        ArgumentNullException.ThrowIfNull(text);
        // The text edges never count as inside a word, so the range is empty and sits at the
        // position, which may lie out of range.
        if (position <= 0 || position >= text.Length)
        {
            return (position, position);
        }

        foreach (var (wordStart, wordEnd) in Words(text, 0, text.Length))
        {
            // Words are produced in order, so once a word starts at or after the position no later
            // word can contain it.
            if (wordStart >= position)
            {
                break;
            }

            // The test is strict on both sides, so a position exactly on a word edge is not inside
            // that word.
            if (wordStart < position && position < wordEnd)
            {
                return (wordStart, wordEnd);
            }
        }

        return (position, position);
    }

    /// <summary>Simple one-to-many uppercase expansions (SpecialCasing.txt).</summary>
    private static readonly Dictionary<int, string> UpperExpansions = new()
    {
        { 'ß', "SS" },
        { 0x0149, "ʼN" },
        { 0x01f0, "J̌" },
        { 0x0390, "Ϊ́" },
        { 0x03b0, "Ϋ́" },
        { 0x0587, "ԵՒ" },
        { 0x1e96, "H̱" },
        { 0x1e97, "T̈" },
        { 0x1e98, "W̊" },
        { 0x1e99, "Y̊" },
        { 0x1e9a, "Aʾ" },
        { 0x1f50, "Υ̓" },
        { 0x1f52, "Υ̓̀" },
        { 0x1f54, "Υ̓́" },
        { 0x1f56, "Υ̓͂" },
        { 0x1f80, "ἈΙ" },
        { 0x1f81, "ἉΙ" },
        { 0x1f82, "ἊΙ" },
        { 0x1f83, "ἋΙ" },
        { 0x1f84, "ἌΙ" },
        { 0x1f85, "ἍΙ" },
        { 0x1f86, "ἎΙ" },
        { 0x1f87, "ἏΙ" },
        { 0x1f88, "ἈΙ" },
        { 0x1f89, "ἉΙ" },
        { 0x1f8a, "ἊΙ" },
        { 0x1f8b, "ἋΙ" },
        { 0x1f8c, "ἌΙ" },
        { 0x1f8d, "ἍΙ" },
        { 0x1f8e, "ἎΙ" },
        { 0x1f8f, "ἏΙ" },
        { 0x1f90, "ἨΙ" },
        { 0x1f91, "ἩΙ" },
        { 0x1f92, "ἪΙ" },
        { 0x1f93, "ἫΙ" },
        { 0x1f94, "ἬΙ" },
        { 0x1f95, "ἭΙ" },
        { 0x1f96, "ἮΙ" },
        { 0x1f97, "ἯΙ" },
        { 0x1f98, "ἨΙ" },
        { 0x1f99, "ἩΙ" },
        { 0x1f9a, "ἪΙ" },
        { 0x1f9b, "ἫΙ" },
        { 0x1f9c, "ἬΙ" },
        { 0x1f9d, "ἭΙ" },
        { 0x1f9e, "ἮΙ" },
        { 0x1f9f, "ἯΙ" },
        { 0x1fa0, "ὨΙ" },
        { 0x1fa1, "ὩΙ" },
        { 0x1fa2, "ὪΙ" },
        { 0x1fa3, "ὫΙ" },
        { 0x1fa4, "ὬΙ" },
        { 0x1fa5, "ὭΙ" },
        { 0x1fa6, "ὮΙ" },
        { 0x1fa7, "ὯΙ" },
        { 0x1fa8, "ὨΙ" },
        { 0x1fa9, "ὩΙ" },
        { 0x1faa, "ὪΙ" },
        { 0x1fab, "ὫΙ" },
        { 0x1fac, "ὬΙ" },
        { 0x1fad, "ὭΙ" },
        { 0x1fae, "ὮΙ" },
        { 0x1faf, "ὯΙ" },
        { 0x1fb2, "ᾺΙ" },
        { 0x1fb3, "ΑΙ" },
        { 0x1fb4, "ΆΙ" },
        { 0x1fb6, "Α͂" },
        { 0x1fb7, "Α͂Ι" },
        { 0x1fbc, "ΑΙ" },
        { 0x1fc2, "ῊΙ" },
        { 0x1fc3, "ΗΙ" },
        { 0x1fc4, "ΉΙ" },
        { 0x1fc6, "Η͂" },
        { 0x1fc7, "Η͂Ι" },
        { 0x1fcc, "ΗΙ" },
        { 0x1fd2, "Ϊ̀" },
        { 0x1fd3, "Ϊ́" },
        { 0x1fd6, "Ι͂" },
        { 0x1fd7, "Ϊ͂" },
        { 0x1fe2, "Ϋ̀" },
        { 0x1fe3, "Ϋ́" },
        { 0x1fe4, "Ρ̓" },
        { 0x1fe6, "Υ͂" },
        { 0x1fe7, "Ϋ͂" },
        { 0x1ff2, "ῺΙ" },
        { 0x1ff3, "ΩΙ" },
        { 0x1ff4, "ΏΙ" },
        { 0x1ff6, "Ω͂" },
        { 0x1ff7, "Ω͂Ι" },
        { 0x1ffc, "ΩΙ" },
        { 0xfb00, "FF" },
        { 0xfb01, "FI" },
        { 0xfb02, "FL" },
        { 0xfb03, "FFI" },
        { 0xfb04, "FFL" },
        { 0xfb05, "ST" },
        { 0xfb06, "ST" },
        { 0xfb13, "ՄՆ" },
        { 0xfb14, "ՄԵ" },
        { 0xfb15, "ՄԻ" },
        { 0xfb16, "ՎՆ" },
        { 0xfb17, "ՄԽ" },
    };

    /// <summary>Simple one-to-many titlecase expansions.</summary>
    private static readonly Dictionary<int, string> TitleExpansions = new()
    {
        { 'ß', "Ss" },
        { 0x0149, "ʼN" },
        { 0x01f0, "J̌" },
        { 0x0390, "Ϊ́" },
        { 0x03b0, "Ϋ́" },
        { 0x0587, "Եւ" },
        { 0x1e96, "H̱" },
        { 0x1e97, "T̈" },
        { 0x1e98, "W̊" },
        { 0x1e99, "Y̊" },
        { 0x1e9a, "Aʾ" },
        { 0x1f50, "Υ̓" },
        { 0x1f52, "Υ̓̀" },
        { 0x1f54, "Υ̓́" },
        { 0x1f56, "Υ̓͂" },
        { 0x1fb2, "Ὰͅ" },
        { 0x1fb4, "Άͅ" },
        { 0x1fb6, "Α͂" },
        { 0x1fb7, "ᾼ͂" },
        { 0x1fc2, "Ὴͅ" },
        { 0x1fc4, "Ήͅ" },
        { 0x1fc6, "Η͂" },
        { 0x1fc7, "ῌ͂" },
        { 0x1fd2, "Ϊ̀" },
        { 0x1fd3, "Ϊ́" },
        { 0x1fd6, "Ι͂" },
        { 0x1fd7, "Ϊ͂" },
        { 0x1fe2, "Ϋ̀" },
        { 0x1fe3, "Ϋ́" },
        { 0x1fe4, "Ρ̓" },
        { 0x1fe6, "Υ͂" },
        { 0x1fe7, "Ϋ͂" },
        { 0x1ff2, "Ὼͅ" },
        { 0x1ff4, "Ώͅ" },
        { 0x1ff6, "Ω͂" },
        { 0x1ff7, "ῼ͂" },
        { 0xfb00, "Ff" },
        { 0xfb01, "Fi" },
        { 0xfb02, "Fl" },
        { 0xfb03, "Ffi" },
        { 0xfb04, "Ffl" },
        { 0xfb05, "St" },
        { 0xfb06, "St" },
        { 0xfb13, "Մն" },
        { 0xfb14, "Մե" },
        { 0xfb15, "Մի" },
        { 0xfb16, "Վն" },
        { 0xfb17, "Մխ" },
    };

    /// <summary>
    /// Sentence_Break <c>STerm</c> code points, as pairs of half-open ranges <c>[start, end)</c>.
    /// </summary>
    private static readonly int[] STermRanges =
    {
        0x21, 0x22, 0x3f, 0x40, 0x589, 0x58a, 0x61d, 0x620, 0x6d4, 0x6d5, 0x700, 0x703, 0x7f9, 0x7fa, 0x837, 0x838, 0x839, 0x83a,
        0x83d, 0x83f, 0x964, 0x966, 0x104a, 0x104c, 0x1362, 0x1363, 0x1367, 0x1369, 0x166e, 0x166f, 0x1735, 0x1737, 0x1803, 0x1804,
        0x1809, 0x180a, 0x1944, 0x1946, 0x1aa8, 0x1aac, 0x1b5a, 0x1b5c, 0x1b5e, 0x1b60, 0x1b7d, 0x1b7f, 0x1c3b, 0x1c3d, 0x1c7e, 0x1c80,
        0x203c, 0x203e, 0x2047, 0x204a, 0x2e2e, 0x2e2f, 0x2e3c, 0x2e3d, 0x2e53, 0x2e55, 0x3002, 0x3003, 0xa4ff, 0xa500, 0xa60e, 0xa610,
        0xa6f3, 0xa6f4, 0xa6f7, 0xa6f8, 0xa876, 0xa878, 0xa8ce, 0xa8d0, 0xa92f, 0xa930, 0xa9c8, 0xa9ca, 0xaa5d, 0xaa60, 0xaaf0, 0xaaf2,
        0xabeb, 0xabec, 0xfe56, 0xfe58, 0xff01, 0xff02, 0xff1f, 0xff20, 0xff61, 0xff62, 0x10a56, 0x10a58, 0x10f55, 0x10f5a, 0x10f86, 0x10f8a,
        0x11047, 0x11049, 0x110be, 0x110c2, 0x11141, 0x11144, 0x111c5, 0x111c7, 0x111cd, 0x111ce, 0x111de, 0x111e0, 0x11238, 0x1123a, 0x1123b, 0x1123d,
        0x112a9, 0x112aa, 0x1144b, 0x1144d, 0x115c2, 0x115c4, 0x115c9, 0x115d8, 0x11641, 0x11643, 0x1173c, 0x1173f, 0x11944, 0x11945, 0x11946, 0x11947,
        0x11a42, 0x11a44, 0x11a9b, 0x11a9d, 0x11c41, 0x11c43, 0x11ef7, 0x11ef9, 0x11f43, 0x11f45, 0x16a6e, 0x16a70, 0x16af5, 0x16af6, 0x16b37, 0x16b39,
        0x16b44, 0x16b45, 0x16e98, 0x16e99, 0x1bc9f, 0x1bca0, 0x1da88, 0x1da89,
    };

    /// <summary>Sentence_Break <c>SContinue</c> code points, as pairs of half-open ranges <c>[start, end)</c>.</summary>
    private static readonly int[] SContinueRanges =
    {
        0x2c, 0x2e, 0x3a, 0x3b, 0x55d, 0x55e, 0x60c, 0x60e, 0x7f8, 0x7f9, 0x1802, 0x1803, 0x1808, 0x1809, 0x2013, 0x2015, 0x3001, 0x3002,
        0xfe10, 0xfe12, 0xfe13, 0xfe14, 0xfe31, 0xfe33, 0xfe50, 0xfe52, 0xfe55, 0xfe56, 0xfe58, 0xfe59, 0xfe63, 0xfe64, 0xff0c, 0xff0e,
        0xff1a, 0xff1b, 0xff64, 0xff65,
    };
}
