/*
 * Reads typed values from a byte buffer through an immutable window onto an underlying array,
 * defined by an offset and a length. Factory methods load the bytes from an array, span, file or
 * stream; slicing and reading then share that array instead of copying it. Reads come in three
 * forms: one with an out value that returns a new reader advanced past what it consumed, one that
 * returns the value at the window start without advancing, and a WithOffset form that reads at a
 * position relative to the window start. Every access is bounds-checked against the window by
 * ValidateOffset, and multi-byte numbers are decoded in the instance's Endianness.
 */
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Solverex.Base.Types;

/// <summary>
/// Immutable read-side sibling of <see cref="MutableConstructiveByteArray"/>.
/// It provides value-semantic slicing and reads without allocating per read.
/// </summary>
public sealed class ImmutableReadonlyByteArray : IReadOnlyList<byte>, IEquatable<ImmutableReadonlyByteArray>
{
    /// <summary>
    /// _bytes may be shared by many instances; _offset and Length select the visible part, so index
    /// i of this instance is _bytes[_offset + i].
    /// </summary>
    private readonly byte[] _bytes;
    private readonly int _offset;
    public static ImmutableReadonlyByteArray Empty { get; } =
        new ImmutableReadonlyByteArray(
            bytes: Array.Empty<byte>(),
            offset: 0,
            length: 0,
            copy: false,
            endianness: ByteArrayEndianness.LittleEndian,
            stringEncoding: Encoding.UTF8);

    public int Length { get; }
    int IReadOnlyCollection<byte>.Count => Length;
    public bool IsEmpty => Length == 0;

    public ByteArrayEndianness Endianness { get; }
    public Encoding StringEncoding { get; }

    public byte this[int index]
    {
        get
        {
            // An index outside the window throws EndOfStreamException from ValidateOffset, not
            // IndexOutOfRangeException.
            ValidateOffset(index, 1);
            return _bytes[_offset + index];
        }
    }

    /// <summary>
    /// Returns this instance as its own enumerable; nothing is copied.
    /// </summary>
    public IEnumerable<byte> Bytes => this;

    private ImmutableReadonlyByteArray(
        byte[] bytes,
        int offset,
        int length,
        bool copy,
        ByteArrayEndianness endianness,
        Encoding stringEncoding)
    {
        if (bytes is null)
            throw new ArgumentNullException(nameof(bytes));

        if (stringEncoding is null)
            throw new ArgumentNullException(nameof(stringEncoding));

        // The window must fit inside the array; for example, offset 4 with length 8 needs at least
        // 12 bytes.
        if (offset < 0 || length < 0 || offset + length > bytes.Length)
            throw new ArgumentOutOfRangeException(nameof(length));

        // With copy set, only the window's bytes go into a new array starting at 0, so the result
        // no longer shares storage with the source.
        if (copy)
        {
            _bytes = new byte[length];
            Buffer.BlockCopy(bytes, offset, _bytes, 0, length);
            _offset = 0;
            Length = length;
        }
        else
        {
            _bytes = bytes;
            _offset = offset;
            Length = length;
        }

        Endianness = endianness;
        StringEncoding = stringEncoding;
    }

    public static ImmutableReadonlyByteArray FromArray(byte[] bytes)
    {
        return FromArray(bytes, ByteArrayEndianness.LittleEndian, Encoding.UTF8);
    }

    public static ImmutableReadonlyByteArray FromArray(
        byte[] bytes,
        ByteArrayEndianness endianness,
        Encoding? stringEncoding = null)
    {
        // The caller's array is copied, so later changes to it are not seen; a null array arrives
        // with length 0 and the constructor throws ArgumentNullException.
        return new ImmutableReadonlyByteArray(
            bytes,
            0,
            bytes?.Length ?? 0,
            true,
            endianness,
            stringEncoding ?? Encoding.UTF8);
    }

    public static ImmutableReadonlyByteArray FromSpan(ReadOnlySpan<byte> bytes)
    {
        return FromSpan(bytes, ByteArrayEndianness.LittleEndian, Encoding.UTF8);
    }

    public static ImmutableReadonlyByteArray FromSpan(
        ReadOnlySpan<byte> bytes,
        ByteArrayEndianness endianness,
        Encoding? stringEncoding = null)
    {
        // ToArray has already copied the span, so no second copy is requested.
        return new ImmutableReadonlyByteArray(
            bytes.ToArray(),
            0,
            bytes.Length,
            false,
            endianness,
            stringEncoding ?? Encoding.UTF8);
    }

