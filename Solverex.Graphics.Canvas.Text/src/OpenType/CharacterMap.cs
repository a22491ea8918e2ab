/*
 * Lists code point to glyph pairs from a typeface's cmap table. Enumerate loads the table and
 * SelectSubtable picks the best-scoring encoding record. ReadSubtable then dispatches on the
 * subtable format to one of four lazy readers, and each reader skips glyph 0. BuildReverseMap
 * consumes that sequence to map each glyph back to a code point. The two structs only carry a
 * layer's glyph index with an optional color, and a decoded RGBA image with its bounds.
 */
using System.Collections.Concurrent;
using System.Numerics;
using System.Runtime.InteropServices;
using Solverex.Graphics.Canvas.Text.OpenType;
using Solverex.Graphics.Canvas.Text.Rendering;
using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;
using Solverex.Graphics.Canvas.Text.Layout;

namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>
/// One layer of a color glyph: the layer's glyph index and its optional color.
/// </summary>
public readonly struct ColorGlyphLayer(int glyphIndex, ColorElement? color)
{
    public int GlyphIndex { get; } = glyphIndex;

    public ColorElement? Color { get; } = color;
}

/// <summary>
/// Color glyph decode output: an RGBA image plus its unscaled bounds.
/// </summary>
public readonly struct ColorGlyphBitmap(PixelImage image, RectF unscaledBounds)
{
    public PixelImage Image { get; } = image;

    public RectF UnscaledBounds { get; } = unscaledBounds;
}

public static class CharacterMap
{
    public static IEnumerable<(int CodePoint, int GlyphIndex)> Enumerate(Typeface typeface)
    {
        ArgumentNullException.ThrowIfNull(typeface);
        // A missing cmap table or an unknown subtable yields an empty sequence; otherwise subtable
        // bytes are read only while the caller iterates.
        OpenTypeReader? cmap = OpenTypeFontTables.Load(typeface.FontData, typeface.FaceInfo.Offset)?.GetTable("cmap");
        if (cmap is not { } table) return [];
        int subtableOffset = SelectSubtable(table);
        return subtableOffset < 0 ? [] : ReadSubtable(table.At(subtableOffset));
    }

    public static Dictionary<int, int> BuildReverseMap(Typeface typeface)
    {
        Dictionary<int, int> reverse = [];
        foreach ((int unicode, int glyph) in Enumerate(typeface))
        {
            // Keeps the smallest code point per glyph: if glyph 5 comes from 0x391 and then 0x41,
            // the entry ends as 0x41.
            if (glyph == 0 || (reverse.TryGetValue(glyph, out int current) && unicode >= current)) continue;
            reverse[glyph] = unicode;
        }
        return reverse;
    }

    private static int SelectSubtable(OpenTypeReader table)
    {
        int count = table.ReadUInt16(2);
        int offset = -1;
        int bestScore = -1;
        for (int i = 0; i < count; i++)
        {
            int record = 4 + i * 8;
            // Each 8-byte record after the 4-byte header holds a platform ID, an encoding ID and a
            // 32-bit subtable offset. Only a strictly higher score replaces the choice, so ties
            // keep the earlier record. For example, records (3,1) then (3,10) score 80 then 100,
            // and the second offset is returned; -1 means no known pair.
            int score = (table.ReadUInt16(record), table.ReadUInt16(record + 2)) switch
            {
                (3, 10) => 100,
                (3, 1) => 80,
                (0, 4) => 95,
                (3, 0) => 40,
                (0, 3) => 75,
                (0, 2) or (0, 1) or (0, 0) => 70,
                (1, 0) => 10,
                _ => -1,
            };
            if (score <= bestScore) continue;
            bestScore = score;
            offset = (int)table.ReadUInt32(record + 4);
        }
        return offset;
    }

