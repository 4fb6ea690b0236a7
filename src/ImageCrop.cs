/*
 * Appends a page showing one rectangle of an existing page of a PDF. The new page reuses the
 * source page's resources and content streams rather than copying them, wrapped between a stream
 * that shifts coordinates and one that closes the graphics state. The document is then saved and
 * returned as new bytes.
 */
using System.Globalization;
using System.IO;
using System.Text;
using Avalonia;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;

namespace PdfTool;

internal static class ImageCrop
{
    public static byte[] AppendCroppedPage(byte[] pdf, int source, Rect crop)
    {
        using var input = new MemoryStream(pdf);
        using var doc = PdfReader.Open(input);
        var page = doc.Pages[source];
        double height = page.Height.Point;
        var copy = doc.AddPage();
        copy.Width = XUnit.FromPoint(crop.Width);
        copy.Height = XUnit.FromPoint(crop.Height);

        // Share original resources/content, shifted so the crop area lands on the new page.
        page.Elements["/Resources"] = Shared(doc, page.Elements["/Resources"]);
        // Both pages now point at the same resources object, so fonts and images named in the
        // shared content resolve on the copy.
        copy.Elements["/Resources"] = page.Elements["/Resources"];
        // PDF y grows upward while Rect's Bottom is measured from the top. For example, with
        // height 800, X 100 and Bottom 250, the translation is (-100, -550), moving the crop's
        // lower-left corner (100, 550) to the new page's origin.
        var before = Stream(doc, $"q 1 0 0 1 {F(-crop.X)} {F(-(height - crop.Bottom))} cm\n");
        // Q closes the q opened in the first stream.
        var after = Stream(doc, "\nQ\n");
        var contents = new PdfArray(doc);
        contents.Elements.Add(before.Reference!);
        var oldContents = page.Elements["/Contents"];
        switch (oldContents)
        {
            // A content list stored as an object of its own is read through its reference.
            case PdfReference { Value: PdfArray listed }: foreach (var item in listed.Elements) contents.Elements.Add(item); break;
            case PdfReference reference: contents.Elements.Add(reference); break;
            case PdfArray arrayContents: foreach (var item in arrayContents.Elements) contents.Elements.Add(item); break;
            // An inline content dictionary is made indirect, so both pages reference one object.
            case PdfDictionary dictContents:
                var sharedContents = Shared(doc, dictContents);
                page.Elements["/Contents"] = sharedContents;
                contents.Elements.Add(sharedContents);
                break;
        }
        contents.Elements.Add(after.Reference!);
        copy.Elements["/Contents"] = contents;
        using var output = new MemoryStream();
        doc.Save(output);
        return output.ToArray();
    }

    /// <summary>
    /// Inline dictionaries become new indirect objects, and already indirect ones yield their
    /// reference. Null yields a new empty dictionary.
    /// </summary>
    private static PdfItem Shared(PdfDocument doc, PdfItem? item) => item switch
    {
        PdfDictionary { Reference: null } d => AddObject(doc, d),
        PdfDictionary { Reference: var r } when r is not null => r,
        _ when item is not null => item,
        _ => new PdfDictionary(doc)
    };

    private static PdfReference AddObject(PdfDocument doc, PdfDictionary dict)
    {
        doc.Internals.AddObject(dict);
        return dict.Reference!;
    }

    private static PdfDictionary Stream(PdfDocument doc, string ops)
    {
        var dict = new PdfDictionary(doc);
        doc.Internals.AddObject(dict);
        dict.CreateStream(Encoding.ASCII.GetBytes(ops));
        return dict;
    }

    /// <summary>
    /// The invariant culture keeps '.' as the decimal separator, and the format keeps at most four
    /// decimals: -12.34567 becomes "-12.3457".
    /// </summary>
    private static string F(double v) => v.ToString("0.####", CultureInfo.InvariantCulture);
}