    public static ImmutableReadonlyByteArray FromFile(string path)
    {
        return FromFile(path, ByteArrayEndianness.LittleEndian, Encoding.UTF8);
    }

    public static ImmutableReadonlyByteArray FromFile(
        string path,
        ByteArrayEndianness endianness,
        Encoding? stringEncoding = null)
    {
        if (path is null)
            throw new ArgumentNullException(nameof(path));

        // The whole file is read into memory at once, and this instance alone holds the array.
        var bytes = File.ReadAllBytes(path);
        return new ImmutableReadonlyByteArray(
            bytes,
            0,
            bytes.Length,
            false,
            endianness,
            stringEncoding ?? Encoding.UTF8);
    }

    public static ImmutableReadonlyByteArray FromStream(Stream stream)
    {
        return FromStream(stream, ByteArrayEndianness.LittleEndian, Encoding.UTF8);
    }

    public static ImmutableReadonlyByteArray FromStream(
        Stream stream,
        ByteArrayEndianness endianness,
        Encoding? stringEncoding = null)
    {
        if (stream is null)
            throw new ArgumentNullException(nameof(stream));

        using var buffer = new MemoryStream();
        // Copies from the stream's current position to its end; the stream is not disposed here.
        stream.CopyTo(buffer);
        var bytes = buffer.ToArray();

        return new ImmutableReadonlyByteArray(
            bytes,
            0,
            bytes.Length,
            false,
            endianness,
            stringEncoding ?? Encoding.UTF8);
    }

    /// <summary>
    /// Returns a copy of the remaining visible bytes.
    /// </summary>
    public byte[] ToArray()
    {
        // Copies only the visible window, not the whole shared array.
        var bytes = new byte[Length];
        Buffer.BlockCopy(_bytes, _offset, bytes, 0, Length);
        return bytes;
    }

    public ImmutableReadonlyByteArray WithEndianness(ByteArrayEndianness endianness)
    {
        // Keeps the same array and window; only the decoding settings differ.
        return new ImmutableReadonlyByteArray(
            _bytes,
            _offset,
            Length,
            false,
            endianness,
            StringEncoding);
    }

    public ImmutableReadonlyByteArray WithStringEncoding(Encoding encoding)
    {
        // A null encoding is rejected by the constructor with ArgumentNullException.
        return new ImmutableReadonlyByteArray(
            _bytes,
            _offset,
            Length,
            false,
            Endianness,
            encoding);
    }

    public ReadOnlySpan<byte> AsSpan()
    {
        return new ReadOnlySpan<byte>(_bytes, _offset, Length);
    }

    public ReadOnlySpan<byte> AsSpan(int byteIndex, int count)
    {
        ValidateOffset(byteIndex, count);
        // byteIndex is relative to the window, and the span still points into the shared array.
        return new ReadOnlySpan<byte>(_bytes, _offset + byteIndex, count);
    }

    /// <summary>
    /// Creates a deep copy with independent ownership of its bytes.
    /// </summary>
    public ImmutableReadonlyByteArray Clone()
    {
        // With copy: true, storage is trimmed to the window, so a clone of a small slice does not
        // keep a large parent array reachable.
        return new ImmutableReadonlyByteArray(
            _bytes,
            _offset,
            Length,
            true,
            Endianness,
            StringEncoding);
    }

    public ImmutableReadonlyByteArray Slice(int byteIndex)
    {
        // byteIndex may equal Length, which gives an empty slice at the end.
        ValidateOffset(byteIndex, 0);

        return new ImmutableReadonlyByteArray(
            _bytes,
            _offset + byteIndex,
            Length - byteIndex,
            false,
            Endianness,
            StringEncoding);
    }

    public ImmutableReadonlyByteArray Slice(int byteIndex, int count)
    {
        ValidateOffset(byteIndex, count);

        return new ImmutableReadonlyByteArray(
            _bytes,
            _offset + byteIndex,
            count,
            false,
            Endianness,
            StringEncoding);
    }

    public ImmutableReadonlyByteArray Skip(int count)
    {
        // Checks count against the window before slicing, so skipping past Length throws
        // EndOfStreamException.
        ValidateOffset(0, count);
        return Slice(count);
    }

