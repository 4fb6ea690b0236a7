using System;
using System.Collections.Generic;

namespace PdfTool;

// Parses page ranges such as "1-3, 5, 8-". Invalid input yields null instead of
// throwing.
public static class PageRanges
{
    /// <summary>Zero-based, in typed order, duplicates included.</summary>
    public static List<int>? Parse(string? text, int pageCount)
    {
        var pages = new List<int>();
        // Commas, semicolons and spaces all separate parts, so "1 - 3" becomes three parts and
        // fails. Empty text gives an empty list.
        foreach (var part in (text ?? "").Split([',', ';', ' '], StringSplitOptions.RemoveEmptyEntries))
        {
            string p = part.Replace('–', '-').Replace('—', '-');
            // A dash on its own, as in "1 - 3", is no range.
            if (p == "-") return null;
            int dash = p.IndexOf('-');
            int from, to;
            if (dash < 0)
            {
                if (!int.TryParse(p, out from)) return null;
                to = from;
            }
            else
            {
                string a = p[..dash], b = p[(dash + 1)..];
                // A missing start means page 1 and a missing end means the last page. Unparseable
                // numbers become -1, which the range check rejects.
                from = a.Length == 0 ? 1 : int.TryParse(a, out int f) ? f : -1;
                to = b.Length == 0 ? pageCount : int.TryParse(b, out int t) ? t : -1;
            }
            if (from < 1 || to < 1 || from > pageCount || to > pageCount) return null;
            // Ranges may run backwards: "5-3" with 10 pages yields 4, 3, 2.
            int step = from <= to ? 1 : -1;
            for (int n = from; n != to + step; n += step) pages.Add(n - 1);
        }
        return pages;
    }
}
