using System.Numerics;
using System.Runtime.CompilerServices;
using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Graphics.Canvas.Text.Unicode;

namespace Solverex.Graphics.Canvas.Text.Layout;

/// <summary>
/// A single glyph positioned in a laid-out run.
/// </summary>
public readonly struct PlacedGlyph
{
    public PlacedGlyph(
        Typeface typeface,
        int glyphIndex,
        float x,
        float baseline,
        float advance,
        int clusterStart,
        int clusterLength,
        int runIndex,
        byte level = 0,
        float offsetX = 0f,
        float offsetY = 0f)
    {
        Typeface = typeface;
        GlyphIndex = glyphIndex;
        X = x;
        Baseline = baseline;
        Advance = advance;
        ClusterStart = clusterStart;
        ClusterLength = clusterLength;
        RunIndex = runIndex;
        Level = level;
        OffsetX = offsetX;
        OffsetY = offsetY;
    }

    public Typeface Typeface { get; }

    public int GlyphIndex { get; }

    /// <summary>
    /// Cumulative X position of the glyph origin. Visual order from left.
    /// </summary>
    public float X { get; }

    /// <summary>
    /// Y coordinate of the baseline for this glyph's line.
    /// </summary>
    public float Baseline { get; }

    /// <summary>Horizontal advance to the next glyph's origin.</summary>
    public float Advance { get; }

    /// <summary>UTF-16 index into the original string where this glyph's cluster begins.</summary>
    public int ClusterStart { get; }

    /// <summary>Number of UTF-16 code units in the source cluster.</summary>
    public int ClusterLength { get; }

    /// <summary>Index of the owning run within the line.</summary>
    public int RunIndex { get; }

    /// <summary>
    /// The final UAX #9 embedding level. Odd means right-to-left.
    /// Defaulting to <c>0</c> keeps existing visual left-to-right call sites valid.
    /// </summary>
    public byte Level { get; }

    /// <summary>
    /// Whether this glyph is an RTL glyph (i.e. Level is odd).
    /// </summary>
    public bool IsRightToLeft => (Level & 1) != 0;

    /// <summary>
    /// Shaping-produced X adjustment.
    /// </summary>
    public float OffsetX { get; }

    /// <summary>
    /// Shaping-produced Y adjustment.
    /// </summary>
    public float OffsetY { get; }

    /// <summary>Right edge of the glyph's advance box (X + Advance).</summary>
    public float Right => X + Advance;

    /// <summary>Applied drawing origin including shaping offset.</summary>
    public float DrawX => X + OffsetX;

    /// <summary>Applied drawing baseline including shaping offset.</summary>
    public float DrawY => Baseline + OffsetY;
}

/// <summary>
/// A contiguous run of text with a uniform style and font.
/// </summary>
public sealed class PlacedRun
{
    /// <summary>The style this run adopted.</summary>
    public required TextStyle Style { get; init; }

    /// <summary>The actual font this run resolved to (after fallback).</summary>
    public required Font Font { get; init; }

    /// <summary>First glyph index in the parent line's glyph span.</summary>
    public required int GlyphStart { get; set; }

    /// <summary>Number of glyphs in this run.</summary>
    public required int GlyphCount { get; set; }

    /// <summary>X start of the run on its line.</summary>
    public required float Left { get; set; }

    /// <summary>X end of the run on its line.</summary>
    public required float Right { get; set; }

    /// <summary>Y of the baseline for this run.</summary>
    public required float Baseline { get; set; }

    /// <summary>UTF-16 source start.</summary>
    public required int SourceStart { get; set; }

    /// <summary>UTF-16 source length.</summary>
    public required int SourceLength { get; set; }

    /// <summary>Inline placeholder content (if any).</summary>
    public InlinePlaceholder? Placeholder { get; init; }

    /// <summary>Resolved placeholder bounding box.</summary>
    public RectF? PlaceholderBox { get; set; }

