/*
 * SectionedBinaryWriter groups written values into a tree of named sections. SectionedBinaryReader
 * reads back a header describing that tree and moves to any section's data by path. Within a
 * section, each Write becomes a fragment recording its type and size, and a section may hold
 * fragments or child sections but not both. WriteSample builds the shared fixture, and further
 * tests cover truncation, writer misuse, a malformed hand-written header and the type identifiers
 * stored in the header.
 */
using System.Text;
using Solverex.Serialization;

namespace Solverex.Tests.Serialization;

public class SectionedBinaryTests
{
    // Root { Header { int, string }, Body { Rows { double, long } }, Tail { bool } }
    static byte[] WriteSample()
    {
        var output = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed. Tail and Root are
        // still open at disposal, and the read test shows the result is still complete.
        using (var writer = new SectionedBinaryWriter(output, Encoding.UTF8, leaveOpen: true))
        {
            writer.CreateSection("Root");
            writer.CreateSection("Header");
            writer.Write(7);
            writer.Write("héllo");
            writer.PopSection();
            writer.CreateSection("Body");
            writer.CreateSection("Rows");
            // The current path joins section names from the root with '/'.
            Assert.Equal("Root/Body/Rows", writer.CurrentSectionPath);
            writer.Write(1.5);
            writer.Write(-2L);
            writer.PopSection();
            writer.PopSection();
            writer.CreateSection("Tail");
            writer.Write(true);
        }
        return output.ToArray();
    }

    [Fact]
    public void SectionedFileReadsBackBySectionPath()
    {
        using var reader = new SectionedBinaryReader(new MemoryStream(WriteSample()), Encoding.UTF8);
        reader.Validate();

        // Paths may leave out the root name. TryEnter positions the reader at the section's data
        // and returns its node.
        Assert.True(reader.TryEnter("Body/Rows", out var rows));
        Assert.Equal(1.5, reader.Reader.ReadDouble());
        Assert.Equal(-2L, reader.Reader.ReadInt64());
        Assert.Equal(["Double", "Int64"], rows!.Fragments.Select(f => f.ShortTypeName));

        // A leading root name and extra slashes are accepted as well.
        Assert.True(reader.TryEnter("/Root/Header/", out var header));
        Assert.Equal(7, reader.Reader.ReadInt32());
        // SkipPast on Header lands exactly at Body's data, so section data is laid out back to
        // back in write order.
        reader.SkipPast(header!);
        Assert.Equal(reader.Locate("Body")!.DataOffset, reader.Position);

        reader.Seek(reader.Locate("Tail")!);
        Assert.True(reader.Reader.ReadBoolean());
        // After Tail's one byte the reader sits at the end of the data region, so Tail is stored
        // last.
        Assert.Equal(reader.DataLength, reader.Position - reader.DataOrigin);
        Assert.False(reader.TryEnter("Body/Missing", out _));
        // The five sections are Root, Header, Body, Rows and Tail.
        Assert.Equal(5, reader.Sections().Count());
        Assert.Contains("    Fragment: Double (8 bytes)", reader.GenerateFileFormatDocumentation());
    }

    [Fact]
    public void TruncatedFileIsReported()
    {
        var bytes = WriteSample();
        // Cutting the last two bytes leaves a header that promises more data than the stream
        // holds. Validation and skipping past Tail both report this as InvalidDataException.
        using var reader = new SectionedBinaryReader(new MemoryStream(bytes[..^2]), Encoding.UTF8);

        Assert.False(reader.TryValidate(out _));
        Assert.Throws<InvalidDataException>(reader.Validate);
        Assert.Throws<InvalidDataException>(() => reader.SkipPast(reader.Locate("Tail")!));
    }

    [Fact]
    public void WriterKeepsEachSectionToFragmentsOrChildren()
    {
        using var writer = new SectionedBinaryWriter(new MemoryStream(), Encoding.UTF8);

        // A write needs an open section.
        Assert.Throws<InvalidOperationException>(() => writer.Write(1));
        writer.CreateSection("Root");
        // The root section cannot be popped.
        Assert.Throws<InvalidOperationException>(writer.PopSection);
        writer.CreateSection("A");
        writer.Write(1);
        // A now holds a fragment, so it cannot also take a child. After the pop, Root holds child
        // A, so it cannot take a fragment.
        Assert.Throws<InvalidOperationException>(() => writer.CreateSection("A1"));
        writer.PopSection();
        Assert.Throws<InvalidOperationException>(() => writer.Write(2));
        // The writer can describe its layout so far, with a child section indented two spaces and
        // its fragments four.
        Assert.Contains("  Section: A", writer.GenerateFileFormatDocumentation());
        Assert.Contains("    Fragment: Int32 (4 bytes)", writer.GenerateFileFormatDocumentation());
        // The writer refuses Seek.
        Assert.Throws<NotSupportedException>(() => writer.Seek(0, SeekOrigin.Begin));
    }

    [Fact]
    public void HeaderWithFragmentsAndChildrenInOneSectionIsRefused()
    {
        var header = new MemoryStream();
        using (var w = new BinaryWriter(header, Encoding.UTF8, leaveOpen: true))
        {
            w.Write(true);
            w.Write("Root");
            w.Write(1); w.Write("int"); w.Write(4);
            w.Write(1); w.Write("Child"); w.Write(0); w.Write(0);
        }
        header.Position = 0;

        Assert.Throws<InvalidDataException>(() => new SectionedBinaryReader(header, Encoding.UTF8));
    }

    /// <summary>
    /// Primitive types use their C# keywords, DateTime a lowercase name, and other types their full
    /// name. Each identifier maps back to the same Type.
    /// </summary>
    [Theory]
    [InlineData(typeof(int), "int")]
    [InlineData(typeof(DateTime), "datetime")]
    [InlineData(typeof(SectionNode), "Solverex.Serialization.SectionNode")]
    public void TypeIdentifiersMapBothWays(Type type, string id)
    {
        Assert.Equal(id, TypeSerializationHelperStatic.GetTypeIdentifier(type));
        Assert.Equal(type, TypeSerializationHelperStatic.GetTypeFromIdentifier(id));
    }

    [Fact]
    public void TypeIdentifiersResolveArraysAndQualifiedNamesAndMissUnknownNames()
    {
        // Array identifiers add [] per level, so int[][] resolves to a jagged array.
        Assert.Equal(typeof(int[][]), TypeSerializationHelperStatic.GetTypeFromIdentifier("int[][]"));
        // Generic types round-trip through whatever identifier GetTypeIdentifier produces.
        var listId = TypeSerializationHelperStatic.GetTypeIdentifier(typeof(List<string>));
        Assert.Equal(typeof(List<string>), TypeSerializationHelperStatic.GetTypeFromIdentifier(listId));
        // Unknown names and blank text resolve to null rather than throwing.
        Assert.Null(TypeSerializationHelperStatic.GetTypeFromIdentifier("No.Such.Type"));
        Assert.Null(TypeSerializationHelperStatic.GetTypeFromIdentifier(" "));
    }

    [Fact]
    public void RenamedTypeIdentifierResolvesToTheCurrentType()
    {
        var current = typeof(Solverex.CoreEngine.Types.BasicApplication);

        // The identifier ProceduralContextBaseTypeApplication resolves to BasicApplication, so
        // data stored under that name still loads.
        Assert.Equal(current, TypeSerializationHelperStatic.GetTypeFromIdentifier("Solverex.CoreEngine.Types.ProceduralContextBaseTypeApplication"));
    }
}
