using System;
using System.Collections.Generic;

namespace Solverex.Graphics.ShadowGUI.Printing;

/// <summary>
/// Reads a page range as the platform dialog types it, like <c>1-5, 8, 11-13</c>, into 0-based
/// page indices.
/// </summary>
public static class PageRanges
{
    public static IReadOnlyList<int> Parse(string? range, int pageCount) => Parse(range, pageCount, out _);

    /// <summary>
    /// Parses <paramref name="range"/>; when a character cannot be read, the rest of the text
    /// from there is returned in <paramref name="unreadable"/> and the pages read so far are kept.
    /// </summary>
    public static IReadOnlyList<int> Parse(string? range, int pageCount, out string? unreadable)
    {
        unreadable = null;
        var pages = new List<int>();
        // A document with no pages selects nothing, whatever the range text says.
        if (pageCount <= 0)
            return pages;

        // Null, empty or blank text means every page, in document order.
        if (string.IsNullOrWhiteSpace(range))
        {
            for (var page = 0; page < pageCount; page++)
                pages.Add(page);
            return pages;
        }

        // En and em dashes count as range dashes and semicolons as separators. Each replacement is
        // one character for one character, so indices into text still match the original range.
        var text = range.Replace('–', '-').Replace('—', '-').Replace(';', ',');
        var numbers = new List<int>();
        var openEnded = false;

        for (var index = 0; index < text.Length; index++)
        {
            var start = index;
            long number = 0;
            while (index < text.Length && char.IsAsciiDigit(text[index]))
            {
                // Digits are capped at pageCount + 1. A huge number cannot overflow and still
                // reads as past the end. With 10 pages, "99999999999" becomes 11.
                number = Math.Min(number * 10 + (text[index] - '0'), pageCount + 1L);
                index++;
            }

            if (index > start)
            {
                // A number with no dash before it begins a new segment, so "1 5" gives pages 1 and 5.
                if (numbers.Count > 0 && !openEnded)
                {
                    Join(numbers, pages, pageCount);
                    numbers.Clear();
                }
                numbers.Add((int)number);
                openEnded = false;
            }

            if (index == text.Length)
                break;

            var symbol = text[index];
            if (symbol == '-')
            {
                openEnded = true;
                // A leading dash starts at 0, which Add clamps to page 1. With 10 pages, "-3"
                // gives pages 1 to 3.
                if (numbers.Count == 0)
                    numbers.Add(0);
            }
            else if (symbol == ',')
            {
                if (openEnded && numbers.Count > 0)
                    numbers.Add(pageCount + 1);
                Join(numbers, pages, pageCount);
                numbers.Clear();
                openEnded = false;
            }
            else if (!char.IsWhiteSpace(symbol))
            {
                // Pages read before the bad character are kept and returned. The remainder is
                // reported, not thrown.
                unreadable = range.Substring(index).Trim();
                return pages;
            }
        }

        if (openEnded && numbers.Count > 0)
            numbers.Add(pageCount + 1);
        Join(numbers, pages, pageCount);
        return pages;
    }

    /// <summary>
    /// Consecutive numbers pair up into spans. With "1-3-5", the spans are 1 to 3 and then 4 to 5,
    /// so page 3 appears once.
    /// </summary>
    static void Join(List<int> numbers, List<int> pages, int pageCount)
    {
        if (numbers.Count == 0)
            return;

        if (numbers.Count == 1)
        {
            // A lone number is a single page. It is dropped when it is out of range, not clamped.
            Add(numbers[0], numbers[0], false, pages, pageCount);
            return;
        }

        for (var i = 0; i < numbers.Count - 1; i++)
        {
            var from = numbers[i];
            var to = numbers[i + 1];

            // A chained range like 1-3-5 does not repeat the page it passes through.
            if (i > 0)
            {
                if (from > to)
                    from--;
                else if (from < to)
                    from++;
            }

            Add(from, to, from != to, pages, pageCount);
        }
    }

    static void Add(int first, int last, bool sequence, List<int> pages, int pageCount)
    {
        if (!sequence)
        {
            if (first >= 1 && first <= pageCount)
                pages.Add(first - 1);
            return;
        }

        // A span lying wholly before page 1 or wholly after the last page adds nothing. A span
        // that overlaps the document is clamped to it. With 10 pages, "8-20" gives 8, 9 and 10.
        if ((first < 1 && last < 1) || (first > pageCount && last > pageCount))
            return;

        first = Math.Clamp(first, 1, pageCount);
        last = Math.Clamp(last, 1, pageCount);
        // A descending span prints backwards, so "5-3" gives pages 5, 4 and 3.
        var step = last >= first ? 1 : -1;

        // The loop ends when it reaches last, so the span includes both ends. After clamping, the
        // loop always reaches last.
        for (var page = first; ; page += step)
        {
            pages.Add(page - 1);
            if (page == last)
                break;
        }
    }
}
