/*
 * Extracts per-face metadata from sfnt font data, either from an in-memory span or from a file
 * read piece by piece. That metadata covers names, style, units per em, vertical metrics, and
 * underline and strikeout values. Both entry points detect a collection header and walk its offset
 * list, or else treat the data as one face at offset zero. Faces that fail validation are dropped
 * rather than thrown on. For each face, the table directory locates the head, OS/2, name and post
 * tables and reports whether any outline table exists. Those raw table bytes go to BuildFaceInfo,
 * which falls back to defaults when a table is missing or too short.
 */
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Text;

namespace Solverex.Graphics.Canvas.Text.OpenType;

public static class SfntReader
{
    /// <summary>
    /// When the first four bytes match this tag, the data is a collection: bytes 8 to 11 hold the
    /// face count and a table of 32-bit face offsets starts at byte 12.
    /// </summary>
    private const uint TrueTypeCollectionTag = 0x74746366;
    /// <summary>
    /// Only the first 32 bytes of post are kept, because BuildFaceInfo reads just the underline
    /// fields at bytes 8 and 10.
    /// </summary>
    private const int PostHeaderLength = 32;

    public static IReadOnlyList<SfntFaceInfo> ReadFaces(ReadOnlySpan<byte> data)
    {
        var faces = new List<SfntFaceInfo>();
        // Twelve bytes is the smallest header either branch reads, so shorter input yields an
        // empty list.
        if (data.Length < 12)
        {
            return faces;
        }

        if (ReadUInt32(data, 0) == TrueTypeCollectionTag)
        {
            var count = (int)ReadUInt32(data, 8);
            // A count with its top bit set turns negative on the cast and fails count <= 0; the
            // cap of 4096 and the length check keep the offset array inside data.
            if (count <= 0 || count > 4096 || 12 + count * 4 > data.Length)
            {
                return faces;
            }

            for (var index = 0; index < count; index++)
            {
                var offset = (int)ReadUInt32(data, 12 + index * 4);
                // Each face is parsed independently, so one invalid face is skipped while the rest
                // of the collection is still returned.
                var face = ReadFace(data, offset);
                if (face is not null)
                {
                    faces.Add(face);
                }
            }

            return faces;
        }

        // Not a collection: the single face's offset table starts at byte zero.
        var singleFace = ReadFace(data, 0);
        if (singleFace is not null)
        {
            faces.Add(singleFace);
        }

        return faces;
    }

    /// <summary>
    /// Reads face metadata from a font file without loading the whole file into memory.
    /// Only the table directory and the metadata tables are read; outline data is never touched.
    /// </summary>
    public static IReadOnlyList<SfntFaceInfo> ReadFacesFromFile(string path)
    {
        var faces = new List<SfntFaceInfo>();
        try
        {
            // Every read below goes through ReadExactly, which seeks first, so only the header,
            // directory and chosen tables are ever loaded.
            using var stream = new FileStream(
                path,
                FileMode.Open,
                FileAccess.Read,
                FileShare.Read,
                bufferSize: 4096,
                FileOptions.SequentialScan);

            var header = new byte[12];
            if (!ReadExactly(stream, 0, header, header.Length))
            {
                return faces;
            }

            if (ReadUInt32(header, 0) == TrueTypeCollectionTag)
            {
                var count = (int)ReadUInt32(header, 8);
                // The offset array is not checked against the file length here; ReadExactly
                // returns false if it would run past the end.
                if (count <= 0 || count > 4096)
                {
                    return faces;
                }

                var offsets = new byte[count * 4];
                if (!ReadExactly(stream, 12, offsets, offsets.Length))
                {
                    return faces;
                }

                for (var index = 0; index < count; index++)
                {
                    // An offset above int.MaxValue becomes negative on the cast and is rejected by
                    // ReadExactly's position check.
                    var face = ReadFaceFromStream(stream, (int)ReadUInt32(offsets, index * 4));
                    if (face is not null)
                    {
                        faces.Add(face);
                    }
                }

                return faces;
            }

            var singleFace = ReadFaceFromStream(stream, 0);
            if (singleFace is not null)
            {
                faces.Add(singleFace);
            }
        }
        catch (IOException)
        {
            // The file disappeared or is inaccessible; an empty result is the normal miss path.
        }
        catch (UnauthorizedAccessException)
        {
        }

        // Reached after either caught exception, so a missing or locked file gives an empty list;
        // other exception types still propagate.
        return faces;
    }

