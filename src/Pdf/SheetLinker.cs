using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using Avalonia;

namespace PdfTool.Pdf;

/// <summary>Links the sheets of a drawing set to each other. Each page's
/// own sheet number is found from labelled title block cells and from
/// numbers written near the page's bottom-right corner, and every place a
/// sheet number is written on another page is then linked to that
/// sheet.</summary>
public static partial class SheetLinker
{
    /// <summary>The shape of a sheet number — <c>A101</c>, <c>SK-02</c>,
    /// <c>1.28</c>: up to four capitals, an optional separator, up to four
    /// digits, up to three dot- or underscore-joined groups of up to three
    /// digits, and an optional trailing letter.</summary>
    [GeneratedRegex("^[A-Z]{0,4}[-._]?\\d{1,4}(?:[._]\\d{1,3}){0,3}[A-Z]?$")]
    private static partial Regex SheetPattern();

    /// <summary>Standards, units, levels and other words that share the
    /// shape of a sheet number when a number is joined to them.</summary>
    private static readonly string[] NotSheets =
    [
        // Standards and codes.
        "AS", "NZS", "ISO", "EN", "BS", "NCC", "BCA",
        // Levels, abbreviations and registration numbers.
        "RL", "FFL", "SSL", "NGL", "CH", "NO", "PH", "PO", "ABN", "ACN",
        // States and territories.
        "VIC", "NSW", "QLD", "SA", "WA", "NT", "ACT", "TAS",
        "DP", "LOT", "R",
    ];

    /// <summary>Normalised labels that name a sheet number's cell in a
    /// title block. "DRAWING" and "SHEET" count only when followed by a
    /// number word.</summary>
    private static readonly string[] Labels =
    [
        "DWG", "DWGNO", "DRAWING", "DRAWINGNO", "DRG", "DRGNO", "SHEET", "SHEETNO",
        "DRAWINGNUMBER", "SHEETNUMBER",
    ];

    /// <summary>Upper-cased; where the number has letters, every character
    /// that is neither letter nor digit is dropped, so <c>BB-01</c> and
    /// <c>BB01</c> read alike.</summary>
    public static string Normalise(string number)
    {
        // Upper-casing first lets the letter test and the filter treat both cases alike.
        var upper = number.ToUpperInvariant();
        // A purely numeric number such as 1.28 keeps its dots, so 1.28 and 128 stay distinct.
        return upper.Any(char.IsLetter)
            ? new string(upper.Where(char.IsLetterOrDigit).ToArray())
            : upper;
    }

    private static string Letters(string token) =>
        new(token.ToUpperInvariant().TakeWhile(char.IsLetter).ToArray());

    public static bool LooksLikeSheet(string token, bool labelled = false)
    {
        var upper = token.ToUpperInvariant();
        // A match needs at least one digit, since the pattern alone would let a few letters
        // through.
        if (!SheetPattern().IsMatch(upper) || !upper.Any(char.IsDigit)) return false;
        // Paper sizes share the shape of a sheet number and are never taken as one.
        if (upper is "A0" or "A1" or "B1" or "A2" or "B2" or "A3" or "A4") return false;

        // "QLD" and the like are words, and a word joined to a number is
        // still not a sheet.
        var letters = Letters(upper);
        // Only the leading letters are compared, so NSW2000 is rejected whole.
        if (letters.Length > 0 && NotSheets.Contains(letters)) return false;

        // Any other letter prefix reads as a sheet number.
        if (letters.Length > 0) return true;

        // A bare number is trusted only under a label and with a
        // separator — "No 31" in an address is not a sheet.
        return labelled && upper.IndexOfAny(['.', '-', '_']) > 0;
    }

    public static IEnumerable<(string Token, int Index, int Length)> Tokens(string word)
    {
        var start = 0;
        // Running to one past the end treats the end of the word as a final joiner, so the last
        // token is yielded.
        for (var i = 0; i <= word.Length; i++)
        {
            bool joiner = i == word.Length;
            if (!joiner)
                joiner = word[i] switch
                {
                    '/' or '\\' or '(' or ')' or '[' or ']' or '"' or '\'' or ',' or ';' or ':'
                        => true,
                    _ => false,
                };
            if (!joiner) continue;

            // Trailing full stops end sentences rather than number
            // appendices.
            var end = i;
            while (end > start && word[end - 1] == '.') end--;
            // A token of only full stops, or an empty one between two joiners, is skipped.
            if (end > start) yield return (word[start..end], start, end - start);
            // Index and length refer to the original word, so callers can box just the token.
            start = i + 1;
        }
    }

    /// <summary>The sheet number of each page, or null where none was
    /// found. Each page's candidates are ranked by evidence; where pages
    /// share the same choice, they move on to their next candidate.</summary>
    /// <param name="pages">Each page's words and size.</param>
    /// <returns>One entry per page — the number as written, or null.</returns>
    public static List<string?> DetectSheetNumbers(IReadOnlyList<(List<PdfWord> Words, Size Page)> pages)
    {
        // Candidate lists are ranked best first and hold no two numbers that normalise alike.
        var candidates = pages.Select(p => Candidates(p.Words, p.Page)).ToList();
        var choice = new int[pages.Count];

        // Two pages cannot carry the same number, so every page whose
        // current choice collides with another page's takes its next
        // candidate, for at most six passes.
        for (var pass = 0; pass < 6; pass++)
        {
            // Pages that have run out of candidates drop out of the contest and end with null.
            var contested = Enumerable.Range(0, pages.Count)
                .Where(i => choice[i] < candidates[i].Count)
                .GroupBy(i => Normalise(candidates[i][choice[i]]))
                .Where(g => g.Count() > 1)
                .SelectMany(g => g)
                .ToList();
            if (contested.Count == 0) break;
            // Every page in a clash moves on, not just all but one, so neither keeps the shared
            // number.
            foreach (var i in contested) choice[i]++;
        }
        // After six passes, clashes still left are returned as they stand.
        return Enumerable.Range(0, pages.Count)
            .Select(i => choice[i] < candidates[i].Count ? candidates[i][choice[i]] : null)
            .ToList();
    }

