using Solverex.CoreEngine.Exporters;
using Solverex.CoreEngine.Runtime;
using Solverex.CoreEngine.Types;

namespace Solverex.Tests.CoreEngine;

[ProceduralApplicationDriver("Solverex.Tests.CoreEngine.RecordingDriver, Solverex.Tests")]
public abstract class DrivenApplication
{
    public bool Ran { get; set; }
}

public sealed class SampleApplication : DrivenApplication;

public sealed class RecordingDriver : IProceduralApplicationDriver
{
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
        Assert.False(ProceduralApplicationDrivers.TryRun(selfStarting));
        ProceduralApplicationDrivers.Run(selfStarting);
        Assert.True(selfStarting.Started);

        Assert.Throws<InvalidOperationException>(() => ProceduralApplicationDrivers.Run(new object()));
    }

    [Fact]
    public void ConsoleOutputGoesToTheHandlerUntilStopped()
    {
        var captured = new System.Text.StringBuilder();
        var capture = new ActiveConsoleCaptureService(text => captured.Append(text));
        var original = Console.Out;
        capture.StartCapture();
        try
        {
            Console.Write("out ");
            Console.Error.WriteLine("err");
        }
        finally
        {
            capture.StopCapture();
        }
        Assert.Equal("out err" + Environment.NewLine, captured.ToString());
        Assert.Same(original, Console.Out);
    }

    [Fact]
    public void ExportTemplatesAreEmbeddedUnderTheirManifestNames()
    {
        Assert.Contains("<html>", ExportHelper.HTML5EmptyTemplate);
        Assert.Contains("<html>", ExportHelper.CleanHTMLExportTemplate);
        Assert.Contains("<html>", ExportHelper.MarkdownConvertedHTMLTemplate);
    }
}
