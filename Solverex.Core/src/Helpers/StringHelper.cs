using System.Text;

namespace Solverex.Core.Helpers;

public static class StringHelper
{
    /// <summary>
    /// Splits at CRLF, CR or LF. With removeEmptyLines, blank lines (such as the one after a
    /// trailing line break) are dropped.
    /// </summary>
    public static string[] SplitLines(string text, bool removeEmptyLines)
        => text.Split(["\r\n", "\r", "\n"], removeEmptyLines ? StringSplitOptions.RemoveEmptyEntries : StringSplitOptions.None);

    /// <summary>
    /// Splits one CSV line with the quote rules of <see cref="CSVHelper.SplitCSVLine"/>.
    /// </summary>
    public static IEnumerable<string> SplitCommaSeperatedValues(string line, bool trimEntries)
    {
        var values = CSVHelper.SplitCSVLine(line);
        return trimEntries ? values.Select(v => v.Trim()) : values;
    }

    /// <summary>
    /// Appends a bare LF whatever the platform's new line is.
    /// </summary>
    public static StringBuilder AppendLineLf(this StringBuilder builder)
        => builder.Append('\n');

    public static StringBuilder AppendLineLf(this StringBuilder builder, string value)
        => builder.Append(value).Append('\n');
}
