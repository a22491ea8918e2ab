// Stand-in for catalog.example (stubs/): a small HTTP server on this machine that serves a catalog
// JSON and the packages of the stand-in apps beside it, built at start with their real sizes and
// SHA-256. Usage: CatalogServer http://127.0.0.1:5180/
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Text.Json;

namespace CatalogServer;

public static class Program
{
    private static readonly (string Id, string Name, string Assembly, string Description, string Category, string[] Platforms)[] Apps =
    [
        ("calculator", "Calculator", "Calculator", "Add, subtract, multiply and divide, with a graph of how it works.", "Utilities", ["android", "windows"]),
        ("counter", "Counter", "Counter", "Count anything with a single tap.", "Utilities", ["android"]),
    ];

    public static void Main(string[] args)
    {
        var prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:5180/";
        using var listener = Start(prefix);
        Console.WriteLine($"Serving the catalog at {prefix}catalog.json");
        Thread.Sleep(Timeout.Infinite);
    }

    /// <summary>Builds the packages and the catalog, then serves them from a background thread until the listener stops.</summary>
    public static HttpListener Start(string prefix)
    {
        var files = new Dictionary<string, byte[]>();
        var catalog = new List<object>();
        foreach (var app in Apps)
        {
            var package = Package(app.Assembly, app.Id);
            files["/apps/" + app.Id + ".zip"] = package;
            catalog.Add(new
            {
                id = app.Id, name = app.Name, description = app.Description, category = app.Category,
                publisher = "Cylerex", version = "1.0.0", platforms = app.Platforms, runtimeVersion = 1,
                sha256 = Convert.ToHexString(SHA256.HashData(package)).ToLowerInvariant(), bytes = package.LongLength,
                package = "apps/" + app.Id + ".zip",
            });
        }
        files["/catalog.json"] = JsonSerializer.SerializeToUtf8Bytes(new { apps = catalog });

        var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        var root = new Uri(prefix).AbsolutePath.TrimEnd('/');
        new Thread(() =>
        {
            while (listener.IsListening)
            {
                HttpListenerContext context;
                try { context = listener.GetContext(); }
                catch (HttpListenerException) { return; }
                catch (ObjectDisposedException) { return; }
                var path = context.Request.Url!.AbsolutePath;
                var found = path.StartsWith(root, StringComparison.Ordinal) && files.TryGetValue(path[root.Length..], out var body) ? body : null;
                context.Response.StatusCode = found is null ? 404 : 200;
                context.Response.ContentType = path.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/zip";
                if (found is not null) context.Response.OutputStream.Write(found);
                context.Response.Close();
            }
        }) { IsBackground = true, Name = "CatalogServer" }.Start();
        return listener;
    }

    /// <summary>A package is a zip of the app's compiled assembly and its graphs (graphs/*.json).</summary>
    private static byte[] Package(string assembly, string id)
    {
        using var memory = new MemoryStream();
        using (var zip = new ZipArchive(memory, ZipArchiveMode.Create))
        {
            zip.CreateEntryFromFile(Path.Combine(AppContext.BaseDirectory, assembly + ".dll"), assembly + ".dll");
            var graphs = Path.Combine(AppContext.BaseDirectory, "graphs", id);
            if (Directory.Exists(graphs))
                foreach (var graph in Directory.GetFiles(graphs, "*.json"))
                    zip.CreateEntryFromFile(graph, "graphs/" + Path.GetFileName(graph));
        }
        return memory.ToArray();
    }
}
