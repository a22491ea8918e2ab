using System.IO.Compression;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;

namespace SolverexViewer.UI;

/// <summary>The app catalog as catalog.example serves it: JSON, apps in the order they are shown.</summary>
public sealed class Catalog
{
    public List<CatalogApp> Apps { get; set; } = [];
}

/// <summary>One app of the catalog. Package is the address of its zip, relative to the catalog's.</summary>
public sealed class CatalogApp
{
    public string Id { get; set; } = "";
    public string Name { get; set; } = "";
    public string Description { get; set; } = "";
    public string Category { get; set; } = "";
    public string Publisher { get; set; } = "";
    public string Version { get; set; } = "";
    public string[] Platforms { get; set; } = [];
    public int RuntimeVersion { get; set; }
    public string Sha256 { get; set; } = "";
    public long Bytes { get; set; }
    public string Package { get; set; } = "";
}

/// <summary>An app whose package lies unpacked in Directory.</summary>
public sealed record InstalledApp(CatalogApp App, string Directory);

/// <summary>A catalog, and whether it is the saved copy because the catalog could not be fetched.</summary>
public sealed record CatalogResult(Catalog Catalog, bool FromCache);

/// <summary>
/// Fetches the catalog and the apps' packages from catalog.example and keeps them in a directory:
/// catalog.json is the last good catalog, each installed app is a folder holding its unpacked
/// package and app.json, the catalog entry it was downloaded from (written last).
/// The environment variable SOLVEREX_CATALOG_URL points the catalog at another address.
/// </summary>
public sealed class AppStore(HttpClient http, string directory)
{
    public const string CatalogUrlVariable = "SOLVEREX_CATALOG_URL";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);

    public static Uri CatalogAddress => new(Environment.GetEnvironmentVariable(CatalogUrlVariable) is { Length: > 0 } url ? url : "https://catalog.example/catalog.json");

    private string CachePath => Path.Combine(directory, "catalog.json");
    private string PartialDirectory => Path.Combine(directory, ".partial");

    public async Task<CatalogResult> GetCatalog(CancellationToken token)
    {
        try
        {
            using var response = await http.GetAsync(CatalogAddress, token).ConfigureAwait(false);
            EnsureSuccess(response);
            var body = await response.Content.ReadAsStringAsync(token).ConfigureAwait(false);
            var catalog = Parse(body);
            Directory.CreateDirectory(directory);
            await File.WriteAllTextAsync(CachePath + ".tmp", body, token).ConfigureAwait(false);
            File.Move(CachePath + ".tmp", CachePath, overwrite: true);
            return new(catalog, false);
        }
        // A cancelled caller gets its cancellation; any other failure falls back to the saved copy.
        catch (Exception) when (!token.IsCancellationRequested && File.Exists(CachePath))
        {
            return new(Parse(await File.ReadAllTextAsync(CachePath, CancellationToken.None).ConfigureAwait(false)), true);
        }
    }

    /// <summary>
    /// Streams the package, reporting progress from 0 to 1, checks its SHA-256 against the catalog
    /// and unpacks it in place of any older copy. A mismatch, a cancel or a failure installs nothing.
    /// </summary>
    public async Task<InstalledApp> Download(CatalogApp app, IProgress<double> progress, CancellationToken token)
    {
        var target = Path.Combine(directory, app.Id);
        var staging = Path.Combine(PartialDirectory, app.Id);
        var package = staging + ".zip";
        Directory.CreateDirectory(PartialDirectory);
        try
        {
            using var response = await http.GetAsync(new Uri(CatalogAddress, app.Package), HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
            EnsureSuccess(response);
            var total = response.Content.Headers.ContentLength ?? app.Bytes;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            progress.Report(0);
            await using (var source = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false))
            await using (var file = File.Create(package))
            {
                var buffer = new byte[81920];
                long received = 0;
                int count;
                while ((count = await source.ReadAsync(buffer, token).ConfigureAwait(false)) > 0)
                {
                    hash.AppendData(buffer, 0, count);
                    await file.WriteAsync(buffer.AsMemory(0, count), token).ConfigureAwait(false);
                    received += count;
                    if (total > 0) progress.Report(Math.Min(1.0, (double)received / total));
                }
            }
            if (!string.Equals(Convert.ToHexString(hash.GetHashAndReset()), app.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException($"The package of {app.Name} does not match its SHA-256 in the catalog.");
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
            ZipFile.ExtractToDirectory(package, staging);
            if (Directory.Exists(target)) Directory.Delete(target, true);
            Directory.Move(staging, target);
            File.WriteAllText(Path.Combine(target, "app.json"), JsonSerializer.Serialize(app, Json));
            progress.Report(1);
            return new(app, target);
        }
        finally
        {
            File.Delete(package);
            if (Directory.Exists(staging)) Directory.Delete(staging, true);
        }
    }

    public List<InstalledApp> Installed() => !Directory.Exists(directory) ? [] :
        [.. Directory.EnumerateDirectories(directory)
            .Where(folder => File.Exists(Path.Combine(folder, "app.json")))
            .Select(folder => new InstalledApp(JsonSerializer.Deserialize<CatalogApp>(File.ReadAllText(Path.Combine(folder, "app.json")), Json)!, folder))];

    public void Remove(InstalledApp installed) => Directory.Delete(installed.Directory, true);

    private static Catalog Parse(string body) => JsonSerializer.Deserialize<Catalog>(body, Json) ?? throw new InvalidDataException("The catalog is empty.");

    // Redirects are not followed, so a 3xx fails here like any other answer outside 2xx.
    private static void EnsureSuccess(HttpResponseMessage response)
    {
        if (!response.IsSuccessStatusCode) throw new HttpRequestException($"catalog.example answered {(int)response.StatusCode} {response.ReasonPhrase}.", null, response.StatusCode);
    }
}
