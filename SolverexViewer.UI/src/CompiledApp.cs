using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using Solverex.CoreEngine.Interop.Visualization;
using Solverex.DvkView.Rendering;

namespace SolverexViewer.UI;

/// <summary>
/// Runs an installed compiled package: its folder holds the app's assembly (one GUIApplication
/// subclass) and its graphs as graphs/*.json, each a graph's nodes and its connections as pairs of
/// node indices.
/// </summary>
public static class CompiledApp
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    // Loaded from bytes, so the file stays free to remove; once per package hash.
    private static readonly ConcurrentDictionary<string, Assembly[]> Assemblies = new();

    /// <summary>Creates the package's app; the caller runs its entry.</summary>
    public static Solverex.GUIApplication.GUIApplication Create(InstalledApp installed)
    {
        var assemblies = Assemblies.GetOrAdd(installed.App.Sha256, _ => [.. Directory.GetFiles(installed.Directory, "*.dll").Select(file => Assembly.Load(File.ReadAllBytes(file)))]);
        var type = assemblies.SelectMany(assembly => assembly.GetExportedTypes())
            .Single(type => type.IsSubclassOf(typeof(Solverex.GUIApplication.GUIApplication)) && !type.IsAbstract);
        return (Solverex.GUIApplication.GUIApplication)Activator.CreateInstance(type)!;
    }

    /// <summary>The package's graphs, in file name order, named after their files.</summary>
    public static GraphRenderModel[] Graphs(InstalledApp? installed)
    {
        ArgumentNullException.ThrowIfNull(installed);
        var folder = Path.Combine(installed.Directory, "graphs");
        if (!Directory.Exists(folder)) return [];
        return [.. Directory.GetFiles(folder, "*.json").Order(StringComparer.Ordinal)
            .Select(file => GraphRenderModel.FromVisualization(Read(File.ReadAllText(file)), Path.GetFileNameWithoutExtension(file), installed.App.Name))];
    }

    private static VisualizationGraph Read(string json)
    {
        var file = JsonSerializer.Deserialize<GraphFile>(json, Json) ?? throw new InvalidDataException("The graph is empty.");
        return new VisualizationGraph
        {
            Nodes = file.Nodes,
            Connections = [.. file.Connections.Select(pair => new VisualizationGraphConnection { From = file.Nodes[pair[0]], To = file.Nodes[pair[1]] })],
        };
    }

    private sealed record GraphFile(List<VisualizationGraphNode> Nodes, List<int[]> Connections);
}
