/*
 * Reads OpenType font binaries. OpenTypeFontTables parses the sfnt table directory, following the
 * first face of a TrueType collection when no face offset is given, and hands out OpenTypeReader
 * views positioned at a table's start. OpenTypeReader does big-endian reads relative to a base
 * offset and returns zero when a read falls outside the array. OpenTypeLayoutTable walks a layout
 * table's script, feature and lookup lists to turn a script, language and requested feature tags
 * into lookup indices, while CoverageTable and ClassDefTable map glyph IDs inside lookup
 * subtables. ShapingFeatures holds the caller's feature switches and compares them by value.
 */
using System;
using System.Collections.Generic;
using System.Buffers.Binary;

namespace Solverex.Graphics.Canvas.Text.OpenType;

public abstract class OpenTypeLayoutTable
{
    private readonly OpenTypeReader _reader;
    private readonly OpenTypeReader _scriptList;
    private readonly OpenTypeReader _featureList;
    private readonly OpenTypeReader _lookupList;

    protected OpenTypeLayoutTable(OpenTypeReader reader)
    {
        _reader = reader;
        // The header holds three 16-bit offsets, at bytes 4, 6 and 8, relative to the table start;
        // they lead to the script list, feature list and lookup list.
        _scriptList = reader.At(reader.ReadUInt16(4));
        _featureList = reader.At(reader.ReadUInt16(6));
        _lookupList = reader.At(reader.ReadUInt16(8));
    }

    public int LookupCount => _lookupList.ReadUInt16(0);

    /// <summary>
    /// The unsigned compare rejects negative and too-large indices in one test; with 3 lookups,
    /// index -1 becomes 4294967295 and fails. The default reader has null data, so every read on it
    /// yields 0: type 0, flags 0 and no subtables.
    /// </summary>
    protected OpenTypeReader GetLookup(int index)
    {
        if ((uint)index >= (uint)LookupCount)
        {
            return default;
        }

        // The offset array starts at byte 2 with two bytes per entry, so index 2 reads bytes 6 and
        // 7; the offset is relative to the lookup list.
        return _lookupList.At(_lookupList.ReadUInt16(2 + index * 2));
    }

    public LookupFlags GetLookupFlags(int index)
    {
        OpenTypeReader lookup = GetLookup(index);
        return (LookupFlags)lookup.ReadUInt16(2);
    }

    public int GetMarkFilteringSet(int index)
    {
        OpenTypeReader lookup = GetLookup(index);
        int subTableCount = lookup.ReadUInt16(4);
        // The mark filtering set follows the subtable offset array, so with 3 subtables it is read
        // at 6 + 3 * 2 = 12.
        return lookup.ReadUInt16(6 + subTableCount * 2);
    }

    public int GetLookupType(int index)
    {
        return GetLookup(index).ReadUInt16(0);
    }

    /// <summary>
    /// Lazy iterator; each subtable offset is relative to the lookup table, not to the lookup list.
    /// </summary>
    protected IEnumerable<OpenTypeReader> GetSubTables(int lookupIndex)
    {
        OpenTypeReader lookup = GetLookup(lookupIndex);
        int subTableCount = lookup.ReadUInt16(4);
        for (int index = 0; index < subTableCount; index++)
        {
            yield return lookup.At(lookup.ReadUInt16(6 + index * 2));
        }
    }

    /// <summary>
    /// Gathers the lookups of the required feature and of every feature in the language system
    /// whose tag is in featureTags. The SortedSet drops duplicates and orders the indices
    /// ascending, so a lookup shared by two features appears once. Returns an empty array when no
    /// script or language system is found.
    /// </summary>
    public IReadOnlyList<int> GetLookupIndices(string scriptTag, string? languageTag, IReadOnlyCollection<string> featureTags)
    {
        OpenTypeReader? languageSystem = FindLanguageSystem(scriptTag, languageTag);
        if (languageSystem == null)
        {
            return Array.Empty<int>();
        }

        HashSet<string> requested = new(featureTags, StringComparer.Ordinal);
        SortedSet<int> lookups = new();
        OpenTypeReader system = languageSystem.Value;
        // The LangSys table holds the required feature index at byte 2, the feature count at 4 and
        // the feature indices from 6; 0xFFFF marks no required feature.
        int requiredFeatureIndex = system.ReadUInt16(2);
        if (requiredFeatureIndex != 0xFFFF)
        {
            foreach (int lookupIndex in GetFeatureLookups(requiredFeatureIndex))
            {
                lookups.Add(lookupIndex);
            }
        }

        int featureIndexCount = system.ReadUInt16(4);
        for (int index = 0; index < featureIndexCount; index++)
        {
            int featureIndex = system.ReadUInt16(6 + index * 2);
            if (!requested.Contains(GetFeatureTag(featureIndex)))
            {
                continue;
            }

            foreach (int lookupIndex in GetFeatureLookups(featureIndex))
            {
                lookups.Add(lookupIndex);
            }
        }

        return new List<int>(lookups);
    }

