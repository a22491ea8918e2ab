/*
 * Holds rich text as styled segments that index into one shared source buffer, and turns that text
 * into positioned glyphs and lines. Layout runs in a fixed order. It resolves bidi levels, then
 * builds a same-length shaping string with replacements and mirrored characters. Next it shapes
 * each segment into per-glyph items, computes break opportunities per UTF-16 index, and greedily
 * splits the items into lines. Finally it stacks, aligns, reorders and ellipsizes those lines.
 * Every item's ClusterStart indexes the original source, so breaks, flags and source ranges all
 * read one index space. Glyphs from every line accumulate, in line order, into one list.
 */
using System.Collections.Generic;
using System.Text;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text.OpenType;
using Solverex.Graphics.Canvas.Text.Shaping;
using Solverex.Graphics.Canvas.Text.Unicode;

namespace Solverex.Graphics.Canvas.Text.Layout;

/// <summary>
/// A rich-text block: a sequence of styled text segments laid out into paragraphs and lines.
/// <para>
/// The block owns its shaper, line breaker and bidi resolver and reuses them across layouts. A block is
/// not thread-safe; construct one per thread, or serialise layout.
/// </para>
/// </summary>
public sealed class TextBlock
{
    /// <summary>
    /// A styled range of the source buffer, fixed at append time; segments tile the buffer in
    /// append order with no gaps.
    /// </summary>
    private sealed class Segment
    {
        public required TextStyle Style { get; init; }
        public required int SourceStart { get; init; }
        public required int SourceLength { get; init; }

        /// <summary>Non-null for an inline box: the run occupies one placeholder character instead of text.</summary>
        public InlinePlaceholder? Placeholder { get; init; }
    }

    /// <summary>
    /// One shaped glyph, or one inline box, with the source cluster it came from and the flags that
    /// line breaking and placement read.
    /// </summary>
    private struct LayoutItem
    {
        public int SegmentIndex;
        /// <summary>
        /// Null for inline boxes; placement then falls back to the segment font's typeface.
        /// </summary>
        public Typeface? Typeface;
        public int GlyphIndex;
        /// <summary>
        /// For a tab this holds TabWidth until the line position is known in BuildLine.
        /// </summary>
        public float Advance;
        public float OffsetX;
        public float OffsetY;
        public int ClusterStart;
        public int ClusterLength;
        public bool IsSpace;
        public bool IsTab;
        public bool IsPlaceholder;
        public bool IsSoftHyphen;
        /// <summary>
        /// Copied onto every item of a run, but only drawn when a soft hyphen ends a soft-wrapped
        /// line.
        /// </summary>
        public int HyphenGlyphIndex;
        public float HyphenAdvance;
        /// <summary>
        /// Bidi embedding level of the directional run the glyph was shaped in; odd means
        /// right-to-left.
        /// </summary>
        public byte Level;
    }

    /// <summary>
    /// Each segment's SourceStart and SourceLength point into _source, so the two collections are
    /// only changed together.
    /// </summary>
    private readonly List<Segment> _segments = new();
    private readonly StringBuilder _source = new();
    /// <summary>
    /// Its Features are swapped per segment during shaping and restored afterwards, so ruby and
    /// ellipsis shaping see the block-level features.
    /// </summary>
    private readonly TextShaper _shaper = new();
    private readonly LineBreaker _lineBreaker = new();
    private readonly BidiAlgorithm _bidi = new();

    /// <summary>Default style applied to <see cref="Append(string)"/>. Mutated between appends for styled builds.</summary>
    public TextStyle DefaultStyle { get; set; } = new();

    /// <summary>Available width for wrapping, in pt. <see cref="float.PositiveInfinity"/> disables wrapping by width.</summary>
    public float MaxWidth { get; set; } = float.PositiveInfinity;

    /// <summary>Available height for the block, in pt. Lines that would extend past it are dropped.</summary>
    public float MaxHeight { get; set; } = float.PositiveInfinity;

    /// <summary>Maximum number of lines, or 0 for unlimited.</summary>
    public int MaxLines { get; set; }

    /// <summary>Line alignment. <see cref="ParagraphAlignment.Justify"/> expands all but the last
    /// line of each paragraph to <see cref="MaxWidth"/> by widening inter-word gaps.</summary>
    public ParagraphAlignment Alignment { get; set; }

    /// <summary>
    /// None turns off width wrapping; Character makes the line breaker offer a break at every
    /// position.
    /// </summary>
    public TextWrapping Wrapping { get; set; }

    /// <summary>Line-breaking strictness.</summary>
    public LineBreakStrictness Strictness { get => _lineBreaker.Strictness; set => _lineBreaker.Strictness = value; }

    /// <summary>Extra indent on the first line of each paragraph, in pt. May be negative (hanging).</summary>
    public float FirstLineIndent { get; set; }

    /// <summary>Extra space added below each line, in pt. May be negative.</summary>
    public float ExtraLineSpacing { get; set; }

    /// <summary>The shaper used for every run of this block.</summary>
    public TextShaper Shaper => _shaper;

    /// <summary>Width of one tab stop, in pt.</summary>
    public float TabWidth { get; set; } = 32f;

    /// <summary>Ellipsis string appended to the last line when lines are truncated. Empty disables it.</summary>
    public string Ellipsis { get; set; } = "…";

    /// <summary>Base paragraph direction. <see cref="TextDirection.Unknown"/> resolves from the text (P2/P3).</summary>
    public TextDirection BaseDirection { get; set; }

    /// <summary>Fonts that a typeface does not cover are located through this manager. Shared process-wide, so
    /// a font registered once (for example <c>FontManager.Default.RegisterFile(...)</c>) is visible to all
    /// blocks. Point it at a private manager for isolated tests.</summary>
    public FontManager FontManager { get; set; } = FontManager.Default;

