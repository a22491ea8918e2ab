using System.IO;
using System.Text;

namespace Solverex.Interface.Serialization;

/// <summary>Combines every deserialization form with <see cref="ISolverexSerializable"/>.</summary>
public interface ISolverexDeserializable<TSelf> : ISolverexSerializable, ITextDeserializable<TSelf>, IStreamDeserializable<TSelf>, IBinaryDeserializable<TSelf>
    where TSelf : ISolverexDeserializable<TSelf>
{
    /// <summary>Provides the default binary deserialization by reading the <see cref="IStreamSerializable"/> payload.</summary>
    static TSelf IBinaryDeserializable<TSelf>.InitializeFromBytes(byte[] data)
    {
        using MemoryStream stream = new(data, writable: false);
        using BinaryReader reader = new(stream, Encoding.UTF8);
        TSelf.ReadFromStream(reader, out TSelf value);
        return value;
    }
}
