using System.Collections.Concurrent;

using Solverex.Graphics.Canvas.Primitives;
using Solverex.Multimedia.Image;

namespace Solverex.Graphics.Canvas.Text.OpenType;

/// <summary>Color glyph data: COLR v0 layers and embedded bitmaps (sbix / CBDT).</summary>
/// <remarks>
/// Supported: COLR version 0 layer records (stacked color layers referencing CPAL palettes),
/// sbix PNG strikes and CBDT/CBLC PNG strikes (image formats 17, 18 and 19). The PNG payloads
/// are decoded with <see cref="PixelImage.LoadFromFileBuffer"/>.
/// Not supported: COLR v1 paint graphs (blends, gradients, transforms, clip lists).
/// </remarks>
public sealed class ColorGlyphs
{
    private readonly byte[] _data;
    private readonly int _unitsPerEm;
    private readonly int _baseGlyphRecords;
    private readonly int _baseGlyphCount;
    private readonly int _layerRecords;
    private readonly int _layerCount;
    private readonly ColorElement[][] _palettes = Array.Empty<ColorElement[]>();
    private readonly BitmapStrike[] _strikes = Array.Empty<BitmapStrike>();
    private readonly ConcurrentDictionary<(int GlyphIndex, int StrikeIndex), ColorGlyphBitmap?> _bitmapCache = new();

    private ColorGlyphs(byte[] data, int unitsPerEm, int baseGlyphRecords, int baseGlyphCount,
        int layerRecords, int layerCount, ColorElement[][] palettes, BitmapStrike[] strikes)
    {
        _data = data;
        _unitsPerEm = unitsPerEm;
        _baseGlyphRecords = baseGlyphRecords;
        _baseGlyphCount = baseGlyphCount;
        _layerRecords = layerRecords;
        _layerCount = layerCount;
        _palettes = palettes;
        _strikes = strikes;
    }

    /// <summary>Whether the face has COLR v0 layered color glyphs and at least one palette.</summary>
    public bool HasLayers => _baseGlyphCount > 0 && _palettes.Length > 0;

    /// <summary>Whether the face has embedded color bitmaps (sbix / CBDT).</summary>
    public bool HasBitmaps => _strikes.Length > 0;

    /// <summary>Number of palettes in CPAL (zero when the face has no CPAL table).</summary>
    public int PaletteCount => _palettes.Length;

    /// <summary>Loads color glyph data with upem-space metrics, or null when the face has none.</summary>
    /// <param name="data">Raw font file bytes.</param>
    /// <param name="faceOffset">Offset of the face inside a TrueType collection (zero otherwise).</param>
    /// <param name="unitsPerEm">Design units per em of the face.</param>
    /// <param name="glyphCount">Glyph count of the face (used by sbix).</param>
    public static ColorGlyphs? Load(byte[] data, int faceOffset, int unitsPerEm, int glyphCount)
    {
        // A face without readable OpenType tables has no color data at all, so null is returned
        // rather than an empty instance.
        var tables = OpenTypeFontTables.Load(data, faceOffset);
        if (tables == null)
        {
            return null;
        }

        var (baseGlyphRecords, baseGlyphCount, layerRecords, layerCount) = ReadColr(tables);
        var palettes = ReadCpal(tables);
        var strikes = ReadStrikes(tables, glyphCount);

        // COLR layers are useless without CPAL colors, so the face counts as colored only with
        // both, or with any bitmap strike.
        if (!((baseGlyphCount > 0 && palettes.Length > 0) || strikes.Length > 0))
        {
            return null;
        }

        return new ColorGlyphs(data, unitsPerEm, baseGlyphRecords, baseGlyphCount, layerRecords, layerCount, palettes, strikes);
    }

