/*
 * Builds a byte sequence by appending values to an in-memory stream through chained calls that
 * each return the same instance. Every write lands at the stream position, and each operation
 * leaves that position at the end, so calls append in order. Multi-byte numbers follow the
 * Endianness chosen at construction, and strings use StringEncoding, which is UTF-8 when none is
 * given. Fixed-size writes pad short content by extending the stream length, and the result is
 * read back with ToArray, Save or ToImmutableConstructiveByteArray.
 */
using System.Buffers.Binary;
using System.Text;

namespace Solverex.Base.Types;

public sealed class MutableConstructiveByteArray : IDisposable
{
    private readonly MemoryStream _stream;
    private bool _disposed;

    /// <summary>
    /// The checked cast throws OverflowException once the content exceeds int.MaxValue bytes.
    /// </summary>
    public int Length => checked((int)_stream.Length);
    public bool IsEmpty => _stream.Length == 0;
    public ByteArrayEndianness Endianness { get; }
    public Encoding StringEncoding { get; }

    public MutableConstructiveByteArray()
        : this(ByteArrayEndianness.LittleEndian)
    {
    }

    public MutableConstructiveByteArray(
        ByteArrayEndianness endianness,
        Encoding? stringEncoding = null)
    {
        _stream = new MemoryStream();
        Endianness = endianness;
        StringEncoding = stringEncoding ?? Encoding.UTF8;
    }

    private MutableConstructiveByteArray(
        MemoryStream stream,
        ByteArrayEndianness endianness,
        Encoding stringEncoding)
    {
        _stream = stream;
        Endianness = endianness;
        StringEncoding = stringEncoding;
    }

    public static MutableConstructiveByteArray FromBytes(
        ReadOnlySpan<byte> bytes,
        ByteArrayEndianness endianness = ByteArrayEndianness.LittleEndian,
        Encoding? stringEncoding = null)
    {
        var byteArray = new MutableConstructiveByteArray(endianness, stringEncoding);
        // Leaves the position after the copied bytes, so later writes append to them.
        byteArray._stream.Write(bytes);
        return byteArray;
    }

    public byte[] ToArray()
    {
        ThrowIfDisposed();
        // Returns a copy, so later writes do not change the returned array.
        return _stream.ToArray();
    }

    /// <summary>
    /// Saves the byte-array content to a file and returns the same instance for continued use.
    /// </summary>
    public MutableConstructiveByteArray Save(string path)
    {
        ThrowIfDisposed();

        if (path is null)
        {
            throw new ArgumentNullException(nameof(path));
        }

        using (var output = File.Create(path))
        {
            // The exposed buffer can be larger than the content, so only Length bytes are written;
            // the copy through ToArray is used when the buffer cannot be exposed.
            if (_stream.TryGetBuffer(out var buffer))
            {
                output.Write(buffer.Array!, buffer.Offset, checked((int)_stream.Length));
            }
            else
            {
                output.Write(_stream.ToArray(), 0, checked((int)_stream.Length));
            }
        }

        return this;
    }

    /// <summary>
    /// Clears the current content and returns the same instance for reuse.
    /// </summary>
    public MutableConstructiveByteArray Clear()
    {
        ThrowIfDisposed();

        // The position is set explicitly so the next write starts at offset zero.
        _stream.SetLength(0);
        _stream.Position = 0;
        return this;
    }

    public ImmutableConstructiveByteArray ToImmutableConstructiveByteArray()
    {
        ThrowIfDisposed();
        // Takes a snapshot through ToArray, so later writes here do not reach the immutable copy.
        return ImmutableConstructiveByteArray.FromBytes(ToArray(), Endianness, StringEncoding);
    }

    public MutableConstructiveByteArray WriteBytes(int count)
    {
        ThrowIfDisposed();
        ValidateCount(count);

        if (count == 0)
        {
            return this;
        }

        // Grows the stream by count bytes without writing them, then moves the position to the new
        // end so the next write comes after the gap; for a 10-byte stream and count 4, the length
        // and position both become 14.
        _stream.SetLength(_stream.Length + count);
        _stream.Position = _stream.Length;
        return this;
    }

