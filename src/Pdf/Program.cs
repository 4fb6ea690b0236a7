/*
 * Converts between a page's drawing scale and the /VP viewport array on its PDF page. Read opens a
 * byte buffer, with a password if one is given. ReadPage then scans each page's viewports for a
 * measure whose first X number format supplies a factor and a unit. Write goes the other way and
 * builds one page-sized viewport with number formats for length, distance and area. Resolve and
 * Number let both paths accept direct values or indirect references.
 */
using System;
using System.Globalization;
using System.IO;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;

namespace PdfTool.Pdf;

/// <summary>Reads and writes a page's drawing scale as a PDF viewport that
/// carries a measure dictionary, the form PDF viewers use for their
/// measuring tools.</summary>
public static class ScalePdf
{
    /// <summary>The scale of every page that has one, keyed by page index.
    /// Where a page has several viewports, the one with the largest box
    /// wins.</summary>
    public static System.Collections.Generic.Dictionary<int, double> Read(byte[] bytes, string? password)
    {
        using var doc = password is null
            ? PdfReader.Open(new MemoryStream(bytes), PdfDocumentOpenMode.Import)
            : PdfReader.Open(new MemoryStream(bytes), password, PdfDocumentOpenMode.Import);
        var result = new System.Collections.Generic.Dictionary<int, double>();
        // Pages without a usable viewport get no key, so the result can be sparse. For three pages
        // where only the second has one, it holds just key 1.
        for (var i = 0; i < doc.PageCount; i++)
            if (ReadPage(doc.Pages[i]) is { } mm)
                result[i] = mm;
        return result;
    }

    private static double? ReadPage(PdfPage page)
    {
        if (Resolve(page.Elements["/VP"]) is not PdfArray viewports) return null;
        double? mm = null;
        // Starting below zero lets a viewport with a zero-area box still be chosen.
        var bestArea = -1.0;
        foreach (var raw in viewports.Elements)
        {
            if (Resolve(raw) is not PdfDictionary vp) continue;
            if (Resolve(vp.Elements["/Measure"]) is not PdfDictionary measure) continue;
            if (measure.Elements.GetName("/Subtype") is not ("/RL" or "")) continue;
            if (Resolve(measure.Elements["/X"]) is not PdfArray xs || xs.Elements is not { Count: > 0 }) continue;
            if (Resolve(xs.Elements[0]) is not PdfDictionary x0) continue;
            var state = Number(x0.Elements["/C"]);
            var perMillimetre = Measurement.MillimetresPer(x0.Elements.GetString("/U"));
            // A zero or negative factor, or a unit that MillimetresPer returns null for, drops
            // this viewport.
            if (state is not > 0 || perMillimetre is null) continue;

            var box = vp.Elements.GetRectangle("/BBox");
            var area = Math.Abs(box.Width * box.Height);
            // The strict comparison keeps the first of equally sized viewports. For example, boxes
            // of 100 by 50 and 200 by 300 give areas 5000 and 60000, so the second viewport's
            // scale is returned.
            if (area > bestArea)
            {
                bestArea = area;
                // The scale is the X factor times the millimetre value MillimetresPer gives for
                // the unit.
                mm = state.Value * perMillimetre.Value;
            }
        }
        return mm;
    }

    /// <summary>Writes a viewport covering the page with the given scale.
    /// Pass <c>null</c> to remove the page's viewports.</summary>
    public static void Write(PdfDocument doc, PdfPage page, double? mmPerPoint)
    {
        if (mmPerPoint is not { } perPoint)
        {
            // This removes every viewport on the page, not only ones this method wrote.
            page.Elements.Remove("/VP");
            return;
        }

        var frame = page.Elements.GetRectangle("/CropBox");
        // A missing crop box reads as a zero rectangle, so the media box frames the viewport
        // instead.
        if (frame.IsZero) frame = page.MediaBox;
        var perMillimetre = Measurement.Ratio(perPoint);

        var millimetres = Format(doc, "mm", perPoint, 1);
        // With X in millimetres, the area factor 0.000001 turns square millimetres into square
        // metres, shown to hundredths.
        var areas = Format(doc, "m²", 0.000001, 100);
        var measure = new PdfDictionary(doc);
        measure.Elements.SetName("/Type", "/Measure");
        measure.Elements.SetName("/Subtype", "/RL");
        measure.Elements["/R"] = new PdfString(
            "1 mm = " + perMillimetre.ToString("0.###", CultureInfo.InvariantCulture) + " mm");
        measure.Elements["/X"] = Array(doc, millimetres);
        measure.Elements["/D"] = Array(doc, Format(doc, "mm", 1, 1));
        measure.Elements["/A"] = Array(doc, areas);

        var bubble = new PdfDictionary(doc);
        bubble.Elements.SetName("/Type", "/Viewport");
        bubble.Elements["/BBox"] = frame;
        bubble.Elements["/Name"] = new PdfString("Page scale");
        bubble.Elements["/Measure"] = measure;
        // A fresh one-element array replaces any viewports already on the page.
        page.Elements["/VP"] = Array(doc, bubble);
    }

    private static PdfDictionary Format(PdfDocument doc, string unit, double factor, int precision)
    {
        var number = new PdfDictionary(doc);
        number.Elements.SetName("/Type", "/NumberFormat");
        number.Elements["/U"] = new PdfString(unit, PdfSharp.Pdf.PdfStringEncoding.Unicode);
        number.Elements["/C"] = new PdfReal(factor);
        number.Elements.SetInteger("/D", precision);
        return number;
    }

    private static PdfArray Array(PdfDocument doc, PdfItem item) =>
        new(doc) { Elements = { item } };

    private static PdfItem? Resolve(PdfItem? item) => item is PdfSharp.Pdf.Advanced.PdfReference r ? r.Value : item;

    /// <summary>
    /// Numbers may be stored directly or as indirect objects, so both forms of reals and integers
    /// are accepted, and anything else yields null.
    /// </summary>
    private static double? Number(PdfItem? item) => Resolve(item) switch
    {
        PdfReal r => r.Value,
        PdfInteger i => i.Value,
        PdfRealObject r => r.Value,
        PdfIntegerObject i => i.Value,
        _ => null,
    };
}
