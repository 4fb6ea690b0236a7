/*
 * Builds new PDF bytes from existing PDF bytes. Build edits the original in Modify mode: it
 * applies redaction, markups and scale changes, then drops pages and moves or duplicates the rest
 * into the layout order, rebuilds the bookmarks and may compress. Extract imports the chosen pages
 * into a fresh document instead. Combine concatenates whole sources and carries over their links
 * and bookmarks. Append adds chosen pages of a second file. All of these read through Open and
 * write through Save.
 */
using System.Collections.Immutable;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfTool.Pdf;

/// <summary>
/// Source is an index into the opened document's pages, and Rotation is a number of quarter turns
/// added to that page's existing /Rotate.
/// </summary>
public sealed record PageEntry(int Id, int Source, int Rotation);

/// <summary>Produces a brand-new PDF: reorder, extract, combine, insert.</summary>
public static class PdfEditor
{
    public static byte[] Build(byte[] original, string? password, IReadOnlyList<PageEntry> layout,
        IReadOnlyDictionary<int, ImmutableList<Markup>> markups, Scales scales, CompressionLevel? compression = null)
    {
        // Redaction runs on the bytes before anything else; because original is reassigned, the
        // bookmarks read further down also come from the redacted bytes.
        original = Redactor.Apply(original, password, Redactor.From(markups));
        using var doc = Open(original, password, PdfDocumentOpenMode.Modify);
        // Snapshot taken before any removal, so pages[i] still means original page i after the
        // document's own list shifts.
        var pages = Enumerable.Range(0, doc.PageCount).Select(i => doc.Pages[i]).ToList();
        var keep = layout.Select(e => e.Source).ToHashSet();
        var imports = new Dictionary<int, (PdfPage Page, int Ordinal)>();
        // TryAdd keeps the first layout position of each source page, so for a page listed twice
        // the first placement is recorded.
        for (int i = 0; i < layout.Count; i++) imports.TryAdd(layout[i].Source, (pages[layout[i].Source], i));
        foreach (int index in keep)
            if (markups.TryGetValue(index, out var marks) && marks.Count > 0)
                MarkupPdf.Write(doc, pages[index], pages[index].Rotate, marks, scales.For(index), scales.Unit, imports);
        foreach (var (i, rotation) in scales.Changed)
            if (keep.Contains(i)) ScalePdf.Write(doc, pages[i], rotation);

        // RemoveAt shifts the indices of later pages, so delete last to first.
        for (int i = pages.Count - 1; i >= 0; i--)
            if (!keep.Contains(i)) doc.Pages.RemoveAt(i);

        // Move Source to position Target, tracking the live page list as we go.
        var arranged = pages.Where((_, i) => keep.Contains(i)).ToList();
        // Each page's own /Rotate before any turn is added: a copy starts from it.
        var rotates = pages.Select(p => p.Rotate).ToList();
        // Example with three pages and sources [2, 0, 2]: page 1 is removed and arranged is [p0,
        // p2]. Target 0 moves p2 to the front, and target 1 finds p0 already there. Target 2 finds
        // p2 at index 0, which is below 2, so a clone is inserted: [p2, p0, copy of p2].
        for (int target = 0; target < layout.Count; target++)
        {
            var page = pages[layout[target].Source];
            int from = arranged.IndexOf(page);
            // A page already placed earlier in the layout is placed again as a copy of its own.
            if (from < target)
            {
                page = doc.Pages.Insert(target, (PdfPage)page.Clone());
                // The clone is reset to the page's starting /Rotate because the earlier placement
                // already had its own turn added at the end of this loop.
                page.Rotate = rotates[layout[target].Source];
                arranged.Insert(target, page);
            }
            else if (from != target)
            {
                doc.Pages.MovePage(from, target);
                arranged.RemoveAt(from);
                arranged.Insert(target, page);
            }
            page.Rotate = Rotated(page.Rotate, layout[target].Rotation);
        }
        // The outline is rebuilt from the original's bookmarks, so that none points at a dropped page.
        if (((PdfDictionary)doc.Internals.Catalog).Elements.GetDictionary("/Outlines") is not null)
        {
            // Bookmarks are rewritten only when the original has a non-empty outline; a page that
            // was dropped resolves to null, and a duplicated page resolves to its first placement.
            var outline = PdfSession.ReadBookmarks(original, password);
            if (outline is { Count: > 0 })
            {
                ((PdfDictionary)doc.Internals.Catalog).Elements.Remove("/Outlines");
                Outline.Write(doc.Outlines, outline, p => keep.Contains(p) ? pages[p] : null);
            }
        }
        // Compression runs last, so it sees the final page set and every stream added above.
        if (compression is { } level)
            PdfCompressor.Apply(doc, level);
        return Save(doc);
    }