    /// <summary>
    /// Optional font-to-typeface mapping consulted before <see cref="TextStyle.Font"/>. Returning <c>null</c>
    /// falls through to the style's own font. Must be deterministic function of (family, weight, slant, size).
    /// </summary>
    public IFontMapper? FontMapper { get; set; }

    /// <summary>The accumulated source text across all segments.</summary>
    public string SourceText => _source.ToString();

    /// <summary>Total length, in UTF-16 characters, of the accumulated source text.</summary>
    public int SourceLength => _source.Length;

    /// <summary>Resets the block to empty, keeping all scratch buffers allocated.</summary>
    public TextBlock Clear()
    {
        // Both are cleared together so no segment range can outlive the text it indexes; style and
        // size settings are kept.
        _segments.Clear();
        _source.Clear();
        return this;
    }

    /// <summary>Appends a run of text in <see cref="DefaultStyle"/>.</summary>
    public TextBlock Append(string text) => Append(text, DefaultStyle);

    /// <summary>Appends a run of text in the given style.</summary>
    public TextBlock Append(string text, TextStyle style)
    {
        // Null or empty text records no segment, so every text segment has at least one character.
        if (string.IsNullOrEmpty(text)) return this;
        // Capturing the start before appending makes the segment cover exactly the new characters.
        int start = _source.Length;
        _source.Append(text);
        _segments.Add(new Segment { Style = style, SourceStart = start, SourceLength = text.Length });
        return this;
    }

    /// <summary>Appends a run of text followed by a line feed, in the given style or <see cref="DefaultStyle"/>.</summary>
    public TextBlock AppendLine(string text, TextStyle? style = null) => Append(text + "\n", style ?? DefaultStyle);

    /// <summary>
    /// Appends an inline box — a replaced element, for example a photo, sitting at the surrounding
    /// text baseline, with the surrounding text wrapped around it. <paramref name="placeholder"/> must
    /// not be null. Emits one object-replacement character (<c>U+FFFC</c>), which breaks like any
    /// other character and has no break opportunities of its own; inline boxes are atomic.
    /// </summary>
    public TextBlock AppendPlaceholder(InlinePlaceholder placeholder, TextStyle? style = null)
    {
        ArgumentNullException.ThrowIfNull(placeholder);
        int start = _source.Length;
        // A single character, so the segment length and the resulting item's cluster length are
        // both 1.
        _source.Append('￼');
        _segments.Add(new Segment
        {
            Style = style ?? DefaultStyle,
            SourceStart = start,
            SourceLength = 1,
            Placeholder = placeholder,
        });
        return this;
    }

    /// <summary>
    /// Shapes, wraps, and positions the accumulated text, returning a layout to paint or hit-test.
    /// </summary>
    public TextLayoutResult Layout()
    {
        // One snapshot serves bidi, shaping, break analysis and the result, so all indexes agree.
        string source = _source.ToString();
        List<PlacedGlyph> glyphs = new(source.Length);
        List<TextLine> lines = new();
        // Bidi resolution only runs when the base direction is forced right-to-left or the text
        // may contain right-to-left characters; otherwise every level is zero.
        bool rtl = BaseDirection == TextDirection.RightToLeft || BidiAlgorithm.MayRequireResolution(source.AsSpan());
        byte[] levels = rtl ? _bidi.ResolveUtf16(source, BaseDirection) : new byte[source.Length];
        // The resolver's level is used only when it actually ran on non-empty text. For example,
        // Unknown direction with plain Latin text gives level 0 and LeftToRight.
        byte paragraphLevel = rtl && source.Length > 0
            ? _bidi.ParagraphLevel
            : (byte)(BaseDirection == TextDirection.RightToLeft ? 1 : 0);
        TextDirection resolvedDirection = (paragraphLevel & 1) != 0 ? TextDirection.RightToLeft : TextDirection.LeftToRight;
        // Also decides whether shaping splits segments at level changes and whether lines are
        // visually reordered.
        bool reorders = rtl;

        // Returns before shaping, which also keeps later code that reads the first segment's font
        // from running with no segments.
        if (_segments.Count == 0)
            return new TextLayoutResult
            {
                Lines = lines, Glyphs = glyphs, SourceText = source,
                Width = 0, Height = 0, WasTruncated = false,
                ResolvedDirection = resolvedDirection, SourceLevels = levels,
            };

        // The shaping string has the same length as the source, so cluster indexes produced from
        // it still index the original text.
        string shapingSource = rtl || HasReplacementCharacter() ? BuildShapingSource(source, levels) : source;
        // The stages run in order: shaping needs levels, break analysis needs the original text,
        // and placement needs both the items and the line ranges.
        List<LayoutItem> items = ShapeAll(source, shapingSource, levels, reorders, out Font[] segmentFonts);
        BreakOpportunity[] opportunities = AnalyzeBreaks(source);
        List<(int Start, int Count, bool HardBreak)> rawLines = BreakIntoLines(items, opportunities);
        return PlaceLines(source, items, segmentFonts, rawLines, glyphs, lines, levels, paragraphLevel, resolvedDirection, reorders);
    }

    /// <summary>
    /// True when any segment's style sets a ReplacementCharacter, inline boxes included.
    /// </summary>
    private bool HasReplacementCharacter()
    {
        foreach (Segment segment in _segments)
            if (segment.Style.ReplacementCharacter != null)
                return true;

        return false;
    }

