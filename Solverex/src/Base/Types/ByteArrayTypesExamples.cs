/*
 * Shows how the three byte-array types are chained. The reader returns a new, advanced instance
 * from each read. The mutable writer is chained, saved twice and then disposed. The immutable
 * writer must be reassigned after each write to keep what was appended.
 */
namespace Solverex.Base.Types;

internal static class ByteArrayTypesExamples
{
    public static void ReadData()
    {
        var versionNumber = 0U;

        var reader = ImmutableReadonlyByteArray
            .FromFile("MyData.bin")
            .ReadString(out var magicId)
            .ReadBytes(32, out var headerBlock, header =>
            {
                header.ReadUInt(out versionNumber);
            })
            .ReadBytes(32, out var payloadBlock)
            .ReadInt(out var entryCount);

        for (var i = 0; i < entryCount; i++)
        {
            // Reassigning moves the reader past one 128-byte entry per pass; without it every pass
            // would read the same bytes again.
            reader = reader.ReadBytes(128, out var entryBlock);
        }
    }

    public static void WriteMutable()
    {
        var versionNumber = 1;
        var entryCount = 15;

        var writer = new MutableConstructiveByteArray()
            .WriteStringFixedSize("CBA1")
            .WriteBytes(32, con =>
            {
                con.WriteUInt((uint)versionNumber);
            })
            .WriteBytes(32)
            .WriteInt(entryCount);

        for (var i = 0; i < entryCount; i++)
            writer = writer.WriteBytes(128);

        writer.Save("Copy1.bin");
        writer.Save("Copy2.bin");
        writer.Dispose();
    }

    public static void WriteImmutable()
    {
        var versionNumber = 1;
        var entryCount = 15;

        var writer = new ImmutableConstructiveByteArray()
            .WriteStringFixedSize("CBA1")
            .WriteBytes(32, con =>
            {
                return con.WriteUInt((uint)versionNumber);
            })
            .WriteBytes(32)
            .WriteInt(entryCount);

        for (var i = 0; i < entryCount; i++)
            writer = writer.WriteBytes(128);

        writer.Save("Copy1.bin");
        writer.Save("Copy2.bin");
    }
}