    /// <summary>Optional ruby glyphs above this run.</summary>
    public IReadOnlyList<PlacedGlyph>? RubyGlyphs { get; set; }

    /// <summary>The maximum embedding level of the characters in this run.</summary>
    public byte Level { get; set; }

    /// <summary>
    /// Whether this run is right-to-left (Level is odd).
    /// </summary>
    public bool IsRightToLeft => (Level & 1) != 0;

    /// <summary>
    /// Bounding rectangle of the run, from ascent to descent around its baseline.
    /// </summary>
    public RectF Bounds => new(Left, Baseline + Font.Metrics.Ascent, Right, Baseline + Font.Metrics.Descent);
}

/// <summary>
/// A single laid-out line of text.
/// </summary>
public sealed class TextLine
{
    /// <summary>All runs on this line, in visual (left-to-right) order.</summary>
    public required IReadOnlyList<PlacedRun> Runs { get; init; }

    /// <summary>Index of the first glyph in the parent TextLayoutResult.</summary>
    public required int GlyphStart { get; init; }

    /// <summary>Number of glyphs on this line.</summary>
    public required int GlyphCount { get; set; }

    /// <summary>Y coordinate of the baseline.</summary>
    public required float Baseline { get; set; }

    /// <summary>Top of the line box.</summary>
    public required float Top { get; set; }

    /// <summary>Bottom of the line box.</summary>
    public required float Bottom { get; set; }

    /// <summary>X start of the line box (may be offset by indentation).</summary>
    public required float Left { get; set; }

    /// <summary>Width of the line box.</summary>
    public required float Width { get; set; }

    /// <summary>UTF-16 source start.</summary>
    public required int SourceStart { get; init; }

    /// <summary>UTF-16 source length.</summary>
    public required int SourceLength { get; set; }

    /// <summary>Whether this line ends with a hard break.</summary>
    public required bool EndsWithHardBreak { get; set; }

    /// <summary>Whether this line was truncated with ellipsis.</summary>
    public bool IsEllipsized { get; set; }

    /// <summary>UAX #9 base paragraph level for this visual line.</summary>
    public byte BaseLevel { get; set; }

    /// <summary>
    /// Whether this line's paragraph base direction is right-to-left.
    /// </summary>
    public bool IsRightToLeft => (BaseLevel & 1) != 0;

    /// <summary>Height of the line box.</summary>
    public float Height => Bottom - Top;

    /// <summary>
    /// Bounding rectangle of this line in line-local coordinates.
    /// </summary>
    public RectF Bounds => new(Left, Top, Left + Width, Bottom);
}

/// <summary>
/// The complete laid-out result of a paragraph.
/// </summary>
public sealed class TextLayoutResult
{
    /// <summary>All lines, top to bottom.</summary>
    public required IReadOnlyList<TextLine> Lines { get; init; }

    /// <summary>All glyphs, ordered by (line, visual X).</summary>
    public required IReadOnlyList<PlacedGlyph> Glyphs { get; init; }

    /// <summary>The original source text.</summary>
    public required string SourceText { get; init; }

    /// <summary>Measured width of the longest line.</summary>
    public required float Width { get; init; }

    /// <summary>Total layout height.</summary>
    public required float Height { get; init; }

    /// <summary>Whether lines were truncated due to MaxLines.</summary>
    public required bool WasTruncated { get; init; }

    /// <summary>The resolved text direction for the paragraph.</summary>
    public required TextDirection ResolvedDirection { get; init; }

    /// <summary>Optional UAX #9 source levels in UTF-16 units.</summary>
    public required IReadOnlyList<byte> SourceLevels { get; init; }

    /// <summary>
    /// Filled lazily on the first read of InkBounds and never cleared, so the result assumes Lines,
    /// Glyphs and the runs' fonts do not change after that first read.
    /// </summary>
    private RectF? _inkBounds;

