/*
 * Builds a byte sequence by appending typed values. Each write leaves the receiver untouched and
 * returns a new instance linked back to it. Integers and floats are encoded in the instance's
 * Endianness and strings in its StringEncoding, and both settings carry to every derived instance.
 * Each write stores one new chunk, so a chain of writes costs one small array per write. The full
 * sequence is assembled only when ToArray, AsSpan, Save, Equals or GetHashCode needs it, and is
 * then cached on that instance. Fixed-size blocks are built by passing a fresh builder to a
 * callback and padding its output with zeroes.
 */
using System;
using System.Buffers.Binary;
using System.IO;
using System.Linq;
using System.Text;

namespace Solverex.Base.Types;

/// <summary>
/// Immutable write-side sibling of <see cref="MutableConstructiveByteArray"/>.
/// Instances are never observably changed after construction; most write
/// methods return a new instance containing the previously written bytes plus
/// the appended data.
/// 
/// The newest bytes live in an immutable instance chunk. Older instances share
/// their own chunks through <see cref="_previous"/>. Materialization walks the
/// linked chain once and copies every chunk exactly once.
/// </summary>
public sealed class ImmutableConstructiveByteArray : IEquatable<ImmutableConstructiveByteArray>
{
    /// <summary>
    /// _previous is the instance this one was appended to, or null for a root; _chunk holds only
    /// the bytes this instance added; _length counts bytes across the whole chain; _flattened is
    /// the lazily built concatenation, cached per instance.
    /// </summary>
    private readonly ImmutableConstructiveByteArray? _previous;
    private readonly byte[] _chunk;
    private readonly int _length;
    private byte[]? _flattened;

    public ByteArrayEndianness Endianness { get; }
    public Encoding StringEncoding { get; }

    public int Length => _length;
    public bool IsEmpty => _length == 0;

    /// <summary>
    /// Shared empty root using little-endian order and UTF-8, the same settings as the
    /// parameterless constructor.
    /// </summary>
    public static ImmutableConstructiveByteArray Empty { get; } =
        new ImmutableConstructiveByteArray(
            previous: null,
            chunk: Array.Empty<byte>(),
            length: 0,
            endianness: ByteArrayEndianness.LittleEndian,
            stringEncoding: Encoding.UTF8,
            copy: false);

    public ImmutableConstructiveByteArray()
        : this(
            previous: null,
            chunk: Array.Empty<byte>(),
            length: 0,
            endianness: ByteArrayEndianness.LittleEndian,
            stringEncoding: Encoding.UTF8,
            copy: false)
    {
    }

    /// <summary>
    /// A null encoding falls back to UTF-8.
    /// </summary>
    public ImmutableConstructiveByteArray(
        ByteArrayEndianness endianness,
        Encoding? stringEncoding = null)
        : this(
            previous: null,
            chunk: Array.Empty<byte>(),
            length: 0,
            endianness: endianness,
            stringEncoding: stringEncoding ?? Encoding.UTF8,
            copy: false)
    {
    }

    private ImmutableConstructiveByteArray(
        ImmutableConstructiveByteArray? previous,
        byte[] chunk,
        int length,
        ByteArrayEndianness endianness,
        Encoding stringEncoding,
        bool copy)
    {
        _previous = previous;
        // Only WithEndianness and WithStringEncoding pass copy: true, because they hand over the
        // cached flattened buffer; every other caller passes an empty or freshly allocated array.
        _chunk = copy ? (byte[])chunk.Clone() : chunk;
        _length = length;
        Endianness = endianness;
        StringEncoding = stringEncoding;
    }

    public static ImmutableConstructiveByteArray FromBytes(
        ReadOnlySpan<byte> bytes,
        ByteArrayEndianness endianness = ByteArrayEndianness.LittleEndian,
        Encoding? stringEncoding = null)
    {
        // bytes.ToArray already copies, so the instance owns its chunk without a second copy.
        return new ImmutableConstructiveByteArray(
            previous: null,
            chunk: bytes.ToArray(),
            length: bytes.Length,
            endianness: endianness,
            stringEncoding: stringEncoding ?? Encoding.UTF8,
            copy: false);
    }

