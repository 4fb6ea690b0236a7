using System.Buffers.Binary;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Text;
using BitMiracle.LibTiff.Classic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

namespace PdfTool.Pdf;

/// <summary>What a picture became in the import: its size, its resolution and what it was.</summary>
public sealed record ImageInfo(int Width, int Height, double Dpi, string Format);

/// <summary>Decodes a picture of almost any common format into a PDF - the page takes the
/// picture's own size at the picture's own resolution. Besides the usual read set, HEIC/HEIF and AVIF
/// are understood too: on macOS the file is converted to a PNG by the system's own sips tool (through
/// temporary files), and everywhere else through libheif.</summary>
public static class ImageImport
{
    /// <summary>
    /// Only the extension is checked, in any letter case; the content is judged later by the
    /// decoders.
    /// </summary>
    public static bool IsImage(string path) =>
        Extensions.Contains(Path.GetExtension(path).ToLowerInvariant());

    public static readonly string[] Extensions =
        [".png", ".jpg", ".jpeg", ".jfif", ".webp", ".bmp", ".gif", ".ico", ".tif", ".tiff", ".heic", ".heif", ".avif"];

    public static (byte[] Pdf, List<ImageInfo> Images) ToPdf(byte[] file, string path)
    {
        var extension = Path.GetExtension(path).ToLowerInvariant();
        // Several bitmaps only for a multi-page TIFF; every other format is a single picture.
        var decoded = extension is ".tif" or ".tiff"
            ? TiffReader.Read(file)
            : extension is ".heic" or ".heif" or ".avif"
                ? [Heic(file, path)]
                : [Decode(file, extension)];
        // A TIFF whose every page failed to convert comes back empty.
        if (decoded.Count == 0)
            throw new InvalidDataException("there's no picture in it");
        using var doc = new PdfDocument();
        var images = new List<ImageInfo>();
        foreach (var (bitmap, dpi, format) in decoded)
        {
            // Each bitmap is released once its page and info are taken.
            using (bitmap)
            {
                AddPage(doc, bitmap, dpi);
                images.Add(new ImageInfo(bitmap.Width, bitmap.Height, dpi, format));
            }
        }
        using var output = new MemoryStream();
        doc.Save(output, false);
        return (output.ToArray(), images);
    }

