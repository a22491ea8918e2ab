using System;
using System.Text.Json;
using System.Text.Json.Serialization;
using Solverex.Abstraction;

namespace DiOS.Contracts.DiDS.Abstraction
{
    #region public sealed class GraphKindJsonConverter

    /// <summary>
    /// Reads a graph kind from a name or an integer and writes it by name. Names are matched
    /// without regard to case; <c>Struct</c> is read as <c>GraphKind.Struct</c>.
    /// </summary>
    public sealed class GraphKindJsonConverter : JsonConverter<GraphKind>
    {
        public override GraphKind Read(
            ref Utf8JsonReader reader,
            System.Type typeToConvert,
            JsonSerializerOptions options)
        {
            // Integers are cast without range checks, so an undefined number becomes a GraphKind
            // value outside the declared set.
            if (reader.TokenType == JsonTokenType.Number)
                return (GraphKind)reader.GetInt32();

            string value = reader.GetString()
                ?? throw new JsonException("A graph kind must be a name or a number.");

            if (string.Equals(value, "Struct", StringComparison.OrdinalIgnoreCase))
                return GraphKind.Struct;

            // Enum.Parse throws on unknown names; it also accepts numeric strings such as "3".
            return Enum.Parse<GraphKind>(value, ignoreCase: true);
        }

        public override void Write(
            Utf8JsonWriter writer,
            GraphKind value,
            JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
    }

    #endregion
}
