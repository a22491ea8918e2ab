namespace Solverex.Interface.Serialization;

public static partial class SolverexSerializer
{
    /// <summary>Reconstructs an instance of <typeparamref name="T"/> from its textual representation.</summary>
    public static T DeserializeText<T>(string text) where T : ISolverexDeserializable<T> => T.LoadFromText(text);

    /// <summary>Reconstructs an instance of <typeparamref name="T"/> from its binary representation.</summary>
    public static T Deserialize<T>(byte[] data) where T : ISolverexDeserializable<T> => T.InitializeFromBytes(data);
}
