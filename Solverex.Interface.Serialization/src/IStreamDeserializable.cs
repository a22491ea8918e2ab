using System.IO;

namespace Solverex.Interface.Serialization;

/// <summary>Represents objects capable of reconstructing themselves from binary stream data.</summary>
public interface IStreamDeserializable<TSelf> : IStreamSerializable
    where TSelf : IStreamDeserializable<TSelf>
{
    /// <summary>Reads binary data from a BinaryReader and returns an instance of the implementing type.</summary>
    /// <remarks>Returns the actual length of bytes read.</remarks>
    static abstract long ReadFromStream(BinaryReader reader, out TSelf value);
}
