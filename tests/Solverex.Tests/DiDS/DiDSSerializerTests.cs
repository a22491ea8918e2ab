/*
 * Tests the DiDS JSON serializer with a plugin node type. GainNode is registered through its
 * NodeDiscriminator, and its assembly is passed to Save and Load. The round trip checks that a
 * reader without the plugin keeps the node as a placeholder and saves it back intact. Separate
 * tests cover the header probe, the version gate, and id assignment.
 */
using System.Reflection;
using System.Text.Json.Nodes;
using DiOS.Contracts.DiDS;
using DiOS.Contracts.DiDS.Abstraction;
using DiOS.Contracts.DiDS.Polymorphism;
using DiOS.Contracts.DiDS.Serialization;
using DiOS.Contracts.DiDS.Structures;

namespace Solverex.Tests.DiDS;

/// <summary>
/// This string is what the file records as the node's type, and what the placeholder reports as
/// OriginalImplementationType.
/// </summary>
[NodeDiscriminator("Test.Plugin.GainNode")]
public sealed class GainNode : DiDSJSONNodeData
{
    public double Gain { get; set; }
}

public class DiDSSerializerTests
{
    private static readonly Assembly[] Plugins = [typeof(GainNode).Assembly];

    [Fact]
    public void UnknownPluginNodeSurvivesLoadAndSave()
    {
        // A nested numeric attribute shows that data inside the plugin node survives a pass
        // through the placeholder.
        var gain = new GainNode { Gain = 2.5, Attributes = new() { ["k"] = new DiDSJSONNumericalData { Value = 7 } } };
        var graph = new DiDSJSONGraphData
        {
            Nodes = [new DiDSJSONBaseNode { CustomTypeName = "Add" }, gain],
            Connections = [new DiDSJSONConnectionData { SourceNodeId = 0, DestinationNodeId = 1 }],
        };
        var document = DiDSJSONDocumentHelpers.CreateDocument("Editor", "1.0", [graph]);
        document.EnsureIdentity();
        // One temp file serves both saves and is deleted at the end.
        string path = Path.GetTempFileName();
        document.Save(path, Plugins);

        // A reader without the plugin keeps the node as a placeholder and writes it back whole.
        var withoutPlugin = DiDSSerializer.Load(path, []);
        var placeholder = Assert.IsType<DiDSJSONUnreadableNode>(withoutPlugin.Graphs[0].Nodes![1]);
        Assert.Equal("Test.Plugin.GainNode", placeholder.OriginalImplementationType);
        // The connection written with source 0 reads back with source 1, after EnsureIdentity and
        // the save.
        Assert.Equal(1, withoutPlugin.Graphs[0].Connections![0].SourceNodeId);
        withoutPlugin.Save(path, []);

        var reloaded = DiDSSerializer.Load(path, Plugins);
        var node = Assert.IsType<GainNode>(reloaded.Graphs[0].Nodes![1]);
        Assert.Equal(2.5, node.Gain);
        Assert.Equal(7, Assert.IsType<DiDSJSONNumericalData>(node.Attributes!["k"]).Value);
        Assert.Equal("Add", Assert.IsType<DiDSJSONBaseNode>(reloaded.Graphs[0].Nodes![0]).CustomTypeName);
        // With two nodes saved, the reloaded document's NextNodeId is 3.
        Assert.Equal(3, reloaded.DocumentInformation.NextNodeId);
        Assert.True(DiDSSerializer.FileDeclaresDiDSDocument(path));
        File.Delete(path);
    }

    [Theory]
    [InlineData("{\"FileVersion\": \"v0.9\", \"FileVersionName\": \"\"}", true)]
    [InlineData("{\"EditorName\": \"x\", \"FileVersionName\": \"n\", \"FileVersion\": \"v0.1\"}", true)]
    [InlineData("{\"FileVersion\": \"\", \"FileVersionName\": \"n\"}", false)]
    [InlineData("{\"Nested\": {\"FileVersion\": \"v0.9\", \"FileVersionName\": \"n\"}}", false)]
    [InlineData("not json", false)]
    public void HeaderProbeNeedsBothTopLevelVersionFields(string text, bool declares)
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, text);
        // The probe reads top-level fields only. Both FileVersion and FileVersionName must be
        // present, and an empty FileVersionName passes while an empty FileVersion fails. Fields
        // nested in another object do not count, and non-JSON text gives false instead of
        // throwing.
        Assert.Equal(declares, DiDSSerializer.FileDeclaresDiDSDocument(path));
        File.Delete(path);
    }

    [Theory]
    [InlineData("v0.8", "older build")]
    [InlineData("v1.0", "newer Solverex")]
    public void OnlyTheCurrentVersionIsAccepted(string version, string message)
    {
        // "v0.9" passes without error; "v0.8" is refused as an older build and "v1.0" as needing a
        // newer Solverex. CreateDocument also rejects "v1.0" as its format version.
        DiDSVersioningService.RefuseOlderVersion("v0.9");
        var refusal = Assert.Throws<InvalidOperationException>(() => DiDSVersioningService.RefuseOlderVersion(version));
        Assert.Contains(message, refusal.Message);
        Assert.Throws<ArgumentException>(() => DiDSJSONDocumentHelpers.CreateDocument("e", "1", [], fileFormatVersion: "v1.0"));
    }

    [Fact]
    public void NewIdsSkipTheIdsAlreadyInTheDocument()
    {
        // Worked case: 1 is already taken by a node and by the second graph. So the first graph,
        // which has no id, and its first node, which has none either, each receive 2.
        var first = new DiDSJSONGraphData { Nodes = [new DiDSJSONBaseNode(), new DiDSJSONBaseNode { Id = 1 }] };
        var second = new DiDSJSONGraphData { Id = 1, Nodes = [] };
        var document = DiDSJSONDocumentHelpers.CreateDocument("Editor", "1.0", [first, second]);

        document.EnsureIdentity();

        Assert.Equal(2, first.Id);
        Assert.Equal(2, first.Nodes[0].Id);
    }
}