    /// <summary>
    /// Produces the text handed to the shaper. Characters of styled segments are swapped for their
    /// replacement character, and mirrorable characters at odd levels are swapped for their mirror.
    /// It returns the source unchanged when neither applies.
    /// </summary>
    private string BuildShapingSource(string source, byte[] levels)
    {
        bool replace = HasReplacementCharacter();
        bool mirror = false;

        // Stops at the first mirrorable character at an odd level; one is enough to need the copy.
        for (int i = 0; i < source.Length; i++)
        {
            if ((levels[i] & 1) != 0 && UnicodeData.IsMirrored(source[i]))
            {
                mirror = true;
                break;
            }
        }

        if (!replace && !mirror)
            return source;

        char[] chars = source.ToCharArray();

        if (replace)
        {
            foreach (Segment segment in _segments)
            {
                // Inline boxes keep their object-replacement character.
                if (segment.Style.ReplacementCharacter is not null && segment.Placeholder is null)
                {
                    char replacement = segment.Style.ReplacementCharacter.Value;
                    for (int i = segment.SourceStart; i < segment.SourceStart + segment.SourceLength; i++)
                    {
                        char value = chars[i];
                        // Line feeds and carriage returns stay as they are, so shaping still sees
                        // the line terminators.
                        if (value != '\n' && value != '\r')
                            chars[i] = replacement;
                    }
                }
            }
        }

        if (mirror)
        {
            // Mirroring reads the array after replacement, so it works on the characters that will
            // actually be shaped.
            for (int i = 0; i < chars.Length; i++)
            {
                if ((levels[i] & 1) != 0)
                {
                    int mirrored = UnicodeData.GetMirror(chars[i]);
                    // A mirror outside one UTF-16 unit cannot be stored in place and is skipped.
                    if (mirrored != chars[i] && mirrored <= char.MaxValue)
                        chars[i] = (char)mirrored;
                }
            }
        }

        return new string(chars);
    }
    /// <summary>
    /// Horizontal span of a run's visible glyphs (ink) and of its trailing-whitespace glyphs; NaN
    /// means none were seen.
    /// </summary>
    private readonly record struct RunExtent(float InkLeft, float InkRight, float SpaceLeft, float SpaceRight);

    /// <summary>
    /// Sets a run's Left and Right to its ink span, widened to the whitespace span when trailing
    /// whitespace is painted. For example, ink 10..50 and whitespace 50..58 with painting on give
    /// 10..58. A run with neither collapses to zero width at its Left.
    /// </summary>
    private static void SealInkExtent(PlacedRun run, RunExtent extent, bool paintsTrailingWhitespace)
    {
        float left = extent.InkLeft, right = extent.InkRight;

        if (paintsTrailingWhitespace && !float.IsNaN(extent.SpaceLeft))
        {
            left = float.IsNaN(left) ? extent.SpaceLeft : MathF.Min(left, extent.SpaceLeft);
            right = float.IsNaN(right) ? extent.SpaceRight : MathF.Max(right, extent.SpaceRight);
        }

        if (float.IsNaN(left))
        {
            run.Right = run.Left;
            return;
        }

        run.Left = left;
        run.Right = right;
    }

    // --- Shaping ----------------------------------------------------------------------------

    private List<LayoutItem> ShapeAll(string source, string shapingSource, byte[] levels, bool mixedDirection, out Font[] segmentFonts)
    {
        List<LayoutItem> items = new(source.Length);
        segmentFonts = new Font[_segments.Count];
        List<ShapedGlyph> scratch = new();

        for (int s = 0; s < _segments.Count; s++)
        {
            Segment segment = _segments[s];
            Font font = this.ResolveFont(segment.Style);
            segmentFonts[s] = font;

            // The level lookup is guarded because the level array follows the source length.
            if (segment.Placeholder is not null)
            {
                items.Add(new LayoutItem
                {
                    SegmentIndex = s, Typeface = null, GlyphIndex = 0,
                    Advance = segment.Placeholder.Width,
                    ClusterStart = segment.SourceStart, ClusterLength = 1, IsPlaceholder = true,
                    Level = segment.SourceStart < levels.Length ? levels[segment.SourceStart] : (byte)0,
                });
                continue;
            }
            int end = segment.SourceStart + segment.SourceLength;

            for (int index = segment.SourceStart; index < end;)
            {
                byte level = levels[index];
                int directionalEnd = end;

                // Without mixed direction the whole segment is one run. With levels 0,0,1,1,0 the
                // runs are [0,2), [2,4) and [4,5).
                if (mixedDirection)
                {
                    directionalEnd = index + 1;
                    while (directionalEnd < end && levels[directionalEnd] == level)
                        directionalEnd++;
                }

                // The hyphen that is drawn when a soft hyphen is chosen as a break point.
                int hyphenGlyphIndex = font.Typeface.GetGlyphIndex('-');
                float hyphenAdvance = font.GetAdvance(hyphenGlyphIndex);

                scratch.Clear();
                ReadOnlySpan<char> text = shapingSource.AsSpan(index, directionalEnd - index);
                ShapingFeatures previousFeatures = _shaper.Features;
                ShapingFeatures? segmentFeatures = segment.Style.Features;
                // Features are only swapped when the segment asks for a different set.
                bool replaceFeatures = segmentFeatures is not null && !segmentFeatures.SameAs(previousFeatures);

                if (replaceFeatures)
                    _shaper.Features = segmentFeatures!;

                try
                {
                    _shaper.Shape(text, font, scratch, sourceOffset: index,
                        letterSpacing: segment.Style.LetterSpacing,
                        wordSpacing: segment.Style.WordSpacing);
                }
                finally
                {
                    // Restoring in finally keeps one segment's features from leaking into the next
                    // segment even if shaping throws.
                    _shaper.Features = previousFeatures;
                }

                foreach (ShapedGlyph g in scratch)
                {
                    // Flags come from the original source, so a replaced tab or space still counts
                    // as whitespace for breaking and alignment.
                    char first = source[g.ClusterStart];
                    bool isTab = first == '\t';
                    items.Add(new LayoutItem
                    {
                        SegmentIndex = s,
                        Typeface = g.Typeface,
                        GlyphIndex = g.GlyphIndex,
                        // Tabs advance to the next tab stop later, once their line position is known.
                        Advance = isTab ? TabWidth : g.Advance,
                        OffsetX = g.OffsetX,
                        OffsetY = g.OffsetY,
                        ClusterStart = g.ClusterStart,
                        ClusterLength = g.ClusterLength,
                        IsSpace = char.IsWhiteSpace(first),
                        IsTab = isTab,
                        IsSoftHyphen = first == '\u00AD',
                        HyphenGlyphIndex = hyphenGlyphIndex,
                        HyphenAdvance = hyphenAdvance,
                        Level = level,
                    });
                }

                index = directionalEnd;
            }
        }

        return items;
    }

