using System.Text.Json;

namespace Solverex.Interface.Serialization;

/// <summary>Extends <see cref="ITextSerializable"/> with a JSON-encoded serialization form.</summary>
public interface IJsonSerializable : ITextSerializable
{
    /// <summary>Serializes the instance to a JSON string.</summary>
    string SaveAsJson() => JsonSerializer.Serialize(SaveAsText());

    /// <summary>Indicates whether the JSON form wraps the plain text serialization.</summary>
    bool IsJsonTextFallback => true;
}
