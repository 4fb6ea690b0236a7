/*
 * Shrinks a PDF in place through Apply, which must run on a loaded document before it is saved. At
 * the Balanced and Small levels, 8-bit grey or RGB images are first decoded, downscaled to a pixel
 * cap derived from the largest page, and re-encoded as JPEG by RecompressImage. FromRaw,
 * Unpredict, Components and FilterName feed that decoding. Every stream still without a filter is
 * then zlib-deflated. Describe gives the text shown for each level, and its numbers match the
 * pairs chosen in Apply.
 */
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using SkiaSharp;

namespace PdfTool.Pdf;

/// <summary>Makes PDFs smaller to share.</summary>
public static class PdfCompressor
{
    public static string Describe(CompressionLevel level) => level switch
    {
        CompressionLevel.Lossless => "Lossless: recompresses the file structure only. No change to quality.",
        CompressionLevel.Balanced => "Balanced: images capped at 200 dpi, JPEG quality 80. Good for sharing.",
        _ => "Small: images capped at 120 dpi, JPEG quality 60. Smallest file, for email.",
    };

    public static void Apply(PdfDocument doc, CompressionLevel level)
    {
        doc.Options.NoCompression = false;
        // PDFsharp's own deflate (PdfStream.Zip, and content streams on save) leaves its data
        // unfinished, so it compresses nothing: the streams are deflated below.
        doc.Options.CompressContentStreams = false;

        var objects = doc.Internals.GetAllObjects().OfType<PdfDictionary>().ToList();
        // The first number is a dots-per-inch cap and the second a JPEG quality; Lossless gives
        // (0, 0), which skips the whole image pass.
        var (maxPixels, quality) = level switch
        {
            CompressionLevel.Balanced => (200, 80),
            CompressionLevel.Small => (120, 60),
            _ => (0, 0),
        };
        if (maxPixels > 0 && doc.PageCount > 0)
        {
            // Pixel cap for an image's longer side, taken from the largest page edge in points at
            // 72 per inch: an 842-point A4 page at 200 dpi gives 842 / 72 * 200 = 2338.
            int longestEdge = (int)(Enumerable.Range(0, doc.PageCount)
                .Max(i => Math.Max(doc.Pages[i].Width.Point, doc.Pages[i].Height.Point)) / 72.0 * maxPixels);
            // Every dictionary that some object names as its /SMask is collected, so that soft
            // masks keep their encoding and size while the images that use them are re-encoded.
            var masks = objects.Select(d => (d.Elements["/SMask"] as PdfReference)?.Value).OfType<PdfDictionary>().ToHashSet();
            foreach (var image in objects)
            {
                if (image.Stream is null || image.Elements.GetName("/Subtype") != "/Image" || masks.Contains(image)) continue;
                // A failure while decoding or encoding one image leaves that image unchanged and
                // lets the loop go on to the rest.
                try { RecompressImage(image, longestEdge, quality); }
                catch { /* leave the image as it is */ }
            }
        }

        // This runs after the image pass, so a JPEG written there already carries /DCTDecode and
        // is not deflated again; only unfiltered streams longer than 64 bytes are touched.
        foreach (var dict in objects)
            if (dict.Stream is { Length: > 64 } && !dict.Elements.ContainsKey("/Filter"))
            {
                using var zipped = new MemoryStream();
                // ZLibStream writes the zlib wrapper that /FlateDecode expects; disposing it at
                // the end of this statement flushes the final block before ToArray reads the
                // buffer.
                using (var zlib = new System.IO.Compression.ZLibStream(zipped, System.IO.Compression.CompressionLevel.SmallestSize))
                    zlib.Write(dict.Stream.Value);
                dict.Stream.Value = zipped.ToArray();
                dict.Elements.SetName("/Filter", "/FlateDecode");
            }
    }

