using System.Collections.Concurrent;
using Solverex.Graphics.Canvas.Text.OpenType;
using System.Runtime.InteropServices;

namespace Solverex.Graphics.Canvas.Text;

/// <summary>
/// The font registry and matcher: discovers installed fonts, indexes them by
/// family/style, matches a request (family + style) to the best available face,
/// falls back by code point, and caches loaded typefaces.
///
/// This unifies the registry half of SkFontMgr / Android FontMap / Apple
/// NSFontManager / STFontManager / SFont.
/// </summary>
public sealed class FontManager
{
    /// <summary>The shared process-wide font manager.</summary>
    public static FontManager Default { get; } = new();

    /// <summary>
    /// Paths starting with this prefix mark faces that exist only in memory and can never be loaded
    /// from disk.
    /// </summary>
    private const string InMemoryPrefix = "<memory>";

    /// <summary>
    /// Set only under _indexLock; read once without the lock as a fast path in
    /// EnsureSystemFontsIndexed.
    /// </summary>
    private bool _systemFontsIndexed;
    private readonly bool _indexSystemFonts;

    private readonly List<FontFaceRecord> _records = new();
    private readonly Dictionary<string, List<FontFaceRecord>> _byFamily =
        new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by "path#faceIndex" so each face of a collection is cached separately.
    /// </summary>
    private readonly ConcurrentDictionary<string, Typeface> _loaded = new();
    private readonly object _indexLock = new();

    public FontManager() : this(indexSystemFonts: true)
    {
    }

    public FontManager(bool indexSystemFonts)
    {
        _indexSystemFonts = indexSystemFonts;
    }

    #region Registration

    /// <summary>Registers every face inside a font file. Returns the number of faces registered.</summary>
    public int RegisterFontFile(string path)
    {
        var faces = SfntReader.ReadFacesFromFile(path);
        int added = 0;
        lock (_indexLock)
        {
            for (int i = 0; i < faces.Count; i++)
            {
                var info = faces[i];
                // Faces without outlines or without a family name are never indexed, so every
                // record has a usable family key.
                if (!info.HasOutlines || string.IsNullOrEmpty(info.FamilyName))
                {
                    continue; // non-outline faces can't be rasterized by us
                }

                AddRecordLocked(new FontFaceRecord
                {
                    FilePath = path,
                    FaceIndex = i,
                    Info = info,
                });
                added++;
            }
        }

        return added;
    }

    /// <summary>Registers every font file in a directory (recursively). Returns faces registered.</summary>
    public int RegisterFontDirectory(string directory, bool recursive = true)
    {
        if (!Directory.Exists(directory))
        {
            return 0;
        }

        int added = 0;
        foreach (var file in EnumerateFontFiles(directory, recursive))
        {
            added += RegisterFontFile(file);
        }

        return added;
    }

    /// <summary>Registers a typeface supplied directly (e.g. embedded resource), pinning it so it is never re-read from disk.</summary>
    public Typeface RegisterFontData(byte[] data, string? nameHint = null)
    {
        var typeface = Typeface.FromData(data);
        if (typeface is null)
        {
            // A face that could not be parsed is reported by a null return, despite the
            // non-nullable return type.
            return null!;
        }

        // Pin the loaded typeface under a synthetic key that matches matching lookups.
        var pathKey = $"{InMemoryPrefix}:{nameHint ?? typeface.FamilyName}:{typeface.Style}";
        // The face is put into the cache before it is indexed, so Load finds it and never reaches
        // LoadUncached, which returns null for in-memory paths.
        _loaded[BuildCacheKey(pathKey, 0)] = typeface;

        lock (_indexLock)
        {
            AddRecordLocked(new FontFaceRecord
            {
                FilePath = pathKey,
                FaceIndex = 0,
                Info = typeface.FaceInfo,
            });
        }

        return typeface;
    }

    private void AddRecordLocked(FontFaceRecord record)
    {
        _records.Add(record);
        // Family lookup ignores case because _byFamily uses OrdinalIgnoreCase, so "arial" and
        // "Arial" share one list.
        var family = record.FamilyName;
        if (!_byFamily.TryGetValue(family, out var list))
        {
            list = new List<FontFaceRecord>();
            _byFamily[family] = list;
        }
        list.Add(record);
    }

    #endregion

    #region Queries