    static (SKBitmap Bitmap, double Dpi, string Format) Decode(byte[] file, string extension)
    {
        using var data = SKData.CreateCopy(file);
        using var codec = SKCodec.Create(data)
            ?? throw new InvalidDataException("it isn't a picture this app can read");
        // Premultiplied RGBA, and orientation applied after the read: the JPEG's EXIF says how the
        // sensor sees it, so unfixed it prints on its side.
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Premul);
        var decoded = new SKBitmap(info);
        // IncompleteInput is accepted, so a truncated file still yields the part that was decoded.
        var result = codec.GetPixels(info, decoded.GetPixels());
        if (result is not (SKCodecResult.Success or SKCodecResult.IncompleteInput))
        {
            decoded.Dispose();
            throw new InvalidDataException($"it couldn't be read ({result})");
        }
        var bitmap = Orient(decoded, codec.EncodedOrigin);
        var format = codec.EncodedFormat switch
        {
            SKEncodedImageFormat.Jpeg => "JPEG",
            SKEncodedImageFormat.Png => "PNG",
            SKEncodedImageFormat.Webp => "WebP",
            SKEncodedImageFormat.Bmp => "BMP",
            SKEncodedImageFormat.Gif => "GIF",
            SKEncodedImageFormat.Ico => "ICO",
            _ => extension.TrimStart('.').ToUpperInvariant()
        };
        // With no usable resolution in the file, 96 DPI is assumed.
        return (bitmap, Resolution(file) ?? 96, format);
    }

    /// <summary>The picture turned or mirrored so that it stands as it was made - codecs report how
    /// the pixels were laid out and decode them in that layout.</summary>
    public static SKBitmap Orient(SKBitmap bitmap, SKEncodedOrigin origin)
    {
        if (origin == SKEncodedOrigin.TopLeft)
            return bitmap;
        // The Left* origins are transposed, so the turned bitmap swaps width and height.
        var swap = origin is >= SKEncodedOrigin.LeftTop and <= SKEncodedOrigin.LeftBottom;
        var turned = new SKBitmap(new SKImageInfo(swap ? bitmap.Height : bitmap.Width,
            swap ? bitmap.Width : bitmap.Height, bitmap.ColorType, bitmap.AlphaType));
        using (var canvas = new SKCanvas(turned))
        {
            var (w, h) = ((float)bitmap.Width, (float)bitmap.Height);
            // Each matrix maps source pixels into the turned bitmap. TopRight, for one, sends x to
            // w - x, a horizontal mirror.
            var matrix = origin switch
            {
                SKEncodedOrigin.TopRight => new SKMatrix(-1, 0, w, 0, 1, 0, 0, 0, 1),
                SKEncodedOrigin.BottomRight => new SKMatrix(-1, 0, w, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.BottomLeft => new SKMatrix(1, 0, 0, 0, -1, h, 0, 0, 1),
                SKEncodedOrigin.LeftTop => new SKMatrix(0, 1, 0, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightTop => new SKMatrix(0, -1, h, 1, 0, 0, 0, 0, 1),
                SKEncodedOrigin.RightBottom => new SKMatrix(0, -1, h, -1, 0, w, 0, 0, 1),
                SKEncodedOrigin.LeftBottom => new SKMatrix(0, 1, 0, -1, 0, w, 0, 0, 1),
                _ => SKMatrix.Identity
            };
            canvas.SetMatrix(matrix);
            canvas.DrawBitmap(bitmap, 0, 0);
        }
        // Orient takes ownership of its input: the original is disposed here, and only a TopLeft
        // picture comes back as the same bitmap.
        bitmap.Dispose();
        return turned;
    }

    static (SKBitmap Bitmap, double Dpi, string Format) Heic(byte[] file, string path)
    {
        var format = Path.GetExtension(path).TrimStart('.').ToUpperInvariant();
        if (OperatingSystem.IsMacOS())
        {
            // The temporary input keeps the picture's own extension, and the Guid keeps parallel
            // imports apart.
            var temp = Path.Combine(Path.GetTempPath(), $"imagetool-{Guid.NewGuid():N}{Path.GetExtension(path)}");
            var png = Path.ChangeExtension(temp, ".png");
            try
            {
                File.WriteAllBytes(temp, file);
                using var process = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("sips")
                {
                    ArgumentList = { "-s", "format", "png", temp, "--out", png },
                    UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true, CreateNoWindow = true
                })!;
                // The exit code isn't read; success is judged only by whether sips left a PNG
                // behind.
                process.WaitForExit(60000);
                if (!File.Exists(png))
                    throw new InvalidDataException("macOS couldn't read it");
                // Going through the PNG path picks up any pHYs resolution, while the format
                // reported is still the original extension.
                var decoded = Decode(File.ReadAllBytes(png), ".png");
                return (decoded.Bitmap, decoded.Dpi, format);
            }
            finally
            {
                File.Delete(temp);
                File.Delete(png);
            }
        }
        // libheif gives no resolution here, so 96 DPI is always used.
        return (HeifReader.Read(file), 96, format);
    }

    /// <summary>The picture's own resolution where it carries one. JFIF's units are the whole of a
    /// JPEG's answer; a PNG's answer is its pHYs, read only when its chunk comes before the image
    /// data. 50-4800 DPI is the sane reading of "a real resolution", and what's outside it is taken
    /// as no answer.</summary>
    static double? Resolution(byte[] f)
    {
        // JFIF: FF D8 FF E0 len "JFIF\0" version(2) units(1) X(2) Y(2).
        if (f.Length > 18 && f[0] == 0xFF && f[1] == 0xD8 && f[2] == 0xFF && f[3] == 0xE0 &&
            "JFIF\0"u8.SequenceEqual(f.AsSpan(6, 5)))
        {
            // Byte 13 is the unit and bytes 14-15 the horizontal density; the vertical density is
            // ignored. Unit 1 is dots per inch, unit 2 dots per centimetre, so 118 becomes 299.72.
            int u = f[13], d = BinaryPrimitives.ReadUInt16BigEndian(f.AsSpan(14));
            var dpi = u == 1 ? d : u == 2 ? d * 2.54 : (double?)null;
            return dpi is >= 50 and <= 4800 ? dpi : null;
        }
        // PNG: the pHYs chunk, ahead of the image data.
        if (f.Length > 33 && "PNG"u8.SequenceEqual(f.AsSpan(1, 3)))
        {
            // Chunks start after the 8-byte signature.
            var at = 8;
            // A chunk is a 4-byte length, a 4-byte type, its data and a 4-byte CRC, hence 12 plus
            // its length.
            while (at + 12 <= f.Length)
            {
                var length = BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(at));
                if (length > (uint)(f.Length - at - 12)) // a chunk can't run past the end of the file
                    break;
                var chunk = f.AsSpan(at + 4, 4);
                // The pHYs data is X(4) Y(4) unit(1), so at + 16 is the unit byte; 1 means pixels
                // per metre.
                if (chunk.SequenceEqual("pHYs"u8) && length >= 9 && f[at + 16] == 1)
                {
                    // Pixels per metre times 0.0254 gives DPI: 11811 becomes 300.
                    var dpi = BinaryPrimitives.ReadUInt32BigEndian(f.AsSpan(at + 8)) * 0.0254;
                    return dpi is >= 50 and <= 4800 ? Math.Round(dpi) : null;
                }
                if (chunk.SequenceEqual("IDAT"u8)) // no pHYs can follow the image data
                    break;
                // The length check above keeps this cast and the step within the file.
                at += 12 + (int)length;
            }
        }
        return null;
    }

    /// <summary>Page size in points is pixels divided by DPI; the picture is embedded once at its
    /// own size and drawn stretched to the page. An alpha channel becomes the image's /SMask, and
    /// opaque pictures skip it.</summary>
    static void AddPage(PdfDocument doc, SKBitmap bitmap, double dpi)
    {
        var (width, height) = (bitmap.Width, bitmap.Height);
        var rgb = new byte[width * height * 3];
        var alpha = new byte[width * height];
        var translucent = false;
        var pixels = bitmap.GetPixelSpan(); // Rgba8888
        // The /SMask applies alpha when the page is drawn, so premultiplied colour is divided by
        // alpha first; a fully transparent pixel keeps its zeros.
        var premultiplied = bitmap.AlphaType == SKAlphaType.Premul;
        for (int i = 0, p = 0; i < width * height; i++, p += 4)
        {
            // Without premultiplication, or at zero alpha, a is 255 and the rounded division
            // leaves the value unchanged. A premultiplied 64 at alpha 128 gives (64*255 + 64) /
            // 128 = 128.
            int a = premultiplied && pixels[p + 3] > 0 ? pixels[p + 3] : 255;
            rgb[i * 3] = (byte)((pixels[p] * 255 + a / 2) / a);
            rgb[i * 3 + 1] = (byte)((pixels[p + 1] * 255 + a / 2) / a);
            rgb[i * 3 + 2] = (byte)((pixels[p + 2] * 255 + a / 2) / a);
            alpha[i] = pixels[p + 3];
            translucent |= pixels[p + 3] < 255;
        }
        var page = doc.AddPage();
        // Points are 1/72 inch, so 2480 px at 300 DPI makes a 595.2 pt page.
        var pageWidth = width * 72 / dpi;
        var pageHeight = height * 72 / dpi;
        page.Width = XUnit.FromPoint(pageWidth);
        page.Height = XUnit.FromPoint(pageHeight);
        var image = ImageObject(doc, width, height, "/DeviceRGB", rgb);
        if (translucent)
            image.Elements["/SMask"] = ImageObject(doc, width, height, "/DeviceGray", alpha).Reference;
        var resources = new PdfDictionary(doc);
        // The content stream draws the image by this name, /Im0.
        resources.Elements["/XObject"] = new PdfDictionary(doc) { Elements = { ["/Im0"] = image.Reference } };
        page.Elements["/Resources"] = resources;
        var content = new PdfDictionary(doc);
        doc.Internals.AddObject(content);
        // An image is drawn into the unit square, so cm scales it to the whole page; the invariant
        // culture keeps a '.' as the decimal point.
        content.CreateStream(Encoding.ASCII.GetBytes(
            $"q {pageWidth.ToString(CultureInfo.InvariantCulture)} 0 0 {pageHeight.ToString(CultureInfo.InvariantCulture)} 0 0 cm /Im0 Do Q"));
        page.Elements["/Contents"] = content.Reference;
    }

    static PdfDictionary ImageObject(PdfDocument doc, int width, int height, string colorSpace, byte[] samples)
    {
        using var compressed = new MemoryStream();
        // The zlib stream must be disposed, which flushes it, before ToArray reads the buffer;
        // leaveOpen keeps that buffer usable.
        using (var zlib = new ZLibStream(compressed, System.IO.Compression.CompressionLevel.Fastest, true))
            zlib.Write(samples);
        var obj = new PdfDictionary(doc);
        doc.Internals.AddObject(obj);
        obj.Elements.SetName("/Type", "/XObject");
        obj.Elements.SetName("/Subtype", "/Image");
        obj.Elements.SetInteger("/Width", width);
        obj.Elements.SetInteger("/Height", height);
        obj.Elements.SetName("/ColorSpace", colorSpace);
        obj.Elements.SetInteger("/BitsPerComponent", 8);
        obj.Elements.SetName("/Filter", "/FlateDecode");
        obj.CreateStream(compressed.ToArray());
        return obj;
    }
}

