namespace Solverex.Interface.Serialization;

/// <summary>Exposes serialization of an object into a string.</summary>
public interface ITextSerializable
{
    /// <summary>Serializes the current instance into a string.</summary>
    string SaveAsText();
}
