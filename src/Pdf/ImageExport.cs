using System.Collections.Immutable;
using System.Runtime.InteropServices;
using Avalonia;
using SkiaSharp;
namespace PdfTool.Pdf;
/// <summary>
/// One page, or a clip of it, rendered with Pdfium onto a BGRA bitmap and saved as a picture file,
/// with redactions covered and the result turned by quarter turns.
/// </summary>
public static class ImageExport
{
    /// <summary>The picture as a PDF whose markups stay real, re-editable annotations.</summary>
    public static byte[] ToMarkedUpPdf(byte[] pdf, IReadOnlyList<PageEntry> layout,
        IReadOnlyDictionary<int, ImmutableList<Markup>> markups, Scales scales) =>
        PdfEditor.Build(pdf, null, layout, markups, scales);

    /// <summary>One picture with its markups drawn in, redactions covered, cropped, resized by
    /// <paramref name="resize"/> and turned by <paramref name="rotation"/> quarter turns.</summary>
    public static byte[] ToImage(byte[] pdf, ImageInfo info, int rotation,
        IReadOnlyDictionary<int, ImmutableList<Markup>> markups, ImageFormat format, int quality, int source,
        Scales scales, double resize, IReadOnlyList<Redaction> redactions, Rect? crop) =>
        Render(PdfEditor.Build(pdf, null, [new PageEntry(0, source, 0)], markups, scales), null, 0, info, crop,
            redactions, rotation, resize, format, quality);

    public static byte[] Render(byte[] pdf, string? password, int pageIndex, ImageInfo info, Rect? crop,
        IReadOnlyList<Redaction> redactions, int quarterTurns, double scale, ImageFormat format, int quality)
    {
        Pdfium.EnsureInitialised();
        // Pixels per point: for example 144 DPI at scale 1 gives 2 pixels per point.
        var dpi = info.Dpi / 72.0 * scale;
        var bitmap = Draw(pdf, password, pageIndex, dpi, crop, format == ImageFormat.Jpeg, out var region);
        try
        {
            // Redactions are in the document's own points too, so the cover has to run before the
            // turn - coordinates kept on the unturned bitmap's pixel grid.
            foreach (var redaction in redactions)
            {
                var t = redaction.Area.Intersect(region);
                // Redactions entirely outside the exported clip are skipped.
                if (t.Width <= 0 || t.Height <= 0) continue;
                var area = new SKRectI(
                    (int)Math.Floor((t.X - region.X) * dpi),
                    (int)Math.Floor((t.Y - region.Y) * dpi),
                    (int)Math.Ceiling((t.Right - region.X) * dpi),
                    (int)Math.Ceiling((t.Bottom - region.Y) * dpi));
                area.Intersect(new SKRectI(0, 0, bitmap.Width, bitmap.Height));
                if (redaction.Style == RedactStyle.Blur)
                    Pixelate(bitmap, area, Math.Max(6 * dpi, Math.Min(area.Width, area.Height) / 3.0));
                else Fill(bitmap, area, redaction.Style == RedactStyle.White ? SKColors.White : SKColors.Black);
            }
            // Brings any turn count, including negatives, into 0..3; for example -1 becomes 3.
            var turned = Turn(bitmap, (quarterTurns % 4 + 4) % 4);
            try
            {
                using var image = SKImage.FromBitmap(turned);
                var native = format switch { ImageFormat.Jpeg => SKEncodedImageFormat.Jpeg,
                    ImageFormat.Webp => SKEncodedImageFormat.Webp, _ => SKEncodedImageFormat.Png };
                // PNG is lossless, so the quality setting is passed only to JPEG and WebP, clamped
                // to 1..100.
                using var encoded = image.Encode(native, format == ImageFormat.Png ? 100 : Math.Clamp(quality, 1, 100))
                              ?? throw new InvalidOperationException($"the picture couldn't be saved as {format}");
                return encoded.ToArray();
            }
            finally { turned.Dispose(); }
        }
        finally { bitmap.Dispose(); }
    }