    // --- Line breaking -----------------------------------------------------------------------

    private Font ResolveFont(TextStyle style) => FontMapper?.MapFont(style, FontManager) ?? style.ResolveFont(FontManager);

    /// <summary>
    /// BreakAnywhere is set on every layout, so a change to Wrapping takes effect on the next call;
    /// the result has one entry per source index.
    /// </summary>
    private BreakOpportunity[] AnalyzeBreaks(string source)
    {
        _lineBreaker.BreakAnywhere = Wrapping == TextWrapping.Character;
        return _lineBreaker.Analyze(source);
    }

    /// <summary>
    /// Splits shaped items into visual lines. Line breaking is per paragraph; wrapping consumes
    /// line-break opportunities to keep each visual line within <see cref="MaxWidth"/>.
    /// </summary>
    private List<(int Start, int Count, bool HardBreak)> BreakIntoLines(List<LayoutItem> items, BreakOpportunity[] opportunities)
    {
        List<(int Start, int Count, bool HardBreak)> lines = new();

        if (items.Count == 0)
            return lines;

        // Without wrapping, or with an infinite MaxWidth, lines split only at mandatory breaks.
        bool canWrap = Wrapping != TextWrapping.None && float.IsFinite(MaxWidth);
        float lineWidth = MaxWidth;
        int startIndex = 0;
        float width = FirstLineIndent;    // negative indent overlaps the margin
        float visibleWidth = FirstLineIndent;
        int lastOpportunity = -1;   // item index right after which a line may break

        for (int i = 0; i < items.Count; i++)
        {
            LayoutItem item = items[i];
            // Glyphs that share a cluster never get a break between them, even when the cluster
            // start has an opportunity.
            BreakOpportunity opportunity = opportunities[item.ClusterStart];
            bool continuesCluster = i > 0 && items[i - 1].ClusterStart == item.ClusterStart;

            // Mandatory breaks: end the line before this item.
            if (opportunity == BreakOpportunity.Mandatory && i > startIndex && !continuesCluster)
            {
                lines.Add((startIndex, i - startIndex, HardBreak: true));
                startIndex = i;
                // A hard break starts a new paragraph, so the next line begins with
                // FirstLineIndent again.
                width = FirstLineIndent;
                visibleWidth = FirstLineIndent;
                lastOpportunity = -1;
            }
            else if (opportunity == BreakOpportunity.Allowed && i > startIndex && !continuesCluster)
            {
                lastOpportunity = i;
            }

            // A soft hyphen costs its hyphen's advance only when it is broken at.
            float itemAdvance = item.IsSoftHyphen ? item.HyphenAdvance : item.Advance;
            float newWidth = width + itemAdvance;

            // Whitespace never triggers a wrap, so trailing spaces may hang past MaxWidth.
            // Requiring i > startIndex keeps at least one item per line, so an over-wide item gets
            // a line to itself.
            if (canWrap && newWidth > lineWidth && i > startIndex && !item.IsSpace)
            {
                // Overflow: break at the last opportunity on this line, else, when
                // wrapping by character, mid-word; otherwise the item waits for the next line.
                if (lastOpportunity > startIndex)
                {
                    lines.Add((startIndex, lastOpportunity - startIndex, HardBreak: false));
                    startIndex = lastOpportunity;
                }
                else
                {
                    // With no opportunity on the line, the break falls right before the
                    // overflowing item.
                    lines.Add((startIndex, i - startIndex, HardBreak: false));
                    startIndex = i;
                }

                // Continuation lines start at zero; only paragraph-first lines take
                // FirstLineIndent.
                width = 0;
                visibleWidth = 0;
                lastOpportunity = -1;

                // Leading whitespace at a wrap point is invisible; drop it so the new line starts clean.
                while (startIndex < items.Count && items[startIndex].IsSpace && startIndex < i)
                    startIndex++;

                // Re-account the items carried over to the new line.
                for (int carried = startIndex; carried <= i; carried++)
                {
                    width += items[carried].Advance;
                    if (!items[carried].IsSpace)
                        visibleWidth = width;
                }
            }
            else
            {
                width += item.Advance;
                if (!item.IsSpace)
                    visibleWidth = width;
            }
        }

        // The remaining items form the final line, marked soft even when the text ends in a line
        // feed.
        if (startIndex < items.Count)
            lines.Add((startIndex, items.Count - startIndex, HardBreak: false));

        return lines;
    }

    // --- Line materialization & placement ----------------------------------------------------