    /// <summary>
    /// Lists the tags in language system order, duplicates kept; the required feature is not
    /// included.
    /// </summary>
    public IReadOnlyList<string> GetAvailableFeatures(string scriptTag, string? languageTag)
    {
        OpenTypeReader? languageSystem = FindLanguageSystem(scriptTag, languageTag);
        if (languageSystem == null)
        {
            return Array.Empty<string>();
        }

        OpenTypeReader system = languageSystem.Value;
        int featureIndexCount = system.ReadUInt16(4);
        List<string> features = new(featureIndexCount);
        for (int index = 0; index < featureIndexCount; index++)
        {
            features.Add(GetFeatureTag(system.ReadUInt16(6 + index * 2)));
        }

        return features;
    }

    /// <summary>
    /// Linear scan of 6-byte script records, each a 4-byte tag and a 2-byte offset relative to the
    /// script list; the second record starts at byte 8.
    /// </summary>
    private OpenTypeReader? FindScript(string scriptTag)
    {
        int scriptCount = _scriptList.ReadUInt16(0);
        for (int index = 0; index < scriptCount; index++)
        {
            int record = 2 + index * 6;
            if (ReadTag(_scriptList, record) == scriptTag)
            {
                return _scriptList.At(_scriptList.ReadUInt16(record + 4));
            }
        }

        return null;
    }

    private OpenTypeReader? FindLanguageSystem(string scriptTag, string? languageTag)
    {
        // Falls back to the DFLT script, then to latn, so a font lacking the requested script
        // still yields its default or Latin rules.
        OpenTypeReader? script = FindScript(scriptTag) ?? FindScript("DFLT") ?? FindScript("latn");
        if (script == null)
        {
            return null;
        }

        OpenTypeReader value = script.Value;
        // Language records start at byte 4 of the Script table, 6 bytes each. When languageTag is
        // null or unmatched, the default LangSys offset at byte 0 is used, and an offset of 0
        // means none, giving null.
        if (languageTag != null)
        {
            int languageCount = value.ReadUInt16(2);
            for (int index = 0; index < languageCount; index++)
            {
                int record = 4 + index * 6;
                if (ReadTag(value, record) == languageTag)
                {
                    return value.At(value.ReadUInt16(record + 4));
                }
            }
        }

        int defaultOffset = value.ReadUInt16(0);
        return defaultOffset == 0 ? null : value.At(defaultOffset);
    }

    /// <summary>
    /// Feature records are 6 bytes from byte 2, tag first; an index past the feature count gives
    /// string.Empty.
    /// </summary>
    private string GetFeatureTag(int featureIndex)
    {
        int featureCount = _featureList.ReadUInt16(0);
        return (uint)featureIndex >= (uint)featureCount ? string.Empty : ReadTag(_featureList, 2 + featureIndex * 6);
    }

    /// <summary>
    /// The Feature table holds the lookup count at byte 2 and the lookup indices from byte 4; an
    /// out-of-range feature index yields nothing.
    /// </summary>
    private IEnumerable<int> GetFeatureLookups(int featureIndex)
    {
        int featureCount = _featureList.ReadUInt16(0);
        if ((uint)featureIndex >= (uint)featureCount)
        {
            yield break;
        }

        int record = 2 + featureIndex * 6;
        OpenTypeReader feature = _featureList.At(_featureList.ReadUInt16(record + 4));
        int lookupCount = feature.ReadUInt16(2);
        for (int index = 0; index < lookupCount; index++)
        {
            yield return feature.ReadUInt16(4 + index * 2);
        }
    }

