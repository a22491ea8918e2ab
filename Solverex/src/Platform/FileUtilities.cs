/*
 * Reports where a text pattern first appears in a set of files.
 */
namespace Solverex.Platform;

public static class FileUtilities
{
    /// <summary>
    /// Missing paths are skipped; the match is case-sensitive and is reported as the full path, the
    /// zero-based line index and the quoted line.
    /// </summary>
    public static string[] SearchInFiles(string pattern, params string[] files)
    {
        return
        files
            .Where(File.Exists)
            .Select(Path.GetFullPath)
            .Select(p => (Path: p, Lines: System.IO.File.ReadLines(p)))
            .Select(pair => (pair.Path, Match: pair.Lines.Select((l, i) => (l, i)).FirstOrDefault(l => l.l.Contains(pattern))))
            .Where(pair => pair.Match.l != null)
            .Select(pair => $"{pair.Path}:{pair.Match.i} \"{pair.Match.l}\"")
            .ToArray();
    }
}
