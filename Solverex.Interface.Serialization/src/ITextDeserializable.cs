namespace Solverex.Interface.Serialization;

/// <summary>Represents objects capable of reconstructing themselves from a serialized form.</summary>
public interface ITextDeserializable<TSelf> : ITextSerializable
    where TSelf : ITextDeserializable<TSelf>
{
    /// <summary>Initializes an instance from its serialized form.</summary>
    static abstract TSelf LoadFromText(string text);
}