    /// <summary>
    /// Bounding rectangle of the entire layout.
    /// </summary>
    public RectF Bounds => new(0, Lines.Count > 0 ? Lines[0].Top : 0, Width, Height);

    /// <summary>
    /// Tight glyph-ink bounding rectangle, including stroke overhang.
    /// </summary>
    public RectF InkBounds
    {
        get
        {
            // A cached RectF.Empty is still a value here, so a layout with no ink is not
            // recomputed on every read.
            if (_inkBounds is { } cached)
                return cached;

            RectF result = RectF.Empty;

            foreach (TextLine line in Lines)
            {
                // Clamped to Glyphs.Count so a line whose GlyphCount reaches past the glyph list
                // cannot index out of range.
                int glyphEnd = Math.Min(line.GlyphStart + line.GlyphCount, Glyphs.Count);

                for (int i = line.GlyphStart; i < glyphEnd; i++)
                {
                    PlacedGlyph glyph = Glyphs[i];
                    RectF glyphInk = glyph.Typeface.GetUnscaledBounds(glyph.GlyphIndex);

                    // Glyphs with no outline, such as spaces, are skipped so their zero box does
                    // not pull the union toward the glyph origin.
                    if (glyphInk.IsEmpty)
                        continue;

                    // RunIndex is checked against the line's run count, and a glyph without a
                    // matching run falls back to unscaled font units placed at its draw origin.
                    PlacedRun? run = FindRunOnLine(line, glyph.RunIndex);
                    // The run's font takes this glyph's typeface, so a fallback glyph is scaled
                    // and skewed with the run's size and faux settings.
                    Font? runFont = run?.Font.WithTypeface(glyph.Typeface);

                    RectF worldInk = run is null
                        ? glyphInk.Offset(glyph.DrawX, glyph.DrawY)
                        : runFont!.GetGlyphTransform().MapRect(glyphInk)
                            .Offset(glyph.DrawX, glyph.DrawY);

                    // Account for emboldening expanding ink outward.
                    if (run is not null && runFont!.EmboldenWidth > 0f)
                    {
                        // The inflation is half the embolden width on each side, because the
                        // stroke grows outward from the outline. For example, a width of 2 adds 1
                        // to every edge.
                        worldInk = worldInk.Inflate(
                            runFont.EmboldenWidth / 2f,
                            runFont.EmboldenWidth / 2f);
                    }

                    // Union is taken in world space after the shaping offsets, so a glyph raised
                    // by OffsetY widens the top of the box.
                    result = result.Union(worldInk);
                }
            }

            _inkBounds = result;
            return result;
        }
    }

    /// <summary>
    /// How much the ink extends beyond the advance box.
    /// </summary>
    public RectF Overhang
    {
        get
        {
            RectF ink = InkBounds;
            // Empty ink gives empty overhang instead of the negative distances an empty rectangle
            // would produce.
            if (ink.IsEmpty) return RectF.Empty;

            RectF box = Bounds;
            // Each side is clamped at zero, so only ink beyond the box counts. For example, ink
            // left at -3 with the box left at 0 gives an overhang of 3, and ink inside the box
            // gives 0.
            return new RectF(
                MathF.Max(0, box.Left - ink.Left),
                MathF.Max(0, box.Top - ink.Top),
                MathF.Max(0, ink.Right - box.Right),
                MathF.Max(0, ink.Bottom - box.Bottom));
        }
    }

    /// <summary>
    /// All extended grapheme cluster boundaries in the source text.
    /// </summary>
    public IReadOnlyList<int> CaretIndices =>
        _caretIndices ??= TextSegmentation.GetGraphemeClusterBoundaries(SourceText.AsSpan());

    /// <summary>
    /// All word boundary indices in the source text.
    /// </summary>
    public IReadOnlyList<int> WordBoundaryIndices =>
        _wordBoundaryIndices ??= TextSegmentation.GetWordBoundaries(SourceText.AsSpan());

