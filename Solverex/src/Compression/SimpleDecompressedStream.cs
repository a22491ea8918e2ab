using System.IO.Compression;

namespace Solverex.Compression;

/// <summary>
/// Reads back, through <see cref="Reader"/>, what <see cref="SimpleCompressedStream"/> wrote.
/// The given stream stays open and belongs to the caller.
/// </summary>
public sealed class SimpleDecompressedStream
{
    public BinaryReader Reader { get; }

    public SimpleDecompressedStream(Stream source)
    {
        Reader = new BinaryReader(new DeflateStream(source, CompressionMode.Decompress, leaveOpen: true));
    }
}