    /// <summary>
    /// Returns a slice containing the next <paramref name="count"/> bytes and
    /// advances the current reader by exactly that many bytes.
    /// </summary>
    public ImmutableReadonlyByteArray ReadBytes(int count, out ImmutableReadonlyByteArray value)
    {
        ValidateOffset(0, count);
        // value and the returned reader share storage: on a 10-byte window, ReadBytes(4, out v)
        // makes v cover bytes 0..3 and returns a reader over bytes 4..9.
        value = new ImmutableReadonlyByteArray(
            _bytes,
            _offset,
            count,
            false,
            Endianness,
            StringEncoding);

        return Slice(count);
    }

    /// <summary>
    /// Returns a slice containing the next <paramref name="count"/> bytes
    /// without advancing the current reader.
    /// </summary>
    public ImmutableReadonlyByteArray ReadBytes(int count)
    {
        // Gives the same slice as the out overload, but this reader stays where it was.
        ValidateOffset(0, count);

        return new ImmutableReadonlyByteArray(
            _bytes,
            _offset,
            count,
            false,
            Endianness,
            StringEncoding);
    }

    public ImmutableReadonlyByteArray ReadBytesWithOffset(int byteIndex, int count)
    {
        ValidateOffset(byteIndex, count);

        return new ImmutableReadonlyByteArray(
            _bytes,
            _offset + byteIndex,
            count,
            false,
            Endianness,
            StringEncoding);
    }

    /// <summary>
    /// Reads a fixed-size block, captures it as a slice, advances past the full
    /// block, and then runs <paramref name="continuation"/> against the block.
    /// </summary>
    public ImmutableReadonlyByteArray ReadBytes(
        int count,
        out ImmutableReadonlyByteArray value,
        Action<ImmutableReadonlyByteArray> continuation)
    {
        // The continuation receives the block slice, and any reader it advances inside is
        // discarded. The returned reader is always past the full count: a 32-byte header in which
        // only a 4-byte uint is read still moves the outer reader by 32.
        if (continuation is null)
            throw new ArgumentNullException(nameof(continuation));

        var next = ReadBytes(count, out value);
        continuation(value);
        return next;
    }

    public ImmutableReadonlyByteArray ReadString(int size, out string value)
    {
        // Exactly size bytes are decoded, so any zero bytes inside become characters of the
        // string.
        value = ReadStringWithOffset(0, size);
        return Slice(size);
    }

    public string ReadString(int size)
    {
        return ReadStringWithOffset(0, size);
    }

    public string ReadStringWithOffset(int byteIndex, int size)
    {
        ValidateOffset(byteIndex, size);
        return StringEncoding.GetString(_bytes, _offset + byteIndex, size);
    }

    public ImmutableReadonlyByteArray ReadString(out string value)
    {
        // The terminator is consumed too: for bytes 'A','B',0,'X', size is 2, value is "AB", and
        // the returned reader starts at 'X'.
        var size = FindZeroTerminator(0);
        value = ReadStringWithOffset(0, size);

        return Slice(size + 1);
    }

    public string ReadString()
    {
        return ReadStringWithOffset(0);
    }

    public string ReadStringWithOffset(int byteIndex)
    {
        var end = FindZeroTerminator(byteIndex);
        // FindZeroTerminator returns an index within the window, so subtracting byteIndex gives
        // the string length without the terminator.
        var size = end - byteIndex;

        return ReadStringWithOffset(byteIndex, size);
    }

    public ImmutableReadonlyByteArray ReadByte(out byte value)
    {
        value = ReadByte();
        return Slice(1);
    }

    public byte ReadByte()
    {
        return ReadByteWithOffset(0);
    }

    public byte ReadByteWithOffset(int byteIndex)
    {
        ValidateOffset(byteIndex, 1);
        return _bytes[_offset + byteIndex];
    }

    public ImmutableReadonlyByteArray ReadSByte(out sbyte value)
    {
        value = ReadSByte();
        return Slice(1);
    }

    public sbyte ReadSByte()
    {
        return ReadSByteWithOffset(0);
    }

    public sbyte ReadSByteWithOffset(int byteIndex)
    {
        // unchecked maps 0xFF to -1 instead of throwing.
        return unchecked((sbyte)ReadByteWithOffset(byteIndex));
    }

    public ImmutableReadonlyByteArray ReadBool(out bool value)
    {
        value = ReadBool();
        return Slice(1);
    }