    public MutableConstructiveByteArray WriteBytes(
        int count,
        Action<MutableConstructiveByteArray> subblock)
    {
        ThrowIfDisposed();
        ValidateCount(count);

        if (subblock is null)
        {
            throw new ArgumentNullException(nameof(subblock));
        }

        // The subblock writes into a separate temporary instance with the same endianness and
        // encoding, so its size can be checked before anything reaches this stream; the temporary
        // is disposed when the method returns.
        using var tempBytes = new MutableConstructiveByteArray(Endianness, StringEncoding);
        subblock(tempBytes);

        // For count 8, a subblock that writes 5 bytes is copied and then padded with 3 more; one
        // that writes 9 throws and leaves this instance unchanged.
        if (tempBytes.Length > count)
        {
            throw new InvalidOperationException(
                $"Subblock wrote {tempBytes.Length} byte(s), but the fixed block size is {count} byte(s).");
        }

        tempBytes.WriteTo(_stream);

        if (tempBytes.Length < count)
        {
            WriteBytes(count - tempBytes.Length);
        }

        return this;
    }

    public MutableConstructiveByteArray WriteBytes(MutableConstructiveByteArray source)
    {
        ThrowIfDisposed();

        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        source.ThrowIfDisposed();
        source.WriteTo(_stream);
        return this;
    }

    public MutableConstructiveByteArray WriteBytes(ImmutableConstructiveByteArray source)
    {
        ThrowIfDisposed();

        if (source is null)
        {
            throw new ArgumentNullException(nameof(source));
        }

        return WriteBytes(source.AsSpan());
    }

    public MutableConstructiveByteArray WriteBytes(ReadOnlySpan<byte> source)
    {
        ThrowIfDisposed();
        _stream.Write(source);
        return this;
    }

    public MutableConstructiveByteArray WriteBytes(byte[] source)
    {
        ThrowIfDisposed();
        _stream.Write(source);
        return this;
    }

    public MutableConstructiveByteArray WriteStringFixedSize(string value)
    {
        ThrowIfDisposed();

        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        // Writes only the encoded bytes, with no length prefix, terminator or padding, so the
        // reader must know the size.
        return WriteBytes(StringEncoding.GetBytes(value));
    }

    public MutableConstructiveByteArray WriteStringFixedSize(string value, int size)
    {
        ThrowIfDisposed();
        ValidateCount(size);

        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        var encodedValue = StringEncoding.GetBytes(value);

        // Throws before writing, so an oversized string leaves the content untouched; in UTF-8,
        // "abc" with size 5 gives 3 bytes plus 2 bytes of padding.
        if (encodedValue.Length > size)
        {
            throw new InvalidOperationException(
                $"String encodes to {encodedValue.Length} byte(s), but the fixed size is {size} byte(s).");
        }

        WriteBytes(encodedValue);

        if (encodedValue.Length < size)
        {
            WriteBytes(size - encodedValue.Length);
        }

        return this;
    }

    public MutableConstructiveByteArray WriteStringZeroTerminated(string value)
    {
        ThrowIfDisposed();

        if (value is null)
        {
            throw new ArgumentNullException(nameof(value));
        }

        WriteBytes(StringEncoding.GetBytes(value));
        // The trailing zero byte marks the end; the encoded text itself is not checked for zero
        // bytes.
        WriteByte(0);
        return this;
    }

    public MutableConstructiveByteArray WriteByte(byte value)
    {
        ThrowIfDisposed();
        _stream.WriteByte(value);
        return this;
    }

    public MutableConstructiveByteArray WriteSByte(sbyte value)
    {
        // Reinterprets the bit pattern, so -1 is written as 255.
        return WriteByte(unchecked((byte)value));
    }

    public MutableConstructiveByteArray WriteBool(bool value)
    {
        return WriteByte(value ? (byte)1 : (byte)0);
    }

    public MutableConstructiveByteArray WriteShort(short value)
    {
        // Each fixed-width writer encodes into a stack buffer in the configured byte order and
        // appends it through the span overload, which performs the disposed check; for 0x1234,
        // little-endian writes 34 12 and big-endian writes 12 34.
        Span<byte> buffer = stackalloc byte[sizeof(short)];

        if (Endianness == ByteArrayEndianness.LittleEndian)
        {
            BinaryPrimitives.WriteInt16LittleEndian(buffer, value);
        }
        else
        {
            BinaryPrimitives.WriteInt16BigEndian(buffer, value);
        }

        return WriteBytes(buffer);
    }