    private TextLayoutResult PlaceLines(string source, List<LayoutItem> items, Font[] segmentFonts,
        List<(int Start, int Count, bool HardBreak)> rawLines, List<PlacedGlyph> glyphs, List<TextLine> lines, byte[] levels, byte paragraphLevel, TextDirection resolvedDirection, bool reorders)
    {
        float y = 0f;
        float maxWidth = 0f;
        bool truncated = false;
        int lineCap = MaxLines > 0 ? MaxLines : int.MaxValue;

        for (int lineIndex = 0; lineIndex < rawLines.Count; lineIndex++)
        {
            if (lines.Count >= lineCap)
            {
                truncated = true;
                break;
            }

            var raw = rawLines[lineIndex];
            int first = raw.Start, count = raw.Count;

            // Line height: the run extremes across everything on the line. Ruby contributes
            // above the baseline.
            float ascent = 0f, descent = 0f, leading = 0f, rubyHeight = 0f, xHeight = 0f;

            for (int i = first; i < first + count; i++)
            {
                Segment segment = _segments[items[i].SegmentIndex];
                Font font = segmentFonts[items[i].SegmentIndex];
                TextStyle style = segment.Style;

                if (!string.IsNullOrEmpty(style.RubyText))
                    rubyHeight = MathF.Max(rubyHeight, style.FontSize * style.RubyScale + style.RubyGap);

                leading = MathF.Max(leading, style.ResolveLineHeight(font));
                float shift = style.BaselineShift + style.ResolveVariantBaselineShift(font);
                ascent = MathF.Max(ascent, -font.Metrics.Ascent + MathF.Max(0f, -shift));
                descent = MathF.Max(descent, font.Metrics.Descent + MathF.Max(0f, shift));
                xHeight = MathF.Max(xHeight, font.Metrics.XHeight);
            }

            // Text-only extents are kept before inline boxes are added, so boxes anchor against
            // the text and not against each other.
            float textAscent = ascent, textDescent = descent, textXHeight = xHeight;

            for (int i = first; i < first + count; i++)
            {
                Segment segment = _segments[items[i].SegmentIndex];

                if (items[i].IsPlaceholder && segment.Placeholder is not null)
                {
                    // An inline box claims its own height; the placement alignment decides how it
                    // is anchored against the text it sits among.
                    (float boxAscent, float boxDescent) = ResolvePlaceholderExtent(
                        segment.Placeholder, textAscent, textDescent, textXHeight);
                    ascent = MathF.Max(ascent, boxAscent);
                    descent = MathF.Max(descent, boxDescent);
                }
            }

            // Gives a line without items a height from the first segment's metrics.
            if (count == 0)
            {
                // Empty paragraph still occupies the first segment's line height.
                Font font = segmentFonts[0];
                ascent = -font.Metrics.Ascent;
                descent = font.Metrics.Descent;
                leading = _segments[0].Style.ResolveLineHeight(font);
            }

            // Ruby space is added on top after inline boxes, so it sits above the tallest content.
            ascent += rubyHeight;

            // The surplus of line height over content is split evenly above and below. Leading 20,
            // ascent 12 and descent 4 give natural height 16 and halfLeading 2, so the baseline
            // sits at y + 14; with ExtraLineSpacing 2 the bottom is y + 22.
            float naturalHeight = ascent + descent;
            float lineHeight = MathF.Max(leading, naturalHeight) + ExtraLineSpacing;
            float halfLeading = (lineHeight - ExtraLineSpacing - naturalHeight) / 2f;

            float top = y;
            float baseline = y + halfLeading + ascent;
            float bottom = y + lineHeight;

            // The first line is always kept, even when it alone is taller than MaxHeight.
            if (float.IsFinite(MaxHeight) && bottom > MaxHeight && lines.Count > 0)
            {
                truncated = true;
                break;
            }

            // A line that reaches the cap counts as last, so it is not justified. The first-line
            // flag is true for the block's first line or any line after a hard break, and it gets
            // the indent.
            bool isLastLine = lineIndex == rawLines.Count - 1 || lines.Count + 1 >= lineCap;
            lines.Add(BuildLine(source, items, segmentFonts, glyphs,
                first, count, baseline, top, bottom, raw.HardBreak, isLastLine,
                lineIndex == 0 || rawLines[lineIndex - 1].HardBreak, paragraphLevel, reorders, textAscent, textDescent, textXHeight));
            maxWidth = MathF.Max(maxWidth, lines[^1].Width);
            y = bottom;
        }

        // The ellipsis goes on the last kept line only when lines were dropped and Ellipsis is not
        // empty.
        if (truncated && lines.Count > 0 && Ellipsis.Length > 0)
            ApplyEllipsis(lines[^1], glyphs, segmentFonts);

        return new TextLayoutResult
        {
            Lines = lines,
            Glyphs = glyphs,
            SourceText = source,
            Width = maxWidth,
            Height = y,
            WasTruncated = truncated,
            ResolvedDirection = resolvedDirection,
            SourceLevels = levels,
        };
    }