    /// <summary>
    /// Builds the same result as ReadFace but pulls the directory into one buffer and then seeks to
    /// each wanted table.
    /// </summary>
    private static SfntFaceInfo? ReadFaceFromStream(FileStream stream, int offset)
    {
        var header = new byte[12];
        if (!ReadExactly(stream, offset, header, header.Length))
        {
            return null;
        }

        var sfntVersion = ReadUInt32(header, 0);
        var supported = sfntVersion is 0x00010000
            or 0x74727565 // true
            or 0x4F54544F; // OTTO
        if (!supported)
        {
            return null;
        }

        var tableCount = ReadUInt16(header, 4);
        // The count is read unsigned, so this rejects zero and anything over 512, which caps the
        // directory buffer at 8192 bytes.
        if (tableCount <= 0 || tableCount > 512)
        {
            return null;
        }

        var directory = new byte[tableCount * 16];
        if (!ReadExactly(stream, offset + 12, directory, directory.Length))
        {
            return null;
        }

        // A repeated tag overwrites the earlier record with the same tag.
        var tables = new Dictionary<uint, (int Offset, int Length)>(tableCount);
        for (var index = 0; index < tableCount; index++)
        {
            var record = index * 16;
            var tag = ReadUInt32(directory, record);
            var tableOffset = (int)ReadUInt32(directory, record + 8);
            var tableLength = (int)ReadUInt32(directory, record + 12);
            // Offsets or lengths above int.MaxValue go negative and are dropped, as are tables
            // over 16 MiB, bounding what ReadTable allocates; whether the table lies inside the
            // file is checked by ReadExactly.
            if (tableOffset >= 0 && tableLength >= 0 && tableLength <= 16 * 1024 * 1024)
            {
                tables[tag] = (tableOffset, tableLength);
            }
        }

        var head = ReadTable(stream, tables, Tag("head"));
        var os2 = ReadTable(stream, tables, Tag("OS/2"));
        var name = ReadTable(stream, tables, Tag("name"));
        var post = ReadTable(stream, tables, Tag("post"), maximumLength: PostHeaderLength);
        // Outline presence comes from the directory alone; no outline bytes are read.
        var hasOutlines = tables.ContainsKey(Tag("glyf")) || tables.ContainsKey(Tag("CFF ")) || tables.ContainsKey(Tag("CFF2"));
        return BuildFaceInfo(offset, head, os2, name, post, hasOutlines);
    }

    /// <summary>
    /// Returns null for a missing or zero-length table or one that runs past end of file;
    /// maximumLength truncates the copy, as for post.
    /// </summary>
    private static byte[]? ReadTable(FileStream stream, Dictionary<uint, (int Offset, int Length)> tables, uint tag, int maximumLength = int.MaxValue)
    {
        if (!tables.TryGetValue(tag, out var location) || location.Length == 0)
        {
            return null;
        }

        var buffer = new byte[Math.Min(location.Length, maximumLength)];
        return ReadExactly(stream, location.Offset, buffer, buffer.Length) ? buffer : null;
    }

    private static bool ReadExactly(FileStream stream, long position, byte[] buffer, int count)
    {
        // The end is computed in long and checked against the stream length before seeking, so a
        // truncated file fails at once instead of filling a partial buffer.
        if (position < 0 || position + count > stream.Length)
        {
            return false;
        }

        stream.Position = position;
        var total = 0;
        // Read may return fewer bytes than asked, so it loops until count is reached; a zero
        // return means end of stream.
        while (total < count)
        {
            var read = stream.Read(buffer, total, count - total);
            if (read <= 0)
            {
                return false;
            }

            total += read;
        }

        return true;
    }

