using PdfSharp.Pdf;

namespace PdfTool.Pdf;

/// <summary>Copies a document's bookmarks onto an output through a page mapping.</summary>
public static class Outline
{
    public static void Write(PdfOutlineCollection into, IEnumerable<PdfBookmark> bookmarks,
        Func<int, PdfPage> pageFor)
    {
        foreach (PdfBookmark b in bookmarks)
        {
            // A bookmark whose page is not in the output gives its place to its children.
            // One without a page is pointed at the first page of whatever it contains,
            // and dropped where there is none.
            if (b.Page is { } index && pageFor(index) == null && b.Children.Count > 0)
            {
                Write(into, b.Children, pageFor);
                continue;
            }
            var page = FirstPage(b, pageFor);
            if (page == null) continue;
            // Children are written under the new entry, so the nesting is kept. The false keeps
            // the entry closed.
            Write(into.Add(b.Title, page, false).Outlines, b.Children, pageFor);
        }
    }

    private static PdfPage FirstPage(PdfBookmark bookmark, Func<int, PdfPage> pageFor)
    {
        // A bookmark's own page comes first. Otherwise the search is depth-first, so it finds the
        // first page in document order among its descendants.
        if (bookmark.Page is { } i && pageFor(i) is { } own) return own;
        foreach (PdfBookmark child in bookmark.Children)
        {
            if (FirstPage(child, pageFor) is { } page) return page;
        }
        return null;
    }
}