    private static List<string> Candidates(List<PdfWord> words, Size page)
    {
        // Distances are measured in the label's own type size.
        var found = new List<(string Number, double Score)>();

        for (var j = 0; j < words.Count; j++)
        {
            var label = Normalise(words[j].Text);
            var next = j + 1 < words.Count ? Normalise(words[j + 1].Text) : "";
            // && binds before ||, and "is" takes the whole NO, N or NUMBER pattern, so DRAWING NO
            // and SHEET N both count.
            bool solo = Labels.Contains(label)
                && label is not ("DRAWING" or "SHEET")
                || (label is "DRAWING" or "SHEET") && next is "NO" or "N" or "NUMBER";
            if (!solo) continue;

            var cell = words[j].BoxOf(0, words[j].Text.Length);
            // The larger of font size and box height sets the distance unit, so spacing rules
            // scale with the type.
            var s = Math.Max(words[j].Size, cell.Height);
            var place = Place(cell, page);

            // A label heading a column of numbers is a drawing list, not a
            // title block cell.
            if (words.Count(w =>
                {
                    if (!Tokens(w.Text).Any(t => LooksLikeSheet(t.Token, labelled: true))) return false;
                    var centre = w.BoxOf(0, w.Text.Length).Center;
                    // Three or more numbers stacked within 40 sizes below and 6 across mark a list
                    // rather than a cell.
                    return centre.Y > cell.Center.Y && centre.Y - cell.Center.Y < s * 40
                        && Math.Abs(centre.X - cell.Center.X) < s * 6;
                }) < 3)
            {
                // The nearest plausible word wins.
                (string Number, double Dist)? best = null;
                foreach (var w in words)
                    foreach (var (tok, tokenIndex, tokenLength) in Tokens(w.Text))
                    {
                        if (!LooksLikeSheet(tok, labelled: true)) continue;
                        var box = w.BoxOf(tokenIndex, tokenLength);
                        var dx = box.Center.X - cell.Center.X;
                        var dy = box.Center.Y - cell.Center.Y;

                        // Beside it or below it, and close.
                        bool beside = Math.Abs(dy) < s * 0.8 && dx > 0 && dx < s * 25;
                        // Below may sit slightly left of the label, beside only to its right.
                        bool below = dy > 0 && dy < s * 4 && Math.Abs(dx) < s * 12;
                        if (!beside && !below) continue;

                        var dist = Math.Sqrt(dx * dx + dy * dy);
                        if (best is not { } b || dist < b.Dist) best = (tok, dist);
                    }
                if (best is { } chosen)
                    found.Add((chosen.Number, 1000 * place - chosen.Dist / s));
            }
        }

        // A number written near the bottom or right edge with no label:
        // weaker evidence than a labelled cell.
        foreach (var w in words)
            foreach (var (tok, tokenIndex, tokenLength) in Tokens(w.Text))
            {
                // Unlabelled, a bare number without letters is never accepted.
                if (!LooksLikeSheet(tok)) continue;
                var box = w.BoxOf(tokenIndex, tokenLength);
                var place = Place(box, page);
                // Only edge and corner positions count; a score is the type size times place, so
                // larger text ranks higher.
                if (place > 1)
                    found.Add((tok, Math.Max(w.Size, box.Height) * place));
            }

        // DistinctBy keeps the highest-scored spelling of each normalised number.
        return found.OrderByDescending(f => f.Score).Select(f => f.Number)
            .DistinctBy(Normalise).ToList();
    }

    /// <summary>Where a box sits on the page: 4 in the bottom-right
    /// corner, 2 near the right or bottom edge, 1 elsewhere.</summary>
    private static int Place(Avalonia.Rect box, Size page)
    {
        double x = box.Center.X / page.Width, y = box.Center.Y / page.Height;
        // The corner test runs first, so a box past both corner bounds scores 4, not 2.
        return x > 0.65 && y > 0.65 ? 4 : x > 0.75 || y > 0.8 ? 2 : 1;
    }

    /// <summary>Every place a page's sheet number is written on another
    /// page, with the page it is written on, its box, and the page it
    /// names.</summary>
    public static List<(int Page, Avalonia.Rect Box, int Number)> FindMentions(
        IReadOnlyList<(List<PdfWord> Words, Size Page)> pages, IReadOnlyList<string?> numbers)
    {
        var index = new Dictionary<string, int>();
        for (var i = 0; i < numbers.Count; i++)
            // Single characters are too short to be sheet numbers.
            if (numbers[i] is { Length: >= 2 } n) index.TryAdd(Normalise(n), i);

        var found = new List<(int Page, Avalonia.Rect Box, int Number)>();
        for (var page = 0; page < pages.Count; page++)
            foreach (var w in pages[page].Words)
                foreach (var (tok, tokenIndex, tokenLength) in Tokens(w.Text))
                    if (index.TryGetValue(Normalise(tok), out var number) && number != page)
                        found.Add((page, w.BoxOf(tokenIndex, tokenLength).Inflate(1), number));
        return found;
    }
}