    /// <summary>
    /// Appends one line's glyphs, in visual order, to the shared glyph list. It measures the
    /// visible width without trailing whitespace, adds justification slack and the alignment
    /// offset, and resolves tab stops. Consecutive glyphs of the same segment and level are grouped
    /// into runs. It then seals each run's extent and attaches ruby.
    /// </summary>
    private TextLine BuildLine(string source, List<LayoutItem> items, Font[] segmentFonts, List<PlacedGlyph> glyphs,
        int start, int count, float baseline, float top, float bottom, bool hardBreak, bool isLastLine, bool isFirstLine, byte paragraphLevel,
        bool reorders, float textAscent, float textDescent, float textXHeight)
    {
        int glyphStart = glyphs.Count;
        float indent = isFirstLine ? FirstLineIndent : 0f;

        // Trailing whitespace is left out of alignment, justification and the reported width.
        int visibleCount = count;
        while (visibleCount > 0 && items[start + visibleCount - 1].IsSpace)
            visibleCount--;

        byte[]? displayLevels = null;
        int[]? visualToLogical = null;

        // Line levels have trailing whitespace and tabs reset before reordering; visualToLogical
        // maps visual positions to item offsets within the line.
        if (reorders)
        {
            displayLevels = ResolveLineLevels(items, start, count, visibleCount, paragraphLevel);
            visualToLogical = new int[count];
            BidiAlgorithm.ReorderVisual(displayLevels, visualToLogical);
        }

        float visibleWidth = indent;

        for (int i = start; i < start + visibleCount; i++)
            visibleWidth += items[i].Advance;

        float[]? slack = null;

        // Slack is added to the last space of each gap before a word. For example, MaxWidth 200,
        // visible width 170 and 3 gaps give 10 extra per gap. Slack is indexed by logical offset.
        if (Alignment == ParagraphAlignment.Justify && !isLastLine && !hardBreak
            && float.IsFinite(MaxWidth) && visibleWidth < MaxWidth)
        {
            List<int> equivalentSpaces = new();
            for (int i = start + 1; i < start + visibleCount; i++)
                if (items[i - 1].IsSpace && !items[i].IsSpace)
                    equivalentSpaces.Add(i - 1 - start);

            if (equivalentSpaces.Count > 0)
            {
                float extra = (MaxWidth - visibleWidth) / equivalentSpaces.Count;
                slack = new float[count];
                foreach (int i in equivalentSpaces)
                    slack[i] = extra;
            }
        }

        // In a right-to-left paragraph Left aligns to the right edge, its start side. Clamping to
        // zero makes an over-wide line start at the left.
        float offsetX = Alignment switch
        {
            ParagraphAlignment.Center when float.IsFinite(MaxWidth) => (MaxWidth - visibleWidth) / 2f,
            ParagraphAlignment.Right when float.IsFinite(MaxWidth) => MaxWidth - visibleWidth,
            ParagraphAlignment.Left when (paragraphLevel & 1) != 0 && float.IsFinite(MaxWidth) => MaxWidth - visibleWidth,
            _ => 0f,
        };

        offsetX = MathF.Max(0f, offsetX);
        float startX = offsetX + indent;

        float trailingSpaceWidth = 0f;

        // In a reordered line, trailing whitespace can land visually first, as happens in a
        // right-to-left paragraph. Its width is counted so it hangs left of startX and the visible
        // glyphs still begin at startX.
        if (visualToLogical is not null && visibleCount > 0)
        {
            for (int visual = 0; visual < count; visual++)
            {
                int logical = visualToLogical[visual];
                if (logical < visibleCount)
                    break;

                trailingSpaceWidth += items[start + logical].Advance;
            }
        }

        // visibleEnd starts at startX so a line with nothing visible reports width 0.
        float cursor = startX - trailingSpaceWidth;
        float visibleEnd = startX;

        List<PlacedRun> runs = new();
        PlacedRun? currentRun = null;
        int currentSegment = -1;
        byte currentLevel = 0;

        List<RunExtent> runExtents = new();
        float extentInkLeft = float.NaN, extentInkRight = float.NaN;
        float extentSpaceLeft = float.NaN, extentSpaceRight = float.NaN;
        float lineInkLeft = float.NaN, lineInkRight = float.NaN;

        for (int visual = 0; visual < count; visual++)
        {
            int logical = visualToLogical is null ? visual : visualToLogical[visual];
            LayoutItem item = items[start + logical];
            Segment segment = _segments[item.SegmentIndex];
            Font font = segmentFonts[item.SegmentIndex];
            byte level = displayLevels is null ? (byte)0 : displayLevels[logical];

            float shift = segment.Style.BaselineShift + segment.Style.ResolveVariantBaselineShift(font);
            float runBaseline = baseline + shift;

            // A change of segment or level starts a new run; the previous run's extent is pushed
            // first, so runExtents stays index-aligned with runs.
            if (item.SegmentIndex != currentSegment || level != currentLevel || currentRun is null)
            {
                if (currentRun is not null)
                    runExtents.Add(new RunExtent(extentInkLeft, extentInkRight, extentSpaceLeft, extentSpaceRight));

                extentInkLeft = extentInkRight = extentSpaceLeft = extentSpaceRight = float.NaN;

                currentRun = new PlacedRun
                {
                    Style = segment.Style,
                    Font = font,
                    GlyphStart = glyphs.Count,
                    GlyphCount = 0,
                    Left = cursor,
                    Right = cursor,
                    Baseline = runBaseline,
                    SourceStart = item.ClusterStart,
                    SourceLength = item.ClusterLength,
                    Placeholder = segment.Placeholder,
                    Level = level,
                };

                // The box is positioned from the run baseline, so baseline shift moves it along
                // with the text.
                if (segment.Placeholder is not null)
                {
                    (float phAscent, float phDescent) = ResolvePlaceholderBox(
                        segment.Placeholder, textAscent, textDescent, textXHeight);
                    currentRun.PlaceholderBox = new RectF(
                        cursor, runBaseline - phAscent, cursor + segment.Placeholder.Width,
                        runBaseline + phDescent);
                }

                runs.Add(currentRun);

                currentSegment = item.SegmentIndex;
                currentLevel = level;
            }

            // A soft hyphen shows only as the last visible item of a soft-wrapped line that is not
            // the last line.
            bool isVisibleHyphen = item.IsSoftHyphen && !hardBreak && !isLastLine && logical == visibleCount - 1;
            float itemAdvance = isVisibleHyphen ? item.HyphenAdvance : item.Advance;
            // A tab advances to the next stop measured from startX. With TabWidth 32 and the
            // cursor 40 past startX: floor(40/32) + 1 = 2, so the advance is 64 − 40 = 24. A tab
            // hanging left of startX keeps TabWidth.
            if (source[item.ClusterStart] == '\t' && cursor >= startX)
            {
                float offset = cursor - startX;
                itemAdvance = (MathF.Floor(offset / TabWidth) + 1f) * TabWidth - offset;
            }
            itemAdvance += slack is null ? 0 : slack[logical];

            float itemLeft = cursor;
            int typefaceGlyphIndex = isVisibleHyphen ? item.HyphenGlyphIndex : item.GlyphIndex;

            // Inline boxes get glyph index -1; the run index is the run just added or extended.
            glyphs.Add(new PlacedGlyph(
                item.Typeface ?? font.Typeface,
                item.IsPlaceholder ? -1 : typefaceGlyphIndex,
                cursor, runBaseline,
                itemAdvance,
                item.ClusterStart, item.ClusterLength,
                runs.Count - 1,
                level,
                item.OffsetX, item.OffsetY));
            currentRun.GlyphCount++;
            cursor += itemAdvance;

            // Visible items extend the run's ink span and the line width. Trailing-whitespace
            // items extend the run's whitespace span and the line-wide lineInkLeft/lineInkRight,
            // which here gather only those items.
            if (logical < visibleCount)
            {
                visibleEnd = cursor;
                if (float.IsNaN(extentInkLeft)) extentInkLeft = itemLeft;
                extentInkRight = cursor;
            }
            else
            {
                if (float.IsNaN(extentSpaceLeft) || itemLeft < extentSpaceLeft) extentSpaceLeft = itemLeft;
                if (float.IsNaN(extentSpaceRight) || cursor > extentSpaceRight) extentSpaceRight = cursor;
                if (float.IsNaN(lineInkLeft) || itemLeft < lineInkLeft) lineInkLeft = itemLeft;
                if (float.IsNaN(lineInkRight) || cursor > lineInkRight) lineInkRight = cursor;
            }

            // The run's source range becomes the union of its clusters, because visual order can
            // visit clusters in descending order.
            int runEndIndex = Math.Max(currentRun.SourceStart + currentRun.SourceLength, item.ClusterStart + item.ClusterLength);
            currentRun.SourceStart = Math.Min(currentRun.SourceStart, item.ClusterStart);
            currentRun.SourceLength = runEndIndex - currentRun.SourceStart;
        }

        if (currentRun is not null)
            runExtents.Add(new RunExtent(extentInkLeft, extentInkRight, extentSpaceLeft, extentSpaceRight));

        // Trailing whitespace is painted when there is none, or when it lies within 0..MaxWidth
        // give or take 0.001.
        bool paintsTrailingWhitespace = float.IsNaN(lineInkLeft) || (lineInkLeft >= -0.001f && lineInkRight <= MaxWidth + 0.001f);
        for (int i = 0; i < runs.Count && i < runExtents.Count; i++)
            SealInkExtent(runs[i], runExtents[i], paintsTrailingWhitespace);

        // Ruby is attached after extents are sealed because it centres over the final Left..Right.
        foreach (PlacedRun run in runs)
            AttachRuby(run, glyphs);

        // The source range spans the first to the last logical item; a line without items points
        // at the end of the source.
        int sourceStart = count > 0 ? items[start].ClusterStart : source.Length;
        int sourceEndIndex = count > 0 ? items[start + count - 1].ClusterStart + items[start + count - 1].ClusterLength : sourceStart;

        return new TextLine
        {
            Runs = runs,
            GlyphStart = glyphStart,
            GlyphCount = glyphs.Count - glyphStart,
            Baseline = baseline,
            Top = top,
            Bottom = bottom,
            Left = startX,
            Width = visibleEnd - startX,
            SourceStart = sourceStart,
            SourceLength = sourceEndIndex - sourceStart,
            EndsWithHardBreak = hardBreak,
            BaseLevel = paragraphLevel,
        };
    }

