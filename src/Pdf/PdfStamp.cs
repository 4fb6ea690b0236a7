/*
 * Turns one page of an in-memory PDF into a PNG that is cropped to its printed content, and also
 * counts the pages of a PDF. Each public method pins the byte array and loads the document inside
 * the lock on Pdfium.Sync. It closes the document before the pin is freed. Render first draws the
 * whole page at half scale, and Trim uses that draft to find the inked box. Draw then renders only
 * that box at a DPI chosen so that its longer side stays near 2500 pixels.
 */
using System.Runtime.InteropServices;
using SkiaSharp;

namespace PdfTool.Pdf;

public static class PdfStamp
{
    private const double MaxDpi = 300;
    private const int MaxPixels = 2500;

    public static int PageCount(byte[] pdf)
    {
        Pdfium.EnsureInitialised();
        // The array is pinned so that the native loader's pointer stays valid; the pin is freed
        // only after the document is closed.
        var pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        try
        {
            // Every native call runs under this shared lock, including the loading and closing of
            // documents.
            lock (Pdfium.Sync)
            {
                var document = Pdfium.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (nuint)pdf.Length, null);
                if (document == nint.Zero)
                    throw new InvalidDataException(Pdfium.FPDF_GetLastError() == 4
                        ? "it's password protected" : "it isn't a readable PDF");
                try { return Pdfium.FPDF_GetPageCount(document); }
                finally { Pdfium.FPDF_CloseDocument(document); }
            }
        }
        finally { pin.Free(); }
    }

    /// The page cropped to what is printed on it, rendered in colour as a PNG,
    /// together with its size in pixels and the DPI it was rendered at.
    public static (byte[] Png, int Width, int Height, double Dpi) Render(byte[] pdf, int index)
    {
        Pdfium.EnsureInitialised();
        var pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        try
        {
            lock (Pdfium.Sync)
            {
                var document = Pdfium.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (nuint)pdf.Length, null);
                if (document == nint.Zero) throw new InvalidDataException("it isn't a readable PDF");
                // Starts as zero so that the finally block closes the page only if it was loaded.
                var page = nint.Zero;
                try
                {
                    page = Pdfium.FPDF_LoadPage(document, index);
                    if (page == nint.Zero) throw new InvalidDataException($"page {index + 1} couldn't be read");
                    Pdfium.FPDF_GetPageSizeByIndexF(document, index, out var size);

                    // A coarse render finds the printed area; only that part is drawn in full.
                    var ink = Trim(page, size.Width, size.Height, scale: 0.5);
                    if (ink is null) throw new InvalidDataException($"page {index + 1} is blank");
                    var (ox, oy, w, h) = ink.Value;

                    // Dividing 180000, which is 2500 × 72, by the longer side keeps that side at
                    // about 2500 pixels. For a 612 × 792 pt box this gives about 227 DPI and 792 ×
                    // 227.3 / 72 ≈ 2500 pixels. A 400 pt box would need 450 DPI, so it is capped
                    // at 300.
                    var dpi = Math.Min(MaxDpi, 180000.0 / Math.Max(w, h));
                    var scale = dpi / 72;
                    // Rounding up with a minimum of one means even a sliver of ink yields a valid
                    // bitmap.
                    var pw = Math.Max(1, (int)Math.Ceiling(w * scale));
                    var ph = Math.Max(1, (int)Math.Ceiling(h * scale));
                    using var colour = Draw(page, pw, ph, scale, ox, oy);
                    using var image = SKImage.FromBitmap(colour);
                    using var png = image.Encode(SKEncodedImageFormat.Png, 100);
                    return (png.ToArray(), pw, ph, dpi);
                }
                finally
                {
                    if (page != nint.Zero) Pdfium.FPDF_ClosePage(page);
                    Pdfium.FPDF_CloseDocument(document);
                }
            }
        }
        finally { pin.Free(); }
    }

    /// The left, top, width and height, in PDF points, of everything actually printed.
    private static (double X, double Y, double W, double H)? Trim(
        nint page, double width, double height, double scale)
    {
        // At scale 0.5 a 612 × 792 pt page gives a 306 × 396 pixel probe.
        var w = Math.Max(1, (int)Math.Ceiling(width * scale));
        var h = Math.Max(1, (int)Math.Ceiling(height * scale));
        using var probe = Draw(page, w, h, scale, 0, 0);

        // Transparent and near-white pixels are treated as paper.
        const byte HalfTone = 245;
        var left = w; var right = -1; var top = h; var bottom = -1;
        for (var y = 0; y < h; y++)
            for (var x = 0; x < w; x++)
            {
                var p = probe.GetPixel(x, y);
                if (p.Alpha < 8 || (p.Red > HalfTone && p.Green > HalfTone && p.Blue > HalfTone)) continue;
                left = Math.Min(left, x); right = Math.Max(right, x);
                top = Math.Min(top, y); bottom = Math.Max(bottom, y);
            }
        // If no pixel counted as ink, right is still −1, and Render reports the page as blank.
        if (right < 0) return null;
        // Pixels are turned back into points by dividing by scale. The box gets a 2 pt margin and
        // is clamped to the page, so left = 10 px becomes 20 − 2 = 18 pt.
        var x0 = Math.Max(0, left / scale - 2);
        var y0 = Math.Max(0, top / scale - 2);
        return (x0, y0, Math.Min(width, (right + 1) / scale + 2) - x0,
            Math.Min(height, (bottom + 1) / scale + 2) - y0);
    }

    private static SKBitmap Draw(nint page, int w, int h, double scale, double x, double y)
    {
        var bitmap = new SKBitmap(new SKImageInfo(w, h, SKColorType.Bgra8888, SKAlphaType.Unpremul));
        // Pdfium draws straight into the SKBitmap's own pixel buffer, using its row stride, so no
        // copy is needed.
        var target = Pdfium.FPDFBitmap_CreateEx(w, h, 4, bitmap.GetPixels(), bitmap.RowBytes);
        // The buffer is filled with 0, which leaves any unpainted area with an alpha that Trim
        // counts as paper.
        Pdfium.FPDFBitmap_FillRect(target, 0, 0, w, h, 0);
        // Scales points to pixels and shifts the page so that point (x, y) lands at pixel (0, 0).
        var m = new Pdfium.FS_MATRIX { A = (float)scale, D = (float)scale, E = (float)(-x * scale), F = (float)(-y * scale) };
        var clip = new Pdfium.FS_RECTF { Left = 0, Top = 0, Right = w, Bottom = h };
        Pdfium.FPDF_RenderPageBitmapWithMatrix(target, page, ref m, ref clip, 1);
        // Only the native wrapper is destroyed here; the pixels belong to the returned bitmap, and
        // the caller disposes it.
        Pdfium.FPDFBitmap_Destroy(target);
        return bitmap;
    }
}