    /// <summary>Re-encodes an 8-bit grey or RGB image as JPEG at a capped size and quality.</summary>
    private static void RecompressImage(PdfDictionary image, int maxPixels, int quality)
    {
        var e = image.Elements;
        // Stencil masks, custom /Decode ranges and colour-key masks are left alone, since the JPEG
        // written below carries none of them.
        if (e.GetBoolean("/ImageMask") || e.ContainsKey("/Decode") || e["/Mask"] is PdfArray) return;
        if (e.GetInteger("/BitsPerComponent") != 8) return;
        // An ICCBased space with /N of 4, or any other space, yields a count other than 1 or 3,
        // and the image is left as it is.
        int components = Components(Resolve(e["/ColorSpace"]));
        if (components is not (1 or 3)) return;
        int width = e.GetInteger("/Width"), height = e.GetInteger("/Height");
        if (width <= 0 || height <= 0) return;

        string? filter = FilterName(Resolve(e["/Filter"]));
        var data = image.Stream!.Value;
        // Only a single JPEG, raw data or flate data can be decoded; chained filters are reported
        // as "multiple", and any other name falls to null.
        using var bitmap = filter switch
        {
            "/DCTDecode" => SKBitmap.Decode(data),
            null => FromRaw(data, width, height, components),
            "/FlateDecode" => FromRaw(Unpredict(image.Stream!.UnfilteredValue, e, width, height, components),
                width, height, components),
            _ => null,
        };
        if (bitmap is null) return;
        // Images are only ever shrunk: a 4000 x 3000 image with a cap of 1000 gets scale 0.25 and
        // becomes 1000 x 750, while a smaller image keeps its size.
        double scale = Math.Min(1, (double)maxPixels / Math.Max(width, height));
        using var resized = scale < 1
            ? bitmap.Resize(new SKImageInfo(Math.Max(1, (int)(width * scale)), Math.Max(1, (int)(height * scale)),
                bitmap.ColorType, bitmap.AlphaType), new SKSamplingOptions(SKCubicResampler.Mitchell))
            : null;
        var output = resized ?? bitmap;
        using var picture = SKImage.FromBitmap(output);
        using var encoded = picture.Encode(SKEncodedImageFormat.Jpeg, quality);
        if (encoded is null) return;
        var bytes = encoded.ToArray();
        // With a 100000-byte stream, the JPEG is kept only if it is at most 90000 bytes.
        if (bytes.Length > data.Length * 0.9) return; // saves too little to be worth replacing

        image.Stream!.Value = bytes;
        e.SetInteger("/Length", bytes.Length);
        e.SetName("/Filter", "/DCTDecode");
        // Any /DecodeParms described the old flate predictor and does not apply to the JPEG.
        e.Remove("/DecodeParms");
        e.SetInteger("/Width", output.Width);
        e.SetInteger("/Height", output.Height);
        e.SetInteger("/BitsPerComponent", 8);
        // The colour space follows the decoded bitmap, so an ICCBased RGB image becomes
        // /DeviceRGB.
        e.SetName("/ColorSpace", output.ColorType == SKColorType.Gray8 ? "/DeviceGray" : "/DeviceRGB");
    }