    /// <summary>
    /// Returns a copy of the logical bytes.
    /// </summary>
    public byte[] ToArray()
    {
        // Cloned because GetFlattened returns the cached array; handing that out directly would
        // let a caller alter what later reads of this instance see.
        return (byte[])GetFlattened().Clone();
    }

    /// <summary>
    /// Read-only view over the currently materialized logical bytes.
    /// </summary>
    public ReadOnlySpan<byte> AsSpan()
    {
        // The span covers the cached array, which this instance keeps for its whole lifetime.
        return GetFlattened();
    }

    /// <summary>
    /// Saves the currently materialized logical bytes and returns the same
    /// immutable instance.
    /// </summary>
    public ImmutableConstructiveByteArray Save(string path)
    {
        if (path is null)
            throw new ArgumentNullException(nameof(path));

        // Flattening happens once; a second Save on the same instance reuses the cached bytes.
        File.WriteAllBytes(path, GetFlattened());
        return this;
    }

    /// <summary>
    /// Returns an empty immutable builder that keeps this instance's metadata.
    /// </summary>
    public ImmutableConstructiveByteArray Clear()
    {
        // Only the settings carry over; the result has no link to this chain.
        return new ImmutableConstructiveByteArray(
            previous: null,
            chunk: Array.Empty<byte>(),
            length: 0,
            endianness: Endianness,
            stringEncoding: StringEncoding,
            copy: false);
    }

    /// <summary>
    /// Returns a copy of the currently written bytes using another endianness.
    /// </summary>
    public ImmutableConstructiveByteArray WithEndianness(ByteArrayEndianness endianness)
    {
        // Collapses the chain into a single root chunk; copy: true keeps the new instance from
        // sharing this one's cached buffer.
        return new ImmutableConstructiveByteArray(
            previous: null,
            chunk: GetFlattened(),
            length: _length,
            endianness: endianness,
            stringEncoding: StringEncoding,
            copy: true);
    }

    /// <summary>
    /// Returns a copy of the currently written bytes using another string encoding.
    /// </summary>
    public ImmutableConstructiveByteArray WithStringEncoding(Encoding encoding)
    {
        if (encoding is null)
            throw new ArgumentNullException(nameof(encoding));

        return new ImmutableConstructiveByteArray(
            previous: null,
            chunk: GetFlattened(),
            length: _length,
            endianness: Endianness,
            stringEncoding: encoding,
            copy: true);
    }

    /// <summary>
    /// Appends zero bytes and returns a new physical byte array instance.
    /// </summary>
    public ImmutableConstructiveByteArray WriteBytes(int count)
    {
        // A count of zero returns this instance unchanged; a negative count throws.
        ValidateCount(count);
        return AppendZeroes(count);
    }

    /// <summary>
    /// Fixed-size block write. The block always appends exactly
    /// <paramref name="count"/> bytes. When the subblock uses fewer bytes, the
    /// remainder is padded with zeroes.
    /// </summary>
    public ImmutableConstructiveByteArray WriteBytes(
        int count,
        Func<ImmutableConstructiveByteArray, ImmutableConstructiveByteArray> subblock)
    {
        // Arguments are validated before the callback runs, so a bad count or a null callback
        // never reaches user code.
        ValidateCount(count);

        if (subblock is null)
            throw new ArgumentNullException(nameof(subblock));

        // The callback starts from an empty builder with this instance's endianness and encoding,
        // so its size is measured from zero and its values are encoded like the outer ones.
        var written = subblock(new ImmutableConstructiveByteArray(
            Endianness,
            StringEncoding));

        if (written is null)
            throw new InvalidOperationException("Subblock continuation returned null.");

        // Only the Length of the returned builder is checked: with count 32, a 4-byte WriteUInt
        // passes, while 36 bytes would throw here.
        if (written.Length > count)
        {
            throw new InvalidOperationException(
                $"Subblock wrote {written.Length} byte(s), but the fixed block size is {count} byte(s).");
        }

        // Appends the subblock's flattened bytes and then the padding: count 32 minus 4 written
        // gives 28 zero bytes, so the block always adds exactly count bytes.
        var result = WriteBytes(written);
        var padding = count - written.Length;

        if (padding > 0)
            result = result.WriteBytes(padding);

        return result;
    }