    /// <summary>
    /// All line boundary indices in the source text.
    /// </summary>
    public IReadOnlyList<int> LineIndices
    {
        get
        {
            // Cached for the same lifetime as the other boundary lists, so changes to Lines after
            // the first read are not seen.
            if (_lineIndices is not null)
                return _lineIndices;

            // Line boundaries are the start of each line's source range.
            // These represent where each visual line begins in the original text.
            var result = new int[Lines.Count];
            for (int i = 0; i < Lines.Count; i++)
            {
                result[i] = Lines[i].SourceStart;
            }
            _lineIndices = result;
            return result;
        }
    }

    private int[]? _caretIndices;
    private int[]? _wordBoundaryIndices;
    private int[]? _lineIndices;

    /// <summary>
    /// Advances the caret position by one grapheme cluster or word.
    /// </summary>
    public CaretPosition NextCaretPosition(
        CaretPosition position,
        NavigationGranularity granularity = NavigationGranularity.Character)
    {
        return Navigate(position, forward: true, granularity);
    }

    /// <summary>
    /// Moves the caret position backward by one grapheme cluster or word.
    /// </summary>
    public CaretPosition PreviousCaretPosition(
        CaretPosition position,
        NavigationGranularity granularity = NavigationGranularity.Character)
    {
        return Navigate(position, forward: false, granularity);
    }

    /// <summary>
    /// Implementation of caret navigation logic shared by Next and Previous.
    /// </summary>
    public CaretPosition Navigate(
        CaretPosition position,
        bool forward,
        NavigationGranularity granularity)
    {
        string text = SourceText;
        // The index is clamped to the text length, so an out-of-range caret moves from the nearest
        // end instead of throwing.
        int index = Math.Clamp(position.SourceIndex, 0, text.Length);

        switch (granularity)
        {
            case NavigationGranularity.Character:
                return new CaretPosition(
                    forward
                        ? TextSegmentation.NextGraphemeCluster(text.AsSpan(), index)
                        : TextSegmentation.PreviousGraphemeCluster(text.AsSpan(), index));

            case NavigationGranularity.Word:
                return new CaretPosition(
                    forward
                        ? TextSegmentation.NextWordBoundary(text.AsSpan(), index)
                        : TextSegmentation.PreviousWordBoundary(text.AsSpan(), index));

            case NavigationGranularity.LineBoundary:
                // Moving forward lands before any trailing line break, so the caret stays on the
                // current line instead of going past the newline.
                TextLine? currentLine = GetLineAt(index);
                if (currentLine is null)
                    return position;

                if (forward)
                    return new CaretPosition(currentLine.SourceStart + TrimmedLength(currentLine));
                else
                    return new CaretPosition(currentLine.SourceStart);

            case NavigationGranularity.Line:
                // Moving up or down lines relative to the caret's horizontal position.
                int currentLineIndex = GetLineIndexAt(index);
                int targetLineIndex = currentLineIndex + (forward ? 1 : -1);
                // At the first or last line the caret stays where it is instead of jumping to the
                // document start or end.
                if (targetLineIndex < 0 || targetLineIndex >= Lines.Count)
                    return position;

                // Get current caret X position.
                RectF currentRect = GetCaretInfo(position).CaretRectangle;
                // The caret rectangle's left edge is used as the horizontal goal, so moving
                // through lines of different lengths can drift once the goal is clamped.
                float targetX = currentRect.Left;

                return HitTestLine(targetLineIndex, targetX).ClosestPosition;

            case NavigationGranularity.Document:
                return new CaretPosition(forward ? text.Length : 0);

            default:
                // An unknown granularity behaves like Document.
                return new CaretPosition(forward ? text.Length : 0);
        }
    }

