// Stand-in for the LibHeifSharp package, which NuGet does not serve here: just the members
// HeifReader calls, decoding for real through Debian's libheif1 (libheif.so.1).
using System.Runtime.InteropServices;

namespace LibHeifSharp;

/// <summary>
/// Each of these enums holds a single member here, whereas LibHeifSharp's own enums also name the
/// other colourspaces, chromas and channels.
/// </summary>
public enum HeifColorspace { Rgb = 1 }
public enum HeifChroma { InterleavedRgba32 = 11 }
public enum HeifChannel { Interleaved = 10 }

public sealed class HeifException(string message) : Exception(message);

public sealed class HeifDecodingOptions
{
    /// <summary>
    /// This is the only decoding setting the stub offers; LibHeifSharp's options class has more,
    /// such as ignoring the picture's transformations.
    /// </summary>
    public bool ConvertHdrToEightBit { get; set; }
}

public readonly record struct HeifPlaneData(IntPtr Scan0, int Stride);

public sealed class HeifContext : IDisposable
{
    IntPtr _context = Native.heif_context_alloc();

    public HeifContext(byte[] bytes)
    {
        // libheif reads from the memory without copying it, so the copy is kept alive with the context.
        _data = Marshal.AllocHGlobal(bytes.Length);
        Marshal.Copy(bytes, 0, _data, bytes.Length);
        Native.Check(Native.heif_context_read_from_memory(_context, _data, (nuint)bytes.Length, IntPtr.Zero));
    }

    readonly IntPtr _data;

    public HeifImageHandle GetPrimaryImageHandle()
    {
        Native.Check(Native.heif_context_get_primary_image_handle(_context, out var handle));
        return new HeifImageHandle(handle);
    }

    public void Dispose()
    {
        if (_context == IntPtr.Zero) return;
        Native.heif_context_free(_context);
        Marshal.FreeHGlobal(_data);
        _context = IntPtr.Zero;
    }
}

public sealed class HeifImageHandle(IntPtr handle) : IDisposable
{
    public HeifImage Decode(HeifColorspace colorspace, HeifChroma chroma, HeifDecodingOptions? options = null)
    {
        var native = Native.heif_decoding_options_alloc();
        try
        {
            // convert_hdr_to_8bit sits at byte 40 of the version 4 options struct on 64-bit.
            if (options is not null) Marshal.WriteByte(native, 40, (byte)(options.ConvertHdrToEightBit ? 1 : 0));
            Native.Check(Native.heif_decode_image(handle, out var image, (int)colorspace, (int)chroma, native));
            return new HeifImage(image);
        }
        finally { Native.heif_decoding_options_free(native); }
    }

    public void Dispose()
    {
        if (handle != IntPtr.Zero) Native.heif_image_handle_release(handle);
        handle = IntPtr.Zero;
    }
}

public sealed class HeifImage(IntPtr image) : IDisposable
{
    public int Width => Native.heif_image_get_width(image, (int)HeifChannel.Interleaved);
    public int Height => Native.heif_image_get_height(image, (int)HeifChannel.Interleaved);

    public HeifPlaneData GetPlane(HeifChannel channel)
    {
        var scan0 = Native.heif_image_get_plane_readonly(image, (int)channel, out var stride);
        if (scan0 == IntPtr.Zero) throw new HeifException($"The picture has no {channel} plane.");
        return new HeifPlaneData(scan0, stride);
    }

    public void Dispose()
    {
        if (image != IntPtr.Zero) Native.heif_image_release(image);
        image = IntPtr.Zero;
    }
}

static class Native
{
    const string Lib = "libheif.so.1";

    [StructLayout(LayoutKind.Sequential)]
    public struct HeifError { public int Code, Subcode; public IntPtr Message; }

    public static void Check(HeifError error)
    {
        if (error.Code != 0)
            throw new HeifException(Marshal.PtrToStringUTF8(error.Message) ?? $"libheif error {error.Code}");
    }

    [DllImport(Lib)] public static extern IntPtr heif_context_alloc();
    [DllImport(Lib)] public static extern void heif_context_free(IntPtr context);
    [DllImport(Lib)] public static extern HeifError heif_context_read_from_memory(IntPtr context, IntPtr data, nuint size, IntPtr options);
    [DllImport(Lib)] public static extern HeifError heif_context_get_primary_image_handle(IntPtr context, out IntPtr handle);
    [DllImport(Lib)] public static extern IntPtr heif_decoding_options_alloc();
    [DllImport(Lib)] public static extern void heif_decoding_options_free(IntPtr options);
    [DllImport(Lib)] public static extern HeifError heif_decode_image(IntPtr handle, out IntPtr image, int colorspace, int chroma, IntPtr options);
    [DllImport(Lib)] public static extern IntPtr heif_image_get_plane_readonly(IntPtr image, int channel, out int stride);
    [DllImport(Lib)] public static extern int heif_image_get_width(IntPtr image, int channel);
    [DllImport(Lib)] public static extern int heif_image_get_height(IntPtr image, int channel);
    [DllImport(Lib)] public static extern void heif_image_release(IntPtr image);
    [DllImport(Lib)] public static extern void heif_image_handle_release(IntPtr handle);
}
