/*
 * Holds shaping glyphs in a growable array where only the first Count slots are live, and lets
 * lookups edit them in place. Replace, Expand and RemoveRange shift the tail of the array so glyph
 * order stays contiguous, and Expand copies the expanded glyph into every new slot so they keep
 * its position and cluster data.
 */
namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>Minimal growable glyph buffer with positions and cluster tracking.</summary>
public sealed class GlyphBuffer
{
    /// <summary>
    /// Starts with room for 64 glyphs; EnsureCapacity grows it on demand, and Clear resets Count
    /// without freeing it.
    /// </summary>
    private ShapingGlyph[] _glyphs = new ShapingGlyph[64];

    public int Count { get; private set; }

    public Span<ShapingGlyph> Glyphs => _glyphs.AsSpan(0, Count);

    /// <summary>
    /// Returns a reference, so callers can change a glyph's fields in place without copying it out
    /// and back.
    /// </summary>
    public ref ShapingGlyph this[int index] => ref _glyphs[index];

    public void Clear() => Count = 0;

    public void Add(in ShapingGlyph glyph)
    {
        EnsureCapacity(Count + 1);
        _glyphs[Count++] = glyph;
    }

    /// <summary>Replaces the glyph at <paramref name="index"/>, preserves its position data.</summary>
    public void Replace(int index, int length, int glyphId)
    {
        _glyphs[index].GlyphId = glyphId;
        if (length > 1)
        {
            // Drops the glyphs after the replaced one. For example, index 2 with length 3 keeps
            // slot 2 and removes slots 3 and 4.
            RemoveRange(index + 1, length - 1);
        }
    }

    /// <summary>Expands the glyph at <paramref name="index"/> into a sequence (primary gets index 0).</summary>
    public void Expand(int index, ReadOnlySpan<int> glyphIds)
    {
        if (glyphIds.Length == 0)
        {
            RemoveRange(index, 1);
            return;
        }

        int additional = glyphIds.Length - 1;
        if (additional > 0)
        {
            EnsureCapacity(Count + additional);
            // Moves the tail right to open room after index. For example, with Count 5, index 1
            // and three ids, the two elements from slot 2 move to slot 4 and Count becomes 7.
            Array.Copy(_glyphs, index + 1, _glyphs, index + 1 + additional, Count - index - 1);
            Count += additional;
        }

        // Slot index is untouched by the shift above, so its original glyph can be copied into
        // every new slot.
        var original = _glyphs[index];
        for (int i = 0; i < glyphIds.Length; i++)
        {
            _glyphs[index + i] = original;
            _glyphs[index + i].GlyphId = glyphIds[i];
        }
    }

    public void RemoveRange(int index, int length)
    {
        if (length <= 0)
        {
            return;
        }

        Array.Copy(_glyphs, index + length, _glyphs, index, Count - index - length);
        Count -= length;
    }

    private void EnsureCapacity(int required)
    {
        if (required <= _glyphs.Length)
        {
            return;
        }

        // Grows to at least double the current size, so a run of single Adds does not resize on
        // every call.
        Array.Resize(ref _glyphs, Math.Max(required, _glyphs.Length * 2));
    }
}
