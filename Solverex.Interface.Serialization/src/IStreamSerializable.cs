using System.IO;

namespace Solverex.Interface.Serialization;

/// <summary>Exposes serialization of an object into a stream using the <see cref="BinaryWriter"/> format.</summary>
public interface IStreamSerializable
{
    /// <summary>Serializes the current instance into a stream via a BinaryWriter.</summary>
    /// <remarks>Returns the actual length of bytes written.</remarks>
    long WriteToStream(BinaryWriter writer);
}
