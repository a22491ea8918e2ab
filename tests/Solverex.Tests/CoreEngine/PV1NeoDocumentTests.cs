/*
 * Tests the binary Neo document format. A sample document is written into a compressed memory
 * stream and read back field by field. The sample holds document information, an editor attribute,
 * a package record, an archetype, and one graph with two nodes joined by a connection. Sample
 * takes the version string to write, so each test chooses its header. Other tests check two
 * refusals: an older format when opening, and headers naming an unknown or malformed version on
 * plain deserialization.
 */
using DiOS.Contracts.DiDS.Structures;
using Solverex.Abstraction;
using Solverex.CoreEngine.Document.Neo;
using Solverex.CoreEngine.Runtime;
using Solverex.Interface.Serialization;
using Solverex.Multimedia.Types;

namespace Solverex.Tests.CoreEngine;

public class PV1NeoDocumentTests
{
    /// <summary>
    /// Each node carries one member, "Value", typed System.Double and stored as the raw bytes of
    /// 1.5, so BitConverter can decode it after the round trip.
    /// </summary>
    private static PV1NeoDocument.NodeData Node(int id, string type) => new()
    {
        Id = id,
        Prototype = "Add",
        ParcelNExTNodeImplementationType = type,
        NodeMembers = [("Value", "System.Double", BitConverter.GetBytes(1.5))],
        CustomData = new Dictionary<string, ISolverexSerializable>(),
    };

    private static PV1NeoDocument Sample(string version)
    {
        var first = Node(1, "Math.Add");
        // Custom data holds a serializable curve, which must read back as the same type with its
        // point's Y of 0.75.
        first.CustomData["curve"] = new LevelAdjustmentCurve(new LevelAdjustmentPoint(0.25, 0.75));
        var document = new PV1NeoDocument();
        document.FormatInformation.FileFormatFullVersionID = version;
        document.DocumentInformation.Title = "Sample";
        document.DocumentInformation.TypeName = "Sample";
        document.DocumentInformation.EditorAttributes["Zoom"] = new DiDSJSONEditorValue { Number = 2, Numbers = [1, 2] };
        document.PackageReferences.PackageRecords.Add(new PackageRecord(PackageType.Plugin, "Nodes", "1.0", PackageSourceKind.NuGetOrg, null, ResolvedVersion: "1.0.1"));
        document.Archetypes.Add(new DiDSJSONNodeArchetype { Id = 4, SymbolIdentifier = "Math.Add", Inputs = [new DiDSJSONArchetypePin { Name = "A", TypeName = "double" }] });
        document.Graphs.Add(new PV1NeoDocument.GraphData
        {
            GraphInformation = { Id = 3, GraphName = "Main" },
            Nodes = [first, Node(2, "Module.X" + PV1NeoDocument.NodeData.DataMemberSuffix)],
            Connections = [new PV1NeoDocument.ConnectionData { SourceNodeId = 1, SourcePin = 0, DestinationNodeId = 2, DestinationPin = 1 }],
        });
        return document;
    }

    private static MemoryStream Write(PV1NeoDocument document)
    {
        var stream = new MemoryStream();
        PV1NeoDocument.Serialize(stream, document);
        // The stream is rewound so the caller can read it from the start.
        stream.Position = 0;
        return stream;
    }

    [Fact]
    public void DocumentReadsBackThroughTheCompressedStream()
    {
        var read = PV1NeoDocument.Deserialize(Write(Sample(PV1NeoDocument.CurrentNeoDOMFileFormatVersionID)));

        Assert.Equal("Sample", read.DocumentInformation.Title);
        // Sample never sets TypeKind or GraphMode, so these checks fix Procedure as the value the
        // reader yields for them.
        Assert.Equal(DocumentTypeKind.Procedure, read.DocumentInformation.TypeKind);
        Assert.Equal(new double[] { 1, 2 }, read.DocumentInformation.EditorAttributes["Zoom"].Numbers);
        Assert.Equal("1.0.1", read.PackageReferences.PackageRecords.Single().ResolvedVersion);
        Assert.Equal("A", read.Archetypes.Single().Inputs.Single().Name);
        var graph = read.Graphs.Single();
        Assert.Equal(("Main", GraphKind.Procedure), (graph.GraphInformation.GraphName, graph.GraphInformation.GraphMode));
        Assert.Equal(1.5, BitConverter.ToDouble(graph.Nodes![0].NodeMembers[0].Item3));
        var curve = Assert.IsType<LevelAdjustmentCurve>(graph.Nodes[0].CustomData["curve"]);
        Assert.Equal(0.75, curve.InteriorPoints.Single().Y);
        Assert.True(graph.Nodes[1].IsModuleDataMember);
        Assert.False(graph.Nodes[0].IsModuleMember);
        Assert.Equal((1, 2), (graph.Connections![0].SourceNodeId, graph.Connections[0].DestinationNodeId));
        // NextNodeId is never set in Sample, yet reads back as 3, one more than the highest node
        // id, 2.
        Assert.Equal(3, read.DocumentInformation.NextNodeId);
    }

    [Fact]
    public void OpeningRefusesAnOlderFormat()
    {
        // The v1.6 version string is written into the header; DeserializeForOpening must refuse it
        // with a message naming v1.6.
        var older = Write(Sample(PV1NeoDocument.SolverexNeoDOMBinaryFileFormatV1_6VersionString));
        var refusal = Assert.Throws<InvalidOperationException>(() => PV1NeoDocument.DeserializeForOpening(older));
        Assert.Contains("v1.6", refusal.Message);
    }

    [Theory]
    [InlineData("Solverex Neo DOM (Binary) v9.9", "newer Solverex")]
    [InlineData("Not a version", "File corrupted")]
    public void HeadersOfNoKnownFormatAreRefused(string version, string message)
    {
        var stream = new MemoryStream();
        // The header is written by hand: the format name, the version under test, then four more
        // string fields. The writer is disposed before the stream is rewound and read.
        using (var writer = new Solverex.Compression.SimpleCompressedStream(stream))
        {
            foreach (var field in new[] { "Solverex Neo Document Serialization Format", version, "", "id", "v", "r" })
            {
                writer.Writer.Write(field);
            }
        }
        stream.Position = 0;
        // A version that parses but is higher is refused as needing a newer Solverex; text that is
        // no version at all is refused as corrupted.
        Assert.Contains(message, Assert.Throws<InvalidOperationException>(() => PV1NeoDocument.Deserialize(stream)).Message);
    }
}
