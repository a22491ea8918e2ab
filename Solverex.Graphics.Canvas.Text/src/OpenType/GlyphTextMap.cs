/*
 * Maps glyph indices back to the source text they came from, so one glyph can be turned back into
 * its characters. Entries come from the typeface's character map, from a layout result, or from
 * single Add calls. Each glyph keeps the first text it was given, so the order of calls decides
 * which text wins.
 */
namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>Glyph-to-source-text reverse map (supports many-to-one glyphs).</summary>
public sealed class GlyphTextMap
{
    /// <summary>
    /// Keyed by glyph index; TryAdd never overwrites an existing entry.
    /// </summary>
    private readonly Dictionary<int, string> _entries = new();

    public GlyphTextMap(Typeface typeface)
    {
        Typeface = typeface ?? throw new ArgumentNullException(nameof(typeface));
    }

    public Typeface Typeface { get; }

    public int Count => _entries.Count;

    /// <summary>Adds entries from every codepoint of the typeface's character map.</summary>
    public int AddFromCharacterMap()
    {
        int added = 0;
        // Each code point is turned into a string, which is one or two UTF-16 chars for code
        // points above the BMP.
        foreach (var (glyphIndex, codePoint) in CharacterMap.BuildReverseMap(Typeface))
        {
            if (Add(glyphIndex, char.ConvertFromUtf32(codePoint)))
            {
                added++;
            }
        }

        return added;
    }

    /// <summary>Adds a single reverse-lookup entry; returns false when it already exists.</summary>
    public bool Add(int glyphIndex, string text)
    {
        // Glyph 0, which is .notdef in OpenType, negative indices and empty text are rejected and
        // count as not added.
        if (glyphIndex <= 0 || string.IsNullOrEmpty(text))
        {
            return false;
        }

        return _entries.TryAdd(glyphIndex, text);
    }

    /// <summary>Adds entries from a layout result (first drawn cluster per glyph of this typeface).</summary>
    public int Add(Solverex.Graphics.Canvas.Text.Layout.TextLayoutResult layout)
    {
        ArgumentNullException.ThrowIfNull(layout);
        int added = 0;
        var source = layout.SourceText;
        foreach (var glyph in layout.Glyphs)
        {
            // Only glyphs from this exact Typeface instance count; an equal but separate instance
            // is skipped.
            if (glyph.GlyphIndex <= 0 || !ReferenceEquals(glyph.Typeface, Typeface))
            {
                continue;
            }

            int start = glyph.ClusterStart;
            int length = glyph.ClusterLength;
            // Clusters with a negative start, a non-positive length or an end past the source text
            // are skipped.
            if (start < 0 || length <= 0 || start + length > source.Length)
            {
                continue;
            }

            var text = source.Substring(start, length);
            if (Add(glyph.GlyphIndex, text))
            {
                added++;
            }
        }

        return added;
    }

    public bool TryGet(int glyphIndex, out string text)
        => _entries.TryGetValue(glyphIndex, out text!);

    /// <summary>
    /// Sorted by glyph index, and the sort runs again each time the result is enumerated.
    /// </summary>
    public IEnumerable<KeyValuePair<int, string>> Entries
        => _entries.OrderBy(entry => entry.Key);
}