    /// <summary>
    /// Returns the index of the line containing the given source character.
    /// </summary>
    public int GetLineIndexAt(int sourceIndex)
    {
        for (int i = 0; i < Lines.Count; i++)
        {
            // A line owns the indices from SourceStart up to but not including its end. An index
            // equal to a line's end belongs to the next line, and any index past the text maps to
            // the last line.
            if (sourceIndex < Lines[i].SourceStart + Lines[i].SourceLength)
                return i;
        }
        // An empty Lines list returns 0 here, so callers that index Lines must check the count
        // first, as GetLineAt does.
        return Math.Max(0, Lines.Count - 1);
    }

    /// <summary>
    /// Returns the line containing the given source character, or null if there are no lines.
    /// </summary>
    public TextLine? GetLineAt(int sourceIndex)
    {
        if (Lines.Count == 0)
            return null;

        int index = GetLineIndexAt(sourceIndex);
        return Lines[index];
    }

    /// <summary>
    /// Returns position and geometry information for a caret at the given source position.
    /// </summary>
    public CaretInfo GetCaretInfo(CaretPosition position)
    {
        if (Lines.Count == 0)
        {
            return new CaretInfo
            {
                Position = position,
                LineIndex = 0,
                CaretRectangle = new RectF(0, 0, 1, 0),
                IsRightToLeft = ResolvedDirection == TextDirection.RightToLeft,
            };
        }

        int lineIndex = GetLineIndexAt(position.SourceIndex);
        // A trailing-edge position at the end of the previous line belongs to that line.
        if (position.AtTrailingEdge && lineIndex > 0
            && position.SourceIndex == Lines[lineIndex - 1].SourceStart + Lines[lineIndex - 1].SourceLength)
            lineIndex--;
        TextLine line = Lines[lineIndex];

        for (int i = line.GlyphStart; i < line.GlyphStart + line.GlyphCount; i++)
        {
            var glyph = Glyphs[i];

            // The leading edge only matches when the position is not marked trailing. This way an
            // index that ends one cluster and starts the next resolves to the earlier cluster's
            // trailing edge, whichever glyph comes first in visual order.
            bool atStart = position.SourceIndex == glyph.ClusterStart
                && !position.AtTrailingEdge;
            bool atEnd = position.SourceIndex
                == glyph.ClusterStart + glyph.ClusterLength;

            if (atStart || atEnd)
            {
                float visualX;
                if (glyph.IsRightToLeft)
                {
                    // In RTL glyphs the logical start is on the right of the advance box, so the
                    // edges are swapped.
                    visualX = atStart ? glyph.Right : glyph.X;
                }
                else
                {
                    visualX = atStart ? glyph.X : glyph.Right;
                }
                return new CaretInfo
                {
                    Position = position,
                    LineIndex = lineIndex,
                    CaretRectangle = new RectF(visualX, line.Top, visualX + 1, line.Bottom),
                    IsRightToLeft = glyph.IsRightToLeft,
                };
            }
        }

        // Fallback: at the end of the line.
        float fallbackX = line.IsRightToLeft ? line.Left : line.Left + line.Width;
        return new CaretInfo
        {
            Position = position,
            LineIndex = lineIndex,
            CaretRectangle = new RectF(fallbackX, line.Top, fallbackX + 1, line.Bottom),
            IsRightToLeft = line.IsRightToLeft,
        };
    }

    /// <summary>
    /// Computes the caret rectangle (one unit wide, line-height tall) at the given source index.
    /// </summary>
    public RectF GetCaretRect(int sourceIndex) =>
        GetCaretInfo(new CaretPosition(sourceIndex)).CaretRectangle;

    /// <summary>
    /// Hit-tests a point, returning detailed line, source position, and run information.
    /// </summary>
    public HitTestResult HitTest(Vector2 point) => HitTest(point.X, point.Y);

