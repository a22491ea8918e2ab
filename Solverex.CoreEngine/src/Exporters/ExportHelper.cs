/*
 * Renders a node-graph document as HTML using templates embedded in the assembly. The export
 * method builds a fragment with headings and lists for each graph. It then substitutes that
 * fragment and the encoded document title into the clean template and writes the result to disk.
 */
using System.Runtime.CompilerServices;
using Solverex.CoreEngine.Document.Neo;
using Solverex.Core.Helpers;
using YamlDotNet.Serialization;

namespace Solverex.CoreEngine.Exporters;

public static class ExportHelper
{

    /// <summary>
    /// Each getter reads its embedded resource again on every access, since no cached copy is kept.
    /// NoInlining keeps each getter a separate call.
    /// </summary>
    public static string CleanHTMLExportTemplate { [MethodImpl(MethodImplOptions.NoInlining)] get => EmbeddedResourceHelper.GetTextResourceStrict("Solverex.CoreEngine.Exporters.Templates.CleanHTMLExportTemplate.html"); }
    public static string HTML5EmptyTemplate { [MethodImpl(MethodImplOptions.NoInlining)] get => EmbeddedResourceHelper.GetTextResourceStrict("Solverex.CoreEngine.Exporters.Templates.HTML5EmptyTemplate.html"); }
    public static string MarkdownConvertedHTMLTemplate { [MethodImpl(MethodImplOptions.NoInlining)] get => EmbeddedResourceHelper.GetTextResourceStrict("Solverex.CoreEngine.Exporters.Templates.MarkdownConvertedHTMLTemplate.html"); }

    /// <summary>
    /// Writes <paramref name="indexFileName"/> into <paramref name="folderPath"/>, creating the folder: the clean
    /// template titled with the document's name and, for each graph, a heading, its nodes and its connections.
    /// </summary>
    public static void ExportCleanChartHTML(string folderPath, string indexFileName, PV1NeoDocument document)
    {
        // HtmlEncode returns null for null input, so the fallback turns a missing graph name or
        // title into an empty string.
        static string Encode(string? text) => System.Net.WebUtility.HtmlEncode(text) ?? string.Empty;
        var content = new System.Text.StringBuilder();
        foreach (var graph in document.Graphs)
        {
            content.AppendLineLf($"<h2>{Encode(graph.GraphInformation.GraphName)}</h2>").AppendLineLf("<h3>Nodes</h3>").AppendLineLf("<ul>");
            // A null node or connection list yields an empty list element instead of an exception.
            foreach (var node in graph.Nodes ?? [])
                content.AppendLineLf($"<li>#{node.Id} {Encode(node.Prototype)} ({Encode(node.ParcelNExTNodeImplementationType)})</li>");
            content.AppendLineLf("</ul>").AppendLineLf("<h3>Connections</h3>").AppendLineLf("<ul>");
            foreach (var connection in graph.Connections ?? [])
                content.AppendLineLf($"<li>#{connection.SourceNodeId} pin {connection.SourcePin} → #{connection.DestinationNodeId} pin {connection.DestinationPin}</li>");
            content.AppendLineLf("</ul>");
        }

        // CreateDirectory also succeeds when the folder already exists. WriteAllText replaces any
        // earlier file with the same name.
        Directory.CreateDirectory(folderPath);
        File.WriteAllText(Path.Combine(folderPath, indexFileName), CleanHTMLExportTemplate
            .Replace("{{Content}}", content.ToString())
            .Replace("{{Title}}", Encode(document.DocumentInformation.Title)));
    }

}
