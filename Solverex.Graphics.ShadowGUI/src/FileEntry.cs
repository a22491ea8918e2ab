namespace Solverex.Graphics.ShadowGUI;

using System;
using System.Globalization;
using System.IO;

/// <summary>
/// One row of the toolkit's own <see cref="FileDialog"/>: a file or folder as read from the disk,
/// with the texts its listing columns show.
/// </summary>
public sealed class FileEntry
{
    public string Name { get; init; } = string.Empty;

    /// <summary>The full path.</summary>
    public string Path { get; init; } = string.Empty;

    public bool IsDirectory { get; init; }

    /// <summary>In bytes; 0 for a folder or an unreadable size.</summary>
    public long Size { get; init; }

    /// <summary>The last write time; <see cref="DateTime.MinValue"/> when it could not be read.</summary>
    public DateTime Modified { get; init; }

    public FileAttributes Attributes { get; init; }

    /// <summary>
    /// Hidden by attribute, or by the Unix convention of a leading dot.
    /// </summary>
    public bool IsHidden => (Attributes & FileAttributes.Hidden) != 0 || Name.StartsWith('.');

    /// <summary>The extension with its dot, such as ".png"; empty for a folder or a name without one.</summary>
    public string Extension => IsDirectory ? string.Empty : System.IO.Path.GetExtension(Name);

    /// <summary>
    /// A folder shows no size. A file shows bytes below 1 KB and otherwise one decimal of the
    /// largest unit that keeps the number at 1 or more, such as "1.5 MB".
    /// </summary>
    public string SizeText
    {
        get
        {
            if (IsDirectory) return string.Empty;
            if (Size < 1024) return Size.ToString(CultureInfo.CurrentCulture) + " B";
            string[] units = ["KB", "MB", "GB", "TB"];
            double value = Size / 1024d;
            int unit = 0;
            while (value >= 1024d && unit < units.Length - 1)
            {
                value /= 1024d;
                unit++;
            }
            return value.ToString("0.#", CultureInfo.CurrentCulture) + " " + units[unit];
        }
    }

    /// <summary>The short date and time in the current culture; empty when the time is unknown.</summary>
    public string ModifiedText => Modified == DateTime.MinValue ? string.Empty : Modified.ToString("g", CultureInfo.CurrentCulture);

    /// <summary>
    /// Five fixed columns, "drhsa" for directory, read-only, hidden, system and archive, with a dash
    /// for each attribute not set, so the monospaced column lines up and sorts by flag.
    /// </summary>
    public string AttributesText => string.Concat(
        IsDirectory ? "d" : "-",
        (Attributes & FileAttributes.ReadOnly) != 0 ? "r" : "-",
        IsHidden ? "h" : "-",
        (Attributes & FileAttributes.System) != 0 ? "s" : "-",
        (Attributes & FileAttributes.Archive) != 0 ? "a" : "-");
}
