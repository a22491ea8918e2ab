/*
 * Tests the runtime around applications and exports. ProceduralApplicationDrivers runs an object
 * in one of two ways: through the driver type named by a ProceduralApplicationDriver attribute,
 * or, for a BasicApplication, through its own Start override. ActiveConsoleCaptureService sends
 * console output into a ConsoleLogService until capture stops. ExportHelper writes an HTML chart
 * of a document and exposes HTML templates. The small types at the top are the fixtures for the
 * driver test.
 */
using Solverex.CoreEngine.Document.Neo;
using Solverex.CoreEngine.Exporters;
using Solverex.CoreEngine.Runtime;
using Solverex.CoreEngine.Types;

namespace Solverex.Tests.CoreEngine;

/// <summary>
/// The driver is named by an assembly-qualified type name string. The attribute sits on the
/// abstract base, yet SampleApplication, which has no attribute of its own, still runs through
/// RecordingDriver.
/// </summary>
[ProceduralApplicationDriver("Solverex.Tests.CoreEngine.RecordingDriver, Solverex.Tests")]
public abstract class DrivenApplication
{
    public bool Ran { get; set; }
}

public sealed class SampleApplication : DrivenApplication;

public sealed class RecordingDriver : IProceduralApplicationDriver
{
    /// <summary>
    /// The driver only marks the application as run, so the test can see it was called; the cast
    /// expects a DrivenApplication.
    /// </summary>
    public void RunApplication(object application) => ((DrivenApplication)application).Ran = true;
}

public sealed class SelfStartingApplication : BasicApplication
{
    public bool Started { get; private set; }
    protected override void Start() => Started = true;
}

public class RuntimeTests
{
    [Fact]
    public void ApplicationsRunThroughTheirDriverOrTheirOwnEntry()
    {
        var driven = new SampleApplication();
        ProceduralApplicationDrivers.Run(driven);
        Assert.True(driven.Ran);

        var selfStarting = new SelfStartingApplication();
        // TryRun returns false for an application with no driver attribute, yet Run still starts
        // it through its Start override.
        Assert.False(ProceduralApplicationDrivers.TryRun(selfStarting));
        ProceduralApplicationDrivers.Run(selfStarting);
        Assert.True(selfStarting.Started);

        // An object that is neither driven nor a BasicApplication makes Run throw.
        Assert.Throws<InvalidOperationException>(() => ProceduralApplicationDrivers.Run(new object()));
    }

    [Fact]
    public void ConsoleOutputGoesToTheLogUntilStopped()
    {
        var log = new ConsoleLogService();
        var capture = new ActiveConsoleCaptureService(log);
        // The console writers are saved before capture, so the test can check that StopCapture
        // restores the very same instances.
        var (original, originalError) = (Console.Out, Console.Error);
        capture.StartCapture();
        try
        {
            Console.Write("out ");
            // Standard output and standard error both land in the one log, in the order written.
            Console.Error.WriteLine("err");
        }
        finally
        {
            // Stopping in finally means a failed write cannot leave the console redirected for the
            // tests that run after.
            capture.StopCapture();
        }
        Assert.Equal("out err" + Environment.NewLine, log.GetAllText());
        Assert.Same(original, Console.Out);
        Assert.Same(originalError, Console.Error);
    }

    [Fact]
    public void CleanChartExportListsEachGraphsNodesAndConnectionsEncoded()
    {
        static PV1NeoDocument.NodeData Node(int id, string prototype) =>
            new() { Id = id, Prototype = prototype, ParcelNExTNodeImplementationType = "Math." + prototype, NodeMembers = [], CustomData = [] };
        // The title holds &, < and >, so the test can check that it is HTML-encoded inside the
        // title element.
        var document = new PV1NeoDocument { DocumentInformation = { Title = "Sums & <Products>" } };
        document.Graphs.Add(new PV1NeoDocument.GraphData { GraphInformation = { GraphName = "Main" }, Nodes = [Node(1, "Add"), Node(2, "Show")],
            Connections = [new PV1NeoDocument.ConnectionData { SourceNodeId = 1, SourcePin = 0, DestinationNodeId = 2, DestinationPin = 1 }] });
        document.Graphs.Add(new PV1NeoDocument.GraphData { GraphInformation = { GraphName = "Helper" }, Nodes = [Node(3, "Multiply")] });
        // A fresh GUID-named folder under the temp path, with a nested "export" folder that the
        // test does not create before exporting.
        var folder = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "export");

        ExportHelper.ExportCleanChartHTML(folder, "index.html", document);

        var html = File.ReadAllText(Path.Combine(folder, "index.html"));
        Assert.Contains("<title>Sums &amp; &lt;Products&gt;</title>", html);
        Assert.Contains("<h2>Main</h2>", html);
        Assert.Contains("<h2>Helper</h2>", html);
        Assert.Contains("#3 Multiply (Math.Multiply)", html);
        // Connections are listed by node id and pin index, as "#source pin n → #destination pin
        // m".
        Assert.Contains("#1 pin 0 → #2 pin 1", html);
        // The GUID parent is deleted rather than only "export", so nothing is left in the temp
        // directory.
        Directory.Delete(Path.GetDirectoryName(folder)!, true);
    }

    [Fact]
    public void ExportTemplatesAreEmbeddedUnderTheirManifestNames()
    {
        // Each template property must yield text that contains an html tag.
        Assert.Contains("<html>", ExportHelper.HTML5EmptyTemplate);
        Assert.Contains("<html>", ExportHelper.CleanHTMLExportTemplate);
        Assert.Contains("<html>", ExportHelper.MarkdownConvertedHTMLTemplate);
    }
}
