/*
 * Turns text into positioned glyphs in two passes. Shape walks the code points and picks a
 * typeface for each: the font's own, or a cached fallback match when the font lacks the glyph. It
 * cuts the text into runs wherever the typeface or the script changes. ShapeRun loads one run into
 * a reused buffer with parallel lists of code points, offsets and lengths, then applies OpenType
 * substitution and positioning or else pair kerning. EmitGlyphs then scales the results into
 * ShapedGlyph entries. Buffers and caches are reused across calls without locking, and Shared
 * gives each thread its own instance.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.InteropServices;
using Solverex.Graphics.Canvas.Text.OpenType;
using Solverex.Graphics.Canvas.Text.Unicode;

namespace Solverex.Graphics.Canvas.Text.Shaping;

/// <summary>
/// Converts Unicode text into positioned glyphs, resolving fallback fonts per code point.
/// </summary>
public sealed class TextShaper
{
    /// <summary>
    /// Keyed by code point, primary family and style; a null value records that no fallback exists,
    /// so the font manager is asked only once per key.
    /// </summary>
    private readonly Dictionary<(int CodePoint, string FamilyName, FontStyle Style), Typeface?> _fallbackCache = new();
    /// <summary>
    /// Scratch for the current run; _codePoints, _clusters and _clusterLengths each hold one entry
    /// per code point in input order, filled alongside the buffer before shaping.
    /// </summary>
    private readonly GlyphBuffer _buffer = new();
    private readonly List<int> _codePoints = [];
    private readonly List<int> _clusters = [];
    private readonly List<int> _clusterLengths = [];
    /// <summary>
    /// Grow-only arrays reused by EmitGlyphs and ResolveClusterLengths; when a run needs more room,
    /// each grows to at least double its size.
    /// </summary>
    private int[] _clusterSpans = new int[64];
    private int[] _clusterBounds = new int[64];
    private int[] _clusterEnds = new int[64];

    [ThreadStatic]
    private static TextShaper? _shared;
    public static TextShaper Shared => _shared ??= new TextShaper();

    public FontManager FontManager { get; set; } = FontManager.Default;

    /// <summary>
    /// Passed to FontManager.MatchCharacter on each fallback lookup that is not already cached.
    /// </summary>
    public IReadOnlyList<string> PreferredFallbackFamilies { get; set; } =
    [
        "Noto Sans", "Noto Sans CJK SC", "Noto Sans CJK JP", "Noto Sans CJK KR",
        "Noto Color Emoji", "Segoe UI", "Segoe UI Emoji", "Microsoft YaHei",
        "SimSun", "Malgun Gothic", "Yu Gothic", "Meiryo", "MS Gothic",
        "PingFang SC", "Hiragino Sans", "Apple SD Gothic Neo", "Apple Color Emoji",
        "DejaVu Sans", "Liberation Sans", "FreeSans"
    ];

    /// <summary>
    /// When false, code points the primary typeface lacks stay on that typeface and are shaped with
    /// glyph 0.
    /// </summary>
    public bool EnableFallback { get; set; } = true;

    /// <summary>
    /// OpenType features used when shaping.
    /// </summary>
    public ShapingFeatures Features { get; set; } = new();

    /// <summary>
    /// Enables the embedded GSUB/GPOS engine. When disabled, only legacy kerning is applied.
    /// </summary>
    public bool EnableOpenTypeLayout { get; set; } = true;

    public void Shape(
        ReadOnlySpan<char> text,
        Font font,
        List<ShapedGlyph> output,
        int sourceOffset = 0,
        float letterSpacing = 0f,
        float wordSpacing = 0f)
    {
        if (font is null) throw new ArgumentNullException(nameof(font));
        if (output is null) throw new ArgumentNullException(nameof(output));
        if (text.IsEmpty) return;

        // runTypeface stays null until the first code point other than CR or LF opens a run.
        int runStart = 0;
        Typeface? runTypeface = null;
        UnicodeScript runScript = UnicodeScript.Common;

        var runePositions = Font.EnumerateCodePoints(text);
        var shapedRuns = new List<(int Start, int Length, Typeface Typeface, UnicodeScript Script)>();

        while (runePositions.MoveNext())
        {
            int codePoint = runePositions.Current;
            int sourceIndex = runePositions.CurrentIndex;

            // Line breaks are skipped here and again in ShapeRun, yet they still fall inside a
            // run's range, because run lengths are measured in source indices.
            if (codePoint == '\n' || codePoint == '\r')
                continue;

            Typeface typeface = ResolveTypeface(codePoint, font.Typeface);
            UnicodeScript script = UnicodeData.GetScript(codePoint);

            // Common/combining characters usually inherit the preceding script.
            if (script == UnicodeScript.Common && runTypeface is not null)
                script = runScript;

            // The first kept code point opens the run; a leading Common code point keeps Common as
            // that run's script, since inheritance needs an open run.
            if (runTypeface is null)
            {
                runStart = sourceIndex;
                runTypeface = typeface;
                runScript = script;
                continue;
            }

            // Typefaces are compared by reference; a change of typeface or script closes the
            // current run at this code point's source index.
            if (!ReferenceEquals(typeface, runTypeface) || script != runScript)
            {
                shapedRuns.Add((runStart, sourceIndex - runStart, runTypeface, runScript));
                runStart = sourceIndex;
                runTypeface = typeface;
                runScript = script;
            }
        }

        // The final run reaches the end of the text, trailing line breaks included: "ab" followed
        // by LF, in one typeface, gives one run of length 3.
        if (runTypeface is not null)
            shapedRuns.Add((runStart, text.Length - runStart, runTypeface, runScript));

        foreach (var run in shapedRuns)
        {
            if (run.Length <= 0)
                continue;

            // Run starts are relative to this span; adding sourceOffset makes every cluster an
            // index into the caller's larger text.
            ShapeRun(
                text.Slice(run.Start, run.Length),
                font,
                run.Typeface,
                run.Script,
                output,
                sourceOffset + run.Start,
                letterSpacing,
                wordSpacing);
        }
    }

    private void ShapeRun(
        ReadOnlySpan<char> text,
        Font font,
        Typeface typeface,
        UnicodeScript script,
        List<ShapedGlyph> output,
        int sourceOffset,
        float letterSpacing,
        float wordSpacing)
    {
        // The caller's font is reused while the run keeps its typeface; otherwise WithTypeface
        // derives a font for the fallback typeface.
        Font runFont = ReferenceEquals(typeface, font.Typeface) ? font : font.WithTypeface(typeface);
        Typeface shapingTypeface = typeface;

        _buffer.Clear();
        _codePoints.Clear();
        _clusters.Clear();
        _clusterLengths.Clear();

        var positions = Font.EnumerateCodePoints(text);
        while (positions.MoveNext())
        {
            int codePoint = positions.Current;
            if (codePoint == '\n' || codePoint == '\r')
                continue;

            // Advances stay in unscaled font units until EmitGlyphs; default-ignorable code points
            // get zero advance and are flagged invisible.
            int glyph      = shapingTypeface.GetGlyphIndex(codePoint);
            bool invisible = UnicodeData.IsDefaultIgnorable(codePoint);

            _codePoints.Add(codePoint);
            _clusters.Add(sourceOffset + positions.CurrentIndex);
            _clusterLengths.Add(positions.CurrentLength);

            // Each code point starts as its own glyph, with its absolute source offset as cluster;
            // combining marks are classed as marks before any OpenType data applies.
            _buffer.Add(new ShapingGlyph
            {
                GlyphId = glyph,
                Cluster = sourceOffset + positions.CurrentIndex,
                XAdvance = invisible ? 0f : shapingTypeface.GetUnscaledAdvance(glyph),
                IsInvisible = invisible,
                Class = IsCombiningMark(codePoint) ? GlyphClass.Mark : GlyphClass.Unclassified,
                IsCombiningMark = IsCombiningMark(codePoint)
            });
        }

        if (_buffer.Count == 0)
            return;

        // With layout disabled, or with no engine in the typeface, shaper stays null and only
        // legacy kerning can change advances.
        OpenTypeShaper? shaper = EnableOpenTypeLayout ? shapingTypeface.LayoutEngine : null;
        if (shaper is not null)
        {
            shaper.Shape(_buffer, CollectionsMarshal.AsSpan(_codePoints), script, Features);

            // Substituted glyph identifiers can change the intrinsic advance. Refresh
            // advances before positioning so GPOS operates on the shaped string, not the
            // pre-shaped nominal glyph stream.
            for (int index = 0; index < _buffer.Count; index++)
            {
                ref ShapingGlyph glyph = ref _buffer[index];
                if (!glyph.IsInvisible)
                {
                    glyph.XAdvance = shapingTypeface.GetUnscaledAdvance(glyph.GlyphId);
                }
            }

            shaper.Position(_buffer, script, Features);
        }

        // Pair kerning runs only when kerning is enabled and GPOS did not position the run, either
        // because there is no shaper or because it reports no positioning.
        if (Features.Kerning && shaper?.HasPositioning != true)
            ApplyLegacyKerning(shapingTypeface);

        EmitGlyphs(runFont, shapingTypeface, output, letterSpacing, wordSpacing);
    }

    /// <summary>
    /// Works out how many source characters each glyph covers. _clusterBounds[i] is the cluster of
    /// the next glyph whose cluster differs from glyph i's, or int.MaxValue for the last group.
    /// _clusterEnds[k] is the furthest end of any code point that starts before baseCluster + k.
    /// Example: a ligature at cluster 0 over two one-unit code points gives spanLength 3, ends 0,
    /// 1, 2, and length 2.
    /// </summary>
    private void ResolveClusterLengths(Span<int> lengths)
    {
        int count = _buffer.Count;
        if (count == 0)
            return;

        if (_clusters.Count == 0)
        {
            // Defensive path for buffers without source-cluster metadata.
            lengths.Fill(1);
            return;
        }

        if (_clusterBounds.Length < count)
            _clusterBounds = new int[Math.Max(count, _clusterBounds.Length * 2)];

        _clusterBounds[count - 1] = int.MaxValue;
        for (int index = count - 2; index >= 0; index--)
        {
            int next = _buffer[index + 1].Cluster;
            _clusterBounds[index] = next != _buffer[index].Cluster
                ? next
                : _clusterBounds[index + 1];
        }

        int baseCluster = _clusters[0];
        // The extra slot lets the last offset reach the end of the final code point, so that code
        // point's length is counted too.
        int spanLength = _clusters[^1] + _clusterLengths[^1] - baseCluster + 1;

        if (_clusterEnds.Length < spanLength)
            _clusterEnds = new int[Math.Max(spanLength, _clusterEnds.Length * 2)];

        for (int offset = 0, index = 0, highest = baseCluster; offset < spanLength; offset++)
        {
            while (index < _clusters.Count && _clusters[index] < baseCluster + offset)
            {
                int codePointEnd = _clusters[index] + _clusterLengths[index];
                if (codePointEnd > highest)
                    highest = codePointEnd;

                index++;
            }

            _clusterEnds[offset] = highest;
        }

        for (int index = 0; index < count; index++)
        {
            int start = _buffer[index].Cluster;
            int bound = _clusterBounds[index];
            // A bound beyond the recorded code points is clamped into the span, keeping the index
            // into _clusterEnds valid.
            int end = bound == int.MaxValue
                ? spanLength - 1
                : Math.Clamp(bound - baseCluster, 0, spanLength - 1);

            int highest = _clusterEnds[end];
            if (highest < start)
                highest = start;

            lengths[index] = Math.Max(1, highest - start);
        }
    }

    private void ApplyLegacyKerning(Typeface typeface)
    {
        if (!typeface.HasKerning)
            return;

        // Each pair adds its kerning to the left glyph's advance, in unscaled units, using the
        // glyph identifiers left after any substitution.
        for (int index = 0; index + 1 < _buffer.Count; index++)
        {
            int left = _buffer[index].GlyphId;
            int right = _buffer[index + 1].GlyphId;
            _buffer[index].XAdvance += typeface.GetUnscaledKerning(left, right);
        }
    }

    private void EmitGlyphs(
        Font runFont,
        Typeface typeface,
        List<ShapedGlyph> output,
        float letterSpacing,
        float wordSpacing)
    {
        float verticalScale = runFont.Scale;
        // Horizontal quantities also carry the horizontal stretch; vertical offsets use only the
        // uniform scale, and are turned from GPOS's y up to the layout's y down.
        float advanceScale = verticalScale * runFont.ScaleX;

        if (_clusterSpans.Length < _buffer.Count)
            _clusterSpans = new int[Math.Max(_buffer.Count, _clusterSpans.Length * 2)];

        ResolveClusterLengths(_clusterSpans.AsSpan(0, _buffer.Count));

        for (int index = 0; index < _buffer.Count; index++)
        {
            ShapingGlyph glyph = _buffer[index];
            // Example: an unscaled advance of 500 with Scale 0.02 and ScaleX 1.2 becomes 500 *
            // 0.024 = 12.
            float advance = glyph.XAdvance * advanceScale;

            // Embolden width is added only to visible glyphs that already advance, so zero-advance
            // glyphs get no extra width.
            if (!glyph.IsInvisible && glyph.XAdvance != 0f)
                advance += runFont.EmboldenWidth;

            bool isMark = glyph.IsCombiningMark || glyph.Class == GlyphClass.Mark;

            // Letter spacing skips marks, whether they were flagged at input or classed as marks
            // by shaping.
            if (!isMark)
                advance += letterSpacing;

            // Source offset identifies the first code point of a cluster. Checking the
            // mapped cluster avoids false positives for the second half of ligatures.
            if (index < _clusters.Count && glyph.Cluster == _clusters[index] && IsSpace(index))
                advance += wordSpacing;

            // Invisible glyphs end with zero advance after all spacing is added, and are emitted
            // with glyph id -1.
            if (glyph.IsInvisible)
                advance = 0f;

            output.Add(new ShapedGlyph(
                typeface,
                glyph.IsInvisible ? -1 : glyph.GlyphId,
                advance,
                glyph.XOffset * advanceScale,
                -glyph.YOffset * verticalScale,
                glyph.Cluster,
                _clusterSpans[index]));
        }
    }

    /// <summary>
    /// Only U+0020 counts as a space here, and the index refers to the code point list, not to the
    /// glyph buffer.
    /// </summary>
    private bool IsSpace(int index) =>
        index < _codePoints.Count && (_codePoints[index] == ' ');

    private static bool IsCombiningMark(int codePoint)
    {
        // The unsigned check turns away negative values and values past U+10FFFF before
        // GetUnicodeCategory, which throws on them; spacing marks are not counted.
        if ((uint)codePoint > 0x10FFFF)
            return false;

        var category = CharUnicodeInfo.GetUnicodeCategory(codePoint);
        return category is UnicodeCategory.NonSpacingMark or UnicodeCategory.EnclosingMark;
    }

    /// <summary>
    /// Convenience API for callers that do not vectorize across text segments.
    /// </summary>
    public IReadOnlyList<ShapedGlyph> Shape(
        string text,
        Font font,
        float letterSpacing = 0f,
        float wordSpacing = 0f)
    {
        // Capacity assumes one glyph per UTF-16 unit; the list still grows if shaping yields more.
        var glyphs = new List<ShapedGlyph>(text.Length);
        Shape(text.AsSpan(), font, glyphs, 0, letterSpacing, wordSpacing);
        return glyphs;
    }

    public float Measure(
        ReadOnlySpan<char> text,
        Font font,
        float letterSpacing = 0f,
        float wordSpacing = 0f)
    {
        var glyphs = new List<ShapedGlyph>(text.Length);
        Shape(text, font, glyphs, 0, letterSpacing, wordSpacing);
        // Width is the sum of advances only; glyph offsets and line breaks add nothing to it.
        float width = 0f;
        foreach (var glyph in glyphs) width += glyph.Advance;
        return width;
    }

    private Typeface ResolveTypeface(int codePoint, Typeface primary)
    {
        // Glyph index 0 is taken as missing; a present glyph, disabled fallback or an invisible
        // code point keeps the primary typeface.
        if (primary.GetGlyphIndex(codePoint) != 0 || !EnableFallback || IsInvisible(codePoint))
            return primary;

        // Keyed by family name and style, so typefaces that share both also share their entries.
        var key = (codePoint, primary.FamilyName, primary.Style);
        if (_fallbackCache.TryGetValue(key, out var cached))
            return cached ?? primary;

        var match = FontManager.MatchCharacter(
            codePoint,
            primary.Style,
            PreferredFallbackFamilies);

        _fallbackCache[key] = match;
        return match ?? primary;
    }

    /// <summary>
    /// Tab, zero-width space, the zero-width joiners, the byte order mark, C0 and C1 controls and
    /// DEL; this list only suppresses fallback, while ShapeRun decides invisibility with
    /// UnicodeData.IsDefaultIgnorable.
    /// </summary>
    private static bool IsInvisible(int codePoint) =>
        codePoint is '\t' or '\u200B' or '\u200C' or '\u200D' or '\uFEFF' ||
                     codePoint <= 0x1F || (codePoint is >= 0x7F and <= 0x9F);
}