    public MutableConstructiveByteArray WriteUShort(ushort value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(ushort)];

        if (Endianness == ByteArrayEndianness.LittleEndian)
        {
            BinaryPrimitives.WriteUInt16LittleEndian(buffer, value);
        }
        else
        {
            BinaryPrimitives.WriteUInt16BigEndian(buffer, value);
        }

        return WriteBytes(buffer);
    }

    public MutableConstructiveByteArray WriteInt(int value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(int)];

        if (Endianness == ByteArrayEndianness.LittleEndian)
        {
            BinaryPrimitives.WriteInt32LittleEndian(buffer, value);
        }
        else
        {
            BinaryPrimitives.WriteInt32BigEndian(buffer, value);
        }

        return WriteBytes(buffer);
    }

    public MutableConstructiveByteArray WriteUInt(uint value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(uint)];

        if (Endianness == ByteArrayEndianness.LittleEndian)
        {
            BinaryPrimitives.WriteUInt32LittleEndian(buffer, value);
        }
        else
        {
            BinaryPrimitives.WriteUInt32BigEndian(buffer, value);
        }

        return WriteBytes(buffer);
    }

    public MutableConstructiveByteArray WriteLong(long value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(long)];

        if (Endianness == ByteArrayEndianness.LittleEndian)
        {
            BinaryPrimitives.WriteInt64LittleEndian(buffer, value);
        }
        else
        {
            BinaryPrimitives.WriteInt64BigEndian(buffer, value);
        }

        return WriteBytes(buffer);
    }

    public MutableConstructiveByteArray WriteULong(ulong value)
    {
        Span<byte> buffer = stackalloc byte[sizeof(ulong)];

        if (Endianness == ByteArrayEndianness.LittleEndian)
        {
            BinaryPrimitives.WriteUInt64LittleEndian(buffer, value);
        }
        else
        {
            BinaryPrimitives.WriteUInt64BigEndian(buffer, value);
        }

        return WriteBytes(buffer);
    }

    public MutableConstructiveByteArray WriteFloat(float value)
    {
        // Writes the IEEE 754 bit pattern as an int, so the configured byte order applies to
        // floats too.
        return WriteInt(BitConverter.SingleToInt32Bits(value));
    }

    public MutableConstructiveByteArray WriteDouble(double value)
    {
        // Same as WriteFloat, using the 64-bit pattern and WriteLong.
        return WriteLong(BitConverter.DoubleToInt64Bits(value));
    }

    public MutableConstructiveByteArray WriteGuid(Guid value)
    {
        // Uses the layout of Guid.ToByteArray; the Endianness setting is not consulted.
        return WriteBytes(value.ToByteArray());
    }

    public void Dispose()
    {
        // Repeated calls do nothing; after the first, every member that calls ThrowIfDisposed
        // throws ObjectDisposedException.
        if (_disposed)
        {
            return;
        }

        _stream.Dispose();
        _disposed = true;
    }

    private void WriteTo(Stream destination)
    {
        ThrowIfDisposed();

        if (destination is null)
        {
            throw new ArgumentNullException(nameof(destination));
        }

        // Uses the same buffer logic as Save: only the first Length bytes of the underlying buffer
        // are content, so the unused capacity beyond them is not copied.
        if (_stream.TryGetBuffer(out var buffer))
        {
            destination.Write(buffer.Array!, buffer.Offset, checked((int)_stream.Length));
        }
        else
        {
            destination.Write(_stream.ToArray(), 0, checked((int)_stream.Length));
        }
    }

    /// <summary>
    /// Zero is accepted; only negative counts throw.
    /// </summary>
    private static void ValidateCount(int count)
    {
        if (count < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(count), "Count cannot be negative.");
        }
    }

    private void ThrowIfDisposed()
    {
        if (_disposed)
        {
            throw new ObjectDisposedException(nameof(MutableConstructiveByteArray));
        }
    }
}
