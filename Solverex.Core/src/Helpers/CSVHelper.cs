using Solverex.Core.Primitives;
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Solverex.Core.Helpers;

//Simple and modern CSV helpers
public static class CSVHelper
{
    public static List<string[]> ReadCSVFile(string path, out string[] headers, bool containsHeader = true)
    {
        using var reader = new StreamReader(path);
        return ReadCSV(reader, out headers, containsHeader);
    }

    /// <summary>
    /// Physical lines are joined with LF until the quotes balance, so a quoted field may span
    /// several lines. Only the first complete record becomes the header when containsHeader is set.
    /// </summary>
    static List<string[]> ReadCSV(TextReader reader, out string[] headers, bool containsHeader, bool trimHeaders = true)
    {
        var records = new List<string[]>();
        headers = Array.Empty<string>();
        bool headerRead = false;

        var sb = new StringBuilder();
        string line;

        while ((line = reader.ReadLine()) != null)
        {
            // The line break that ReadLine removed is put back as LF inside a multi-line quoted
            // field, whatever the file originally used.
            if (sb.Length > 0)
                sb.AppendLineLf();

            sb.Append(line);

            // A record is incomplete while its quote count is odd. An unclosed quote at the end of
            // the input drops the rest, because the buffer is never parsed.
            if (!IsRecordComplete(sb.ToString()))
                continue;

            string fullLine = sb.ToString();
            sb.Clear();

            var fields = SplitCSVLine(fullLine).ToArray();

            if (!headerRead && containsHeader)
            {
                headers = trimHeaders
                    ? fields.Select(f => f.Trim()).ToArray()
                    : fields;
            }
            else
            {
                records.Add(fields);
            }

            // Set after every record, so the header is taken only from the first record even when
            // containsHeader is false.
            headerRead = true;
        }

        return records;
    }

    /// <summary>
    /// An escaped "" inside quotes gives one quote, and the surrounding quotes are removed. An
    /// empty line gives one empty field, and a trailing comma gives a trailing empty field.
    /// </summary>
    public static IEnumerable<string> SplitCSVLine(string line)
    {
        if (line == null)
            yield break;

        var field = new StringBuilder();
        bool inQuotes = false;

        for (int i = 0; i < line.Length; i++)
        {
            char c = line[i];

            if (c == '"')
            {
                if (inQuotes && i + 1 < line.Length && line[i + 1] == '"')
                {
                    field.Append('"');
                    i++;
                }
                else
                {
                    inQuotes = !inQuotes;
                }
            }
            else if (c == ',' && !inQuotes)
            {
                yield return field.ToString();
                field.Clear();
            }
            else
            {
                field.Append(c);
            }
        }

        yield return field.ToString();
    }

    /// <summary>
    /// trimEntries is also passed as trimHeaders, so headers are trimmed only when entries are.
    /// </summary>
    public static string[][] Parse(string csv, bool containsHeader, out string[] headers, bool trimEntries = false)
    {
        using var reader = new StringReader(csv);
        return ReadCSV(reader, out headers, containsHeader, trimEntries)
            .Select(r => trimEntries ? r.Select(f => f.Trim()).ToArray() : r)
            .ToArray();
    }

    //Helper
    static bool IsRecordComplete(string s)
    {
        // Doubled quotes add two, so they never change whether the count is even.
        int quoteCount = s.Count(c => c == '"');
        return quoteCount % 2 == 0;
    }

    #region Legacy codes
    /// <summary>
    /// Parse a CSV file. For safety, call this in a try catch block.
    /// SplitCommaSeperatedValues may throw an exception, but normally it would work fine.
    /// If columns are entirely empty, you may need to extrapolate it.
    /// </summary>
    /// <param name="path">The filepath of the file to be opened to read.</param>
    /// <param name="headers">The headers outputted. Null if header is false.</param>
    /// <param name="containsHeader">Header is the first line, outputted as headers variable and not containing it.</param>
    /// <returns></returns>
    [Obsolete]
    public static IEnumerable<string[]> ReadCSVFileSimple(string path, out string[] headers, bool containsHeader = true)
    {
        // Lines are split on their own, so quoted fields spanning several lines are not supported
        // here.
        var lines = File.ReadLines(path);
        if (containsHeader)
        {
            // Read fully so the header and the body come from one pass over the file.
            var array = lines.ToArray();
            headers = StringHelper.SplitCommaSeperatedValues(array.First(), false).ToArray();
            return array.Skip(1).Select(line => StringHelper.SplitCommaSeperatedValues(line, false).ToArray());
        }
        else
        {
            headers = null;
            return lines.Select(line => StringHelper.SplitCommaSeperatedValues(line, false).ToArray());
        }
    }

    /// <summary>
    /// Parse CSV from a string. For safety, call this in a try catch block.
    /// SplitCommaSeperatedValues may throw an exception, but normally it would work fine.
    /// If columns are entirely empty, you may need to extrapolate it.
    /// </summary>
    /// <param name="text">The string representing the CSV.</param>
    /// <param name="headers">The headers outputted. Null if header is false.</param>
    /// <param name="containsHeader">Header is the first line, outputted as headers variable and not containing it.</param>
    /// <returns></returns>
    [Obsolete]
    public static IEnumerable<string[]> ParseCSVSimple(string text, out string[] headers, bool containsHeader = true)
    {
        // Empty or whitespace-only text throws here instead of returning no rows.
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new ArgumentException("Text is empty.");
        }
        var lines = StringHelper.SplitLines(text, true);
        if (containsHeader)
        {
            headers = StringHelper.SplitCommaSeperatedValues(lines.First(), false).ToArray();
            return lines.Skip(1).Select(line => StringHelper.SplitCommaSeperatedValues(line, false).ToArray());
        }
        else
        {
            headers = null;
            return lines.Select(line => StringHelper.SplitCommaSeperatedValues(line, false).ToArray());
        }
    }

    [Obsolete]
    public static string[][] ParseSimple(string csv, bool containsHeader, out string[] headers, bool trimEntries)
    {
        // The result is lazy, so splitting errors appear only when it is enumerated below.
        var result = ParseCSVSimple(csv, out headers, containsHeader);

        if (trimEntries)
        {
            return result.Select(line => line.Select(entry => entry.Trim()).ToArray()).ToArray();
        }
        return result.ToArray();
    }
    #endregion
}