    public bool ReadBool()
    {
        return ReadBoolWithOffset(0);
    }

    public bool ReadBoolWithOffset(int byteIndex)
    {
        // Any nonzero byte counts as true.
        return ReadByteWithOffset(byteIndex) != 0;
    }

    public ImmutableReadonlyByteArray ReadShort(out short value)
    {
        value = ReadShort();
        return Slice(sizeof(short));
    }

    public short ReadShort()
    {
        return ReadShortWithOffset(0);
    }

    public short ReadShortWithOffset(int byteIndex)
    {
        // AsSpan validates the range first; any Endianness other than BigEndian is decoded
        // little-endian.
        var slice = AsSpan(byteIndex, sizeof(short));

        return Endianness == ByteArrayEndianness.BigEndian
            ? BinaryPrimitives.ReadInt16BigEndian(slice)
            : BinaryPrimitives.ReadInt16LittleEndian(slice);
    }

    public ImmutableReadonlyByteArray ReadUShort(out ushort value)
    {
        value = ReadUShort();
        return Slice(sizeof(ushort));
    }

    public ushort ReadUShort()
    {
        return ReadUShortWithOffset(0);
    }

    public ushort ReadUShortWithOffset(int byteIndex)
    {
        var slice = AsSpan(byteIndex, sizeof(ushort));

        return Endianness == ByteArrayEndianness.BigEndian
            ? BinaryPrimitives.ReadUInt16BigEndian(slice)
            : BinaryPrimitives.ReadUInt16LittleEndian(slice);
    }

    public ImmutableReadonlyByteArray ReadInt(out int value)
    {
        value = ReadInt();
        return Slice(sizeof(int));
    }

    public int ReadInt()
    {
        return ReadIntWithOffset(0);
    }

    public int ReadIntWithOffset(int byteIndex)
    {
        var slice = AsSpan(byteIndex, sizeof(int));

        return Endianness == ByteArrayEndianness.BigEndian
            ? BinaryPrimitives.ReadInt32BigEndian(slice)
            : BinaryPrimitives.ReadInt32LittleEndian(slice);
    }

    public ImmutableReadonlyByteArray ReadUInt(out uint value)
    {
        value = ReadUInt();
        return Slice(sizeof(uint));
    }

    public uint ReadUInt()
    {
        return ReadUIntWithOffset(0);
    }

    public uint ReadUIntWithOffset(int byteIndex)
    {
        var slice = AsSpan(byteIndex, sizeof(uint));

        return Endianness == ByteArrayEndianness.BigEndian
            ? BinaryPrimitives.ReadUInt32BigEndian(slice)
            : BinaryPrimitives.ReadUInt32LittleEndian(slice);
    }

    public ImmutableReadonlyByteArray ReadLong(out long value)
    {
        value = ReadLong();
        return Slice(sizeof(long));
    }

    public long ReadLong()
    {
        return ReadLongWithOffset(0);
    }

    public long ReadLongWithOffset(int byteIndex)
    {
        var slice = AsSpan(byteIndex, sizeof(long));

        return Endianness == ByteArrayEndianness.BigEndian
            ? BinaryPrimitives.ReadInt64BigEndian(slice)
            : BinaryPrimitives.ReadInt64LittleEndian(slice);
    }

    public ImmutableReadonlyByteArray ReadULong(out ulong value)
    {
        value = ReadULong();
        return Slice(sizeof(ulong));
    }

    public ulong ReadULong()
    {
        return ReadULongWithOffset(0);
    }

    public ulong ReadULongWithOffset(int byteIndex)
    {
        var slice = AsSpan(byteIndex, sizeof(ulong));

        return Endianness == ByteArrayEndianness.BigEndian
            ? BinaryPrimitives.ReadUInt64BigEndian(slice)
            : BinaryPrimitives.ReadUInt64LittleEndian(slice);
    }

    public ImmutableReadonlyByteArray ReadFloat(out float value)
    {
        value = ReadFloat();
        return Slice(sizeof(float));
    }

    public float ReadFloat()
    {
        return ReadFloatWithOffset(0);
    }

    public float ReadFloatWithOffset(int byteIndex)
    {
        // Decodes a 4-byte integer in the instance's endianness and reinterprets its bits as an
        // IEEE 754 float, matching the writer's WriteFloat.
        return BitConverter.Int32BitsToSingle(ReadIntWithOffset(byteIndex));
    }