    public ImmutableConstructiveByteArray WriteBytes(ImmutableConstructiveByteArray source)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        // Append copies the source's flattened bytes into a new chunk, so the two chains share no
        // chunk arrays.
        return Append(source.GetFlattened());
    }

    public ImmutableConstructiveByteArray WriteBytes(MutableConstructiveByteArray source)
    {
        if (source is null)
            throw new ArgumentNullException(nameof(source));

        return Append(source.ToArray());
    }

    public ImmutableConstructiveByteArray WriteBytes(ReadOnlySpan<byte> source)
    {
        return Append(source);
    }

    public ImmutableConstructiveByteArray WriteBytes(byte[] source)
    {
        // A null array converts to an empty span, so this returns the same instance without
        // appending anything.
        return Append(source);
    }

    public ImmutableConstructiveByteArray WriteStringFixedSize(string value)
    {
        if (value is null)
            throw new ArgumentNullException(nameof(value));

        // Writes only the encoded bytes, with no length prefix, terminator or padding; "CBA1" in
        // UTF-8 adds 4 bytes.
        return WriteBytes(StringEncoding.GetBytes(value));
    }

    public ImmutableConstructiveByteArray WriteStringFixedSize(string value, int size)
    {
        ValidateCount(size);

        if (value is null)
            throw new ArgumentNullException(nameof(value));

        var encoded = StringEncoding.GetBytes(value);
        // For example, "AB" with size 4 writes 2 bytes and then 2 zero bytes, while size 1 throws
        // before anything is appended.
        if (encoded.Length > size)
        {
            throw new InvalidOperationException(
                $"String encodes to {encoded.Length} byte(s), but the fixed size is {size} byte(s).");
        }

        return WriteBytes(encoded)
            .WriteBytes(size - encoded.Length);
    }

    public ImmutableConstructiveByteArray WriteStringZeroTerminated(string value)
    {
        if (value is null)
            throw new ArgumentNullException(nameof(value));

        // The trailing 0 byte is what the reader's zero-terminated ReadString scans for.
        return WriteBytes(StringEncoding.GetBytes(value))
            .WriteByte(0);
    }

    public ImmutableConstructiveByteArray WriteByte(byte value)
    {
        return AppendChunk(new[] { value });
    }

    public ImmutableConstructiveByteArray WriteSByte(sbyte value)
    {
        // unchecked keeps the two's-complement bits, so -1 is written as 0xFF.
        return WriteByte(unchecked((byte)value));
    }

    public ImmutableConstructiveByteArray WriteBool(bool value)
    {
        return WriteByte(value ? (byte)1 : (byte)0);
    }

    public ImmutableConstructiveByteArray WriteShort(short value)
    {
        var bytes = new byte[2];

        // Each fixed-width write fills a new array that becomes the chunk directly; any Endianness
        // other than LittleEndian takes the big-endian branch.
        if (Endianness == ByteArrayEndianness.LittleEndian)
            BinaryPrimitives.WriteInt16LittleEndian(bytes, value);
        else
            BinaryPrimitives.WriteInt16BigEndian(bytes, value);

        return AppendChunk(bytes);
    }

    public ImmutableConstructiveByteArray WriteUShort(ushort value)
    {
        var bytes = new byte[2];

        if (Endianness == ByteArrayEndianness.LittleEndian)
            BinaryPrimitives.WriteUInt16LittleEndian(bytes, value);
        else
            BinaryPrimitives.WriteUInt16BigEndian(bytes, value);

        return AppendChunk(bytes);
    }

    public ImmutableConstructiveByteArray WriteInt(int value)
    {
        var bytes = new byte[4];

        if (Endianness == ByteArrayEndianness.LittleEndian)
            BinaryPrimitives.WriteInt32LittleEndian(bytes, value);
        else
            BinaryPrimitives.WriteInt32BigEndian(bytes, value);

        return AppendChunk(bytes);
    }

    public ImmutableConstructiveByteArray WriteUInt(uint value)
    {
        var bytes = new byte[4];

        if (Endianness == ByteArrayEndianness.LittleEndian)
            BinaryPrimitives.WriteUInt32LittleEndian(bytes, value);
        else
            BinaryPrimitives.WriteUInt32BigEndian(bytes, value);

        return AppendChunk(bytes);
    }

    public ImmutableConstructiveByteArray WriteLong(long value)
    {
        var bytes = new byte[8];

        if (Endianness == ByteArrayEndianness.LittleEndian)
            BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        else
            BinaryPrimitives.WriteInt64BigEndian(bytes, value);

        return AppendChunk(bytes);
    }

    public ImmutableConstructiveByteArray WriteULong(ulong value)
    {
        var bytes = new byte[8];

        if (Endianness == ByteArrayEndianness.LittleEndian)
            BinaryPrimitives.WriteUInt64LittleEndian(bytes, value);
        else
            BinaryPrimitives.WriteUInt64BigEndian(bytes, value);

        return AppendChunk(bytes);
    }

    public ImmutableConstructiveByteArray WriteFloat(float value)
    {
        // Writes the IEEE 754 bit pattern through WriteInt, so the float follows the instance's
        // endianness.
        return WriteInt(BitConverter.SingleToInt32Bits(value));
    }

    public ImmutableConstructiveByteArray WriteDouble(double value)
    {
        // The double's 64-bit pattern goes through WriteLong and so follows the same byte order.
        return WriteLong(BitConverter.DoubleToInt64Bits(value));
    }

    public ImmutableConstructiveByteArray WriteGuid(Guid value)
    {
        // Guid.ToByteArray has its own fixed byte layout, so Endianness has no effect on these 16
        // bytes.
        return WriteBytes(value.ToByteArray());
    }

    public bool Equals(ImmutableConstructiveByteArray? other)
    {
        // Only byte content is compared, so instances with different Endianness or StringEncoding
        // but the same bytes are equal; both sides get flattened and cached.
        return other is not null && AsSpan().SequenceEqual(other.AsSpan());
    }

    public override bool Equals(object? obj)
    {
        return obj is ImmutableConstructiveByteArray other && Equals(other);
    }

    public override int GetHashCode()
    {
        var bytes = AsSpan();
        // Hashes every byte so that equal content gives equal hashes, matching Equals; the cost is
        // linear in Length on every call.
        var hash = new HashCode();

        for (var i = 0; i < bytes.Length; i++)
            hash.Add(bytes[i]);

        return hash.ToHashCode();
    }

    private ImmutableConstructiveByteArray Append(ReadOnlySpan<byte> source)
    {
        // Returning this for empty input avoids adding an empty link to the chain.
        if (source.Length == 0)
            return this;

        return AppendChunk(source.ToArray());
    }

    private ImmutableConstructiveByteArray AppendZeroes(int count)
    {
        if (count == 0)
            return this;

        // new byte[count] is zero-filled by the runtime, and that supplies the padding.
        return AppendChunk(new byte[count]);
    }

    private ImmutableConstructiveByteArray AppendChunk(byte[] chunk)
    {
        // The new instance points back at this one, so all earlier instances stay reachable and
        // unchanged; the chunk is stored as given, without copying.
        return new ImmutableConstructiveByteArray(
            previous: this,
            chunk: chunk,
            length: _length + chunk.Length,
            endianness: Endianness,
            stringEncoding: StringEncoding,
            copy: false);
    }

    private byte[] GetFlattened()
    {
        // The cache is per instance: a newer instance never reads its predecessor's cache and
        // builds its own by walking the full chain.
        if (_flattened is not null)
            return _flattened;

        if (_length == 0)
        {
            _flattened = Array.Empty<byte>();
            return _flattened;
        }

        // Fills from the end backward because the chain runs from newest to oldest. With chunks of
        // 4, 2 and 3 bytes (oldest first), _length is 9: the 3-byte chunk lands at 6..8, the
        // 2-byte chunk at 4..5 and the 4-byte chunk at 0..3.
        var bytes = new byte[_length];
        var writeOffset = _length;

        for (var instance = this; instance is not null; instance = instance._previous)
        {
            // Root instances hold empty chunks, which contribute nothing and are skipped.
            if (instance._chunk.Length == 0)
                continue;

            writeOffset -= instance._chunk.Length;
            Buffer.BlockCopy(
                instance._chunk,
                0,
                bytes,
                writeOffset,
                instance._chunk.Length);
        }

        _flattened = bytes;
        return _flattened;
    }

    /// <summary>
    /// Zero is allowed and makes the write a no-op.
    /// </summary>
    private static void ValidateCount(int count)
    {
        if (count < 0)
            throw new ArgumentOutOfRangeException(nameof(count), "Count cannot be negative.");
    }
}
