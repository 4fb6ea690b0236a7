/*
 * Decodes the primary picture of a HEIF file into an unpremultiplied RGBA SkiaSharp bitmap by
 * copying the decoder's interleaved plane into it row by row.
 */
using LibHeifSharp;
using SkiaSharp;
namespace PdfTool.Pdf;
/// <summary>
/// Decodes a HEIF or HEIC picture into an 8-bit RGBA bitmap.
/// </summary>
internal static class HeifReader
{
    /// <summary>R,G,B,A interleaved, unlike SkiaSharp's packed B,G,R,A.</summary>
    public static unsafe SKBitmap Read(byte[] file)
    {
        using var context = new HeifContext(file);
        using var handle = context.GetPrimaryImageHandle();
        // Converting HDR to eight bits keeps each pixel at 4 bytes, which matches Rgba8888.
        var options = new HeifDecodingOptions { ConvertHdrToEightBit = true };
        using var image = handle.Decode(HeifColorspace.Rgb, HeifChroma.InterleavedRgba32, options);
        var plane = image.GetPlane(HeifChannel.Interleaved);
        var width = image.Width;
        var height = image.Height;
        var bitmap = new SKBitmap(new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul));
        var source = (byte*)plane.Scan0;
        var destination = (byte*)bitmap.GetPixels();
        // The two buffers can have different row strides, so each row copies only width × 4 bytes;
        // a 3-pixel row moves 12 bytes.
        for (var y = 0; y < height; y++)
            Buffer.MemoryCopy(source + y * plane.Stride, destination + y * bitmap.RowBytes, bitmap.RowBytes, width * 4);
        return bitmap;
    }
}
