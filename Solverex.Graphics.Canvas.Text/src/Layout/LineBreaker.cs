namespace Solverex.Graphics.Canvas.Text.Layout;

/// <summary>
/// Computes where a line of laid-out text may wrap.
/// </summary>
public sealed class LineBreaker
{
    private enum BreakClass
    {
        Alphabetic,
        Numeric,
        Space,
        Mandatory,
        CarriageReturn,
        LineFeed,
        Ideographic,
        OpenPunctuation,
        ClosePunctuation,
        NonStarter,
        Hyphen,
        ZeroWidthBreak,
        Prefix,
        Postfix,
        Quotation,
        Combining
    }

    /// <summary>
    /// <see langword="true"/> to allow breaking around quotes and between
    /// characters the other rules leave undecided.
    /// </summary>
    public bool BreakAnywhere { get; set; }

    /// <summary>
    /// The CSS <c>line-break</c> strictness, which decides how punctuation that
    /// may not start a line clings to a word.
    /// </summary>
    public LineBreakStrictness Strictness { get; set; } = LineBreakStrictness.Normal;

    /// <summary>
    /// Fills <paramref name="opportunities"/> with one entry per code unit plus a
    /// final one for the end of the text.
    /// </summary>
    public void Analyze(ReadOnlySpan<char> text, Span<BreakOpportunity> opportunities)
    {
        if (opportunities.Length < text.Length + 1)
        {
            throw new ArgumentException("The opportunity buffer needs one entry per character plus one.", nameof(opportunities));
        }

        // Only the first text.Length + 1 entries are written; a larger buffer keeps its extra
        // entries untouched.
        opportunities[..(text.Length + 1)].Fill(BreakOpportunity.Prohibited);
        if (text.Length == 0)
        {
            return;
        }

        // The end of non-empty text is always a mandatory break.
        opportunities[text.Length] = BreakOpportunity.Mandatory;

        var previousClass = Classify(DecodeAt(text, 0, out var previousLength));
        // Entry 0 stays Prohibited, so nothing breaks before the first character.
        var afterSpaceRun = previousClass == BreakClass.Space;
        for (var index = previousLength; index < text.Length; index += previousLength)
        {
            // The low half of a surrogate pair is skipped, so its entry keeps Prohibited and no
            // break can split the pair.
            var currentClass = Classify(DecodeAt(text, index, out previousLength));
            opportunities[index] = Decide(previousClass, currentClass, afterSpaceRun);
            afterSpaceRun = currentClass == BreakClass.Space;
            previousClass = currentClass;
        }
    }

    // Decodes the scalar at an index, reporting how many UTF-16 units it spans.
    private static int DecodeAt(ReadOnlySpan<char> text, int index, out int length)
    {
        var value = text[index];
        if (char.IsHighSurrogate(value) && index + 1 < text.Length && char.IsLowSurrogate(text[index + 1]))
        {
            length = 2;
            return char.ConvertToUtf32(value, text[index + 1]);
        }

        length = 1;
        return value;
    }

    /// <summary>
    /// Convenience overload that allocates the result.
    /// </summary>
    public BreakOpportunity[] Analyze(string text)
    {
        var result = new BreakOpportunity[text.Length + 1];
        Analyze(text.AsSpan(), result);
        return result;
    }

