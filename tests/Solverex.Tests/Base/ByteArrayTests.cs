/*
 * Round-trips typed values through the byte-array builders and the reader. A mutable and an
 * immutable builder must produce identical bytes from the same write chain in either byte order.
 * The mutable one is saved to a temp file, which the reader then parses field by field. The other
 * tests check that an immutable builder returns new instances and leaves earlier ones unchanged,
 * that oversized writes throw without changing the content, and that reads past the end or of
 * strings with no terminator throw.
 */
using System.Text;
using Solverex.Base.Types;

namespace Solverex.Tests.Base;

public class ByteArrayTests
{
    /// <summary>
    /// A fixed Guid lets the written value and the value read back be compared exactly.
    /// </summary>
    static readonly Guid Id = Guid.Parse("00112233-4455-6677-8899-aabbccddeeff");

    [Theory]
    [InlineData(ByteArrayEndianness.LittleEndian, new byte[] { 1, 0, 0, 0 })]
    [InlineData(ByteArrayEndianness.BigEndian, new byte[] { 0, 0, 0, 1 })]
    public void BuiltBytesReadBackInTheSameByteOrder(ByteArrayEndianness order, byte[] intOne)
    {
        using var builder = new MutableConstructiveByteArray(order)
            .WriteInt(1).WriteByte(200).WriteSByte(-2).WriteBool(true).WriteShort(-300).WriteUShort(60000)
            .WriteUInt(4000000000).WriteLong(-5L << 40).WriteULong(ulong.MaxValue - 1).WriteFloat(1.25f).WriteDouble(-2.5)
            .WriteGuid(Id).WriteStringZeroTerminated("héllo").WriteStringFixedSize("ab", 5);
        var path = Path.GetTempFileName();
        builder.Save(path);
        var immutable = new ImmutableConstructiveByteArray(order)
            .WriteInt(1).WriteByte(200).WriteSByte(-2).WriteBool(true).WriteShort(-300).WriteUShort(60000)
            .WriteUInt(4000000000).WriteLong(-5L << 40).WriteULong(ulong.MaxValue - 1).WriteFloat(1.25f).WriteDouble(-2.5)
            .WriteGuid(Id).WriteStringZeroTerminated("héllo").WriteStringFixedSize("ab", 5);
        Assert.Equal(builder.ToArray(), immutable.ToArray());

        var reader = ImmutableReadonlyByteArray.FromFile(path, order);
        File.Delete(path);
        // The first four raw bytes show the byte order: the int 1 is 1,0,0,0 little-endian and
        // 0,0,0,1 big-endian, as the inline data gives.
        Assert.Equal(intOne, reader.ReadBytes(4).ToArray());
        // Each Read returns a new reader placed after the value, so the chain is reassigned.
        // ReadBytes above did not move this reader, which is why ReadInt still starts at offset
        // zero and yields 1.
        reader = reader.ReadInt(out var i).ReadByte(out var b).ReadSByte(out var sb).ReadBool(out var flag)
            .ReadShort(out var s).ReadUShort(out var us).ReadUInt(out var ui).ReadLong(out var l).ReadULong(out var ul)
            .ReadFloat(out var f).ReadDouble(out var d).ReadGuid(out var g).ReadString(out var text).ReadString(5, out var fixedText);

        Assert.Equal((1, 200, -2, true, -300, 60000), (i, (int)b, (int)sb, flag, (int)s, (int)us));
        Assert.Equal((4000000000u, -5L << 40, ulong.MaxValue - 1, 1.25f, -2.5, Id), (ui, l, ul, f, d, g));
        // The fixed-size string keeps its zero padding: "ab" written into 5 bytes reads back as
        // "ab" plus three NULs. The zero-terminated string comes back without its terminator.
        Assert.Equal(("héllo", "ab\0\0\0"), (text, fixedText));
        // IsEmpty after the last read proves the write chain and the read chain cover exactly the
        // same bytes.
        Assert.True(reader.IsEmpty);
    }

    [Fact]
    public void ImmutableBuilderNeverChangesEarlierInstances()
    {
        // A short in the default order is stored low byte first, so 0x0102 becomes 2,1.
        var start = ImmutableConstructiveByteArray.Empty.WriteShort(0x0102);
        var left = start.WriteByte(3);
        // WriteBytes(4, ...) reserves a 4-byte block that holds 9 and then zero padding. Switching
        // to big-endian affects only later writes, so the final 0x0102 comes out as 1,2 after the
        // little-endian 2,1 at the start.
        var right = start.WriteBytes(4, block => block.WriteByte(9)).WithEndianness(ByteArrayEndianness.BigEndian).WriteShort(0x0102);

        Assert.Equal([2, 1], start.ToArray());
        Assert.Equal([2, 1, 3], left.ToArray());
        Assert.Equal([2, 1, 9, 0, 0, 0, 1, 2], right.ToArray());
        Assert.True(ImmutableConstructiveByteArray.Empty.IsEmpty);
    }

    [Fact]
    public void OversizedBlocksAndStringsAreRefusedWithoutWriting()
    {
        using var builder = new MutableConstructiveByteArray().WriteByte(1);

        // The callback writes a 4-byte int into a 2-byte block, and "abc" needs 3 bytes but gets
        // 2. Each attempt throws, and the check below shows the builder still holds only the byte
        // 1.
        Assert.Throws<InvalidOperationException>(() => builder.WriteBytes(2, block => block.WriteInt(1)));
        Assert.Throws<InvalidOperationException>(() => builder.WriteStringFixedSize("abc", 2));
        Assert.Throws<InvalidOperationException>(() => ImmutableConstructiveByteArray.Empty.WriteBytes(2, block => block.WriteInt(1)));
        Assert.Throws<InvalidOperationException>(() => ImmutableConstructiveByteArray.Empty.WriteStringFixedSize("abc", 2));
        Assert.Throws<ArgumentOutOfRangeException>(() => builder.WriteBytes(-1));
        Assert.Equal([1], builder.ToArray());

        builder.Dispose();
        // Once disposed, the mutable builder refuses any further write.
        Assert.Throws<ObjectDisposedException>(() => builder.WriteByte(2));
    }

    [Fact]
    public void ReaderRefusesReadsPastItsEndAndUnterminatedStrings()
    {
        // The source is the three bytes of "abc" with no zero terminator, so ReadString has
        // nothing to stop at.
        var reader = ImmutableReadonlyByteArray.FromArray(Encoding.UTF8.GetBytes("abc"));

        Assert.Throws<EndOfStreamException>(() => reader.ReadInt());
        // Slice(1) leaves the two bytes "bc". A short at offset 1 would need bytes 1 and 2 of that
        // view, which runs one byte past the end.
        Assert.Throws<EndOfStreamException>(() => reader.Slice(1).ReadShortWithOffset(1));
        Assert.Throws<InvalidOperationException>(() => reader.ReadString());
        Assert.Throws<ArgumentOutOfRangeException>(() => reader.ReadByteWithOffset(-1));
        // Skip(1) followed by a 2-byte fixed-size read gives "bc". The equality below holds
        // against a fresh array with the same bytes, so slices compare by content.
        Assert.Equal("bc", reader.Skip(1).ReadString(2));
        Assert.Equal(reader.Slice(1, 2), ImmutableReadonlyByteArray.FromArray([(byte)'b', (byte)'c']));
    }
}
