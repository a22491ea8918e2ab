using System.IO;
using System.Text;

namespace Solverex.Interface.Serialization;

/// <summary>Combines binary, stream-based, text, and JSON serialization into a single interface.</summary>
public interface ISolverexSerializable : IBinarySerializable, IStreamSerializable, ITextSerializable, IJsonSerializable
{
    /// <summary>Provides the default binary serialization by reusing <see cref="IStreamSerializable"/> payloads.</summary>
    byte[] IBinarySerializable.SerializeIntoBytes()
    {
        using MemoryStream stream = new();
        using BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true);
        // The byte count WriteToStream returns is discarded; the array length comes from the
        // stream instead.
        WriteToStream(writer);
        writer.Flush();

        // ToArray copies only the written bytes, not the buffer's spare capacity.
        return stream.ToArray();
    }
}