    /// <summary>
    /// The height a box adds to its line; it never reports less than the text's own ascent and
    /// descent.
    /// </summary>
    private static (float PhAscent, float PhDescent) ResolvePlaceholderExtent(
        InlinePlaceholder placeholder, float textAscent, float textDescent, float textXHeight)
    {
        (float phAscent, float phDescent) = ResolvePlaceholderBox(placeholder, textAscent, textDescent, textXHeight);
        return (MathF.Max(phAscent, textAscent), MathF.Max(phDescent, textDescent));
    }

    /// <summary>
    /// Top aligns the box top with the text ascent and Bottom aligns its bottom with the text
    /// descent. Middle centres the box half an x-height above the baseline: height 20 and x-height
    /// 10 give 15 up and 5 down. Other alignments use BaselineOffset as the depth. With no text
    /// metrics the baseline offset is always used.
    /// </summary>
    private static (float PhAscent, float PhDescent) ResolvePlaceholderBox(
        InlinePlaceholder placeholder, float textAscent, float textDescent, float textXHeight)
    {
        float height = placeholder.Height;
        float baselineOffset = placeholder.BaselineOffset;

        if (textAscent <= 0f && textDescent <= 0f)
            return (height - baselineOffset, baselineOffset);

        switch (placeholder.Alignment)
        {
            case InlineAlignment.Top:
                return (textAscent, height - textAscent);
            case InlineAlignment.Bottom:
                return (height - textDescent, textDescent);
            case InlineAlignment.Middle:
                float half = textXHeight / 2f;
                return (height / 2f + half, height / 2f - half);
            default:
                return (height - baselineOffset, baselineOffset);
        }
    }