    /// <summary>
    /// Fills <paramref name="output"/> with the COLR v0 layers for a base glyph (bottom to top).
    /// </summary>
    /// <param name="glyphIndex">Glyph index of the base glyph.</param>
    /// <param name="output">Cleared and filled with layers ordered bottom to top.</param>
    /// <param name="paletteIndex">CPAL palette index selecting the layer colors.</param>
    /// <returns>True when the glyph exists in COLR v0 with drawable layers.</returns>
    public bool TryGetLayers(int glyphIndex, List<ColorGlyphLayer> output, int paletteIndex = 0)
    {
        ArgumentNullException.ThrowIfNull(output);
        output.Clear();

        if (!HasLayers || glyphIndex < 0)
        {
            return false;
        }

        // An out-of-range palette index is clamped rather than rejected: -3 uses palette 0 and 99
        // uses the last palette.
        var palette = _palettes[Math.Clamp(paletteIndex, 0, _palettes.Length - 1)];

        // Binary search over base glyph records; it relies on the records being sorted by glyph
        // id, and an unsorted table just misses glyphs.
        int lo = 0, hi = _baseGlyphCount - 1;
        while (lo <= hi)
        {
            int mid = (lo + hi) / 2;
            // Each base glyph record is 6 bytes: glyph id, first layer index, layer count.
            int record = _baseGlyphRecords + mid * 6;
            var id = ReadUInt16(record);

            if (id == glyphIndex)
            {
                var firstLayer = ReadUInt16(record + 2);
                var layerCount = ReadUInt16(record + 4);
                // A layer range that runs past the layer record count is rejected whole, so no
                // partial layer list is returned.
                if (layerCount <= 0 || firstLayer + layerCount > _layerCount)
                {
                    return false;
                }

                for (int i = 0; i < layerCount; i++)
                {
                    // Each layer record is 4 bytes: layer glyph id, then palette entry index.
                    int layerRecord = _layerRecords + (firstLayer + i) * 4;
                    var layerGlyph = ReadUInt16(layerRecord);
                    var paletteEntry = ReadUInt16(layerRecord + 2);
                    // Entry 0xFFFF, or an index past the palette, gives a null color, which leaves
                    // the caller to supply the color.
                    ColorElement? color = paletteEntry != 0xFFFF && paletteEntry < palette.Length
                        ? palette[paletteEntry]
                        : null;
                    output.Add(new ColorGlyphLayer(layerGlyph, color));
                }

                return output.Count > 0;
            }

            if (id < glyphIndex)
            {
                lo = mid + 1;
            }
            else
            {
                hi = mid - 1;
            }
        }

        return false;
    }

    private static (int BaseGlyphRecords, int BaseGlyphCount, int LayerRecords, int LayerCount) ReadColr(OpenTypeFontTables tables)
    {
        // The v0 header runs through offset 13, so a table shorter than 14 bytes is treated as
        // absent.
        if (tables.GetTable("COLR") is not { } reader || !reader.IsValid(13))
        {
            return (0, 0, 0, 0);
        }

        int baseGlyphCount = reader.ReadUInt16(2);
        int baseGlyphRecords = reader.Base + (int)reader.ReadUInt32(4);
        int layerRecords = reader.Base + (int)reader.ReadUInt32(8);
        int layerCount = reader.ReadUInt16(12);

        // Without base glyphs or layers the COLR data is dropped entirely, and HasLayers becomes
        // false.
        if (baseGlyphCount <= 0 || layerCount <= 0)
        {
            return (0, 0, 0, 0);
        }

        return (baseGlyphRecords, baseGlyphCount, layerRecords, layerCount);
    }

    private static ColorElement[][] ReadCpal(OpenTypeFontTables tables)
    {
        // The header must reach byte 11 so the color record offset at 8..11 can be read.
        if (tables.GetTable("CPAL") is not { } reader || !reader.IsValid(11))
        {
            return Array.Empty<ColorElement[]>();
        }

        int entriesPerPalette = reader.ReadUInt16(2);
        int paletteCount = reader.ReadUInt16(4);
        int colorCount = reader.ReadUInt16(6);
        int colorRecordsOffset = (int)reader.ReadUInt32(8);

        if (entriesPerPalette <= 0 || paletteCount <= 0 || colorCount <= 0)
        {
            return Array.Empty<ColorElement[]>();
        }

        var palettes = new ColorElement[paletteCount][];
        for (int p = 0; p < paletteCount; p++)
        {
            // Each palette's first color index comes from a uint16 array starting at offset 12.
            int firstEntry = reader.ReadUInt16(12 + p * 2);
            var colors = new ColorElement[entriesPerPalette];
            for (int i = 0; i < entriesPerPalette; i++)
            {
                int entry = firstEntry + i;
                // Entries past the color records or the table end stop filling, leaving the rest
                // of this palette as default colors.
                if (entry >= colorCount)
                {
                    break;
                }

                int record = colorRecordsOffset + entry * 4;
                if (!reader.IsValid(record + 3))
                {
                    break;
                }

                // CPAL colors are stored BGRA.
                colors[i] = new ColorElement(
                    reader.ReadByte(record + 2),
                    reader.ReadByte(record + 1),
                    reader.ReadByte(record),
                    reader.ReadByte(record + 3));
            }

            palettes[p] = colors;
        }

        return palettes;
    }

