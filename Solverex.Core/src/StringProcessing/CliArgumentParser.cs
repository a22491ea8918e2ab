/*
 * Splits a raw command-line string into arguments in one character scan; whitespace ends a token
 * only outside quotes. Single or double quotes group text, and inside them a doubled quote
 * character or a backslash escape produces a literal character. Outside quotes, a backslash
 * escapes only quotes and backslashes. The local FlushToken moves the buffer into the result based
 * on a flag rather than on length. An unclosed quote raises FormatException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Solverex.Core.StringProcessing;

public static class CliArgumentParser
{
    public static string[] ParseArguments(string raw)
    {
        if (raw == null) throw new ArgumentNullException(nameof(raw));

        var args = new List<string>();
        var sb = new StringBuilder();
        int i = 0, n = raw.Length;

        bool inQuotes = false;
        char quoteChar = '\0';
        // Set by any quote or appended character, so a pair of empty quotes yields one
        // empty-string argument rather than none.
        bool anyCharInToken = false;

        while (i < n && char.IsWhiteSpace(raw[i])) i++;

        while (i < n)
        {
            char c = raw[i];

            if (!inQuotes && char.IsWhiteSpace(c))
            {
                FlushToken();
                while (i < n && char.IsWhiteSpace(raw[i])) i++;
                continue;
            }

            // The quote characters are not kept; a quote opening mid-token, as in a"b c", joins
            // the surrounding text into the single argument ab c.
            if (!inQuotes && (c == '"' || c == '\''))
            {
                inQuotes = true;
                quoteChar = c;
                anyCharInToken = true;
                i++;
                continue;
            }

            // Inside quotes, a doubled quote-char yields a literal quote-char; a single one ends the quotes.
            if (inQuotes && c == quoteChar)
            {
                // For 'it''s', this appends one ' and skips both characters, giving it's.
                if (i + 1 < n && raw[i + 1] == quoteChar)
                {
                    sb.Append(quoteChar);
                    anyCharInToken = true;
                    i += 2;
                    continue;
                }
                //Close quote
                inQuotes = false;
                quoteChar = '\0';
                i++;
                continue;
            }

            if (c == '\\')
            {
                if (inQuotes)
                {
                    // A backslash at the very end of the input is kept literally; the unclosed
                    // quote then still throws below.
                    if (i + 1 >= n)
                    {
                        sb.Append('\\');
                        anyCharInToken = true;
                        i++;
                        continue;
                    }

                    char next = raw[i + 1];
                    switch (next)
                    {
                        case '\\': sb.Append('\\'); i += 2; anyCharInToken = true; continue;
                        case '"': sb.Append('"'); i += 2; anyCharInToken = true; continue;
                        case '\'': sb.Append('\''); i += 2; anyCharInToken = true; continue;
                        case 'n': sb.Append('\n'); i += 2; anyCharInToken = true; continue;
                        case 't': sb.Append('\t'); i += 2; anyCharInToken = true; continue;
                        case 'r': sb.Append('\r'); i += 2; anyCharInToken = true; continue;
                        default:
                            //Preserve path seperator behaviour
                            sb.Append('\\');
                            anyCharInToken = true;
                            i++;
                            continue;
                    }
                }

                //We're not in quotes case, we would need to check if it's escaping a quote
                if (i + 1 < n)
                {
                    char next = raw[i + 1];
                    if (next == '"' || next == '\'' || next == '\\')
                    {
                        sb.Append(next);
                        anyCharInToken = true;
                        i += 2;
                        continue;
                    }
                }
                //Else, push the char onto the output
                sb.Append('\\');
                anyCharInToken = true;
                i++;
                continue;
            }

            //Push as-is
            sb.Append(c);
            anyCharInToken = true;
            i++;
        }

        if (inQuotes)
        {
            throw new FormatException($"Unmatched quote ({quoteChar}).");
        }

        // Emits the last token, since the input need not end in whitespace.
        FlushToken();
        return args.ToArray();

        void FlushToken()
        {
            if (anyCharInToken)
            {
                args.Add(sb.ToString());
                sb.Clear();
                anyCharInToken = false;
            }
        }
    }
}