    /// <summary>
    /// Parses one face's offset table at offset within data; returns null if the header is short,
    /// the version is unrecognised or the directory is cut off.
    /// </summary>
    public static SfntFaceInfo? ReadFace(ReadOnlySpan<byte> data, int offset)
    {
        if (offset < 0 || offset + 12 > data.Length)
        {
            return null;
        }

        var sfntVersion = ReadUInt32(data, offset);
        var supported = sfntVersion is 0x00010000        // TrueType outlines
            or 0x74727565                                // 'true'
            or 0x4F54544F;                               // 'OTTO'
        if (!supported)
        {
            return null;
        }

        var tableCount = ReadUInt16(data, offset + 4);
        if (tableCount <= 0 || tableCount > 512)
        {
            return null;
        }

        byte[]? headBuffer = null, os2Buffer = null, nameBuffer = null, postBuffer = null;
        var hasOutlines = false;
        for (var index = 0; index < tableCount; index++)
        {
            // Each 16-byte record holds the tag at 0, a checksum at 4 that is not read, the offset
            // at 8 and the length at 12.
            var record = offset + 12 + index * 16;
            // A truncated directory rejects the whole face, while a single out-of-range table
            // below is merely skipped.
            if (record + 16 > data.Length)
            {
                return null;
            }

            var tag = ReadUInt32(data, record);
            var tableOffset = (int)ReadUInt32(data, record + 8);
            var tableLength = (int)ReadUInt32(data, record + 12);
            // The sum is taken in long, so a large offset plus length cannot wrap around and pass
            // the check.
            if (tableOffset < 0 || tableLength < 0 || (long)tableOffset + tableLength > data.Length)
            {
                continue;
            }

            if (tag == Tag("head"))
            {
                // ToArray copies the bytes, so the returned info does not depend on the caller's
                // span staying alive.
                headBuffer = data.Slice(tableOffset, tableLength).ToArray();
            }
            else if (tag == Tag("OS/2"))
            {
                os2Buffer = data.Slice(tableOffset, tableLength).ToArray();
            }
            else if (tag == Tag("name"))
            {
                nameBuffer = data.Slice(tableOffset, tableLength).ToArray();
            }
            else if (tag == Tag("post"))
            {
                postBuffer = data.Slice(tableOffset, Math.Min(tableLength, PostHeaderLength)).ToArray();
            }
            else if (tag == Tag("glyf") || tag == Tag("CFF ") || tag == Tag("CFF2"))
            {
                hasOutlines = true;
            }
        }

        return BuildFaceInfo(offset, headBuffer, os2Buffer, nameBuffer, postBuffer, hasOutlines);
    }
    /// <summary>
    /// Missing or short tables leave their defaults: 1000 units per em, normal weight and width,
    /// upright, and zero metrics.
    /// </summary>
    private static SfntFaceInfo BuildFaceInfo(int offset, byte[]? head, byte[]? os2, byte[]? name, byte[]? post, bool hasOutlines)
    {
        var unitsPerEm = 1000;
        var macStyle = 0;
        // head must reach 54 bytes; unitsPerEm sits at 18 and macStyle at 44, and a stored zero
        // falls back to 1000.
        if (head is not null && head.Length >= 54)
        {
            unitsPerEm = ReadUInt16(head, 18);
            if (unitsPerEm <= 0) unitsPerEm = 1000;
            macStyle = ReadUInt16(head, 44);
        }

        var weight = FontWeight.Normal;
        var width = FontWidth.Normal;
        var slant = FontSlant.Upright;
        var capHeight = 0;
        var xHeight = 0;
        var hasOs2Metrics = false;
        var useTypographicMetrics = false;
        var typoAscender = 0;
        var typoDescender = 0;
        var typoLineGap = 0;
        var winAscent = 0;
        var winDescent = 0;
        var strikeoutPosition = 0;
        var strikeoutSize = 0;
        // 78 bytes reaches the last field read here, winDescent at 76.
        if (os2 is not null && os2.Length >= 78)
        {
            // Out-of-range class values are clamped, for example weight 0 becomes 1 and width 12
            // becomes 9.
            weight = (FontWeight)Math.Clamp(ReadUInt16(os2, 4), 1, 1000);
            width = (FontWidth)Math.Clamp(ReadUInt16(os2, 6), 1, 9);
            var fsSelection = ReadUInt16(os2, 62);
            // The oblique bit wins over the italic bit: fsSelection 0x201 gives Oblique, 0x001
            // gives Italic.
            if ((fsSelection & 0x200) != 0)
            {
                slant = FontSlant.Oblique;
            }
            else if ((fsSelection & 0x001) != 0)
            {
                slant = FontSlant.Italic;
            }

            hasOs2Metrics = true;
            strikeoutSize = ReadInt16(os2, 26);
            strikeoutPosition = ReadInt16(os2, 28);
            useTypographicMetrics = (fsSelection & 0x80) != 0;
            typoAscender = ReadInt16(os2, 68);
            typoDescender = ReadInt16(os2, 70);
            typoLineGap = ReadInt16(os2, 72);
            winAscent = ReadUInt16(os2, 74);
            winDescent = ReadUInt16(os2, 76);
            // xHeight at 86 and capHeight at 88 exist only from OS/2 version 2 with at least 96
            // bytes; otherwise both stay 0.
            if (ReadUInt16(os2, 0) >= 2 && os2.Length >= 96)
            {
                xHeight = ReadInt16(os2, 86);
                capHeight = ReadInt16(os2, 88);
            }
        }
        else
        {
            // macStyle is used only when OS/2 is absent or short: bit 0 means bold, bit 1 italic.
            if ((macStyle & 0x1) != 0) weight = FontWeight.Bold;
            if ((macStyle & 0x2) != 0) slant = FontSlant.Italic;
        }

        var hasUnderline = false;
        var underlinePosition = 0;
        var underlineThickness = 0;
        if (post is not null && post.Length >= 12)
        {
            underlinePosition = ReadInt16(post, 8);
            underlineThickness = ReadInt16(post, 10);
            // A zero thickness marks the underline metrics as absent even when a position is
            // present.
            hasUnderline = underlineThickness != 0;
        }

        // Without a name table the default struct holds nulls, which Coalesce turns into empty
        // strings.
        var table = name is null ? default : ReadNameTable(name, 0, name.Length);

        var family = Coalesce(table.TypographicFamily, table.Family);
        var subfamily = Coalesce(table.TypographicSubfamily, table.Subfamily);
        // With no full-name record, family "Sans" and subfamily "" give "Sans", since Trim removes
        // the trailing space.
        var fullName = Coalesce(table.FullName, string.IsNullOrEmpty(family) ? string.Empty : (family + " " + subfamily).Trim());

        return new SfntFaceInfo
        {
            Offset = offset,
            FamilyName = family,
            SubfamilyName = subfamily,
            FullName = fullName,
            PostScriptName = Coalesce(table.PostScriptName, string.Empty),
            Style = new FontStyle(weight, width, slant),
            UnitsPerEm = unitsPerEm,
            CapHeight = capHeight,
            XHeight = xHeight,
            HasOutlines = hasOutlines,
            HasOs2Metrics = hasOs2Metrics,
            UseTypographicMetrics = useTypographicMetrics,
            TypographicAscender = typoAscender,
            TypographicDescender = typoDescender,
            TypographicLineGap = typoLineGap,
            WindowsAscent = winAscent,
            WindowsDescent = winDescent,
            StrikeoutPosition = strikeoutPosition,
            StrikeoutSize = strikeoutSize,
            HasUnderlineMetrics = hasUnderline,
            UnderlinePosition = underlinePosition,
            UnderlineThickness = underlineThickness
        };
    }