    /// <summary>Loads the embedded-bitmap glyph at the renderer's font size.</summary>
    /// <param name="glyphIndex">Glyph index of the base glyph.</param>
    /// <param name="pixelsPerEm">Target rasterization size in pixels per em.</param>
    /// <param name="bitmap">Decoded bitmap on success; otherwise the default value.</param>
    /// <returns>True when the glyph has a decodable embedded bitmap.</returns>
    public bool TryGetBitmap(int glyphIndex, float pixelsPerEm, out ColorGlyphBitmap bitmap)
    {
        bitmap = default;

        if (!HasBitmaps || glyphIndex < 0)
        {
            return false;
        }

        // The strike is chosen per call from the requested size, so different sizes may map to the
        // same cached strike.
        int strikeIndex = SelectStrike(pixelsPerEm);
        if (strikeIndex < 0)
        {
            return false;
        }

        // Failed decodes are cached as null too, so a broken glyph is decoded once, not on every
        // request.
        var decoded = _bitmapCache.GetOrAdd((glyphIndex, strikeIndex), key => Decode(key.GlyphIndex, _strikes[key.StrikeIndex]));
        if (decoded is not { } value)
        {
            return false;
        }

        bitmap = value;
        return true;
    }

    /// <summary>
    /// Returns -1 only when there are no strikes; with strikes [20, 64, 96] a 48 ppem request picks
    /// 64 and a 128 request picks 96.
    /// </summary>
    private int SelectStrike(float pixelsPerEm)
    {
        // Prefer the smallest strike that is at least the needed size (avoids
        // upscaling); otherwise the largest available strike.
        int best = -1;
        for (int i = 0; i < _strikes.Length; i++)
        {
            if (_strikes[i].PixelsPerEm >= pixelsPerEm &&
                (best < 0 || _strikes[i].PixelsPerEm < _strikes[best].PixelsPerEm))
            {
                best = i;
            }
        }

        if (best >= 0)
        {
            return best;
        }

        // No strike is large enough: use the largest available one.
        for (int i = 0; i < _strikes.Length; i++)
        {
            if (best < 0 || _strikes[i].PixelsPerEm > _strikes[best].PixelsPerEm)
            {
                best = i;
            }
        }

        return best;
    }

    private ColorGlyphBitmap? Decode(int glyphIndex, BitmapStrike strike)
    {
        var (offset, length, originX, originY, isSbix) = strike.Locate(this, glyphIndex);
        // The located range must lie fully inside the font bytes before it is copied.
        if (length <= 0 || offset < 0 || offset + length > _data.Length)
        {
            return null;
        }

        // The PNG bytes are copied out so the decoder sees only this glyph's payload.
        var encoded = new byte[length];
        Array.Copy(_data, offset, encoded, 0, length);

        PixelImage image;
        try
        {
            image = PixelImage.LoadFromFileBuffer(encoded);
        }
        catch (Exception)
        {
            // Corrupt or undecodable embedded bitmap: treat as absent so the
            // glyph falls back to its outline.
            return null;
        }

        if (image == null || image.Columns <= 0 || image.Rows <= 0)
        {
            return null;
        }

        // Convert to upem design units: strike pixels -> glyph em -> design units.
        float scale = (float)_unitsPerEm / strike.PixelsPerEm;
        float left = originX * scale;
        float heightEm = image.Rows * scale;
        float bottom = isSbix
            ? -(originY * scale) - heightEm   // sbix origin is the lower-left corner
            : -(originY * scale);             // CBDT origin references the top edge

        var bounds = new RectF(left, bottom, left + image.Columns * scale, bottom + heightEm);
        return new ColorGlyphBitmap(image, bounds);
    }

    private static BitmapStrike[] ReadStrikes(OpenTypeFontTables tables, int glyphCount)
    {
        // sbix strikes come before CBDT strikes, so indices in the cache depend on this order.
        var strikes = new List<BitmapStrike>();
        ReadSbix(tables, glyphCount, strikes);
        ReadCbdt(tables, strikes);
        return strikes.ToArray();
    }