    /// <summary>
    /// Hit-tests a point, returning detailed line, source position, and run information.
    /// </summary>
    public HitTestResult HitTest(float x, float y)
    {
        if (Lines.Count == 0)
        {
            return new HitTestResult
            {
                OverLine = -1,
                OverSourceIndex = -1,
                ClosestLine = 0,
                ClosestPosition = new CaretPosition(0),
            };
        }

        int overLine = -1;
        int closestLine = 0;

        for (int i = 0; i < Lines.Count; i++)
        {
            // The line box is half-open, Top inclusive and Bottom exclusive, so a point on a
            // shared edge belongs to the lower line.
            if (y >= Lines[i].Top && y < Lines[i].Bottom)
            {
                overLine = i;
                closestLine = i;
                break;
            }

            // A point below a line moves the closest line one further down, capped at the last
            // line. A point above the first line keeps 0, and one in a gap goes to the next line
            // below.
            if (y >= Lines[i].Bottom)
                closestLine = Math.Min(i + 1, Lines.Count - 1);
        }

        HitTestResult lineResult = HitTestLine(closestLine, x);

        return new HitTestResult
        {
            OverLine = overLine,
            OverSourceIndex = overLine >= 0 ? lineResult.OverSourceIndex : -1,
            ClosestLine = closestLine,
            ClosestPosition = lineResult.ClosestPosition,
            OverRun = overLine >= 0 ? lineResult.OverRun : null,
        };
    }

    /// <summary>
    /// Hit-tests an explicit line at the given X coordinate.
    /// </summary>
    public HitTestResult HitTestLine(int lineIndex, float x)
    {
        // The index is clamped first so callers may pass out-of-range lines. The empty case is
        // handled after, because a count of 0 gives a clamp range of 0..0.
        lineIndex = Math.Clamp(lineIndex, 0, Math.Max(0, Lines.Count - 1));

        if (Lines.Count == 0)
        {
            return new HitTestResult
            {
                OverLine = -1,
                OverSourceIndex = -1,
                ClosestLine = 0,
                ClosestPosition = new CaretPosition(0),
            };
        }

        TextLine line = Lines[lineIndex];

        for (int i = line.GlyphStart; i < line.GlyphStart + line.GlyphCount; i++)
        {
            PlacedGlyph glyph = Glyphs[i];

            // Glyphs are scanned in visual left-to-right order, and the first glyph whose right
            // edge is past x is the hit.
            if (x >= glyph.Right)
                continue;

            // Points past the glyph's midpoint snap to its far edge. For example, X=10 with
            // Advance=8 splits at 14.
            bool after = x > glyph.X + glyph.Advance / 2f;

            // For RTL glyphs the visual right half is the logical leading half.
            bool logicalAfter = glyph.IsRightToLeft ? !after : after;
            int posIndex = logicalAfter
                ? glyph.ClusterStart + glyph.ClusterLength
                : glyph.ClusterStart;

            return new HitTestResult
            {
                OverLine = lineIndex,
                OverSourceIndex = x >= glyph.X ? glyph.ClusterStart : -1,
                ClosestLine = lineIndex,
                ClosestPosition = new CaretPosition(posIndex, logicalAfter),
                OverRun = x >= glyph.X ? FindRunOnLine(line, glyph.RunIndex) : null,
            };
        }

        // Past the last glyph the caret goes before any trailing CR or LF, so clicking right of a
        // line does not place it after the hard break.
        int trailingSourceIndex = line.SourceStart + TrimmedLength(line);

        return new HitTestResult
        {
            OverLine = lineIndex,
            OverSourceIndex = -1,
            ClosestLine = lineIndex,
            ClosestPosition = new CaretPosition(trailingSourceIndex, atTrailingEdge: true),
        };
    }

    /// <summary>
    /// Hit-tests a point, returning the source index of the closest caret position.
    /// </summary>
    public int GetSourceIndexAt(Vector2 point) =>
        HitTest(point).ClosestPosition.SourceIndex;

    private static PlacedRun? FindRunOnLine(TextLine line, int runIndex)
    {
        // The unsigned cast rejects negative indices and ones that are too large with a single
        // comparison.
        if ((uint)runIndex >= (uint)line.Runs.Count)
            return null;

        return line.Runs[runIndex];
    }