/// <summary>TIFF through BitMiracle.LibTIFF.NET, page by page (directory to directory), each page
/// converted by the library's own ReadRGBAImageOriented.</summary>
internal static class TiffReader
{
    public static unsafe List<(SKBitmap Bitmap, double Dpi, string Format)> Read(byte[] file)
    {
        var pages = new List<(SKBitmap, double, string)>();
        // ReadRGBAImageOriented is used - the library's ReadRGBAImage returns the raster bottom-up.
        using var tiff = Tiff.ClientOpen("image", "r", new MemoryStream(file), new TiffStream())
            ?? throw new InvalidDataException("it isn't a readable TIFF");
        // The first directory is current once the file is opened; ReadDirectory moves to the next
        // and returns false after the last.
        do
        {
            var (width, height) = (tiff.GetField(TiffTag.IMAGEWIDTH)[0].ToInt(), tiff.GetField(TiffTag.IMAGELENGTH)[0].ToInt());
            var raster = new int[width * height];
            if (!tiff.ReadRGBAImageOriented(width, height, raster, Orientation.TOPLEFT))
                continue; // a page the library can't convert doesn't sink the ones it can
            var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Premul));
            var pixels = bitmap.GetPixelSpan();
            fixed (byte* p = &pixels.GetPinnableReference())
            {
                for (var i = 0; i < raster.Length; i++)
                {
                    var c = raster[i]; // packed ABGR
                    (p[i * 4], p[i * 4 + 1], p[i * 4 + 2], p[i * 4 + 3]) = (
                        (byte)Tiff.GetR(c), (byte)Tiff.GetG(c), (byte)Tiff.GetB(c), (byte)Tiff.GetA(c));
                }
            }
            // Every page takes its own resolution.
            pages.Add((bitmap, Resolution(tiff) ?? 96, "TIFF"));
        } while (tiff.ReadDirectory());
        return pages;
    }

    /// <summary>XResolution against ResolutionUnit (2 = inches, 3 = centimetres, the 2 assumed when
    /// it's missing, no unit at all is no answer); the same 50-4800 trust floor the other formats'
    /// resolutions pass.</summary>
    static double? Resolution(Tiff tiff)
    {
        var x = tiff.GetField(TiffTag.XRESOLUTION);
        if (x is null)
            return null;
        // A missing unit counts as inches (2); an explicit 1, no unit, gives no resolution.
        var dpi = (tiff.GetField(TiffTag.RESOLUTIONUNIT)?[0].ToInt() ?? 2) switch
        {
            3 => x[0].ToDouble() * 2.54,
            2 => x[0].ToDouble(),
            _ => (double?)null
        };
        return dpi is >= 50 and <= 4800 ? dpi : null;
    }
}
