using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace PdfTool;

/// <summary>
/// Page selections such as "all", "1", "1-3,5" or "2-last": comma-separated page numbers and
/// ranges, counted from 1, where "last" stands for the document's last page.
/// </summary>
public static class PagesRangeParser
{
    private const string All = "all";
    private const string Last = "last";

    /// <summary>
    /// Throws FormatException with a message naming the bad part.
    /// </summary>
    public static void ValidateSyntax(string pages) => ParseParts(pages);

    /// <summary>
    /// The selected page numbers that exist in a document of pageCount pages, ascending and each
    /// once; numbers past the end are left out rather than failing, as a rule serves documents of
    /// any length.
    /// </summary>
    public static IReadOnlyList<int> GetPages(string pages, int pageCount)
    {
        var result = new SortedSet<int>();
        foreach ((int from, int to) in ParseParts(pages))
        {
            // Zero stands for "last" until the page count is known.
            int first = from == 0 ? pageCount : from;
            int end = to == 0 ? pageCount : Math.Min(to, pageCount);
            for (int page = first; page <= end; page++)
                result.Add(page);
        }
        return result.ToList();
    }

    private static List<(int From, int To)> ParseParts(string pages)
    {
        string text = pages?.Trim() ?? string.Empty;
        if (text.Length == 0)
            throw new FormatException("Pages are not set: use \"all\", a number, a range such as 1-3, or a comma list.");
        if (string.Equals(text, All, StringComparison.OrdinalIgnoreCase))
            return new List<(int, int)> { (1, 0) };
        var parts = new List<(int, int)>();
        foreach (string raw in text.Split(','))
        {
            string part = raw.Trim();
            int dash = part.IndexOf('-');
            int from = ParsePage(dash < 0 ? part : part.Substring(0, dash), part);
            int to = dash < 0 ? from : ParsePage(part.Substring(dash + 1), part);
            // "last" (0) closes any range; a range running backwards selects nothing, so it is
            // taken as a typing slip.
            if (from == 0 && to != 0 || to != 0 && to < from)
                throw new FormatException("Page range '" + part + "' runs backwards.");
            parts.Add((from, to));
        }
        return parts;
    }

    private static int ParsePage(string text, string part)
    {
        text = text.Trim();
        if (string.Equals(text, Last, StringComparison.OrdinalIgnoreCase))
            return 0;
        if (int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out int page) && page > 0)
            return page;
        throw new FormatException("'" + part + "' is not a page number or range (pages count from 1).");
    }
}
