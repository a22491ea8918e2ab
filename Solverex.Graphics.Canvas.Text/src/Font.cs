using Solverex.Graphics.Canvas.Paths;
using Solverex.Graphics.Canvas.Primitives;

namespace Solverex.Graphics.Canvas.Text;

/// <summary>
/// A font instance: a <see cref="Typeface"/> at a particular size plus
/// rendering parameters. Analogous to SkFont / NSFont / STFont / SFont.
/// The With-methods return copies that share the underlying typeface.
/// </summary>
public sealed class Font
{
    private float _size = 12f;

    public Font(Typeface typeface, float size = 12f)
    {
        Typeface = typeface ?? throw new ArgumentNullException(nameof(typeface));
        Size = size;
    }

    public Typeface Typeface { get; }

    /// <summary>Size in pixels (em size).</summary>
    public float Size
    {
        get => _size;
        set
        {
            if (value <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(value), value, "Font size must be positive.");
            }

            // Exact float comparison is enough here, since the only effect of a miss is one
            // recomputation of the metrics.
            if (_size == value)
            {
                return;
            }

            _size = value;
            // Clearing the cached metrics forces the next Metrics read to rebuild them at the new
            // size; equal sizes return early so the cache survives.
            _metrics = null;
        }
    }

    /// <summary>Horizontal scale factor applied to the glyphs; 1 = natural.</summary>
    public float ScaleX { get; set; } = 1f;

    /// <summary>Skew, used for synthetic italics; 0 = upright.</summary>
    public float SkewX { get; set; }

    /// <summary>Synthetic bold: extra advance / outline thickening, 0 = none.</summary>
    public float Embolden { get; set; }

    public FontEdging Edging { get; set; } = FontEdging.AntiAlias;

    public bool SubpixelPositioning { get; set; } = true;

    public bool EnableKerning { get; set; } = true;

    /// <summary>Synthetic-bold width in pixels.</summary>
    public float EmboldenWidth => Embolden > 0 ? Embolden * Size : 0f;

    /// <summary>
    /// Lazily filled by Metrics and reset whenever Size changes, so it always matches the current
    /// size.
    /// </summary>
    private FontMetrics? _metrics;

    /// <summary>Metrics scaled to <see cref="Size"/>.</summary>
    public FontMetrics Metrics => _metrics ??= Typeface.GetMetrics(Size);

    /// <summary>The scale from font units to pixels at this size.</summary>
    public float Scale => Typeface.GetScale(Size);

    /// <summary>Line height at this size (descent − ascent + leading).</summary>
    public float LineHeight => Metrics.LineHeight;

    public int GetGlyphIndex(int codePoint) => Typeface.GetGlyphIndex(codePoint);

    /// <summary>The horizontal advance of a glyph, in pixels.</summary>
    public float GetAdvance(int glyphIndex)
    {
        if (glyphIndex < 0)
        {
            return 0f;
        }

        var units = Typeface.GetUnscaledAdvance(glyphIndex);
        // Glyphs with no advance stay at zero instead of gaining the synthetic-bold width.
        if (units == 0f)
        {
            return 0f;
        }
        // Example: 1000 units at Scale 0.012 with ScaleX 1 and Embolden 0.05 at size 12 gives 12 +
        // 0.6 = 12.6 pixels.
        return units * Scale * ScaleX + EmboldenWidth;
    }

    /// <summary>The kerning adjustment between two glyphs, in pixels (0 when disabled).</summary>
    public float GetKerning(int leftGlyph, int rightGlyph)
    {
        if (!EnableKerning)
        {
            return 0f;
        }
        // Kerning is widened by ScaleX like the advance, but never by the synthetic-bold width.
        return Typeface.GetUnscaledKerning(leftGlyph, rightGlyph) * Scale * ScaleX;
    }

    /// <summary>The transform mapping font units → pixel space (before any caller translation).</summary>
    public Matrix3x3 GetGlyphTransform()
    {
        var scale = Scale;
        var matrix = Matrix3x3.CreateScale(scale * ScaleX, scale);
        if (SkewX != 0f)
        {
            // The skew is applied after the size scale, so SkewX shears the pixel-space outline
            // rather than font units.
            matrix = Matrix3x3.CreateSkew(SkewX, 0f).PreConcat(matrix);
        }
        return matrix;
    }

    /// <summary>The outline of a glyph at a pixel origin.</summary>
    public VectorPath GetGlyphPath(int glyphIndex, float x = 0f, float y = 0f)
    {
        var unscaled = Typeface.GetUnscaledGlyphPath(glyphIndex);
        // The translation comes last, so x and y are pixel offsets that are not scaled or skewed.
        var transform = GetGlyphTransform().PostConcat(Matrix3x3.CreateTranslation(x, y));
        return unscaled.Transformed(transform);
    }

    /// <summary>Appends a glyph's outline to a destination path at a pixel origin.</summary>
    public void AppendGlyphPath(VectorPath destination, int glyphIndex, float x, float y)
    {
        var unscaled = Typeface.GetUnscaledGlyphPath(glyphIndex);
        // Empty outlines are skipped so nothing is added to the destination for blank glyphs.
        if (unscaled.IsEmpty)
        {
            return;
        }

        var transform = GetGlyphTransform().PostConcat(Matrix3x3.CreateTranslation(x, y));
        destination.AddPath(unscaled, transform);
    }

    /// <summary>The pixel-space bounds of a glyph at the origin.</summary>
    public RectF GetGlyphBounds(int glyphIndex)
    {
        var unscaled = Typeface.GetUnscaledBounds(glyphIndex);
        if (unscaled.IsEmpty)
        {
            return RectF.Empty;
        }
        return GetGlyphTransform().MapRect(unscaled);
    }

    /// <summary>Measures the horizontal advance of a string (kerning applied when enabled).</summary>
    public float MeasureText(ReadOnlySpan<char> text) => MeasureText(text, kerning: true);

    public float MeasureText(ReadOnlySpan<char> text, bool kerning)
    {
        float x = 0f;
        // Glyph 0 doubles as "no previous glyph", so no kerning is looked up before the first
        // glyph or after a glyph that mapped to 0.
        int previousGlyph = 0;
        foreach (var codePoint in EnumerateCodePoints(text))
        {
            var glyph = GetGlyphIndex(codePoint);
            // Kerning is only added when both this flag and EnableKerning are set.
            if (kerning && previousGlyph != 0)
            {
                x += GetKerning(previousGlyph, glyph);
            }
            x += GetAdvance(glyph);
            previousGlyph = glyph;
        }
        return x;
    }

    /// <summary>Measures the overall (inked) bounds of a string.</summary>
    public RectF MeasureBounds(ReadOnlySpan<char> text)
    {
        var bounds = RectF.Empty;
        float x = 0f;
        int previousGlyph = 0;
        foreach (var codePoint in EnumerateCodePoints(text))
        {
            var glyph = GetGlyphIndex(codePoint);
            // Bounds honour EnableKerning through GetKerning but have no separate switch.
            if (previousGlyph != 0)
            {
                x += GetKerning(previousGlyph, glyph);
            }
            var glyphBounds = GetGlyphBounds(glyph);
            if (!glyphBounds.IsEmpty)
            {
                // Each glyph's bounds are shifted by its pen position; glyphs with empty bounds
                // still advance the pen.
                bounds = bounds.Union(glyphBounds.Offset(x, 0f));
            }
            x += GetAdvance(glyph);
            previousGlyph = glyph;
        }
        return bounds;
    }

    /// <summary>Enumerates the Unicode scalar values of a UTF-16 span, pairing surrogates.</summary>
    public static IEnumerable<int> EnumerateCodePoints(ReadOnlyMemory<char> text)
    {
        for (int i = 0; i < text.Length; i++)
        {
            var c = text.Span[i];
            // An unpaired surrogate, or a high surrogate at the end, is yielded as its own char
            // value.
            if (char.IsHighSurrogate(c) && i + 1 < text.Length && char.IsLowSurrogate(text.Span[i + 1]))
            {
                yield return char.ConvertToUtf32(c, text.Span[i + 1]);
                // Skips the low surrogate already consumed by the pair.
                i++;
            }
            else
            {
                yield return c;
            }
        }
    }

    /// <summary>Enumerates code points as a ref struct enumerator (allocation-free, for spans).</summary>
    public static CodePointEnumerator EnumerateCodePoints(ReadOnlySpan<char> text) => new(text);

    /// <summary>
    /// Allocation-free enumerator over the Unicode scalar values of a UTF-16 span,
    /// pairing surrogates. Use via <c>foreach (var cp in Font.EnumerateCodePoints(span))</c>,
    /// which exposes <see cref="Current"/>, <see cref="CurrentLength"/> and
    /// <see cref="CurrentIndex"/> (the span offset of the code point's first char).
    /// </summary>
    public ref struct CodePointEnumerator
    {
        private readonly ReadOnlySpan<char> _text;
        private int _index;

        internal CodePointEnumerator(ReadOnlySpan<char> text)
        {
            _text = text;
            _index = 0;
            Current = 0;
            CurrentLength = 0;
            CurrentIndex = 0;
        }

        /// <summary>The current Unicode scalar value.</summary>
        public int Current { get; private set; }

        /// <summary>The number of chars the current code point spans (1 or 2).</summary>
        public int CurrentLength { get; private set; }

        /// <summary>The offset in the span of the current code point's first char.</summary>
        public int CurrentIndex { get; private set; }

        /// <summary>
        /// Returning this lets the struct be used directly in foreach without allocating.
        /// </summary>
        public CodePointEnumerator GetEnumerator() => this;

        public bool MoveNext()
        {
            if (_index >= _text.Length)
            {
                return false;
            }

            CurrentIndex = _index;
            var c = _text[_index];
            // Same pairing rule as the memory overload: a lone surrogate yields one code point of
            // length 1.
            if (char.IsHighSurrogate(c) && _index + 1 < _text.Length && char.IsLowSurrogate(_text[_index + 1]))
            {
                Current = char.ConvertToUtf32(c, _text[_index + 1]);
                CurrentLength = 2;
                _index += 2;
            }
            else
            {
                Current = c;
                CurrentLength = 1;
                _index += 1;
            }
            return true;
        }
    }

    /// <summary>
    /// Every rendering setting is copied; the typeface is shared, and the cached metrics are
    /// rebuilt for the new size.
    /// </summary>
    public Font WithSize(float size) => new(Typeface, size)
    {
        ScaleX = ScaleX,
        SkewX = SkewX,
        Embolden = Embolden,
        Edging = Edging,
        SubpixelPositioning = SubpixelPositioning,
        EnableKerning = EnableKerning,
    };

    public Font WithTypeface(Typeface typeface) => new(typeface, Size)
    {
        ScaleX = ScaleX,
        SkewX = SkewX,
        Embolden = Embolden,
        Edging = Edging,
        SubpixelPositioning = SubpixelPositioning,
        EnableKerning = EnableKerning,
    };

    public override string ToString() => $"{Typeface.FamilyName} {Size}px";
}