    /// <summary>
    /// Computes selection rectangles for a source range, clipped to line bounds.
    /// Each rectangle is in layout-local coordinates.
    /// </summary>
    public IReadOnlyList<RectF> GetSelectionRects(int sourceStart, int sourceLength)
    {
        var results = new List<RectF>();
        int sourceEnd = sourceStart + sourceLength;

        // Zero or negative lengths give no rectangles, so a plain caret range never draws a
        // selection.
        if (sourceLength <= 0)
            return results;

        foreach (TextLine line in Lines)
        {
            float selLeft = float.NaN;
            float selRight = float.NaN;

            for (int i = line.GlyphStart; i < line.GlyphStart + line.GlyphCount; i++)
            {
                PlacedGlyph glyph = Glyphs[i];

                // The test is a half-open overlap. A cluster that touches the range at only one
                // end does not count.
                bool intersects = glyph.ClusterStart < sourceEnd
                    && glyph.ClusterStart + glyph.ClusterLength > sourceStart;

                if (intersects)
                {
                    if (float.IsNaN(selLeft))
                    {
                        selLeft = glyph.X;
                        selRight = glyph.Right;
                    }
                    else
                    {
                        selRight = MathF.Max(selRight, glyph.Right);
                        // The min and max keep the span correct when visual and logical order
                        // differ, as in RTL.
                        selLeft = MathF.Min(selLeft, glyph.X);
                    }
                }
                else if (!float.IsNaN(selLeft))
                {
                    // A glyph outside the range closes the current span, so bidi reordering can
                    // give one line several rectangles.
                    results.Add(new RectF(selLeft, line.Top, selRight, line.Bottom));
                    selLeft = float.NaN;
                }
            }

            if (!float.IsNaN(selLeft))
            {
                results.Add(new RectF(selLeft, line.Top, selRight, line.Bottom));
            }
        }

        return results;
    }

    /// <summary>
    /// Computes selection rectangles for the given range.
    /// </summary>
    public IReadOnlyList<RectF> GetSelectionRects(TextRange range)
    {
        return GetSelectionRects(range.Start, range.Length);
    }

    /// <summary>
    /// Returns a path containing all selection rectangles for the range.
    /// </summary>
    public VectorPath GetSelectionPath(TextRange range)
    {
        var path = new VectorPath();

        foreach (RectF rect in GetSelectionRects(range))
        {
            if (!rect.IsEmpty)
                path.AddRect(rect);
        }

        return path;
    }

    /// <summary>
    /// Returns the run containing the given point, or null.
    /// </summary>
    public PlacedRun? GetRunAt(Vector2 point)
    {
        foreach (TextLine line in Lines)
        {
            if (point.Y < line.Top || point.Y >= line.Bottom)
                continue;

            foreach (PlacedRun run in line.Runs)
            {
                if (point.X >= run.Left && point.X < run.Right)
                    return run;
            }
        }

        return null;
    }

    private int TrimmedLength(TextLine line)
    {
        int length = line.SourceLength;
        while (length > 0)
        {
            // The index is clamped to the last character so a line range reaching past the text
            // cannot throw. Only CR and LF are trimmed from the end.
            char c = SourceText[Math.Min(SourceText.Length - 1, line.SourceStart + length - 1)];
            if (c is not ('\n' or '\r'))
                break;
            length--;
        }
        return length;
    }
}