    /// <summary>All registered family names.</summary>
    public IReadOnlyList<string> GetFamilyNames()
    {
        EnsureSystemFontsIndexed();
        lock (_indexLock)
        {
            // Returns a snapshot so callers can enumerate it without holding the lock.
            return _byFamily.Keys.OrderBy(x => x, StringComparer.OrdinalIgnoreCase).ToList();
        }
    }

    /// <summary>All registered faces.</summary>
    public IReadOnlyList<FontFaceRecord> GetFaces()
    {
        EnsureSystemFontsIndexed();
        lock (_indexLock)
        {
            return _records.ToList();
        }
    }

    /// <summary>
    /// Matches a family to the best face, using the wght/slnt/wdth closeness distance.
    /// </summary>
    public Typeface? MatchFamily(string familyName, FontStyle style)
    {
        EnsureSystemFontsIndexed();
        List<FontFaceRecord> candidates;
        lock (_indexLock)
        {
            if (!_byFamily.TryGetValue(familyName, out var candidateList))
            {
                return null;
            }

            // Candidates are sorted under the lock but loaded outside it, so slow file reads do
            // not block registration.
            candidates = candidateList
                .OrderBy(record => record.Style.DistanceTo(style))
                .ToList();
        }

        // Faces that fail to load are skipped, and the next closest style is tried.
        foreach (var record in candidates)
        {
            var typeface = Load(record);
            if (typeface is not null)
            {
                return typeface;
            }
        }

        return null;
    }

    /// <summary>Matches the first present family in a priority list, picking the closest face among availables.</summary>
    public Typeface? MatchAnyFamily(IEnumerable<string> familyNames, FontStyle style)
    {
        foreach (var name in familyNames)
        {
            var typeface = MatchFamily(name, style);
            if (typeface is not null)
            {
                return typeface;
            }
        }

        return null;
    }

    /// <summary>
    /// Picks a fallback typeface for a code point: tries the requested family first,
    /// then any registered face containing the code point (preferring closest style).
    /// </summary>
    public Typeface? MatchCharacter(int codePoint, FontStyle style,
        IEnumerable<string>? preferredFamilies = null)
    {
        // Try explicitly preferred families first
        if (preferredFamilies is not null)
        {
            foreach (var family in preferredFamilies)
            {
                var typeface = MatchFamily(family, style);
                // A preferred family is used only if its closest face covers the code point; other
                // faces of that family are left for the full scan.
                if (typeface is not null && typeface.ContainsCodePoint(codePoint))
                {
                    return typeface;
                }
            }
        }

        EnsureSystemFontsIndexed();

        // Then the entire face set, sorted by style closeness.
        List<FontFaceRecord> candidates;
        lock (_indexLock)
        {
            // Every registered face is tried in style order, so a face covering the code point is
            // found even if its family was never requested.
            candidates = _records.OrderBy(record => record.Style.DistanceTo(style)).ToList();
        }
        foreach (var record in candidates)
        {
            var typeface = Load(record);
            if (typeface is not null && typeface.ContainsCodePoint(codePoint))
            {
                return typeface;
            }
        }

        return null;
    }

    /// <summary>
    /// The OS default UI font: tries a list of common sans-serif families, then
    /// falls back to any registered face.
    /// </summary>
    public Typeface? CreateDefault(FontStyle? style = null)
    {
        var resolved = style ?? FontStyle.Normal;
        var preferred = new[]
        {
            "Segoe UI", "Helvetica Neue", "Helvetica", "Arial", "DejaVu Sans",
            "Liberation Sans", "Noto Sans", "FreeSans", "Ubuntu", "Cantarell", "Nimbus Sans",
        };
        // Family names not registered here are skipped, so the list suits several platforms at
        // once.
        var match = MatchAnyFamily(preferred, resolved);
        if (match is not null)
        {
            return match;
        }

        // Absolute last resort: first registered face.
        EnsureSystemFontsIndexed();
        List<FontFaceRecord> candidates;
        lock (_indexLock)
        {
            // Ordered by style closeness, so the fallback is the nearest face that loads rather
            // than simply the first registered.
            candidates = _records.OrderBy(record => record.Style.DistanceTo(resolved)).ToList();
        }
        foreach (var record in candidates)
        {
            var loaded = Load(record);
            if (loaded is not null)
            {
                return loaded;
            }
        }

        return null;
    }