    /// <summary>
    /// Each byte is widened to one char, so tags compare ordinally with strings such as "DFLT";
    /// bytes past the array read as '\0'.
    /// </summary>
    private static string ReadTag(OpenTypeReader reader, int offset)
    {
        Span<char> chars = stackalloc char[4];
        for (int index = 0; index < 4; index++)
        {
            chars[index] = (char)reader.ReadByte(offset + index);
        }

        return new string(chars);
    }
}

/// <summary>
/// Small value view of a shared byte array plus a base position; At adds a relative offset, so
/// nested table offsets chain by successive At calls. A default instance has null data and reads
/// zeros.
/// </summary>
public readonly struct OpenTypeReader
{
    private readonly byte[] _data;

    public OpenTypeReader(byte[] data, int baseOffset)
    {
        _data = data;
        Base = baseOffset;
    }

    public int Base { get; }

    /// <summary>
    /// Only reports a missing or empty array, not whether Base lies inside it; IsValid checks a
    /// position.
    /// </summary>
    public bool IsEmpty => _data == null || _data.Length == 0;

    public OpenTypeReader At(int relativeOffset)
    {
        return new OpenTypeReader(_data, Base + relativeOffset);
    }

    public byte ReadByte(int offset)
    {
        int index = Base + offset;
        return _data == null || (uint)index >= (uint)_data.Length ? (byte)0 : _data[index];
    }

    public ushort ReadUInt16(int offset)
    {
        int index = Base + offset;
        // index + 2 > Length rejects a read straddling the end; with Length 10, index 9 gives 11 >
        // 10 and returns 0.
        return _data == null || index < 0 || index + 2 > _data.Length ? (ushort)0 : BinaryPrimitives.ReadUInt16BigEndian(_data.AsSpan(index, 2));
    }

    public short ReadInt16(int offset)
    {
        int index = Base + offset;
        return _data == null || index < 0 || index + 2 > _data.Length ? (short)0 : BinaryPrimitives.ReadInt16BigEndian(_data.AsSpan(index, 2));
    }

    public uint ReadUInt32(int offset)
    {
        int index = Base + offset;
        return _data == null || index < 0 || index + 4 > _data.Length ? 0 : BinaryPrimitives.ReadUInt32BigEndian(_data.AsSpan(index, 4));
    }

    /// <summary>
    /// Checks a single byte at the position, not the full width of a later multi-byte read.
    /// </summary>
    public bool IsValid(int offset) => _data != null && Base + offset >= 0 && Base + offset < _data.Length;
}

public sealed class OpenTypeFontTables
{
    private const uint TrueTypeCollectionTag = 0x74746366;

    private readonly byte[] _data;
    private readonly Dictionary<uint, (int Offset, int Length)> _tables = new();

    private OpenTypeFontTables(byte[] data)
    {
        _data = data;
    }

    /// <summary>
    /// Returns null for null data, data under 12 bytes, an unknown sfnt version, or a table count
    /// of 0 or above 512.
    /// </summary>
    public static OpenTypeFontTables? Load(byte[] data, int faceOffset = 0)
    {
        if (data == null || data.Length < 12)
        {
            return null;
        }

        OpenTypeFontTables font = new(data);
        OpenTypeReader root = new(data, 0);
        // A collection header is only followed when faceOffset is 0; the uint32 at byte 12 is
        // taken as the offset of the first face.
        if (faceOffset == 0 && root.ReadUInt32(0) == TrueTypeCollectionTag)
        {
            faceOffset = (int)root.ReadUInt32(12);
        }

        OpenTypeReader reader = new(data, faceOffset);
        uint sfntVersion = reader.ReadUInt32(0);
        if (sfntVersion != 0x00010000 && sfntVersion != 0x74727565 && sfntVersion != 0x4F54544F)
        {
            return null;
        }

        int tableCount = reader.ReadUInt16(4);
        if (tableCount <= 0 || tableCount > 512)
        {
            return null;
        }

        for (int index = 0; index < tableCount; index++)
        {
            // Table records are 16 bytes from byte 12: tag, checksum, offset, length.
            int record = 12 + index * 16;
            uint tag = reader.ReadUInt32(record);
            int offset = (int)reader.ReadUInt32(record + 8);
            int length = (int)reader.ReadUInt32(record + 12);
            // The long sum keeps offset + length from overflowing, and a uint above int.MaxValue
            // casts negative and is rejected. Records that do not fit are dropped, and a repeated
            // tag keeps the later record.
            if (offset >= 0 && length >= 0 && (long)offset + length <= data.Length)
            {
                font._tables[tag] = (offset, length);
            }
        }

        return font;
    }