    /// <summary>
    /// Copies item levels, then scans backward. Trailing items, tabs, and whitespace directly
    /// before a tab or the trailing region are set to the paragraph level; any other item stops the
    /// reset until the next tab.
    /// </summary>
    private static byte[] ResolveLineLevels(List<LayoutItem> items, int start, int count, int visibleCount, byte paragraphLevel)
    {
        byte[] levels = new byte[count];
        for (int i = 0; i < count; i++)
            levels[i] = items[start + i].Level;

        bool resetTrailingWhitespace = true;
        for (int i = count - 1; i >= 0; i--)
        {
            LayoutItem item = items[start + i];
            if (item.IsTab || i >= visibleCount)
            {
                levels[i] = paragraphLevel;
                resetTrailingWhitespace = true;
            }
            else if (resetTrailingWhitespace && item.IsSpace)
            {
                levels[i] = paragraphLevel;
            }
            else
            {
                resetTrailingWhitespace = false;
            }
        }

        return levels;
    }

    /// <summary>
    /// Shapes the ruby text at the scaled size (at least 1 pt) with the block's features and
    /// centres it over the run. Its baseline sits above the run's ascent by the gap plus the ruby
    /// descent. These glyphs stay on the run, not in the shared list, with cluster length 0 and run
    /// index -1.
    /// </summary>
    private void AttachRuby(PlacedRun run, List<PlacedGlyph> glyphs)
    {
        if (string.IsNullOrEmpty(run.Style.RubyText))
            return;

        Font rubyFont = run.Font.WithSize(MathF.Max(1f, run.Style.FontSize * run.Style.RubyScale));
        List<ShapedGlyph> shaped = new();
        _shaper.Shape(run.Style.RubyText.AsSpan(), rubyFont, shaped, 0, 0f, 0f);

        float rubyWidth = 0f;
        foreach (ShapedGlyph glyph in shaped)
            rubyWidth += glyph.Advance;

        float baseWidth = run.Right - run.Left;
        float x = run.Left + (baseWidth - rubyWidth) / 2f;
        float baseline = run.Baseline + run.Font.Metrics.Ascent - run.Style.RubyGap - rubyFont.Metrics.Descent;
        List<PlacedGlyph> placed = new(shaped.Count);
        foreach (ShapedGlyph glyph in shaped)
        {
            placed.Add(new PlacedGlyph(glyph.Typeface, glyph.GlyphIndex, x, baseline, glyph.Advance,
                run.SourceStart, 0, -1, 0, 0f, 0f));
            x += glyph.Advance;
        }

        run.RubyGlyphs = placed;
    }

    /// <summary>Replaces a truncated line's tail with the ellipsis (F3): whole glyphs are discarded from
    /// the end until the ellipsis fits within <see cref="MaxWidth"/>.</summary>
    private void ApplyEllipsis(TextLine line, List<PlacedGlyph> glyphs, Font[] segmentFonts)
    {
        if (line.Runs.Count == 0 || line.GlyphCount == 0)
            return;

        // The ellipsis carries the style of the last run.
        IReadOnlyList<PlacedRun> lineRuns = line.Runs;
        PlacedRun lastRun = lineRuns[lineRuns.Count - 1];
        Font font = lastRun.Font;

        List<ShapedGlyph> ellipsisGlyphs = new();
        _shaper.Shape(Ellipsis.AsSpan(), font, ellipsisGlyphs, 0, 0f, 0f);

        float ellipsisWidth = 0f;
        foreach (ShapedGlyph glyph in ellipsisGlyphs)
            ellipsisWidth += glyph.Advance;

        int lineEnd = line.GlyphStart + line.GlyphCount - 1;
        int cut = lineEnd;
        // Example: MaxWidth 100, ellipsis width 10, and the last two glyphs ending at 95 and 85.
        // The first fails at 105 and is dropped; the second passes at 95.
        float available = float.IsFinite(MaxWidth) ? MaxWidth : line.Left + line.Width;

        // Discard whole glyphs (never half of one) until the ellipsis fits.
        while (cut >= line.GlyphStart)
        {
            PlacedGlyph glyph = glyphs[cut];
            if (glyph.X + glyph.Advance + ellipsisWidth <= available)
                break;

            cut--;
        }

        int discarded = lineEnd - cut;
        if (discarded > 0)
        {
            glyphs.RemoveRange(cut + 1, discarded);
            line.GlyphCount -= discarded;
            // Discarded glyphs are taken off the runs that held them, last run first.
            int remaining = discarded;
            // Removed glyphs come off the runs from the end backwards, so a run can drop to zero
            // glyphs.
            for (int r = lineRuns.Count - 1; r >= 0 && remaining > 0; r--)
            {
                int removed = Math.Min(lineRuns[r].GlyphCount, remaining);
                lineRuns[r].GlyphCount -= removed;
                remaining -= removed;
            }
            // The last run's range ends right after the kept glyphs, so the ellipsis glyphs fall inside it.
            lastRun.GlyphStart = cut + 1 - lastRun.GlyphCount;
        }

        // The ellipsis starts after the last kept glyph, or at the line's left edge when every
        // glyph was dropped.
        float x = cut >= line.GlyphStart ? glyphs[cut].X + glyphs[cut].Advance : line.Left;

        foreach (ShapedGlyph glyph in ellipsisGlyphs)
        {
            // Ellipsis glyphs point at the end of the line's source range with cluster length 0
            // and belong to the last run.
            glyphs.Add(new PlacedGlyph(glyph.Typeface, glyph.GlyphIndex, x, lastRun.Baseline, glyph.Advance,
                line.SourceStart + line.SourceLength, 0, line.Runs.Count - 1, 0, 0f, 0f));
            x += glyph.Advance;
            line.GlyphCount++;
            lastRun.GlyphCount++;
        }

        // The last run and the line are widened to include the ellipsis, and the line is flagged
        // as ellipsized.
        lastRun.Right = x;
        line.Width = x - line.Left;
        line.IsEllipsized = true;
    }
}