    private static SKBitmap? FromRaw(byte[] data, int width, int height, int components)
    {
        // Short data, including the empty array Unpredict returns when it cannot decode, makes
        // this return null and the image is skipped.
        if (data.Length < width * height * components) return null;
        if (components == 1)
        {
            var map = new SKBitmap(new SKImageInfo(width, height, SKColorType.Gray8, SKAlphaType.Opaque));
            // Rows are copied one at a time because the bitmap's RowBytes stride can be wider than
            // the width.
            for (int y = 0; y < height; y++)
                System.Runtime.InteropServices.Marshal.Copy(data, y * width, map.GetPixels() + y * map.RowBytes, width);
            return map;
        }
        // RGB samples are spread to four bytes per pixel with an opaque alpha byte, to fit the
        // Rgba8888 layout.
        var rgba = new byte[width * height * 4];
        for (int i = 0, j = 0; i < width * height; i++, j += 3)
        {
            rgba[i * 4] = data[j];
            rgba[i * 4 + 1] = data[j + 1];
            rgba[i * 4 + 2] = data[j + 2];
            rgba[i * 4 + 3] = 255;
        }
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Opaque));
        for (int y = 0; y < height; y++)
            System.Runtime.InteropServices.Marshal.Copy(rgba, y * width * 4, bitmap.GetPixels() + y * bitmap.RowBytes, width * 4);
        return bitmap;
    }

    private static PdfItem? Resolve(PdfItem? item)
    {
        // One reference is followed, and a PdfNameObject is turned into a PdfName so the callers'
        // PdfName patterns match it.
        var value = item is PdfReference r ? r.Value : item;
        return value is PdfNameObject n ? new PdfName(n.Value) : value;
    }

    /// <summary>Components per pixel for the colour spaces whose sample bytes are raw subpixels.</summary>
    private static int Components(PdfItem? colorSpace) => colorSpace switch
    {
        PdfName { Value: "/DeviceGray" } => 1,
        PdfName { Value: "/DeviceRGB" } => 3,
        PdfArray { Elements.Count: 2 } a when a.Elements[0] is PdfName { Value: "/ICCBased" }
            => Resolve(a.Elements[1]) is PdfDictionary { Elements: var p } ? p.GetInteger("/N") : 0,
        _ => 0,
    };

    private static string? FilterName(PdfItem? filter) => filter switch
    {
        null => null,
        PdfName { Value: var n } => n,
        PdfArray { Elements: { Count: 0 } } => null,
        PdfArray { Elements: { Count: 1 } a } => (Resolve(a[0]) as PdfName)?.Value,
        PdfArray => "multiple",
        _ => null,
    };

    /// <summary>Applies a flate image's PNG predictor so its samples are raw bytes.</summary>
    private static byte[] Unpredict(byte[] data, PdfDictionary.DictionaryElements e, int width, int height, int components)
    {
        // When /DecodeParms is an array, only its first entry is read, matching FilterName's
        // one-filter case.
        var parms = Resolve(e["/DecodeParms"]);
        if (parms is PdfArray { Elements.Count: > 0 } pa) parms = Resolve(pa.Elements[0]);
        int predictor = (parms as PdfDictionary)?.Elements.GetInteger("/Predictor") ?? 1;
        int row = width * components;
        // Data whose length already equals the unpredicted size is returned as is, for example 300
        // * 50 bytes for a 100-pixel-wide RGB image 50 rows tall.
        if (predictor <= 1 || data.Length == row * height) return data;
        // Predictors 2 to 9 and data too short for one tag byte per row give an empty array, which
        // FromRaw rejects.
        if (predictor < 10 || data.Length < (row + 1) * height) return [];

        var raw = new byte[row * height];
        var prior = new byte[row];
        for (int y = 0; y < height; y++)
        {
            // Each PNG-predicted row has one filter-type byte before its samples, so row y starts
            // at y * (row + 1); with row 300 that is 301 bytes per row.
            int p = y * (row + 1);
            var filter = data[p++];
            var scanline = raw.AsSpan(y * row, row);
            for (int i = 0; i < row; i++)
            {
                // Neighbours are taken one whole pixel back, not one byte back, and the
                // zero-filled prior array serves as the row above the first row.
                int left = i >= components ? scanline[i - components] : 0;
                int up = prior[i], upLeft = i >= components ? prior[i - components] : 0;
                int b = data[p + i];
                // The byte cast wraps the sum modulo 256, as PNG prediction requires; filter types
                // outside 1 to 4 copy the byte unchanged.
                scanline[i] = (byte)(filter switch
                {
                    1 => b + left,
                    2 => b + up,
                    3 => b + (left + up) / 2,
                    4 => b + Paeth(left, up, upLeft),
                    _ => b,
                });
            }
            scanline.CopyTo(prior);
        }
        return raw;
    }

    private static int Paeth(int a, int b, int c)
    {
        // Picks the neighbour nearest to a + b - c, preferring a and then b on ties: a=10, b=20,
        // c=15 gives an estimate of 15 and distances 5, 5, 0, so c.
        int estimate = a + b - c, da = Math.Abs(estimate - a), db = Math.Abs(estimate - b), dc = Math.Abs(estimate - c);
        return da <= db && da <= dc ? a : db <= dc ? b : c;
    }
}