/// <summary>
/// Represents a caret location within a laid-out paragraph.
/// </summary>
public readonly struct CaretPosition : IEquatable<CaretPosition>
{
    public CaretPosition(int sourceIndex, bool atTrailingEdge = false)
    {
        SourceIndex = sourceIndex;
        AtTrailingEdge = atTrailingEdge;
    }

    /// <summary>
    /// The UTF-16 character index in the source string.
    /// </summary>
    public int SourceIndex { get; }

    /// <summary>
    /// When true, the caret is positioned after the cluster (i.e. at the cluster's
    /// logical trailing edge). When false, the caret is at the cluster's
    /// logically leading edge.
    /// </summary>
    public bool AtTrailingEdge { get; }

    public bool Equals(CaretPosition other) =>
        SourceIndex == other.SourceIndex && AtTrailingEdge == other.AtTrailingEdge;

    public override bool Equals(object? obj) =>
        obj is CaretPosition pos && Equals(pos);

    public override int GetHashCode() =>
        HashCode.Combine(SourceIndex, AtTrailingEdge);

    public static bool operator ==(CaretPosition a, CaretPosition b) => a.Equals(b);
    public static bool operator !=(CaretPosition a, CaretPosition b) => !a.Equals(b);

    public override string ToString() =>
        AtTrailingEdge ? $"{SourceIndex} (trailing)" : SourceIndex.ToString();
}

/// <summary>
/// Geometry of a caret at a specific source position.
/// </summary>
public sealed class CaretInfo
{
    /// <summary>The source position this info refers to.</summary>
    public required CaretPosition Position { get; init; }

    /// <summary>Index of the line containing this caret.</summary>
    public required int LineIndex { get; init; }

    /// <summary>Caret rectangle in layout-local coordinates.</summary>
    public required RectF CaretRectangle { get; init; }

    /// <summary>X coordinate of the caret horizontal position.</summary>
    public float X => CaretRectangle.Left;

    /// <summary>Whether the caret is at an RTL-aligned position.</summary>
    public required bool IsRightToLeft { get; init; }
}

/// <summary>
/// Combined hit-test result with line, source position, and run-level detail.
/// </summary>
public sealed class HitTestResult
{
    /// <summary>Line index under point, or -1 if not over any line.</summary>
    public required int OverLine { get; init; }

    /// <summary>Source character index under point, or -1 if not over text.</summary>
    public required int OverSourceIndex { get; init; }

    /// <summary>Line index of the closest line, or 0 for no text.</summary>
    public required int ClosestLine { get; init; }

    /// <summary>Closest source caret position.</summary>
    public required CaretPosition ClosestPosition { get; init; }

    /// <summary>Run containing the hit, or null.</summary>
    public PlacedRun? OverRun { get; init; }
}

/// <summary>
/// A source range in the paragraph, measured in UTF-16 code units.
/// </summary>
public readonly struct TextRange : IEquatable<TextRange>
{
    /// <summary>
    /// Anchor and active are kept in the order given, so the selection direction is kept. Start and
    /// End normalize it.
    /// </summary>
    public TextRange(int anchor, int active)
    {
        Anchor = anchor;
        Active = active;
    }

    /// <summary>The anchored (fixed) end of the range.</summary>
    public int Anchor { get; }

    /// <summary>The active (moving) end of the range.</summary>
    public int Active { get; }

    /// <summary>Smaller of anchor and active.</summary>
    public int Start => Math.Min(Anchor, Active);

    /// <summary>Larger of anchor and active.</summary>
    public int End => Math.Max(Anchor, Active);

    /// <summary>Number of UTF-16 code units in the range.</summary>
    public int Length => End - Start;

    /// <summary>Whether anchor and active resolve to the same source index.</summary>
    public bool IsEmpty => Anchor == Active;

    /// <summary>Creates an empty range (caret) at the given index.</summary>
    public static TextRange Empty(int position) => new(position, position);

    public bool Equals(TextRange other) =>
        Anchor == other.Anchor && Active == other.Active;

    public override bool Equals(object? obj) =>
        obj is TextRange range && Equals(range);

    public override int GetHashCode() =>
        HashCode.Combine(Anchor, Active);

    public static bool operator ==(TextRange a, TextRange b) => a.Equals(b);
    public static bool operator !=(TextRange a, TextRange b) => !a.Equals(b);

    public override string ToString() =>
        IsEmpty ? $"[{Start}]" : $"[{Start}..{End})";
}
