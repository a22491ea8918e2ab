namespace Solverex.Interface.Serialization;

/// <summary>Exposes serialization of an object into a byte array.</summary>
public interface IBinarySerializable
{
    /// <summary>Serializes the current instance into a byte array.</summary>
    byte[] SerializeIntoBytes();
}