    private BreakOpportunity Decide(BreakClass before, BreakClass after, bool afterSpaceRun)
    {
        // CR LF is a single mandatory break and must not split in two.
        if (before == BreakClass.CarriageReturn && after == BreakClass.LineFeed)
        {
            return BreakOpportunity.Prohibited;
        }

        // Mandatory breaks come after the line-ending character, never before it.
        if (before is BreakClass.Mandatory or BreakClass.CarriageReturn or BreakClass.LineFeed)
        {
            return BreakOpportunity.Mandatory;
        }

        if (after is BreakClass.Mandatory or BreakClass.CarriageReturn or BreakClass.LineFeed)
        {
            return BreakOpportunity.Prohibited;
        }

        // No-break spaces and joiners are classed as Combining, so they glue to both neighbours.
        if (after == BreakClass.Combining || before == BreakClass.Combining)
        {
            return BreakOpportunity.Prohibited;
        }

        // Breaks never come before a space, so trailing spaces stay on the line they end.
        if (after == BreakClass.Space)
        {
            return BreakOpportunity.Prohibited;
        }

        // afterSpaceRun is the same test as before == Space, since it is set from the previous
        // class.
        if (before == BreakClass.Space || afterSpaceRun)
        {
            return BreakOpportunity.Allowed;
        }

        if (after is BreakClass.ClosePunctuation or BreakClass.Postfix)
        {
            return BreakOpportunity.Prohibited;
        }

        if (before is BreakClass.OpenPunctuation or BreakClass.Prefix)
        {
            return BreakOpportunity.Prohibited;
        }

        // Under Loose, small kana and iteration marks may start a line; other strictness values
        // keep them on the previous one.
        if (after == BreakClass.NonStarter && Strictness != LineBreakStrictness.Loose)
        {
            return BreakOpportunity.Prohibited;
        }

        if (after == BreakClass.Quotation || before == BreakClass.Quotation)
        {
            return BreakAnywhere ? BreakOpportunity.Allowed : BreakOpportunity.Prohibited;
        }

        if (before == BreakClass.Hyphen)
        {
            return BreakOpportunity.Allowed;
        }

        if (after == BreakClass.Hyphen)
        {
            return BreakOpportunity.Prohibited;
        }

        if (before == BreakClass.ZeroWidthBreak)
        {
            return BreakOpportunity.Allowed;
        }

        if (after == BreakClass.ZeroWidthBreak)
        {
            return BreakOpportunity.Prohibited;
        }

        // Ideographic text wraps freely between ideographs, which is the whole
        // point of the rule: CJK paragraphs wrap per character.
        if (before == BreakClass.Ideographic || after == BreakClass.Ideographic)
        {
            return BreakOpportunity.Allowed;
        }

        // Letters and digits next to each other fall through to here, so without BreakAnywhere
        // words never split.
        return BreakAnywhere ? BreakOpportunity.Allowed : BreakOpportunity.Prohibited;
    }

    private static BreakClass Classify(int codePoint)
    {
        // Above the BMP only ideographs are recognized; everything else is treated as alphabetic.
        if (codePoint > 0xFFFF)
        {
            // Supplementary-plane ideographs wrap per character too.
            return IsSupplementaryIdeographic(codePoint) ? BreakClass.Ideographic : BreakClass.Alphabetic;
        }

        var value = (char)codePoint;
        switch (value)
        {
            case '\n': return BreakClass.LineFeed;
            case '\r': return BreakClass.CarriageReturn;
            // Vertical tab, form feed, next line and the line and paragraph separators each force
            // a break.
            case '\v' or '\f' or '\u0085' or '\u2028' or '\u2029': return BreakClass.Mandatory;
            case '\t' or ' ' or '\u2002' or '\u2003' or '\u2009' or '\u3000':
                return BreakClass.Space;
            case '\u00A0' or '\u202F':
                return BreakClass.Combining;
            case '-' or '\u2010' or '\u2012' or '\u2013':
                // Ordinary hyphen, hyphen, figure dash and en dash.
                return BreakClass.Hyphen;
            case '"' or '\'' or '\u2018' or '\u201C':
                return BreakClass.Quotation;
            // Soft hyphen and zero-width space allow a break after them but not before.
            case '\u00AD' or '\u200B':
                return BreakClass.ZeroWidthBreak;
            case '\u200C' or '\u200D' or '\uFEFF':
                return BreakClass.Combining;
        }

        // The order matters: a character in more than one set takes the first matching class.
        if (IsOpenPunctuation(value)) return BreakClass.OpenPunctuation;
        if (IsClosePunctuation(value)) return BreakClass.ClosePunctuation;
        if (IsNonStarter(value)) return BreakClass.NonStarter;
        if (IsPrefix(value)) return BreakClass.Prefix;
        if (IsPostfix(value)) return BreakClass.Postfix;
        if (char.IsDigit(value)) return BreakClass.Numeric;
        if (IsIdeographic(value)) return BreakClass.Ideographic;
        return BreakClass.Alphabetic;
    }

