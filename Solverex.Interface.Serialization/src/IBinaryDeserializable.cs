namespace Solverex.Interface.Serialization;

/// <summary>Represents objects capable of reconstructing themselves from a byte array.</summary>
public interface IBinaryDeserializable<TSelf> : IBinarySerializable
    where TSelf : IBinaryDeserializable<TSelf>
{
    /// <summary>Initializes an instance from the supplied byte array.</summary>
    static abstract TSelf InitializeFromBytes(byte[] data);
}