    /// <summary>
    /// The returned reader is bounded only by the whole font array, not by the stored table length.
    /// </summary>
    public OpenTypeReader? GetTable(string tag)
    {
        uint encoded = MakeTag(tag);
        return _tables.TryGetValue(encoded, out (int Offset, int Length) entry)
            ? new OpenTypeReader(_data, entry.Offset)
            : null;
    }

    public bool HasTable(string tag) => _tables.ContainsKey(MakeTag(tag));

    /// <summary>
    /// Packs the first four chars big-endian to match the uint32 tags read from the directory;
    /// "abcd" gives 0x61626364. A string shorter than four chars throws IndexOutOfRangeException.
    /// </summary>
    public static uint MakeTag(string tag) =>
        ((uint)tag[0] << 24) |
        ((uint)tag[1] << 16) |
        ((uint)tag[2] << 8) |
        tag[3];
}

/// <summary>
/// Maps a glyph ID to its coverage index, or -1 when it is not covered or the format is neither 1
/// nor 2.
/// </summary>
public readonly struct CoverageTable
{
    private readonly OpenTypeReader _reader;
    private readonly ushort _format;
    private readonly ushort _count;

    public CoverageTable(OpenTypeReader reader)
    {
        _reader = reader;
        _format = reader.ReadUInt16(0);
        _count = reader.ReadUInt16(2);
    }

    public int GetIndex(int glyphId)
    {
        if (glyphId < 0 || glyphId > ushort.MaxValue)
        {
            return -1;
        }

        if (_format == 1)
        {
            int low = 0;
            int high = _count - 1;
            while (low <= high)
            {
                // Format 1 is a sorted glyph array whose position is the coverage index; with 5
                // glyphs the first probe is middle 2, read at bytes 8 and 9.
                int middle = (low + high) / 2;
                int value = _reader.ReadUInt16(4 + middle * 2);
                if (glyphId < value)
                {
                    high = middle - 1;
                }
                else if (glyphId > value)
                {
                    low = middle + 1;
                }
                else
                {
                    return middle;
                }
            }

            return -1;
        }

        if (_format == 2)
        {
            int low = 0;
            int high = _count - 1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                // Format 2 range records are 6 bytes each: start, end and the coverage index of
                // start.
                int record = 4 + middle * 6;
                int start = _reader.ReadUInt16(record);
                int end = _reader.ReadUInt16(record + 2);
                if (glyphId < start)
                {
                    high = middle - 1;
                }
                else if (glyphId > end)
                {
                    low = middle + 1;
                }
                else
                {
                    // For a range 10 to 20 whose start index is 5, glyph 13 gives 5 + 3 = 8.
                    return _reader.ReadUInt16(record + 4) + (glyphId - start);
                }
            }
        }

        return -1;
    }

    public bool Covers(int glyphId) => GetIndex(glyphId) >= 0;
}

public readonly struct ClassDefTable
{
    private readonly OpenTypeReader _reader;
    private readonly ushort _format;

    public ClassDefTable(OpenTypeReader reader)
    {
        _reader = reader;
        _format = reader.ReadUInt16(0);
    }

    /// <summary>
    /// Glyphs outside every definition get class 0, as does any format other than 1 or 2.
    /// </summary>
    public int GetClass(int glyphId)
    {
        if (glyphId < 0)
        {
            return 0;
        }

        if (_format == 1)
        {
            int start = _reader.ReadUInt16(2);
            int count = _reader.ReadUInt16(4);
            int index = glyphId - start;
            // Format 1 covers start to start + count - 1; with start 100 and count 3, glyph 102
            // reads at byte 10, and glyph 99 gives index -1, which the unsigned compare turns into
            // class 0.
            return (uint)index >= (uint)count ? 0 : _reader.ReadUInt16(6 + index * 2);
        }

        if (_format == 2)
        {
            // Format 2 searches sorted range records of start, end and class, 6 bytes each from
            // byte 4.
            int records = _reader.ReadUInt16(2);
            int low = 0;
            int high = records - 1;
            while (low <= high)
            {
                int middle = (low + high) / 2;
                int record = 4 + middle * 6;
                int start = _reader.ReadUInt16(record);
                int end = _reader.ReadUInt16(record + 2);
                if (glyphId < start)
                {
                    high = middle - 1;
                }
                else if (glyphId > end)
                {
                    low = middle + 1;
                }
                else
                {
                    return _reader.ReadUInt16(record + 4);
                }
            }
        }

        return 0;
    }
}