    private static bool IsOpenPunctuation(char c)
    {
        return c is '(' or '[' or '{' or '〈' or '《' or '「' or '『' or '【' or '〔'
            or '〖' or '〘' or '〚' or '（' or '［' or '｛' or '｢';
    }

    private static bool IsClosePunctuation(char c)
    {
        return c is '!' or ')' or ',' or '.' or ':' or ';' or '?' or ']' or '}' or '’' or '”'
            or '‥' or '…' or '、' or '。' or '〉' or '》' or '」' or '』' or '】' or '〕' or '〗'
            or '〙' or '〛' or '！' or '）' or '，' or '．' or '：' or '；' or '？' or '］' or '｝' or '｣';
    }

    private static bool IsNonStarter(char c)
    {
        return c is '々' or '〻' or 'ぁ' or 'ぃ' or 'ぅ' or 'ぇ' or 'ぉ' or 'っ' or 'ゃ' or 'ゅ' or 'ょ'
            or 'ゎ' or 'ゕ' or 'ゖ' or 'ゝ' or 'ゞ' or 'ァ' or 'ィ' or 'ゥ' or 'ェ' or 'ォ' or 'ッ'
            or 'ャ' or 'ュ' or 'ョ' or 'ヮ' or 'ヵ' or 'ヶ' or '・' or 'ー' or 'ヽ' or 'ヾ';
    }

    private static bool IsPrefix(char c)
    {
        return c is '#' or '$' or '£' or '¥' or '€' or '￥';
    }

    private static bool IsPostfix(char c)
    {
        return c is '%' or '‰' or '°' or '℃' or '′' or '″' or '％';
    }

    /// <summary>
    /// The ideographic blocks treated as ID, which is what makes CJK text wrap
    /// between any two characters.
    /// </summary>
    private static bool IsIdeographic(char c)
    {
        return c is >= '\u3040' and <= '\u30FF'   // Hiragana and Katakana
            or >= '\u3400' and <= '\u4DBF'        // CJK Ext. A
            or >= '\u4E00' and <= '\u9FFF'        // CJK Unified
            or >= '\uF900' and <= '\uFAFF'        // Compatibility
            or >= '\uAC00' and <= '\uD7AF'        // Hangul syllables
            or >= '\uFF01' and <= '\uFF60'        // Fullwidth forms
            or >= '\uFFE0' and <= '\uFFE6';
    }

    private static bool IsSupplementaryIdeographic(int codePoint)
    {
        // Covers supplementary ideographic planes 2 and 3, e.g. U+20000 is Ideographic while
        // U+1F600 is Alphabetic.
        return codePoint is >= 0x20000 and <= 0x323AF;
    }

    /// <summary>
    /// Exposes the analysis as segments, which is how a caller measures between
    /// opportunities instead of asking every character.
    /// </summary>
    public IReadOnlyList<(int Start, int Length, BreakOpportunity End)> GetSegments(string text)
    {
        // Each segment ends at a break opportunity and carries its kind; empty text gives no
        // segments.
        var opportunities = Analyze(text);
        var result = new List<(int, int, BreakOpportunity)>();
        var start = 0;
        for (var index = 1; index <= text.Length; index++)
        {
            if (opportunities[index] != BreakOpportunity.Prohibited)
            {
                result.Add((start, index - start, opportunities[index]));
                start = index;
            }
        }

        return result;
    }
}
