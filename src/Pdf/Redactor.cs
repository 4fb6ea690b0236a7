using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Avalonia;

namespace PdfTool.Pdf;

/// <summary>Takes what lies under the Redact markups out of a PDF for good.</summary>
public static class Redactor
{
    /// <summary>The redactions of each page that has any; the style is stored by name in Text.</summary>
    public static Dictionary<int, List<Redaction>> From(IReadOnlyDictionary<int, ImmutableList<Markup>> markups)
    {
        var result = new Dictionary<int, List<Redaction>>();
        foreach (var (page, marks) in markups)
        {
            var list = marks.Where(m => m.Kind == MarkupKind.Redact)
                .Select(m => new Redaction(new Rect(m.A, m.B).Normalize(),
                    Enum.TryParse<RedactStyle>(m.Text, out var style) ? style : RedactStyle.Black))
                .ToList();
            if (list.Count > 0) result[page] = list;
        }
        return result;
    }

    /// <summary>A copy with the text, pictures, drawings and comments under each redaction removed
    /// and the area covered; the input itself when there is nothing to redact. The copy keeps the
    /// file's encryption, so it opens with the same password.</summary>
    public static byte[] Apply(byte[] pdf, string? password, IReadOnlyDictionary<int, List<Redaction>> redactions)
    {
        if (redactions.Values.All(r => r.Count == 0)) return pdf;
        Pdfium.EnsureInitialised();
        // The pin must outlive the document. The inner finally closes the document before the
        // outer one frees the pin.
        var pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        try
        {
            lock (Pdfium.Sync)
            {
                var document = Pdfium.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (nuint)pdf.Length, password);
                // Handing back the input would leave the content in, so a file that can't be
                // redacted fails the save.
                if (document == 0) throw new InvalidOperationException("the redactions couldn't be applied");
                try
                {
                    foreach (var (index, list) in redactions)
                    {
                        var page = Pdfium.FPDF_LoadPage(document, index);
                        if (page == 0) throw new InvalidOperationException("the redactions couldn't be applied");
                        try
                        {
                            Pdfium.FPDF_GetPageSizeByIndexF(document, index, out var size);
                            // The areas are in the rotated view, y down from the crop box's top-left.
                            var toUser = PdfSession.UserToView(page, new Size(size.Width, size.Height)).Invert();
                            Redact(document, page, list, toUser);
                            Pdfium.FPDFPage_GenerateContent(page);
                        }
                        finally { Pdfium.FPDF_ClosePage(page); }
                    }
                    return PdfiumWriter.SaveCopy(document);
                }
                finally { Pdfium.FPDF_CloseDocument(document); }
            }
        }
        finally { pin.Free(); }
    }

    static void Redact(nint document, nint page, List<Redaction> redactions, Matrix toUser)
    {
        // The covers are made first, as a blur is drawn from the page before anything under it
        // goes, and put in last, so that one redaction never removes another's cover.
        var covers = redactions.Select(r => Cover(document, page, r, toUser)).ToList();
        foreach (var redaction in redactions)
        {
            var area = redaction.Area.TransformToAABB(toUser);
            Remove(page, area);
            // Removing shifts the later annotations down, so the comments are walked backwards.
            for (var i = Pdfium.FPDFPage_GetAnnotCount(page) - 1; i >= 0; i--)
            {
                var annot = Pdfium.FPDFPage_GetAnnot(page, i);
                var under = Pdfium.FPDFAnnot_GetRect(annot, out var r) != 0
                            && new Rect(r.Left, r.Bottom, r.Right - r.Left, r.Top - r.Bottom).Intersects(area);
                Pdfium.FPDFPage_CloseAnnot(annot);
                if (under) Pdfium.FPDFPage_RemoveAnnot(page, i);
            }
        }
        foreach (var cover in covers) Pdfium.FPDFPage_InsertObject(page, cover);
    }

    /// <summary>A filled rectangle over the area, or for a blur the pixelated picture of it.</summary>
    static nint Cover(nint document, nint page, Redaction redaction, Matrix toUser)
    {
        if (redaction.Style == RedactStyle.Blur) return Pixelated(document, page, redaction.Area, toUser);
        // A quarter-turned view maps to an upright rectangle, so the bounds are the area exactly.
        var area = redaction.Area.TransformToAABB(toUser);
        var cover = Pdfium.FPDFPageObj_CreateNewRect((float)area.X, (float)area.Y, (float)area.Width, (float)area.Height);
        var shade = redaction.Style == RedactStyle.White ? 255u : 0u;
        Pdfium.FPDFPageObj_SetFillColor(cover, shade, shade, shade, 255);
        Pdfium.FPDFPath_SetDrawMode(cover, Pdfium.FPDF_FILLMODE_WINDING, 0);
        return cover;
    }

    /// <summary>Removes the text, pictures and drawings that touch the area from the page.</summary>
    static void Remove(nint page, Rect area)
    {
        // Backwards, since removing shifts the later objects down.
        for (var i = Pdfium.FPDFPage_CountObjects(page) - 1; i >= 0; i--)
        {
            var obj = Pdfium.FPDFPage_GetObject(page, i);
            if (Pdfium.FPDFPageObj_GetBounds(obj, out var left, out var bottom, out var right, out var top) == 0
                || !new Rect(left, bottom, right - left, top - bottom).Intersects(area)) continue;
            var type = Pdfium.FPDFPageObj_GetType(obj);
            if (type == Pdfium.FPDF_PAGEOBJ_FORM && Pdfium.FPDFPageObj_GetMatrix(obj, out var m) != 0)
            {
                // PDFium writes no form XObject back, and other places may draw the same one, so
                // this use of it is unpacked: its objects go onto the page in its place, taken to
                // page space by its matrix, and the loop goes on through them.
                var count = Pdfium.FPDFFormObj_CountObjects(obj);
                for (var j = count - 1; j >= 0; j--)
                {
                    var inner = Pdfium.FPDFFormObj_GetObject(obj, (uint)j);
                    Pdfium.FPDFFormObj_RemoveObject(obj, inner);
                    Pdfium.FPDFPageObj_Transform(inner, m.A, m.B, m.C, m.D, m.E, m.F);
                    Pdfium.FPDFPageObj_TransformClipPath(inner, m.A, m.B, m.C, m.D, m.E, m.F);
                    Pdfium.FPDFPage_InsertObjectAtIndex(page, inner, (nuint)i + 1);
                }
                Pdfium.FPDFPage_RemoveObject(page, obj);
                Pdfium.FPDFPageObj_Destroy(obj);
                i += count;
            }
            else if (type is Pdfium.FPDF_PAGEOBJ_TEXT or Pdfium.FPDF_PAGEOBJ_IMAGE or Pdfium.FPDF_PAGEOBJ_PATH
                     && Pdfium.FPDFPage_RemoveObject(page, obj) != 0)
                Pdfium.FPDFPageObj_Destroy(obj);
        }
    }

    /// <summary>The area as a picture of one pixel per block, the block sized as ImageExport's
    /// pixelation sizes it: drawn that small, each pixel is its block's average colour.</summary>
    static nint Pixelated(nint document, nint page, Rect area, Matrix toUser)
    {
        var block = Math.Max(6, Math.Min(area.Width, area.Height) / 3);
        var width = Math.Max(1, (int)Math.Ceiling(area.Width / block));
        var height = Math.Max(1, (int)Math.Ceiling(area.Height / block));
        var bitmap = Pdfium.FPDFBitmap_CreateEx(width, height, Pdfium.FPDFBitmap_BGRA, 0, 0);
        Pdfium.FPDFBitmap_FillRect(bitmap, 0, 0, width, height, 0xFFFFFFFF);
        float sx = (float)(width / area.Width), sy = (float)(height / area.Height);
        var matrix = new Pdfium.FS_MATRIX { A = sx, D = sy, E = (float)(-area.X * sx), F = (float)(-area.Y * sy) };
        var clip = new Pdfium.FS_RECTF { Right = width, Bottom = height };
        Pdfium.FPDF_RenderPageBitmapWithMatrix(bitmap, page, ref matrix, ref clip, 0);
        var image = Pdfium.FPDFPageObj_NewImageObj(document);
        Pdfium.FPDFImageObj_SetBitmap(null!, 0, image, bitmap);
        Pdfium.FPDFBitmap_Destroy(bitmap);
        // The picture's unit square, its top row at 1, stretched over the area and taken to user space.
        var m = new Matrix(area.Width, 0, 0, -area.Height, area.X, area.Bottom) * toUser;
        Pdfium.FPDFImageObj_SetMatrix(image, m.M11, m.M12, m.M21, m.M22, m.M31, m.M32);
        return image;
    }
}