    private static void ReadSbix(OpenTypeFontTables tables, int glyphCount, List<BitmapStrike> strikes)
    {
        if (tables.GetTable("sbix") is not { } reader || !reader.IsValid(7) || glyphCount <= 0)
        {
            return;
        }

        // Strike counts above 64 are treated as a malformed table and the whole sbix table is
        // ignored.
        int strikeCount = (int)reader.ReadUInt32(4);
        if (strikeCount <= 0 || strikeCount > 64)
        {
            return;
        }

        for (int i = 0; i < strikeCount; i++)
        {
            if (!reader.IsValid(8 + i * 4 + 3))
            {
                break;
            }

            int strikeBase = reader.Base + (int)reader.ReadUInt32(8 + i * 4);
            var strike = reader.At(strikeBase - reader.Base);
            // The strike must hold its 4-byte header plus glyphCount + 1 offsets, since glyph i's
            // size is offset[i + 1] minus offset[i].
            if (!strike.IsValid(4 + (glyphCount + 1) * 4 - 1))
            {
                continue;
            }

            int ppem = strike.ReadUInt16(0);
            if (ppem <= 0)
            {
                continue;
            }

            strikes.Add(BitmapStrike.Sbix(strikeBase, ppem, glyphCount));
        }
    }

    private static void ReadCbdt(OpenTypeFontTables tables, List<BitmapStrike> strikes)
    {
        if (tables.GetTable("CBLC") is not { } locArray || !locArray.IsValid(7))
        {
            return;
        }

        if (tables.GetTable("CBDT") is not { } dataArray)
        {
            return;
        }

        int sizeCount = (int)locArray.ReadUInt32(4);
        if (sizeCount <= 0 || sizeCount > 64)
        {
            return;
        }

        for (int size = 0; size < sizeCount; size++)
        {
            // Each CBLC size record is 48 bytes; the subtable array offset is at 0, its count at 8
            // and ppemY at byte 44.
            int sizeRecord = 8 + size * 48;
            if (!locArray.IsValid(sizeRecord + 47))
            {
                break;
            }

            int subTableArray = locArray.Base + (int)locArray.ReadUInt32(sizeRecord);
            int subTableCount = (int)locArray.ReadUInt32(sizeRecord + 8);
            int ppemY = locArray.ReadByte(sizeRecord + 44);
            // Sizes with zero ppem, no subtables or more than 4096 subtables are skipped while the
            // other sizes are kept.
            if (ppemY <= 0 || subTableCount <= 0 || subTableCount > 4096)
            {
                continue;
            }

            strikes.Add(BitmapStrike.Cbdt(locArray, dataArray.Base, subTableArray, subTableCount, ppemY));
        }
    }

    private ushort ReadUInt16(int offset)
    {
        // Out-of-range reads return 0 instead of throwing, so malformed offsets lead to empty
        // ranges that callers reject.
        if (offset < 0 || offset + 1 >= _data.Length)
        {
            return 0;
        }

        return (ushort)((_data[offset] << 8) | _data[offset + 1]);
    }

    private uint ReadUInt32(int offset)
    {
        if (offset < 0 || offset + 3 >= _data.Length)
        {
            return 0;
        }

        return ((uint)_data[offset] << 24) | ((uint)_data[offset + 1] << 16) | ((uint)_data[offset + 2] << 8) | _data[offset + 3];
    }