    /// <summary>The clip, or the page when there is none, rendered onto a BGRA8888 bitmap.</summary>
    private static SKBitmap Draw(byte[] pdf, string? password, int pageIndex, double s, Rect? crop, bool opaque, out Rect region)
    {
        // Pinned because Pdfium reads the bytes straight from this address for as long as the
        // document is open.
        var pin = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        try
        {
            // Every Pdfium call happens under one lock because the library is used from more than
            // one thread here.
            lock (Pdfium.Sync)
            {
                var document = Pdfium.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (nuint)pdf.Length, password);
                if (document == IntPtr.Zero) throw new InvalidOperationException("the picture couldn't be prepared");
                var page = IntPtr.Zero;
                try
                {
                    Pdfium.FPDF_GetPageSizeByIndexF(document, pageIndex, out var size);
                    var whole = new Rect(0, 0, size.Width, size.Height);
                    region = crop is { } picked ? picked.Intersect(whole) : whole;
                    // A clip that misses the page falls back to the whole page instead of an empty
                    // picture.
                    if (region.Width <= 0 || region.Height <= 0) region = whole;

                    // At least one pixel per side, so a very thin clip still yields a valid
                    // bitmap.
                    var width = Math.Max(1, (int)Math.Round(region.Width * s));
                    var height = Math.Max(1, (int)Math.Round(region.Height * s));
                    var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Unpremul));
                    var form = Pdfium.FPDFBitmap_CreateEx(width, height, 4, bitmap.GetPixels(), bitmap.RowBytes);
                    // JPEG has no alpha, so it starts from opaque white; other formats start
                    // transparent.
                    Pdfium.FPDFBitmap_FillRect(form, 0, 0, width, height, (uint)(opaque ? 0xFFFFFFFF : 0));
                    page = Pdfium.FPDF_LoadPage(document, pageIndex);
                    var matrix = new Pdfium.FS_MATRIX
                    {
                        A = (float)s, D = (float)s,
                        E = (float)(-region.X * s), F = (float)(-region.Y * s),
                    };
                    var clip = new Pdfium.FS_RECTF { Left = 0, Top = 0, Right = width, Bottom = height };
                    Pdfium.FPDF_RenderPageBitmapWithMatrix(form, page, ref matrix, ref clip, Pdfium.FPDF_ANNOT);
                    Pdfium.FPDFBitmap_Destroy(form);
                    return bitmap;
                }
                finally
                {
                    if (page != IntPtr.Zero) Pdfium.FPDF_ClosePage(page);
                    Pdfium.FPDF_CloseDocument(document);
                }
            }
        }
        finally { pin.Free(); }
    }

    /// <summary>Covers the area with a solid colour, replacing what was there.</summary>
    private static void Fill(SKBitmap bitmap, SKRectI area, SKColor colour)
    {
        using var canvas = new SKCanvas(bitmap);
        using var paint = new SKPaint { Color = colour, BlendMode = SKBlendMode.Src };
        canvas.DrawRect(area, paint);
    }

    /// <summary>Each block of the area set to its own average colour, so text can't be read off it.
    /// Averaged rather than scaled through a filter: the area is small, and this can't bleed across
    /// the edge the way a resampling filter would.</summary>
    private static void Pixelate(SKBitmap bitmap, SKRectI area, double block)
    {
        // Blocks are at least 2 pixels, since a 1-pixel block would leave the area unchanged.
        var size = Math.Max(2, (int)Math.Round(block));
        for (var y = area.Top; y < area.Bottom; y += size)
        for (var x = area.Left; x < area.Right; x += size)
        {
            var right = Math.Min(x + size, area.Right);
            var bottom = Math.Min(y + size, area.Bottom);
            long r = 0, g = 0, b = 0, a = 0, n = 0;
            for (var yy = y; yy < bottom; yy++)
            for (var xx = x; xx < right; xx++)
            {
                var pixel = bitmap.GetPixel(xx, yy);
                r += pixel.Red; g += pixel.Green; b += pixel.Blue; a += pixel.Alpha; n++;
            }
            // Edge blocks are averaged over the pixels they actually contain, so they are not
            // darkened.
            var colour = new SKColor((byte)(r / n), (byte)(g / n), (byte)(b / n), (byte)(a / n));
            for (var yy = y; yy < bottom; yy++)
            for (var xx = x; xx < right; xx++)
                bitmap.SetPixel(xx, yy, colour);
        }
    }

    /// <summary>Turned clockwise a quarter at a time, pixel by pixel.</summary>
    private static SKBitmap Turn(SKBitmap bitmap, int quarterTurns)
    {
        var width = bitmap.Width;
        var height = bitmap.Height;
        var swapped = quarterTurns % 2 == 1;
        var turned = new SKBitmap(new SKImageInfo(swapped ? height : width, swapped ? width : height,
            bitmap.ColorType, bitmap.AlphaType));
        // Each BGRA pixel is moved as one 32-bit word, which holds for both 4-byte colour types
        // used here.
        var source = MemoryMarshal.Cast<byte, uint>(bitmap.GetPixelSpan());
        var destination = MemoryMarshal.Cast<byte, uint>(turned.GetPixelSpan());
        var turnedWidth = turned.Width;
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
        {
            var (tx, ty) = ((int, int))(quarterTurns switch
            {
                1 => (height - 1 - y, x),
                2 => (width - 1 - x, height - 1 - y),
                3 => (y, width - 1 - x),
                _ => (x, y),
            });
            destination[ty * turnedWidth + tx] = source[y * width + x];
        }
        return turned;
    }
}
