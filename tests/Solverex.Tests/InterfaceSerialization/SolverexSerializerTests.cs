/*
 * SolverexSerializer is checked here to rebuild a value from only its runtime Type, from bytes and
 * from text, and to refuse types that lack the static load methods. The nested Note record
 * supplies both forms. Its text is Count, a bar, then Text, and its binary form is the string
 * followed by the Int32. The failure tests expect an exception thrown inside Note's own load
 * methods to reach the caller as its own type.
 */
using System.Reflection;
using Solverex.Interface.Serialization;

namespace Solverex.Tests.InterfaceSerialization;

public class SolverexSerializerTests
{
    sealed record Note(string Text, int Count) : ISolverexDeserializable<Note>
    {
        public string SaveAsText() => $"{Count}|{Text}";

        public static Note LoadFromText(string text)
        {
            // Splitting at the first bar keeps any bars inside Text, so "3|a|b" gives Count 3 and
            // Text "a|b".
            var bar = text.IndexOf('|');
            return new Note(text[(bar + 1)..], int.Parse(text[..bar]));
        }

        public long WriteToStream(BinaryWriter writer)
        {
            // ReadFromStream must read the string and then the Int32, the same order as written
            // here.
            writer.Write(Text);
            writer.Write(Count);
            return 0;
        }

        public static long ReadFromStream(BinaryReader reader, out Note value)
        {
            value = new Note(reader.ReadString(), reader.ReadInt32());
            return 0;
        }
    }

    // Serializable, but it cannot deserialize itself.
    sealed class WriteOnly : ISolverexSerializable
    {
        public string SaveAsText() => "";
        public long WriteToStream(BinaryWriter writer) => 0;
    }

    [Fact]
    public void DeserializeByTypeRebuildsFromBytesAndFromText()
    {
        var note = new Note("a|b", 3);

        var bytes = ((IBinarySerializable)note).SerializeIntoBytes();

        Assert.Equal(note, SolverexSerializer.DeserializeGeneric(typeof(Note), bytes));
        Assert.Equal(note, SolverexSerializer.DeserializeTextGeneric(typeof(Note), note.SaveAsText()));
        // The JSON form is the text form "3|a|b" written as a JSON string.
        Assert.Equal("\"3|a|b\"", ((IJsonSerializable)note).SaveAsJson());
    }

    [Theory]
    [InlineData(typeof(string))]
    [InlineData(typeof(WriteOnly))]
    public void DeserializeByTypeRefusesTypesThatCannotDeserialize(Type type)
    {
        // Neither string nor WriteOnly implements the deserialize interface, so both the byte and
        // the text entry points must refuse them with ArgumentException.
        Assert.Throws<ArgumentException>(() => SolverexSerializer.DeserializeGeneric(type, [0]));
        Assert.Throws<ArgumentException>(() => SolverexSerializer.DeserializeTextGeneric(type, "1|x"));
    }

    [Fact]
    public void DeserializeByTypeRethrowsTheTypesOwnFailureUnwrapped()
    {
        // int.Parse("x") throws FormatException inside LoadFromText, and the serializer must pass
        // on that exception itself rather than a wrapper around it.
        Assert.Throws<FormatException>(() => SolverexSerializer.DeserializeTextGeneric(typeof(Note), "x|y"));
        // Empty input makes BinaryReader.ReadString reach the end of the stream, which raises
        // EndOfStreamException.
        Assert.Throws<EndOfStreamException>(() => SolverexSerializer.DeserializeGeneric(typeof(Note), []));
        // A null text must fail as ArgumentNullException naming the text parameter.
        Assert.Throws<ArgumentNullException>("text", () => SolverexSerializer.DeserializeTextGeneric(typeof(Note), null!));
    }
}
