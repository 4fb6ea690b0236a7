using System.Collections.Immutable;
using System.Runtime.InteropServices;
using System.Text;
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
            Remove(document, page, area);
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

    /// <summary>Removes what lies under the area from the page: the drawings it touches, the text
    /// and pictures wholly under it, and of those partly under it the characters or pixels under it.</summary>
    static void Remove(nint document, nint page, Rect area)
    {
        // Read before anything is taken out; the objects of an unpacked form keep their characters.
        var text = Pdfium.FPDFText_LoadPage(page);
        // Backwards, since removing shifts the later objects down.
        for (var i = Pdfium.FPDFPage_CountObjects(page) - 1; i >= 0; i--)
        {
            var obj = Pdfium.FPDFPage_GetObject(page, i);
            if (Pdfium.FPDFPageObj_GetBounds(obj, out var left, out var bottom, out var right, out var top) == 0) continue;
            var bounds = new Rect(left, bottom, right - left, top - bottom);
            if (!bounds.Intersects(area)) continue;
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
            // A drawing the area touches goes whole; text and pictures lose only what lies under it.
            else if (type is Pdfium.FPDF_PAGEOBJ_TEXT or Pdfium.FPDF_PAGEOBJ_IMAGE or Pdfium.FPDF_PAGEOBJ_PATH)
            {
                var stays = type != Pdfium.FPDF_PAGEOBJ_PATH && !area.Contains(bounds)
                            && (type == Pdfium.FPDF_PAGEOBJ_TEXT ? Cut(document, page, text, obj, area, i) : Paint(document, page, obj, area));
                if (!stays && Pdfium.FPDFPage_RemoveObject(page, obj) != 0) Pdfium.FPDFPageObj_Destroy(obj);
            }
        }
        Pdfium.FPDFText_ClosePage(text);
    }

    /// <summary>Whether the text object stays, cut down to its characters outside the area. Each
    /// run of them is set from its first one's origin, so it keeps its place; the first run is the
    /// object itself, the others copies in its font, size, colour and render mode put after it.</summary>
    static bool Cut(nint document, nint page, nint text, nint obj, Rect area, int index)
    {
        var chars = Enumerable.Range(0, Pdfium.FPDFText_CountChars(text))
            .Where(c => Pdfium.FPDFText_GetTextObject(text, c) == obj && Pdfium.FPDFText_IsGenerated(text, c) != 1).ToList();
        var kept = chars.Where(c => Pdfium.FPDFText_GetCharBox(text, c, out var l, out var r, out var b, out var t) != 0
                                    && !new Rect(l, b, r - l, t - b).Intersects(area)).ToList();
        // One with none of its characters under the area stays as it is, one with none known goes whole.
        if (chars.Count > 0 && kept.Count == chars.Count) return true;
        Pdfium.FPDFPageObj_GetMatrix(obj, out var m);
        Pdfium.FPDFTextObj_GetFontSize(obj, out var size);
        Pdfium.FPDFPageObj_GetFillColor(obj, out var red, out var green, out var blue, out var alpha);
        for (int start = 0, end; start < kept.Count; start = end)
        {
            // A run ends where a character under the area, or a gap PDFium filled, comes between.
            for (end = start + 1; end < kept.Count && kept[end] == kept[end - 1] + 1; end++) { }
            var run = start == 0 ? obj : Pdfium.FPDFPageObj_CreateTextObj(document, Pdfium.FPDFTextObj_GetFont(obj), size);
            Pdfium.FPDFText_SetText(run, string.Concat(kept[start..end].Select(c =>
                Rune.TryCreate(Pdfium.FPDFText_GetUnicode(text, c), out var u) ? u.ToString() : "\uFFFD")));
            Pdfium.FPDFText_GetCharOrigin(text, kept[start], out var x, out var y);
            var at = m with { E = (float)x, F = (float)y };
            Pdfium.FPDFPageObj_SetMatrix(run, ref at);
            if (run == obj) continue;
            Pdfium.FPDFPageObj_SetFillColor(run, red, green, blue, alpha);
            Pdfium.FPDFTextObj_SetTextRenderMode(run, Pdfium.FPDFTextObj_GetTextRenderMode(obj));
            Pdfium.FPDFPage_InsertObjectAtIndex(page, run, (nuint)(++index));
        }
        return kept.Count > 0;
    }

    /// <summary>Whether the picture stays, its pixels under the area painted black in its own data;
    /// not when they can't be read.</summary>
    static bool Paint(nint document, nint page, nint image, Rect area)
    {
        if (Pdfium.FPDFImageObj_GetImagePixelSize(image, out var width, out var height) == 0) return false;
        // Drawn upright at one pixel a unit, the picture comes with its mask as the alpha, which
        // setting it back keeps.
        Pdfium.FPDFPageObj_GetMatrix(image, out var m);
        var upright = new Pdfium.FS_MATRIX { A = width, D = height };
        Pdfium.FPDFPageObj_SetMatrix(image, ref upright);
        var bitmap = Pdfium.FPDFImageObj_GetRenderedBitmap(document, page, image);
        Pdfium.FPDFPageObj_SetMatrix(image, ref m);
        if (bitmap == 0) return false;
        try
        {
            // Pixels, the top row first, to the picture's unit square and by its matrix to user space.
            if (!(new Matrix(1.0 / width, 0, 0, -1.0 / height, 0, 1) * new Matrix(m.A, m.B, m.C, m.D, m.E, m.F)).TryInvert(out var toPixels))
                return false;
            var r = area.TransformToAABB(toPixels);
            int x = (int)Math.Floor(r.X), y = (int)Math.Floor(r.Y);
            Pdfium.FPDFBitmap_FillRect(bitmap, x, y, (int)Math.Ceiling(r.Right) - x, (int)Math.Ceiling(r.Bottom) - y, 0xFF000000);
            // Given the page, PDFium drops its cached copy of the old pixels.
            return Pdfium.FPDFImageObj_SetBitmap([page], 1, image, bitmap) != 0;
        }
        finally { Pdfium.FPDFBitmap_Destroy(bitmap); }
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