    public static byte[] Extract(byte[] original, string? password, IReadOnlyList<PageEntry> pages,
        IReadOnlyDictionary<int, ImmutableList<Markup>> markups, Scales scales)
    {
        original = Redactor.Apply(original, password, Redactor.From(markups));
        using var source = Open(original, password, PdfDocumentOpenMode.Import);
        using var doc = new PdfDocument();
        // copies[i] is the imported page for pages[i], so a source listed twice is imported twice
        // as separate pages.
        var copies = pages.Select(entry => doc.AddPage(source.Pages[entry.Source])).ToList();
        var imports = new Dictionary<int, (PdfPage Page, int Ordinal)>();
        for (int i = 0; i < pages.Count; i++) imports.TryAdd(pages[i].Source, (copies[i], i));
        for (int i = 0; i < pages.Count; i++)
        {
            var entry = pages[i];
            var page = copies[i];
            if (markups.TryGetValue(entry.Source, out var marks) && marks.Count > 0)
                MarkupPdf.Write(doc, page, page.Rotate, marks, scales.For(entry.Source), scales.Unit, imports);
            // The rotation added for a scale change is written before the entry's own turn is
            // added to the page.
            if (scales.Changed.TryGetValue(entry.Source, out var rotation)) ScalePdf.Write(doc, page, rotation);
            page.Rotate = Rotated(page.Rotate, entry.Rotation);
        }
        var copyOf = new Dictionary<int, PdfPage>();
        for (int i = 0; i < pages.Count; i++) copyOf.TryAdd(pages[i].Source, copies[i]);
        // copyOf maps each source page to its first copy, and bookmarks to pages that were not
        // extracted resolve to null.
        Outline.Write(doc.Outlines, PdfSession.ReadBookmarks(original, password), p => copyOf.GetValueOrDefault(p));
        return Save(doc);
    }

    /// <summary>
    /// Copies each source's pages, bookmarks and links.
    /// </summary>
    public static byte[] Combine(IReadOnlyList<(byte[] Bytes, string? Password, string Name)> sources)
    {
        using var doc = new PdfDocument();
        int offset = 0;
        var copies = new List<(string Name, PdfPage First, IReadOnlyList<PdfBookmark>? Outline, List<PdfPage> Pages)>();
        foreach (var (bytes, password, name) in sources)
        {
            using var src = Open(bytes, password, PdfDocumentOpenMode.Import);
            // Link targets are detached before the pages are imported, then reattached to the new
            // copies, with offset being the number of pages added by the earlier sources.
            var links = MarkupPdf.DetachLinkTargets(src);
            var pages = new List<PdfPage>();
            for (int i = 0; i < src.PageCount; i++)
                pages.Add(doc.AddPage(src.Pages[i]));
            // Point at the array we just copied, never source.Pages[i].
            MarkupPdf.ReattachLinkTargets(doc, links, pages, offset);
            offset += src.PageCount;
            // A source with no pages adds nothing here, so it gets no section.
            if (pages.Count > 0)
                copies.Add((name, pages[0], PdfSession.ReadBookmarks(bytes, password), pages));
        }
        // The form is rebuilt once, after the pages of every source are in place.
        MarkupPdf.RebuildAcroForm(doc);
        // When any source has bookmarks, each source becomes a section.
        if (copies.Any(c => c.Outline is { Count: > 0 }))
            foreach (var (name, first, outline, originals) in copies)
            {
                string label = Path.GetFileNameWithoutExtension(name);
                // Each section is titled after the source's file name without its extension, or
                // "Untitled" when that is empty.
                var section = doc.Outlines.Add(label.Length > 0 ? label : "Untitled", first, true);
                // Bookmark page numbers are indexes within that one source, mapped onto its own
                // copied pages.
                Outline.Write(section.Outlines, outline, p => p < originals.Count ? originals[p] : null);
            }
        return Save(doc);
    }

    public static byte[] Append(byte[] original, string? password, byte[] other, string? otherPassword,
        IReadOnlyList<int> pages)
    {
        using var doc = Open(original, password, PdfDocumentOpenMode.Modify);
        using var source = Open(other, otherPassword, PdfDocumentOpenMode.Import);
        // Pages are appended at the end in list order, and an index listed twice is added twice.
        foreach (int index in pages) doc.AddPage(source.Pages[index]);
        return Save(doc);
    }

    public static int CountPages(byte[] bytes, string? password)
    {
        try
        {
            using var doc = Open(bytes, password, PdfDocumentOpenMode.Import);
            return doc.PageCount;
        }
        // PDFsharp says "A password is required…" or "The specified password is invalid"; callers
        // ask for one on NeedsPassword.
        catch (PdfReaderException ex) when (ex.Message.Contains("password"))
        {
            // Only reader errors whose message mentions a password are rethrown this way; other
            // errors propagate as they are.
            throw new PdfOpenException(ex.Message, needsPassword: true);
        }
    }

    private static PdfDocument Open(byte[] bytes, string? password, PdfDocumentOpenMode mode) =>
        password is null
            ? PdfReader.Open(new MemoryStream(bytes), mode)
            : PdfReader.Open(new MemoryStream(bytes), password, mode);

    private static byte[] Save(PdfDocument doc)
    {
        using var stream = new MemoryStream();
        // closeStream: false keeps the MemoryStream open so ToArray can still read it.
        doc.Save(stream, closeStream: false);
        return stream.ToArray();
    }

    /// <summary>
    /// The double modulo keeps the result within 0 to 359 for negative turns: 0 degrees with -1
    /// turn gives -90, then 270; 270 degrees with 2 turns gives 90.
    /// </summary>
    private static int Rotated(int degrees, int quarterTurns) => ((degrees + quarterTurns * 90) % 360 + 360) % 360;
}