/// <summary>
/// Value defaults to 1; ToString gives the tag and value separated by a space, and record equality
/// compares both.
/// </summary>
public readonly record struct OpenTypeFeatureSetting(string Tag, int Value = 1)
{
    public override string ToString() => $"{Tag} {Value}";
}

public sealed class ShapingFeatures
{
    /// <summary>
    /// Ligatures, kerning, contextual alternates and mark positioning start on; the other switches
    /// start off.
    /// </summary>
    public bool Ligatures { get; set; } = true;
    public bool DiscretionaryLigatures { get; set; }
    public bool Kerning { get; set; } = true;
    public bool ContextualAlternates { get; set; } = true;
    public bool MarkPositioning { get; set; } = true;
    public bool SmallCaps { get; set; }
    public bool OldstyleFigures { get; set; }
    public bool TabularFigures { get; set; }
    public bool SlashedZero { get; set; }
    public bool Fractions { get; set; }
    public IReadOnlyList<string> AdditionalFeatures { get; set; } = Array.Empty<string>();
    public IReadOnlyList<OpenTypeFeatureSetting> FeatureSettings { get; set; } = Array.Empty<OpenTypeFeatureSetting>();

    /// <summary>
    /// A single shared instance whose properties are settable, so changes to it are seen by every
    /// holder.
    /// </summary>
    public static ShapingFeatures Default { get; } = new();

    public ShapingFeatures Clone()
    {
        // The two lists are copied by reference, so the clone and the source share the same list
        // objects.
        return new ShapingFeatures
        {
            Ligatures = Ligatures,
            DiscretionaryLigatures = DiscretionaryLigatures,
            Kerning = Kerning,
            ContextualAlternates = ContextualAlternates,
            MarkPositioning = MarkPositioning,
            SmallCaps = SmallCaps,
            OldstyleFigures = OldstyleFigures,
            TabularFigures = TabularFigures,
            SlashedZero = SlashedZero,
            Fractions = Fractions,
            AdditionalFeatures = AdditionalFeatures,
            FeatureSettings = FeatureSettings,
        };
    }

    /// <summary>
    /// Returns true for the same reference and false for null; otherwise every switch must match
    /// and both lists must hold equal items in the same order.
    /// </summary>
    public bool SameAs(ShapingFeatures? other)
    {
        if (ReferenceEquals(this, other))
        {
            return true;
        }
        if (other == null ||
            Ligatures != other.Ligatures ||
            DiscretionaryLigatures != other.DiscretionaryLigatures ||
            Kerning != other.Kerning ||
            ContextualAlternates != other.ContextualAlternates ||
            MarkPositioning != other.MarkPositioning ||
            SmallCaps != other.SmallCaps ||
            OldstyleFigures != other.OldstyleFigures ||
            TabularFigures != other.TabularFigures ||
            SlashedZero != other.SlashedZero ||
            Fractions != other.Fractions)
        {
            return false;
        }

        if (AdditionalFeatures.Count != other.AdditionalFeatures.Count ||
            FeatureSettings.Count != other.FeatureSettings.Count)
        {
            return false;
        }

        for (int index = 0; index < AdditionalFeatures.Count; index++)
        {
            if (!string.Equals(AdditionalFeatures[index], other.AdditionalFeatures[index], StringComparison.Ordinal))
            {
                return false;
            }
        }

        for (int index = 0; index < FeatureSettings.Count; index++)
        {
            if (FeatureSettings[index] != other.FeatureSettings[index])
            {
                return false;
            }
        }

        return true;
    }
}