    private static IEnumerable<(int, int)> ReadSubtable(OpenTypeReader subtable) => subtable.ReadUInt16(0) switch
    {
        0 => ReadFormat0(subtable),
        4 => ReadFormat4(subtable),
        6 => ReadFormat6(subtable),
        12 => ReadFormat12(subtable),
        _ => [],
    };

    private static IEnumerable<(int, int)> ReadFormat0(OpenTypeReader subtable)
    {
        for (int code = 0; code < 256; code++)
        {
            // Format 0 stores 256 one-byte glyph IDs from offset 6.
            int glyph = subtable.ReadByte(6 + code);
            if (glyph != 0) yield return (code, glyph);
        }
    }

    private static IEnumerable<(int, int)> ReadFormat4(OpenTypeReader subtable)
    {
        // Offset 6 holds twice the segment count. With 8, there are 4 segments: end codes start at
        // 14, start codes at 24 (the +2 passes a pad word), deltas at 32 and range offsets at 40.
        int segments = subtable.ReadUInt16(6) / 2;
        if (segments <= 0) yield break;

        int endCodes = 14;
        int startCodes = endCodes + segments * 2 + 2;
        int idDeltas = startCodes + segments * 2;
        int idRangeOffsets = idDeltas + segments * 2;
        for (int segment = 0; segment < segments; segment++)
        {
            int end = subtable.ReadUInt16(endCodes + segment*2), start = subtable.ReadUInt16(startCodes + segment*2);
            if (start > end) continue;
            int delta = subtable.ReadUInt16(idDeltas + segment*2), rangeOffset = subtable.ReadUInt16(idRangeOffsets + segment*2);
            // Iteration stops before 0xFFFF, so that code is never yielded.
            for (int code = start; code <= end && code != 0xFFFF; code++)
            {
                // With a zero range offset, the glyph is code plus delta modulo 65536: code 0x41
                // with delta 0xFFE3 gives 0x24. Otherwise the range offset counts bytes from this
                // segment's own offset word to the glyph array entry, and a nonzero entry also
                // gets the delta.
                int glyph = rangeOffset == 0 ? code + delta & 0xFFFF :
                    subtable.ReadUInt16(idRangeOffsets + segment*2 + rangeOffset + (code - start) * 2);
                if (glyph != 0 && rangeOffset != 0) glyph = glyph + delta & 0xFFFF;
                if (glyph != 0) yield return (code, glyph);
            }
        }
    }

    private static IEnumerable<(int, int)> ReadFormat6(OpenTypeReader subtable)
    {
        // Format 6 maps count consecutive codes, starting at first, to 16-bit glyph IDs stored
        // from offset 10.
        int first = subtable.ReadUInt16(6);
        int count = subtable.ReadUInt16(8);
        for (int i = 0; i < count; i++)
        {
            int glyph = subtable.ReadUInt16(10 + i * 2);
            if (glyph != 0) yield return (first + i, glyph);
        }
    }

    private static IEnumerable<(int, int)> ReadFormat12(OpenTypeReader subtable)
    {
        // 12-byte groups start at offset 16, each mapping start..end to consecutive glyphs from
        // glyph0. Inverted groups and groups past 0x10FFFF are skipped, and glyphs outside
        // 1..0xFFFF are dropped.
        long groups = subtable.ReadUInt32(12);
        // The full Unicode plane is 1,114,112 code points; anything larger is a malformed/hostile header,
        // and iterating it without this cap would hang the process. 1,114,112 * 12 bytes still fits int.
        if (groups <= 0 || groups > 0x110000) yield break;
        for (int i = 0; i < groups; i++)
        {
            int record = 16 + i * 12;
            long start = subtable.ReadUInt32(record), end = subtable.ReadUInt32(record + 4), glyph0 = subtable.ReadUInt32(record + 8);
            if (start > end || end > 0x10FFFF) continue;
            for (long code = start; code <= end; code++)
            {
                long glyph = glyph0 + (code - start);
                if (glyph is > 0 and <= 0xFFFF) yield return ((int)code, (int)glyph);
            }
        }
    }
}