    private Typeface? Load(FontFaceRecord record)
    {
        var cacheKey = BuildCacheKey(record.FilePath, record.FaceIndex);

        // Evict disposed typefaces so they are loaded again.
        if (_loaded.TryGetValue(cacheKey, out var cached) && cached is not null && cached.IsDisposed)
        {
            _loaded.TryRemove(new KeyValuePair<string, Typeface>(cacheKey, cached));
        }

        // GetOrAdd can run LoadUncached more than once under contention, but only one result is
        // kept; a null result is cached too, so a failed file is not retried.
        return _loaded.GetOrAdd(cacheKey, _ => LoadUncached(record));
    }

    private static Typeface? LoadUncached(FontFaceRecord record)
    {
        if (record.FilePath.StartsWith(InMemoryPrefix, StringComparison.Ordinal))
        {
            // Not retrievable from disk — was registered purely in memory.
            return null;
        }

        // Any load failure becomes null, so one broken font file never stops matching.
        try
        {
            return Typeface.FromFile(record.FilePath, record.FaceIndex);
        }
        catch (Exception)
        {
            return null;
        }
    }

    private static string BuildCacheKey(string path, int faceIndex) => $"{path}#{faceIndex}";

    #endregion

    #region System font discovery

    /// <summary>
    /// Indexes the platform's installed font directories once, on first query.
    /// </summary>
    public void EnsureSystemFontsIndexed()
    {
        // Unlocked fast path; the check is repeated under the lock so indexing runs only once.
        if (_systemFontsIndexed)
        {
            return;
        }
        lock (_indexLock)
        {
            if (_systemFontsIndexed)
            {
                return;
            }

            if (_indexSystemFonts)
            {
                foreach (var directory in GetSystemFontDirectories())
                {
                    // Runs under _indexLock; RegisterFontFile takes the same lock again, which
                    // works because Monitor locks are re-entrant.
                    RegisterFontDirectory(directory);
                }
            }

            // Set even when indexing is turned off or no directory exists, so the scan is never
            // attempted again.
            _systemFontsIndexed = true;
        }
    }

    /// <summary>
    /// The platform's system font directories, including platform-specific and per-user
    /// font folders. Used by <see cref="EnsureSystemFontsIndexed"/>.
    /// </summary>
    public static IEnumerable<string> GetSystemFontDirectories()
    {
        // Android and iOS (incl. Mac Catalyst) are not scanned.
        if (OperatingSystem.IsAndroid() || OperatingSystem.IsIOS() || OperatingSystem.IsMacCatalyst())
        {
            // These platforms return no directories, so only faces registered explicitly are
            // available there.
            yield break;
        }

        if (RuntimeInformation.IsOSPlatform(OSPlatform.Windows))
        {
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.Windows), "Fonts");
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "Microsoft", "Windows", "Fonts");
            yield break;
        }
        if (RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            yield return "/System/Library/Fonts";
            yield return "/Library/Fonts";
            yield return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
                "Library", "Fonts");
            yield break;
        }
        // Linux and other desktops follow fontconfig-style conventions.
        yield return "/usr/share/fonts";
        yield return "/usr/local/share/fonts";
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".fonts");
        yield return Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile),
            ".local", "share", "fonts");
    }

    private static IEnumerable<string> EnumerateFontFiles(string directory, bool recursive)
    {
        string[] extensions = { ".ttf", ".otf", ".ttc", ".otc" };
        var enumerationOptions = new EnumerationOptions
        {
            RecurseSubdirectories = recursive,
            IgnoreInaccessible = true,
            AttributesToSkip = FileAttributes.System,
        };

        IEnumerable<string> files;
        try
        {
            // Enumeration is lazy, so errors found during the loop, not only when it starts, rely
            // on IgnoreInaccessible.
            files = Directory.EnumerateFiles(directory, "*", enumerationOptions);
        }
        catch (IOException)
        {
            yield break;
        }
        catch (UnauthorizedAccessException)
        {
            yield break;
        }

        foreach (var file in files)
        {
            var ext = Path.GetExtension(file);
            foreach (var target in extensions)
            {
                // Extensions match without regard to case, so ".TTF" files are found as well.
                if (ext.Equals(target, StringComparison.OrdinalIgnoreCase))
                {
                    yield return file;
                    break;
                }
            }
        }
    }

    #endregion
}

/// <summary>
/// One indexed face: a specific face within a font file plus its metadata.
/// </summary>
public sealed class FontFaceRecord
{
    public required string FilePath { get; init; }

