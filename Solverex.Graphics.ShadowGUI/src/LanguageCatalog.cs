using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;

namespace Solverex.Graphics.ShadowGUI;

/// <summary>
/// The user-visible words of an application, for one language.
///
/// <para>This never touches an assembly -- nobody should be able to localize a
/// program by editing a DLL. A catalog is data: a dotted key ("chrome.save",
/// "prompt.quitConfirm") to text, loaded from a file that can ship next to the
/// app, travel with a project, or be handed around like any other document.</para>
///
/// <para>Only what the *user* reads is meant to sit here. Log lines, thrown
/// messages and failures stay English -- they are for whoever is debugging
/// the program.</para>
///
/// <para>Immutable once built, so a UI built against one catalog keeps its
/// words. The <c>With</c> methods make a variant rather than mutating this one.</para>
/// </summary>
public sealed class LanguageCatalog
{
    /// <summary>
    /// Keys are compared ordinally: "Chrome.save" and "chrome.save" are two different entries.
    /// </summary>
    private readonly Dictionary<string, string> _strings;

    /// <summary>
    /// Font families to reach for first, in order.
    ///
    /// <para>Language is not something a font file says about itself reliably --
    /// most Japanese faces report several languages and some report none, so
    /// asking the file was never going to work. The app knows what its own
    /// catalogs are for, so it says so here instead.</para>
    /// </summary>
    public IReadOnlyList<string> PreferredFontFamilies { get; set; } = Array.Empty<string>();

    /// <summary>The tag this catalog was built for, e.g. "en-US". Invariant -- this is an identifier.</summary>
    public string Language { get; }

    /// <summary>The name the language is written in, e.g. "日本語". Free text.</summary>
    public string NativeName { get; }

    /// <summary>The culture to format with -- its own language's rules for numbers, case and sorting.</summary>
    public CultureInfo Culture { get; init; }

    public LanguageCatalog(string language, string nativeName, IEnumerable<KeyValuePair<string, string>> strings)
    {
        if (string.IsNullOrWhiteSpace(language))
            throw new ArgumentException("A catalog needs a language tag.", nameof(language));

        ArgumentNullException.ThrowIfNull(strings);

        // The tag is trimmed and later passed to culture lookup, so " fi-FI " and "fi-FI" resolve
        // alike.
        Language = language.Trim();
        // With no usable native name the tag itself is shown, so NativeName is never blank.
        NativeName = string.IsNullOrWhiteSpace(nativeName) ? Language : nativeName;
        _strings = new(StringComparer.Ordinal);
        // Empty keys are skipped and null values become "", so Find returns null only for a key
        // that is truly absent; on a duplicate key the last one wins.
        foreach (KeyValuePair<string, string> entry in strings)
            if (!string.IsNullOrEmpty(entry.Key))
                _strings[entry.Key] = entry.Value ?? string.Empty;

        // An unknown tag falls back to the invariant culture instead of throwing, so a catalog
        // with any tag can still be built.
        Culture = ResolveCulture(Language);
    }

    /// <summary>Every key present. For tooling -- counting coverage, finding strays.</summary>
    public IReadOnlyCollection<string> Keys => _strings.Keys;

    public int Count => _strings.Count;

    /// <summary>The string under <paramref name="key"/>, or <c>null</c> when absent.</summary>
    public string Find(string key) =>
        _strings.TryGetValue(key, out string value) ? value : null;

    /// <summary>A copy with more -- or overriding -- strings, for a partial translation layered over English.</summary>
    public LanguageCatalog With(IEnumerable<KeyValuePair<string, string>> more)
    {
        ArgumentNullException.ThrowIfNull(more);

        // This copies the dictionary, so the original catalog is left unchanged, and entries from
        // "more" override entries with the same key.
        var merged = new Dictionary<string, string>(_strings, StringComparer.Ordinal);
        foreach (KeyValuePair<string, string> entry in more)
            if (!string.IsNullOrEmpty(entry.Key))
                merged[entry.Key] = entry.Value ?? string.Empty;

        // Culture and fonts are carried over explicitly; the constructor would otherwise recompute
        // Culture and reset the font list.
        return new(Language, NativeName, merged) { Culture = Culture, PreferredFontFamilies = PreferredFontFamilies };
    }