    /// <summary>
    /// One slot per name ID used here, filled by Assign and normalised to empty strings before
    /// return.
    /// </summary>
    private struct NameTable
    {
        public string? Family;
        public string? Subfamily;
        public string? FullName;
        public string? PostScriptName;
        public string? TypographicFamily;
        public string? TypographicSubfamily;
    }

    /// <summary>
    /// The header holds the record count at 2 and the string storage offset at 4; 12-byte records
    /// start at 6.
    /// </summary>
    private static NameTable ReadNameTable(ReadOnlySpan<byte> data, int offset, int length)
    {
        var result = new NameTable();
        if (length < 6)
        {
            return result;
        }

        var count = ReadUInt16(data, offset + 2);
        var stringOffset = offset + ReadUInt16(data, offset + 4);
        for (var index = 0; index < count; index++)
        {
            var record = offset + 6 + index * 12;
            // Records past the end of the table stop the scan rather than reading into the string
            // storage.
            if (record + 12 > offset + length)
            {
                break;
            }

            var platformId = ReadUInt16(data, record);
            // The encoding ID is skipped; the platform alone picks the decoder.
            _ = ReadUInt16(data, record + 2);
            var languageId = ReadUInt16(data, record + 4);
            var nameId = ReadUInt16(data, record + 6);
            var valueLength = ReadUInt16(data, record + 8);
            var valueOffset = stringOffset + ReadUInt16(data, record + 10);
            // The value must lie inside data; an out-of-range record is skipped and later ones are
            // still read.
            if (valueOffset < 0 || valueOffset + valueLength > data.Length)
            {
                continue;
            }

            var windows = platformId == 3;
            var mac = platformId == 1;
            if (!windows && !mac)
            {
                continue;
            }

            // Windows language IDs keep the primary language in their low 10 bits, so every
            // English locale passes; Mac entries must use language 0.
            if (windows && (languageId & 0x03FF) != 0x0009)
            {
                continue;
            }

            if (mac && languageId != 0)
            {
                continue;
            }

            var value = windows
                ? DecodeUtf16BigEndian(data.Slice(valueOffset, valueLength))
                : DecodeLatin1(data.Slice(valueOffset, valueLength));
            // Empty values are skipped so they cannot claim a slot that a later record could fill.
            if (value.Length == 0)
            {
                continue;
            }

            switch (nameId)
            {
                case 1: // Font Family
                    Assign(ref result.Family, value, windows);
                    break;
                case 2: // Font Subfamily
                    Assign(ref result.Subfamily, value, windows);
                    break;
                case 4: // Full Font Name
                    Assign(ref result.FullName, value, windows);
                    break;
                case 6: // PostScript Name
                    Assign(ref result.PostScriptName, value, windows);
                    break;
                case 16: // Typographic Family
                    Assign(ref result.TypographicFamily, value, windows);
                    break;
                case 17: // Typographic Subfamily
                    Assign(ref result.TypographicSubfamily, value, windows);
                    break;
            }
        }

        result.Family ??= string.Empty;
        result.Subfamily ??= string.Empty;
        result.FullName ??= string.Empty;
        result.PostScriptName ??= string.Empty;
        result.TypographicFamily ??= string.Empty;
        result.TypographicSubfamily ??= string.Empty;
        return result;
    }