    /// <summary>0 for a standalone font; for collections, the 0-based face index.</summary>
    public required int FaceIndex { get; init; }

    public required SfntFaceInfo Info { get; init; }

    public string FamilyName => Info.FamilyName;

    public FontStyle Style => Info.Style;

    public override string ToString() => $"{FamilyName} ({Style}) — {Path.GetFileName(FilePath)}";
}

/// <summary>
/// Three-axis font style descriptor: weight (wght), width (wdth) and slant (slnt).
/// Equality and hashing use all three axes; <see cref="DistanceTo"/> ranks how
/// close one style is to another for matching.
/// </summary>
public readonly struct FontStyle : IEquatable<FontStyle>
{
    public FontStyle(FontWeight weight, FontWidth width, FontSlant slant)
    {
        Weight = weight;
        Width = width;
        Slant = slant;
    }

    public FontStyle(int weight, int width, FontSlant slant) : this((FontWeight)weight, (FontWidth)width, slant)
    {
    }

    public FontWeight Weight { get; }
    public FontWidth Width { get; }
    public FontSlant Slant { get; }

    public static FontStyle Normal => new(FontWeight.Normal, FontWidth.Normal, FontSlant.Upright);
    public static FontStyle Bold => new(FontWeight.Bold, FontWidth.Normal, FontSlant.Upright);
    public static FontStyle Italic => new(FontWeight.Normal, FontWidth.Normal, FontSlant.Italic);
    public static FontStyle BoldItalic => new(FontWeight.Bold, FontWidth.Normal, FontSlant.Italic);

    /// <summary>
    /// A simple weighted distance for matching: slant dominates, width is next,
    /// weight is the tiebreaker. Smaller is closer.
    /// </summary>
    public int DistanceTo(FontStyle other)
    {
        // Slant is weighted the highest so italics don't match upright.
        int slantDistance = Slant == other.Slant ? 0
            : (Slant == FontSlant.Upright || other.Slant == FontSlant.Upright) ? 10_000 : 2_000;

        // Each width step costs 500, which exceeds any weight difference within the usual 1–1000
        // range, so width wins over weight.
        int widthDistance = Math.Abs((int)Width - (int)other.Width) * 500;
        // The raw weight difference, such as 300 between 400 and 700, only decides between faces
        // with the same slant and width.
        int weightDistance = Math.Abs((int)Weight - (int)other.Weight);

        return slantDistance + widthDistance + weightDistance;
    }

    public bool Equals(FontStyle other)
        => Weight == other.Weight && Width == other.Width && Slant == other.Slant;

    public override bool Equals(object? obj) => obj is FontStyle other && Equals(other);

    public override int GetHashCode() => HashCode.Combine(Weight, Width, Slant);

    public static bool operator ==(FontStyle a, FontStyle b) => a.Equals(b);
    public static bool operator !=(FontStyle a, FontStyle b) => !a.Equals(b);

    public override string ToString() => $"{Weight} {Width} {Slant}";
}

/// <summary>Normalized font metrics for a font size, in pixels.</summary>
public readonly struct FontMetrics
{
    public FontMetrics(float ascent, float descent, float leading, float xHeight, float capHeight,
        float underlinePosition, float underlineThickness, float strikeoutPosition, float strikeoutThickness,
        float maxAdvance)
    {
        Ascent = ascent;
        Descent = descent;
        Leading = leading;
        XHeight = xHeight;
        CapHeight = capHeight;
        UnderlinePosition = underlinePosition;
        UnderlineThickness = underlineThickness;
        StrikeoutPosition = strikeoutPosition;
        StrikeoutThickness = strikeoutThickness;
        MaxAdvance = maxAdvance;
    }

    /// <summary>Offset from the baseline to the top of the em box.</summary>
    public float Ascent { get; }

    /// <summary>Offset from the baseline to the bottom of the em box.</summary>
    public float Descent { get; }

    /// <summary>Recommended extra line spacing (descent − ascent + leading = line height).</summary>
    public float Leading { get; }

    public float XHeight { get; }
    public float CapHeight { get; }

    public float UnderlinePosition { get; }
    public float UnderlineThickness { get; }
    public float StrikeoutPosition { get; }
    public float StrikeoutThickness { get; }
    public float MaxAdvance { get; }

    /// <summary>The recommended line height (descent − ascent + leading) at this size.</summary>
    public float LineHeight => Descent - Ascent + Leading;
}
