/*
 * Splits a line into whitespace-separated tokens; double quotes group text and are dropped.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace Solverex.Core.StringProcessing;

internal static class CommandLineTokenizer
{
    public static string[] Tokenize(string line)
    {
        if (line is null) throw new ArgumentNullException(nameof(line));

        var tokens = new List<string>();
        var sb = new StringBuilder();
        bool inQuotes = false;

        for(int i = 0; i < line.Length; i++)
        {
            char ch = line[i];

            if(ch == '"')
            {
                // Inside quotes the backslash was already appended, so it is trimmed off before
                // the quote is added. Outside quotes, the backslash stays and the quote still
                // toggles quoting.
                bool escaped = i > 0 && line[i - 1] == '\\';
                if (inQuotes && escaped)
                {
                    sb.Length -= 1;
                    sb.Append('"');
                    continue;
                }

                inQuotes = !inQuotes;
                continue;
            }

            if (!inQuotes && char.IsWhiteSpace(ch))
            {
                // Only a non-empty buffer is emitted, so empty quotes produce no token.
                if (sb.Length > 0)
                {
                    tokens.Add(sb.ToString());
                    sb.Clear();
                }
                continue;
            }

            sb.Append(ch);
        }

        if (inQuotes)
            throw new ArgumentException("Unterminated quote in command line.");

        if (sb.Length > 0)
            tokens.Add(sb.ToString());

        return tokens.ToArray();
    }
}