    public ImmutableReadonlyByteArray ReadDouble(out double value)
    {
        value = ReadDouble();
        return Slice(sizeof(double));
    }

    public double ReadDouble()
    {
        return ReadDoubleWithOffset(0);
    }

    public double ReadDoubleWithOffset(int byteIndex)
    {
        // Same approach with 8 bytes, matching the writer's WriteDouble.
        return BitConverter.Int64BitsToDouble(ReadLongWithOffset(byteIndex));
    }

    public ImmutableReadonlyByteArray ReadGuid(out Guid value)
    {
        value = ReadGuid();
        // 16 is the size of a Guid's byte form.
        return Slice(16);
    }

    public Guid ReadGuid()
    {
        return ReadGuidWithOffset(0);
    }

    public Guid ReadGuidWithOffset(int byteIndex)
    {
        ValidateOffset(byteIndex, 16);

        // The bytes are copied into a new 16-byte array for the Guid constructor; Endianness is
        // not applied to them.
        var guidBytes = new byte[16];
        Buffer.BlockCopy(_bytes, _offset + byteIndex, guidBytes, 0, 16);

        return new Guid(guidBytes);
    }

    public bool StartsWith(ReadOnlySpan<byte> bytes)
    {
        // The length check runs first, so AsSpan never throws for a prefix longer than the window.
        return bytes.Length <= Length && AsSpan(0, bytes.Length).SequenceEqual(bytes);
    }

    public bool Equals(ImmutableReadonlyByteArray? other)
    {
        // Only the visible bytes are compared; offset, Endianness and StringEncoding are ignored,
        // so a slice can equal a separately loaded array.
        return other is not null && AsSpan().SequenceEqual(other.AsSpan());
    }

    public override bool Equals(object? obj)
    {
        return obj is ImmutableReadonlyByteArray other && Equals(other);
    }

    public override int GetHashCode()
    {
        var hash = new HashCode();

        // Hashes the same window bytes that Equals compares, so equal instances get equal hashes.
        for (var i = 0; i < Length; i++)
            hash.Add(_bytes[_offset + i]);

        return hash.ToHashCode();
    }

    public override string ToString()
    {
        // Keep ToString bounded; the full buffer may be very large.
        var count = Math.Min(Length, 32);
        // The capacity allows two hex digits and a space per shown byte, plus room for the header
        // text.
        var builder = new StringBuilder(capacity: count * 3 + 32);
        builder.Append("ImmutableReadonlyByteArray");
        builder.Append(" Length=");
        builder.Append(Length);
        builder.Append(" [");

        for (var i = 0; i < count; i++)
        {
            if (i > 0)
                builder.Append(' ');

            builder.Append(_bytes[_offset + i].ToString("X2"));
        }

        // A 40-byte window shows 32 bytes followed by " ...".
        if (Length > count)
            builder.Append(" ...");

        builder.Append(']');
        return builder.ToString();
    }

    public IEnumerator<byte> GetEnumerator()
    {
        // The iterator reads the shared array lazily, one byte per MoveNext.
        for (var i = 0; i < Length; i++)
            yield return _bytes[_offset + i];
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
        return GetEnumerator();
    }

    private int FindZeroTerminator(int byteIndex)
    {
        // A byteIndex equal to Length is allowed; the search then finds nothing and throws below.
        ValidateOffset(byteIndex, 0);

        // Returns the terminator's index within the window, not its distance from byteIndex.
        for (var i = byteIndex; i < Length; i++)
        {
            if (_bytes[_offset + i] == 0)
                return i;
        }

        throw new InvalidOperationException(
            "A zero-terminated string could not be read because no zero terminator exists in the remaining buffer.");
    }

    private void ValidateOffset(int byteIndex, int count)
    {
        if (byteIndex < 0)
            throw new ArgumentOutOfRangeException(nameof(byteIndex), "Byte index cannot be negative.");

        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count), "Count cannot be negative.");

        // byteIndex is checked first so that Length - byteIndex cannot be negative. For example,
        // Length 10 with byteIndex 8 and count 4 fails because 4 > 2, while byteIndex 10 with
        // count 0 passes.
        if (byteIndex > Length || count > Length - byteIndex)
        {
            throw new EndOfStreamException(
                $"Cannot read {count} byte(s) at offset {byteIndex}; buffer length is {Length}.");
        }
    }
}