    /// <summary>One embedded-bitmap table family (sbix or CBDT/CBLC) at one strike size.</summary>
    private readonly struct BitmapStrike
    {
        private readonly bool _isSbix;
        private readonly int _base;
        private readonly int _glyphCount;
        private readonly int _dataBase;      // CBDT table base (CBDT strikes)
        private readonly int _subTableArray; // index-subtable array offset (CBLC strikes)
        private readonly int _subTableCount;
        private readonly OpenTypeReader _locator; // reader absolute-offset base

        private BitmapStrike(bool isSbix, int strikeBase, int ppem, int glyphCount,
            int dataBase, int subTableArray, int subTableCount, OpenTypeReader locator)
        {
            _isSbix = isSbix;
            _base = strikeBase;
            PixelsPerEm = ppem;
            _glyphCount = glyphCount;
            _dataBase = dataBase;
            _subTableArray = subTableArray;
            _subTableCount = subTableCount;
            _locator = locator;
        }

        public int PixelsPerEm { get; }

        public static BitmapStrike Sbix(int strikeBase, int ppem, int glyphCount)
            => new(true, strikeBase, ppem, glyphCount, 0, 0, 0, default);

        public static BitmapStrike Cbdt(OpenTypeReader locator, int dataBase, int subTableArray, int subTableCount, int ppem)
            => new(false, 0, ppem, 0, dataBase, subTableArray, subTableCount, locator);

        public (int Offset, int Length, float OriginX, float OriginY, bool IsSbix) Locate(ColorGlyphs owner, int glyphIndex)
            => _isSbix ? LocateSbix(owner, glyphIndex) : LocateCbdt(owner, glyphIndex);

        private (int Offset, int Length, float OriginX, float OriginY, bool IsSbix) LocateSbix(ColorGlyphs owner, int glyphIndex)
        {
            if (glyphIndex >= _glyphCount)
            {
                return (0, 0, 0, 0, true);
            }

            int offsetArray = _base + 4;
            int glyphStart = (int)owner.ReadUInt32(offsetArray + glyphIndex * 4);
            int glyphEnd = (int)owner.ReadUInt32(offsetArray + (glyphIndex + 1) * 4);

            // An empty range means no bitmap for this glyph (valid, not an error).
            if (glyphEnd <= glyphStart || (glyphEnd - glyphStart) <= 8)
            {
                return (0, 0, 0, 0, true);
            }

            int record = _base + glyphStart;
            short originX = (short)owner.ReadUInt16(record);
            short originY = (short)owner.ReadUInt16(record + 2);
            if (owner.ReadUInt32(record + 4) != 0x706E6720) // 'png '
            {
                // jpg / dupe / mask relocations are outside the supported subset.
                return (0, 0, 0, 0, true);
            }

            // The payload starts after the 2-byte originX, 2-byte originY and 4-byte graphic type.
            return (record + 8, glyphEnd - glyphStart - 8, originX, originY, true);
        }

        private (int Offset, int Length, float OriginX, float OriginY, bool IsSbix) LocateCbdt(ColorGlyphs owner, int glyphIndex)
        {
            for (int i = 0; i < _subTableCount; i++)
            {
                // Each index subtable record is 8 bytes: first glyph, last glyph, uint32 offset
                // relative to the subtable array.
                int record = _subTableArray + i * 8;
                int firstGlyph = _locator.ReadUInt16(record - _locator.Base);
                int lastGlyph = _locator.ReadUInt16(record - _locator.Base + 2);
                if (glyphIndex < firstGlyph || glyphIndex > lastGlyph)
                {
                    continue;
                }

                int subTableOffset = _subTableArray + (int)_locator.ReadUInt32(record - _locator.Base + 4) - _locator.Base;
                int indexFormat = _locator.ReadUInt16(subTableOffset);
                int imageFormat = _locator.ReadUInt16(subTableOffset + 2);
                int imageDataOffset = _dataBase + (int)_locator.ReadUInt32(subTableOffset + 4);

                // Only the PNG image formats 17, 18 and 19 are supported.
                if (imageFormat is not (17 or 18 or 19))
                {
                    return (0, 0, 0, 0, false);
                }

                int relative = glyphIndex - firstGlyph;
                int offset;
                int length;
                if (indexFormat == 1)
                {
                    // Index format 1 stores one offset per glyph plus one extra, and the length is
                    // the difference between neighbors.
                    offset = (int)_locator.ReadUInt32(subTableOffset + 8 + relative * 4);
                    length = (int)_locator.ReadUInt32(subTableOffset + 8 + (relative + 1) * 4) - offset;
                }
                else if (indexFormat == 2)
                {
                    // Index format 2 gives every glyph the same image size, so glyph n sits at n
                    // times imageSize.
                    int imageSize = (int)_locator.ReadUInt32(subTableOffset + 8);
                    offset = relative * imageSize;
                    length = imageSize;
                }
                else
                {
                    return (0, 0, 0, 0, false);
                }

                if (length <= 0)
                {
                    return (0, 0, 0, 0, false);
                }

                int glyphData = imageDataOffset + offset;
                int prefixSize = imageFormat switch { 17 => 5, 18 => 8, _ => 0 }; // small / big glyph metrics, none for format 19
                float bearingX = 0;
                float bearingY = 0;
                if (prefixSize > 0)
                {
                    // Bearings are signed bytes at offsets 2 and 3 of the small or big metrics;
                    // the index is clamped so a bad offset cannot read outside the data.
                    bearingX = (sbyte)owner._data[Math.Clamp(glyphData + 2, 0, owner._data.Length - 1)];
                    bearingY = (sbyte)owner._data[Math.Clamp(glyphData + 3, 0, owner._data.Length - 1)];
                }

                int pngOffset = glyphData + prefixSize + 4; // + PNG image data length
                int pngLength = (int)owner.ReadUInt32(glyphData + prefixSize);
                // A declared PNG length that is zero or larger than the slot falls back to the
                // slot size minus metrics and the length field.
                if (pngLength <= 0 || pngLength > length)
                {
                    pngLength = length - prefixSize - 4;
                }

                return (pngOffset, pngLength, bearingX, bearingY, false);
            }

            return (0, 0, 0, 0, false);
        }
    }
}
