using System.Runtime.InteropServices;
using System.Runtime.Versioning;

namespace PdfTool.Pdf;

/// <summary>Talks to the Windows print spooler.
///
///   OpenPrinterW / ClosePrinter, EnumPrintersW, GetDefaultPrinterW
///       find the printers, so you can pick one.
///   PrintDlgW
///       is Windows' own print dialog.
///   DocumentPropertiesW
///       is the driver's own settings dialog, and hands back the DEVMODE that
///       remembers what you chose — orientation, tray, paper size, quality, colour.
///   CreateDCW(device)
///       opens a printer device context from those settings, which is what the
///       document is drawn on.
///   StartDoc / StartPage / FPDF_RenderPage / EndPage / EndDoc
///       carry the job.
///   GetDeviceCaps
///       gives the sheet's size, the printable region and its offset, and the
///       resolution they are measured in.</summary>
[SupportedOSPlatform("windows")]
public static class WindowsPrinter
{
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DOCINFO
    {
        public int cbSize;
        public string lpszDocName;
        public string lpszOutput;
        public string lpszDatatype;
        public int fwType;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct PRINTDLG
    {
        public int lStructSize;
        public nint hwndOwner;
        public nint hDevMode;
        public nint hDevNames;
        public nint hDC;
        public int Flags;
        public short nFromPage;
        public short nToPage;
        public short nMinPage;
        public short nMaxPage;
        public short nCopies;
        public nint hInstance;
        public nint lCustData;
        public nint lpfnPrintHook;
        public nint lpfnSetupHook;
        public nint lpPrintTemplateName;
        public nint lpSetupTemplateName;
        public nint hPrintTemplate;
        public nint hSetupTemplate;
    }

    private const int PD_NOSELECTION = 0x00000004;
    private const int PD_NOPAGENUMS = 0x00000008;
    private const int PD_RETURNDC = 0x00000100;
    private const int PD_USEDEVMODECOPIESANDCOLLATE = 0x00040000;

    [DllImport("comdlg32.dll", CharSet = CharSet.Unicode)]
    private static extern bool PrintDlgW(ref PRINTDLG dialog);

    /// <summary>Shows Windows' own print dialog and returns the chosen printer's
    /// device context and name — or null if the user cancels.</summary>
    public static (nint DeviceContext, string Printer)? ChoosePrinter(nint owner)
    {
        var dialog = new PRINTDLG
        {
            lStructSize = Marshal.SizeOf<PRINTDLG>(), hwndOwner = owner,
            Flags = PD_RETURNDC | PD_NOPAGENUMS | PD_NOSELECTION | PD_USEDEVMODECOPIESANDCOLLATE,
            nCopies = 1,
        };
        try
        {
            // A true result with no hDC is treated like a cancel, since printing needs the
            // returned device context.
            return PrintDlgW(ref dialog) && dialog.hDC != 0
                ? (dialog.hDC, PrinterName(dialog.hDevNames) ?? "the printer")
                : null;
        }
        finally
        {
            // PrintDlgW allocated these and we don't use them – a fresh DEVMODE is
            // fetched per print job – so give them back rather than leaking a few
            // KB on every dialog open.
            if (dialog.hDevMode != 0) GlobalFree(dialog.hDevMode);
            if (dialog.hDevNames != 0) GlobalFree(dialog.hDevNames);
        }
    }

    private struct PRINTER_INFO_4
    {
        public nint pPrinterName, pServerName;
        public uint Attributes;
    }

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool EnumPrintersW(int flags, string name, int level,
        nint buffer, int size, out int needed, out int returned);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool GetDefaultPrinterW(char[] buffer, ref int size);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool OpenPrinterW(string name, out nint printer, nint defaults);

    [DllImport("winspool.drv")]
    private static extern bool ClosePrinter(nint printer);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern int DocumentPropertiesW(nint owner, nint printer, string deviceName,
        nint devModeOut, nint devModeIn, int mode);

    [DllImport("winspool.drv", CharSet = CharSet.Unicode)]
    private static extern int DeviceCapabilitiesW(string device, string port, ushort capability,
        nint output, nint devMode);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateICW(string driver, string device, string output, nint devMode);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern nint CreateDCW(string driver, string device, string output, nint devMode);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode)]
    private static extern int StartDocW(nint dc, ref DOCINFO info);

    [DllImport("gdi32.dll")] private static extern int StartPage(nint dc);
    [DllImport("gdi32.dll")] private static extern int EndPage(nint dc);
    [DllImport("gdi32.dll")] private static extern int EndDoc(nint dc);
    [DllImport("gdi32.dll")] private static extern int AbortDoc(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);

    [DllImport("gdi32.dll")] private static extern int GetDeviceCaps(nint dc, int index);

    [DllImport("kernel32.dll")] private static extern nint GlobalFree(nint handle);
    [DllImport("kernel32.dll")] private static extern nint GlobalLock(nint handle);
    [DllImport("kernel32.dll")] private static extern bool GlobalUnlock(nint handle);

    private const int LOGPIXELSX = 88, LOGPIXELSY = 90,
                      PHYSICALWIDTH = 110, PHYSICALHEIGHT = 111,
                      PHYSICALOFFSETX = 112, PHYSICALOFFSETY = 113,
                      HORZRES = 8, VERTRES = 10;

    /// <summary>Byte offsets of dmFields, dmCopies and dmDuplex within DEVMODE,
    /// which are part of its fixed layout.</summary>
    private const int DevModeFieldsOffset = 72, DevModeCopiesOffset = 86, DevModeDuplexOffset = 94;

    /// <summary>DM_FIELDS bits we touch: the copy count, and the duplex
    /// flag.</summary>
    private const uint DM_COPIES = 0x0100, DM_DUPLEX = 0x0001000;

    /// <summary>DC_DUPLEX, the capability DeviceCapabilitiesW reports for a
    /// double-sided printer.</summary>
    private const ushort DC_DUPLEX = 7;

    private const int PRINTER_ENUM_LOCAL = 2, PRINTER_ENUM_CONNECTIONS = 4;

    // ------------------------------------------------------------------ discover

    /// <summary>Every installed printer, and the one that's marked as the
    /// default.</summary>
    public static (List<string> Printers, string? Default) Printers()
    {
        // PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS reports in
        // PRINTER_INFO_4 — name and attributes only, cheap.
        var names = new List<string>();
        // The first call has no buffer and only reports the byte count needed; its failure is
        // expected and ignored.
        EnumPrintersW(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, 0, 0, out var needed, out _);
        if (needed > 0)
        {
            var buffer = Marshal.AllocHGlobal(needed);
            try
            {
                // The buffer holds the PRINTER_INFO_4 array followed by the strings it points
                // into, so the strings stay valid only until it is freed in the finally block.
                if (EnumPrintersW(PRINTER_ENUM_LOCAL | PRINTER_ENUM_CONNECTIONS, null, 4, buffer, needed, out _, out var count))
                {
                    int size = Marshal.SizeOf<PRINTER_INFO_4>();
                    for (int i = 0; i < count; i++)
                    {
                        var info = Marshal.PtrToStructure<PRINTER_INFO_4>(buffer + i * size);
                        var name = Marshal.PtrToStringUni(info.pPrinterName);
                        if (name?.Length > 0) names.Add(name);
                    }
                }
            }
            finally { Marshal.FreeHGlobal(buffer); }
        }

        int length = 0;
        // Called with a null buffer to get the length in characters, terminator included.
        GetDefaultPrinterW(null, ref length);
        string? defaultName = null;
        if (length > 0)
        {
            var buffer = new char[length];
            // The length counts the terminating null, so it is trimmed off; for a 10-character
            // name length is 11.
            if (GetDefaultPrinterW(buffer, ref length)) defaultName = new string(buffer, 0, Math.Max(0, length - 1));
        }
        return (names, defaultName);
    }

    private const int IDOK = 1;

    // DocumentPropertiesW's modes (winspool.h).
    private const int DM_OUT_BUFFER = 2, DM_IN_PROMPT = 4, DM_IN_BUFFER = 8;

    /// <summary>The printer's default settings — its DEVMODE, which names the
    /// tray, the paper size and the quality among other things. Null when the
    /// driver doesn't supply one.</summary>
    public static byte[]? DefaultSettings(string printer) =>
        Settings(0, printer, null, false);

    /// <summary>Shows the driver's own settings dialog, seeded with
    /// <paramref name="current"/> when one's been chosen before, and returns
    /// what it produces.</summary>
    public static byte[]? EditSettings(nint owner, string printer, byte[]? current) =>
        Settings(owner, printer, current, prompt: true);

    private static byte[]? Settings(nint owner, string printer, byte[]? current, bool prompt)
    {
        if (!OpenPrinterW(printer, out var handle, 0)) return null;
        try
        {
            // Mode 0 with null buffers asks only for the DEVMODE size in bytes, driver-private
            // tail included; zero or below means no settings.
            int size = DocumentPropertiesW(owner, handle, printer, 0, 0, 0);
            if (size <= 0) return null;

            var devMode = new byte[size];
            // The seed must be the driver's own size; a zeroed buffer stands in when nothing was
            // chosen, and it is only passed in when current is non-null.
            var seed = current ?? new byte[size]; // a driver reads what it's seeded with
            var buffer = GCHandle.Alloc(devMode, GCHandleType.Pinned);
            var seedBuffer = GCHandle.Alloc(seed, GCHandleType.Pinned);
            try
            {
                int mode = DM_OUT_BUFFER
                         | (current != null ? DM_IN_BUFFER : 0)
                         | (prompt ? DM_IN_PROMPT : 0);
                // The result is returned only on IDOK, so a cancelled dialog gives null and the
                // caller keeps its previous settings.
                return DocumentPropertiesW(owner, handle, printer,
                    buffer.AddrOfPinnedObject(),
                    current != null ? seedBuffer.AddrOfPinnedObject() : 0,
                    mode) == IDOK
                    ? devMode
                    : null;
            }
            finally { buffer.Free(); seedBuffer.Free(); }
        }
        finally { ClosePrinter(handle); }
    }

    // ------------------------------------------------------------------ duplex

    /// <summary>Whether the printer's driver reports that it can print on both
    /// sides of the sheet.</summary>
    public static bool CanPrintBothSides(string printer) =>
        DeviceCapabilitiesW(printer, null, DC_DUPLEX, 0, 0) == 1;

    /// <summary>Which of the settings block's two sides-modes are in effect —
    /// PrintSides.One when the settings name neither.</summary>
    public static PrintSides SidesOf(byte[]? settings)
    {
        // 96 bytes is enough to reach dmDuplex (offset 94, two bytes). Anything shorter, or
        // without the DM_DUPLEX bit, counts as one-sided.
        if (settings is null || settings.Length < 96) return PrintSides.One;
        if ((BitConverter.ToUInt32(settings, DevModeFieldsOffset) & DM_DUPLEX) == 0) return PrintSides.One;
        var value = BitConverter.ToInt16(settings, DevModeDuplexOffset);
        // Only 2 and 3 map onto PrintSides; 1 and any unknown value both read as one-sided.
        return value is >= 2 and <= 3 ? (PrintSides)value : PrintSides.One;
    }

    /// <summary>The settings block with its duplex choice set and validated with
    /// the spooler, which fills in whatever else the mode needs.</summary>
    public static byte[]? WithSides(string printer, byte[]? settings, PrintSides sides)
    {
        // Too short to hold dmDuplex, so it is returned unchanged.
        if (settings is null || settings.Length < 96) return settings;
        settings = (byte[])settings.Clone();
        BitConverter.GetBytes(BitConverter.ToUInt32(settings, DevModeFieldsOffset) | DM_DUPLEX)
            .CopyTo(settings, DevModeFieldsOffset);
        BitConverter.GetBytes((short)sides).CopyTo(settings, DevModeDuplexOffset);
        // If the driver rejects the edited block, the unvalidated copy is returned instead of
        // null, so the choice is not lost.
        return Settings(0, printer, settings, false) ?? settings;
    }

    // ------------------------------------------------------------------ geometry

    /// <summary>What <paramref name="printer"/> can print on with
    /// <paramref name="settings"/> applied — paper size, margins, and the dpi the
    /// margins are quoted in.</summary>
    public static Paper? PaperFor(string printer, byte[]? settings)
    {
        // Left unallocated when settings is null, and only freed in that same case, so the handle
        // is never freed without being allocated.
        var pinned = settings is null ? default : GCHandle.Alloc(settings, GCHandleType.Pinned);
        try
        {
            // An information context is enough to read the page geometry and is cheaper than a DC,
            // since nothing is drawn on it.
            var dc = CreateICW("WINSPOOL", printer, null, settings is null ? 0 : pinned.AddrOfPinnedObject());
            if (dc == 0) return null;
            try { return PaperOf(dc); }
            finally { DeleteDC(dc); }
        }
        finally { if (settings is not null) pinned.Free(); }
    }

    /// <summary>A printer device context for <paramref name="settings"/>, with
    /// the driver told how many copies to make when more than one is asked
    /// for.</summary>
    public static nint CreatePrinterDc(string printer, byte[]? settings, int copies)
    {
        // 88 bytes is enough to reach dmCopies (offset 86, two bytes). With a single copy the
        // block is passed through untouched, so the driver keeps its own count.
        if (settings is not null && settings.Length >= 88 && copies > 1)
        {
            // Cloned so the caller's stored settings keep their original copy count.
            settings = (byte[])settings.Clone();
            // dmFields then dmCopies: the driver reads the field the flag names.
            BitConverter.GetBytes(BitConverter.ToUInt32(settings, 72) | DM_COPIES)
                .CopyTo(settings, DevModeFieldsOffset);
            // The count is clamped to 1..999 to fit dmCopies' short; for example 1500 is sent as
            // 999.
            BitConverter.GetBytes((short)Math.Clamp(copies, 1, 999))
                .CopyTo(settings, DevModeCopiesOffset);
        }
        var pinned = settings is null ? default : GCHandle.Alloc(settings, GCHandleType.Pinned);
        try { return CreateDCW("WINSPOOL", printer, null, settings is null ? 0 : pinned.AddrOfPinnedObject()); }
        finally { if (settings is not null) pinned.Free(); }
    }

    private static Paper PaperOf(nint dc) => new(
        GetDeviceCaps(dc, PHYSICALWIDTH), GetDeviceCaps(dc, PHYSICALHEIGHT),   // sheet
        GetDeviceCaps(dc, HORZRES), GetDeviceCaps(dc, VERTRES),                // printable region
        GetDeviceCaps(dc, PHYSICALOFFSETX), GetDeviceCaps(dc, PHYSICALOFFSETY),
        GetDeviceCaps(dc, LOGPIXELSX), GetDeviceCaps(dc, LOGPIXELSY));

    // ------------------------------------------------------------------ the job

    /// <summary>The chosen printer's name, from the DEVNAMES block the print
    /// dialog allocated; its wDeviceOffset counts characters from the block's
    /// start.</summary>
    private static string? PrinterName(nint devNames)
    {
        if (devNames == 0) return null;
        var address = GlobalLock(devNames);
        try
        {
            short deviceOffset = Marshal.ReadInt16(address, 2); // wDeviceOffset
            // wDeviceOffset counts UTF-16 characters, so it is doubled to get a byte offset; an
            // offset of 4 points 8 bytes into the block.
            return Marshal.PtrToStringUni(address + deviceOffset * 2);
        }
        finally { GlobalUnlock(devNames); }
    }

    /// <summary>Prints the selected pages of <paramref name="pdf"/> at
    /// <paramref name="dc"/>, each placed on its sheet by
    /// <see cref="PrintLayout.Place"/>.</summary>
    public static PrintResult Print(
        nint dc, string printer, string documentName,
        byte[] pdf, string? password, PrintOptions options,
        Action<int>? progress = null, string? outputFile = null)
    {
        var pinned = GCHandle.Alloc(pdf, GCHandleType.Pinned);
        nint document;
        // Every PDFium call here is made under Pdfium.Sync, because the library is shared with the
        // viewer's rendering.
        lock (Pdfium.Sync)
        {
            Pdfium.EnsureInitialised();
            // The buffer stays pinned for the whole job, because PDFium reads from it while the
            // document is open; it is freed only after FPDF_CloseDocument in the finally block.
            document = Pdfium.FPDF_LoadMemDocument64(pinned.AddrOfPinnedObject(), (nuint)pdf.Length, password);
        }
        if (document == 0)
        {
            // On failure the caller's device context is deleted here too, so the caller must never
            // delete dc after calling Print, whether it succeeds or throws.
            pinned.Free();
            DeleteDC(dc);
            throw new InvalidOperationException("the document couldn't be prepared for printing.");
        }

        // True only between a successful StartDocW and EndDoc, so any throw in between aborts the
        // spooled job instead of leaving it half-submitted.
        bool ended = false;
        int turned = 0;
        try
        {
            // Measured on the job's own device context, so the layout uses the same units that
            // FPDF_RenderPage draws in.
            var paper = PaperOf(dc);

            // With an output file the spooler writes the job there rather than to the printer.
            var info = new DOCINFO { cbSize = Marshal.SizeOf<DOCINFO>(), lpszDocName = documentName, lpszOutput = outputFile };
            if (StartDocW(dc, ref info) <= 0) throw new InvalidOperationException(printer + " didn't accept the print job.");
            ended = true;

            for (int i = 0; i < options.Pages.Count; i++)
            {
                progress?.Invoke(i + 1);
                if (StartPage(dc) <= 0) throw new InvalidOperationException(printer + " stopped accepting pages.");
                // The lock covers only the PDFium calls, not StartPage/EndPage, so the viewer is
                // held up for one page at a time rather than for the whole job.
                lock (Pdfium.Sync)
                {
                    var page = options.Pages[i];
                    Pdfium.FPDF_GetPageSizeByIndexF(document, page, out var size);
                    var page_ = Pdfium.FPDF_LoadPage(document, page);
                    // A page that fails to load is left blank but still counted, so the sheet
                    // count stays equal to options.Pages.Count.
                    if (page_ != 0)
                    {
                        var (rotation, x, y, width, height, turnedSheet) =
                            PrintLayout.Place(size.Width, size.Height, paper, options.FitToPaper, options.AutoRotate);
                        // Counts the sheets that PrintLayout.Place turned, for the PrintResult.
                        if (turnedSheet) turned++;

                        // FPDF_RenderPage takes whole device units.
                        Pdfium.FPDF_RenderPage(dc, page_,
                            (int)Math.Round(x), (int)Math.Round(y),
                            (int)Math.Round(width), (int)Math.Round(height),
                            rotation, RenderFlags(options.Markups));
                        Pdfium.FPDF_ClosePage(page_);
                    }
                }
                if (EndPage(dc) <= 0) throw new InvalidOperationException(printer + " stopped accepting pages.");
            }

            // The EndDoc result is not checked; ended is cleared whatever it returns, so AbortDoc
            // is not called after it.
            EndDoc(dc);
            ended = false;
            return new PrintResult(printer, options.Pages.Count, turned);
        }
        finally
        {
            if (ended) AbortDoc(dc);
            DeleteDC(dc);
            lock (Pdfium.Sync) Pdfium.FPDF_CloseDocument(document);
            pinned.Free();
        }
    }

    /// <summary>Opens a device context on <paramref name="printer"/> at its
    /// default settings.</summary>
    public static nint OpenPrinter(string printer) =>
        CreateDCW("WINSPOOL", printer, null, 0);

    /// <summary>The page renderer's flags for a print job: FPDF_PRINTING, plus
    /// FPDF_ANNOT when markups are printed.</summary>
    public static int RenderFlags(bool markups) =>
        0x0800 | (markups ? 0x01 : 0);
}
