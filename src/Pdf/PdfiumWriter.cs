/*
 * Rewrites a PDF with its form fields flattened into the page content, returning the input array
 * unchanged when there is nothing to flatten or it can't be opened. FlattenFormsForPrinting pins
 * the bytes, then, under Pdfium.Sync, loads the document, flattens each page and passes it to
 * SaveCopy. SaveCopy collects PDFium's output through the WriteBlock callback into the shared
 * _output stream.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;

namespace PdfTool.Pdf;

public static unsafe partial class PdfiumWriter
{
    /// <summary>
    /// Set only during one SaveCopy call, because the static unmanaged callback has no other way to
    /// reach the stream.
    /// </summary>
    private static MemoryStream? _output;

    [UnmanagedCallersOnly]
    static int WriteBlock(nint self, nint data, CULong size)
    {
        _output!.Write(new ReadOnlySpan<byte>((void*)data, (int)size.Value));

        // Nonzero tells PDFium the block was written.
        return 1;
    }

    public static byte[] FlattenFormsForPrinting(byte[] bytes, string? password)
    {
        // Coarse gate: a document without widgets has nothing to flatten.
        if (bytes.AsSpan().IndexOf("/Widget"u8) < 0)
            return bytes;

        Pdfium.EnsureInitialised();

        // The pin lasts until after FPDF_CloseDocument, so the array can't move while the document
        // reads from it.
        GCHandle pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            lock (Pdfium.Sync)
            {
                nint document = Pdfium.FPDF_LoadMemDocument64(
                    pin.AddrOfPinnedObject(), (nuint)bytes.Length, password);
                // A wrong password and an unreadable file both end here, and the input comes back
                // unchanged.
                if (document == nint.Zero)
                    return bytes;

                try
                {
                    if (Pdfium.FPDF_GetFormType(document) == 0)
                        return bytes;

                    int count = Pdfium.FPDF_GetPageCount(document);
                    for (int index = 0; index < count; index++)
                    {
                        nint page = Pdfium.FPDF_LoadPage(document, index);
                        // A page that fails to load is skipped and left as it was.
                        if (page != nint.Zero)
                        {
                            Pdfium.FPDFPage_Flatten(page, Pdfium.FLAT_PRINT);
                            Pdfium.FPDF_ClosePage(page);
                        }
                    }

                    return SaveCopy(document);
                }
                finally
                {
                    Pdfium.FPDF_CloseDocument(document);
                }
            }
        }
        finally
        {
            pin.Free();
        }
    }

    /// <summary>
    /// The document saved whole (not incrementally) into a new array. Call it under Pdfium.Sync.
    /// </summary>
    internal static byte[] SaveCopy(nint document)
    {
        _output = new MemoryStream();
        try
        {
            var writer = new Pdfium.FPDF_FILEWRITE { Version = 1, WriteBlock = &WriteBlock };
            if (Pdfium.FPDF_SaveAsCopy(document, &writer, Pdfium.FPDF_NO_INCREMENTAL) == 0)
                throw new IOException("PDFium couldn't save the document.");
            return _output.ToArray();
        }
        finally
        {
            _output = null;
        }
    }
}
