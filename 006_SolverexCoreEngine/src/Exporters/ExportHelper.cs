using System.Runtime.CompilerServices;
using Solverex.CoreEngine.Document.Neo;
using Solverex.Core.Helpers;
using YamlDotNet.Serialization;

namespace Solverex.CoreEngine.Exporters;

/// <summary>
/// Templates are read from embedded resources on every property access rather than cached, so each
/// get returns a fresh string.
/// </summary>
public static class ExportHelper
{

    /// <summary>
    /// The strict lookup is expected to fail when the manifest name does not match the resource
    /// exactly, so renaming a template file or namespace breaks this getter.
    /// </summary>
    public static string CleanHTMLExportTemplate { [MethodImpl(MethodImplOptions.NoInlining)] get => EmbeddedResourceHelper.GetTextResourceStrict("Solverex.CoreEngine.Exporters.Templates.CleanHTMLExportTemplate.html"); }
    public static string HTML5EmptyTemplate { [MethodImpl(MethodImplOptions.NoInlining)] get => EmbeddedResourceHelper.GetTextResourceStrict("Solverex.CoreEngine.Exporters.Templates.HTML5EmptyTemplate.html"); }
    public static string MarkdownConvertedHTMLTemplate { [MethodImpl(MethodImplOptions.NoInlining)] get => EmbeddedResourceHelper.GetTextResourceStrict("Solverex.CoreEngine.Exporters.Templates.MarkdownConvertedHTMLTemplate.html"); }

    /// <summary>
    /// Currently writes nothing, whatever folder, file name or document is passed.
    /// </summary>
    public static void ExportCleanChartHTML(string folderPath, string indexFileName, PV1NeoDocument document)
    {

    }

}
