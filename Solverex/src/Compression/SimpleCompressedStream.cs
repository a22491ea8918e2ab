using System.IO.Compression;

namespace Solverex.Compression;

/// <summary>
/// Deflate-compresses what is written through <see cref="Writer"/> into the given stream.
/// Disposing flushes the compressed data; the given stream stays open and belongs to the caller.
/// </summary>
public sealed class SimpleCompressedStream : IDisposable
{
    private readonly DeflateStream _Compressor;

    public BinaryWriter Writer { get; }

    public SimpleCompressedStream(Stream destination)
    {
        _Compressor = new DeflateStream(destination, CompressionLevel.Optimal, leaveOpen: true);
        Writer = new BinaryWriter(_Compressor);
    }

    public void Dispose()
    {
        Writer.Dispose();
        _Compressor.Dispose();
    }
}