    public LanguageCatalog With(LanguageCatalog other)
    {
        ArgumentNullException.ThrowIfNull(other);
        // The other catalog's strings win on clashes, while this catalog's language, culture and
        // fonts are kept.
        return With(other._strings);
    }

    /// <summary>Parse a catalog from JSON text -- nested objects are walked into dotted keys.</summary>
    /// <remarks>
    /// <para>The shape mirrors how people read the tree, not how a dictionary is
    /// spelled: `{"chrome": {"save": "Tallenna"}}` is the key `chrome.save`.
    /// A number or boolean leaf is taken as its text, which is what a
    /// translator pasting `42` meant anyway.</para>
    /// <para>Comments and trailing commas are allowed, because the files are
    /// edited by hand and "almost JSON" should still load.</para>
    /// </remarks>
    public static LanguageCatalog FromJson(string language, string nativeName, string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        var flat = new Dictionary<string, string>(StringComparer.Ordinal);
        using JsonDocument document = JsonDocument.Parse(json, new JsonDocumentOptions
        {
            CommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
        });

        // The root must be a JSON object: EnumerateObject throws on an array or scalar root.
        Flatten(document.RootElement, string.Empty, flat);
        return new(language, nativeName, flat);
    }

    /// <summary>
    /// Load a catalog from a file. The language and native name come from the
    /// file's `$language` and `$nativeName` keys, falling back to the file name.
    /// </summary>
    public static LanguageCatalog LoadJsonFile(string path)
    {
        ArgumentNullException.ThrowIfNull(path);

        string name = System.IO.Path.GetFileNameWithoutExtension(path);
        LanguageCatalog fromFile = FromJson(name, name, System.IO.File.ReadAllText(path));
        // Metadata keys travel as ordinary strings until here; a file without them takes its
        // language from the file name, so "fi.json" becomes "fi".
        string language = fromFile.Find(MetaLanguage) ?? name;
        string nativeName = fromFile.Find(MetaNativeName) ?? language;

        // When both values equal the file name, no metadata key changed anything and the parsed
        // catalog is reused; even then, any "$" keys stay in it.
        return language == name && nativeName == name
            ? fromFile
            : new(language, nativeName, Without(fromFile._strings));
    }

    /// <summary>Keys a file carries about itself -- metadata, never shown as UI text.</summary>
    private const string MetaLanguage = "$language";
    private const string MetaNativeName = "$nativeName";

    /// <summary>
    /// Any key starting with "$" is treated as metadata, not only the two named ones.
    /// </summary>
    private static IEnumerable<KeyValuePair<string, string>> Without(Dictionary<string, string> strings)
    {
        foreach (KeyValuePair<string, string> entry in strings)
            if (!entry.Key.StartsWith('$'))
                yield return entry;
    }

    private static void Flatten(JsonElement element, string prefix, Dictionary<string, string> into)
    {
        foreach (JsonProperty property in element.EnumerateObject())
        {
            // A property name that already contains a dot can collide with a nested path, for
            // example "a.b" against {"a":{"b":…}}; the later one wins.
            string key = prefix.Length == 0 ? property.Name : $"{prefix}.{property.Name}";
            switch (property.Value.ValueKind)
            {
                case JsonValueKind.Object:
                    Flatten(property.Value, key, into);
                    break;
                case JsonValueKind.String:
                    // A string leaf is stored unquoted.
                    into[key] = property.Value.GetString() ?? string.Empty;
                    break;
                default:
                    // Arrays and null fall through to this branch too; a JSON null becomes "", and
                    // an array keeps its raw JSON text.
                    into[key] = property.Value.ToString();
                    break;
            }
        }
    }

    private static CultureInfo ResolveCulture(string language)
    {
        // Cultures come from the shared cache, so repeated catalogs with one tag share one
        // CultureInfo.
        try { return CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { return CultureInfo.InvariantCulture; }
    }

    public override string ToString() => $"{Language} ({NativeName}), {Count} strings";
}