    /// <summary>
    /// Each big-endian byte pair becomes one char, surrogate halves included; an odd trailing byte
    /// is dropped and the first NUL ends the string.
    /// </summary>
    private static string DecodeUtf16BigEndian(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length < 2)
        {
            return string.Empty;
        }

        var builder = new StringBuilder(bytes.Length / 2);
        for (var offset = 0; offset + 1 < bytes.Length; offset += 2)
        {
            var value = (char)((bytes[offset] << 8) | bytes[offset + 1]);
            if (value == '\0')
            {
                break;
            }

            builder.Append(value);
        }

        return builder.ToString();
    }

    /// <summary>
    /// Each byte becomes the char with the same code point, stopping at the first zero byte.
    /// </summary>
    private static string DecodeLatin1(ReadOnlySpan<byte> bytes)
    {
        var builder = new StringBuilder(bytes.Length);
        foreach (var value in bytes)
        {
            if (value == 0)
            {
                break;
            }

            builder.Append((char)value);
        }

        return builder.ToString();
    }

    private static string Coalesce(string? preferred, string? fallback)
    {
        return string.IsNullOrEmpty(preferred) ? fallback ?? string.Empty : preferred;
    }

    // A Windows (platform 3) encoding is authoritative and must not be overwritten
    // by a Mac (platform 1) one; a Mac entry only fills a slot left empty.
    internal static void Assign(ref string? slot, string value, bool isWindows)
    {
        // Among several Windows records for one slot, the last one read wins.
        if (string.IsNullOrEmpty(slot) || isWindows)
        {
            slot = value;
        }
    }

    /// <summary>
    /// Reads past the end return 0 instead of throwing, which callers treat as an invalid count or
    /// missing field.
    /// </summary>
    private static uint ReadUInt32(ReadOnlySpan<byte> data, int offset)
    {
        if (offset + 4 > data.Length)
        {
            return 0;
        }

        return BinaryPrimitives.ReadUInt32BigEndian(data.Slice(offset, 4));
    }

    private static int ReadUInt16(ReadOnlySpan<byte> data, int offset)
    {
        if (offset + 2 > data.Length)
        {
            return 0;
        }

        return BinaryPrimitives.ReadUInt16BigEndian(data.Slice(offset, 2));
    }

    private static int ReadInt16(ReadOnlySpan<byte> data, int offset)
    {
        if (offset + 2 > data.Length)
        {
            return 0;
        }

        return BinaryPrimitives.ReadInt16BigEndian(data.Slice(offset, 2));
    }

    private static uint Tag(string tag)
    {
        // Packs four chars big-endian, so "head" produces the same uint that ReadUInt32 returns
        // for those four directory bytes.
        return ((uint)tag[0] << 24) | ((uint)tag[1] << 16) | ((uint)tag[2] << 8) | tag[3];
    }
}
