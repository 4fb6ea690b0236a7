/*
 * Binds the native PDFium library, with constants that mirror PDFium's header values and externs
 * that forward to the C function of the same name, passing handles as nint. Handles follow
 * PDFium's open/close pairs: pages, text pages, link pages and annotations are closed before the
 * document they came from. EnsureInitialised has to run before any other call. PdfiumWriter holds
 * Sync around all its document work, so its calls into the library never overlap.
 */
using System.Runtime.InteropServices;

namespace PdfTool.Pdf;

internal static class Pdfium
{
    /// <summary>
    /// The runtime probes for this name with the platform's prefix and suffix, such as pdfium.dll
    /// or libpdfium.so.
    /// </summary>
    private const string Lib = "pdfium";

    /// <summary>
    /// Read and written only while Sync is held.
    /// </summary>
    private static bool _initialised;

    /// <summary>
    /// Render flags are combined with bitwise OR, e.g. FPDF_ANNOT | FPDF_PRINTING gives 0x801.
    /// </summary>
    public const int FPDF_ANNOT = 0x01;
    public const int FPDF_PRINTING = 0x800;
    /// <summary>
    /// Four bytes a pixel, so a bitmap 100 pixels wide needs a stride of at least 400 bytes.
    /// </summary>
    public const int FPDFBitmap_BGRA = 4;

    /// <summary>
    /// Codes from FPDF_GetLastError after a load returns zero; FPDF_ERR_PASSWORD covers both a
    /// missing and a wrong password.
    /// </summary>
    public const int FPDF_ERR_FILE = 2;
    public const int FPDF_ERR_FORMAT = 3;
    public const int FPDF_ERR_PASSWORD = 4;
    public const int FPDF_ERR_SECURITY = 5;

    /// <summary>
    /// Values of FPDFAction_GetType: a GOTO action is resolved with FPDFAction_GetDest, a URI
    /// action with FPDFAction_GetURIPath.
    /// </summary>
    public const uint PDFACTION_GOTO = 1;
    public const uint PDFACTION_URI = 3;

    /// <summary>
    /// Values of FPDFPageObj_GetType, split into two groups; together they cover 1 to 5.
    /// </summary>
    public const int FPDF_PAGEOBJ_TEXT = 1;
    public const int FPDF_PAGEOBJ_IMAGE = 3;
    public const int FPDF_PAGEOBJ_SHADING = 4;

    public const int FPDF_FILLMODE_WINDING = 2;
    /// <summary>
    /// Passed to FPDF_SaveAsCopy so that the whole file is written again instead of appending an
    /// incremental update.
    /// </summary>
    public const uint FPDF_NO_INCREMENTAL = 2;
    /// <summary>
    /// Flag for FPDFPage_Flatten that flattens the appearance used for printing.
    /// </summary>
    public const int FLAT_PRINT = 1;

    public const int FPDF_PAGEOBJ_PATH = 2;
    public const int FPDF_PAGEOBJ_FORM = 5;

    /// <summary>
    /// Each segment holds one point, so a curve comes as three BEZIERTO segments: two control
    /// points, then the end point.
    /// </summary>
    public const int FPDF_SEGMENT_LINETO = 0;
    public const int FPDF_SEGMENT_BEZIERTO = 1;
    public const int FPDF_SEGMENT_MOVETO = 2;

    [DllImport(Lib)]
    public static extern void FPDF_InitLibrary();

    [DllImport(Lib)]
    public static extern uint FPDF_GetLastError();

    /// <summary>
    /// The data must stay at the same address until FPDF_CloseDocument, which is why PdfiumWriter
    /// pins it. A null password is passed as a null pointer, and any other password as
    /// null-terminated UTF-8.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDF_LoadMemDocument64(
        nint data, nuint size, [MarshalAs(UnmanagedType.LPUTF8Str)] string? password);

    [DllImport(Lib)]
    public static extern void FPDF_CloseDocument(nint document);

    [DllImport(Lib)]
    public static extern int FPDF_GetPageCount(nint document);

    /// <summary>
    /// Width and height are in points; the call returns zero if the index is out of range.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDF_GetPageSizeByIndexF(nint document, int index, out FS_SIZEF size);

    [DllImport(Lib)]
    public static extern nint FPDF_LoadPage(nint document, int index);

    [DllImport(Lib)]
    public static extern void FPDF_ClosePage(nint page);

    /// <summary>
    /// With firstScan zero PDFium allocates the pixel buffer itself, and FPDFBitmap_Destroy frees
    /// it.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFBitmap_CreateEx(int width, int height, int format, nint firstScan, int stride);

    /// <summary>
    /// The colour is 0xAARRGGBB, so 0xFFFFFFFF fills with opaque white.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFBitmap_FillRect(nint bitmap, int left, int top, int width, int height, uint color);

    [DllImport(Lib)]
    public static extern void FPDFBitmap_Destroy(nint bitmap);

    /// <summary>
    /// startPos carries the position from one call to the next; start at 0 and loop while the call
    /// returns nonzero.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFLink_Enumerate(nint page, ref int startPos, out nint link);

    [DllImport(Lib)]
    public static extern int FPDFLink_GetAnnotRect(nint link, out FS_RECTF rect);

    [DllImport(Lib)]
    public static extern nint FPDFLink_GetDest(nint document, nint link);

    [DllImport(Lib)]
    public static extern nint FPDFLink_GetAction(nint link);

    [DllImport(Lib)]
    public static extern uint FPDFAction_GetType(nint action);

    [DllImport(Lib)]
    public static extern nint FPDFAction_GetDest(nint document, nint action);

    /// <summary>
    /// The length is in bytes and the return value is the size the path needs, so a first call with
    /// length 0 gives the buffer size.
    /// </summary>
    [DllImport(Lib)]
    public static extern uint FPDFAction_GetURIPath(nint document, nint action, byte[] buffer, uint length);

    [DllImport(Lib)]
    public static extern int FPDFDest_GetDestPageIndex(nint document, nint dest);

    /// <summary>
    /// Row y starts at buffer + y * stride, and the stride can be more than width * 4.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFBitmap_GetBuffer(nint bitmap);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_GetStride(nint bitmap);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_GetWidth(nint bitmap);

    [DllImport(Lib)]
    public static extern int FPDFBitmap_GetHeight(nint bitmap);

    /// <summary>
    /// After removal the caller owns the object and must insert it again or pass it to
    /// FPDFPageObj_Destroy. FPDFPage_GenerateContent must then run before saving, or the change is
    /// not written.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPage_RemoveObject(nint page, nint obj);

    [DllImport(Lib)]
    public static extern void FPDFPage_InsertObject(nint page, nint obj);

    [DllImport(Lib)]
    public static extern int FPDFPage_GenerateContent(nint page);

    [DllImport(Lib)]
    public static extern int FPDFPageObj_GetBounds(nint obj, out float left, out float bottom, out float right, out float top);

    [DllImport(Lib)]
    public static extern void FPDFPageObj_Destroy(nint obj);

    [DllImport(Lib)]
    public static extern int FPDFFormObj_RemoveObject(nint form, nint obj);

    [DllImport(Lib)]
    public static extern int FPDFPage_InsertObjectAtIndex(nint page, nint obj, nuint index);

    /// <summary>
    /// Multiplies onto the object's current matrix: with a = d = 2, e = 10 and f = 0, the point (1,
    /// 1) goes to (12, 2).
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDFPageObj_Transform(nint obj, double a, double b, double c, double d, double e, double f);

    [DllImport(Lib)]
    public static extern void FPDFPageObj_TransformClipPath(nint obj, double a, double b, double c, double d, double e, double f);

    /// <summary>
    /// An image fills the unit square scaled by its matrix, so drawing it 200 by 100 at (50, 60)
    /// takes FPDFImageObj_SetMatrix(obj, 200, 0, 0, 100, 50, 60).
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFPageObj_NewImageObj(nint document);

    /// <summary>
    /// count is the number of handles in pages.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFImageObj_SetBitmap(nint[] pages, int count, nint imageObject, nint bitmap);

    /// <summary>
    /// The picture drawn by its matrix, one pixel a unit, with its mask as the alpha. The caller
    /// destroys the bitmap.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFImageObj_GetRenderedBitmap(nint document, nint page, nint imageObject);

    /// <summary>
    /// The size in stored pixels, whatever size the matrix draws the image at.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFImageObj_GetImagePixelSize(nint imageObject, out uint width, out uint height);

    [DllImport(Lib)]
    public static extern int FPDFImageObj_SetMatrix(nint imageObject, double a, double b, double c, double d, double e, double f);

    /// <summary>
    /// The rectangle is in page space and is filled only once a fill colour and
    /// FPDFPath_SetDrawMode are set.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFPageObj_CreateNewRect(float x, float y, float w, float h);

    /// <summary>
    /// Each component runs from 0 to 255.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPageObj_SetFillColor(nint obj, uint r, uint g, uint b, uint a);

    [DllImport(Lib)]
    public static extern int FPDFPageObj_GetFillColor(nint obj, out uint r, out uint g, out uint b, out uint a);

    /// <summary>
    /// Replaces the matrix, where FPDFPageObj_Transform multiplies onto it.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPageObj_SetMatrix(nint pageObject, ref FS_MATRIX matrix);

    /// <summary>
    /// The font is the one the text object holds, not a copy: don't close it.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFTextObj_GetFont(nint text);

    [DllImport(Lib)]
    public static extern int FPDFTextObj_GetFontSize(nint text, out float size);

    /// <summary>
    /// The new object is drawn only after text is set and the object is inserted into a page.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFPageObj_CreateTextObj(nint document, nint font, float fontSize);

    /// <summary>
    /// The characters are found by the font's map back from Unicode. The text ends at its first
    /// zero.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFText_SetText(nint textObject, [MarshalAs(UnmanagedType.LPWStr)] string text);

    [DllImport(Lib)]
    public static extern int FPDFTextObj_GetTextRenderMode(nint text);

    [DllImport(Lib)]
    public static extern int FPDFTextObj_SetTextRenderMode(nint text, int renderMode);

    /// <summary>
    /// stroke is a boolean: zero means no outline.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPath_SetDrawMode(nint path, int fillMode, int stroke);

    /// <summary>
    /// The matrix maps page points to bitmap pixels; a scale of 2 gives 144 dpi, so a 612 by 792
    /// point page needs a 1224 by 1584 pixel bitmap. The clip is given in bitmap pixels.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDF_RenderPageBitmapWithMatrix(
        nint bitmap, nint page, ref FS_MATRIX matrix, ref FS_RECTF clip, int flags);

    [DllImport(Lib)]
    public static extern int FPDFPage_GetAnnotCount(nint page);

    /// <summary>
    /// Each handle returned here must be released with FPDFPage_CloseAnnot.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFPage_GetAnnot(nint page, int index);

    [DllImport(Lib)]
    public static extern int FPDFAnnot_GetRect(nint annot, out FS_RECTF rect);

    [DllImport(Lib)]
    public static extern void FPDFPage_CloseAnnot(nint annot);

    /// <summary>
    /// Removal shifts every later index down by one, so deleting several annotations means going
    /// from the last index to the first.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPage_RemoveAnnot(nint page, int index);

    /// <summary>
    /// Zero means the document has no form.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDF_GetFormType(nint document);

    /// <summary>
    /// Order of calls: init, then FORM_OnAfterLoadPage after each page load, FORM_OnBeforeClosePage
    /// before each page close, and exit before FPDF_CloseDocument.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFDOC_InitFormFillEnvironment(nint document, nint formInfo);

    [DllImport(Lib)]
    public static extern void FPDFDOC_ExitFormFillEnvironment(nint form);

    [DllImport(Lib)]
    public static extern void FORM_OnAfterLoadPage(nint page, nint form);

    [DllImport(Lib)]
    public static extern void FORM_OnBeforeClosePage(nint page, nint form);

    /// <summary>
    /// Draws form fields over a page already rendered into the bitmap; the position, size and
    /// rotation must match that render.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDF_FFLDraw(
        nint form, nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// Returns 0 on failure, 1 on success and 2 when the page had nothing to flatten.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPage_Flatten(nint page, int flag);

    /// <summary>
    /// A bookmark of zero gives the first top-level entry; the tree is walked with first child and
    /// next sibling.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFBookmark_GetFirstChild(nint document, nint bookmark);

    [DllImport(Lib)]
    public static extern nint FPDFBookmark_GetNextSibling(nint document, nint bookmark);

    /// <summary>
    /// The title comes back as UTF-16LE bytes with a terminator, and the return value is the size
    /// needed. CULong matches C unsigned long, which is 32 bits on 64-bit Windows and 64 bits on
    /// 64-bit Linux and macOS.
    /// </summary>
    [DllImport(Lib)]
    public static extern CULong FPDFBookmark_GetTitle(nint bookmark, byte[] buffer, CULong length);

    [DllImport(Lib)]
    public static extern nint FPDFBookmark_GetDest(nint document, nint bookmark);

    [DllImport(Lib)]
    public static extern nint FPDFBookmark_GetAction(nint bookmark);

    /// <summary>
    /// Takes the same position, size and rotation as the render, so the device point lands on that
    /// render's pixels.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDF_PageToDevice(
        nint page, int startX, int startY, int sizeX, int sizeY, int rotate,
        double pageX, double pageY, out int deviceX, out int deviceY);

    [DllImport(Lib)]
    public static extern int FPDFText_CountChars(nint textPage);

    [DllImport(Lib)]
    public static extern uint FPDFText_GetUnicode(nint textPage, int index);

    [DllImport(Lib)]
    public static extern double FPDFText_GetFontSize(nint textPage, int index);

    /// <summary>
    /// The out parameters are in the order left, right, bottom, top, unlike FS_RECTF and
    /// FPDFLink_GetRect.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFText_GetCharBox(
        nint textPage, int index, out double left, out double right, out double bottom, out double top);

    [DllImport(Lib)]
    public static extern int FPDFText_GetLooseCharBox(nint textPage, int index, out FS_RECTF rect);

    /// <summary>
    /// Nonzero for characters the text page inserts, such as spaces and line breaks, that no
    /// content draws.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFText_IsGenerated(nint textPage, int index);

    /// <summary>
    /// The origin is on the baseline, in page user space.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFText_GetCharOrigin(nint textPage, int index, out double x, out double y);

    /// <summary>
    /// The object belongs to the page: don't destroy it.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFText_GetTextObject(nint textPage, int index);

    [DllImport(Lib)]
    public static extern nint FPDFPageObj_GetClipPath(nint pageObject);

    [DllImport(Lib)]
    public static extern int FPDFClipPath_CountPaths(nint clipPath);

    [DllImport(Lib)]
    public static extern int FPDFClipPath_CountPathSegments(nint clipPath, int pathIndex);

    [DllImport(Lib)]
    public static extern nint FPDFClipPath_GetPathSegment(nint clipPath, int pathIndex, int segmentIndex);

    [DllImport(Lib)]
    public static extern nint FPDFText_LoadPage(nint page);

    [DllImport(Lib)]
    public static extern void FPDFText_ClosePage(nint textPage);

    /// <summary>
    /// Links are found in the page text; close them with FPDFLink_CloseWebLinks before closing the
    /// text page.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFLink_LoadWebLinks(nint textPage);

    [DllImport(Lib)]
    public static extern int FPDFLink_CountWebLinks(nint linkPage);

    /// <summary>
    /// The length is counted in UTF-16 units, terminator included.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFLink_GetURL(nint linkPage, int index, ushort[] buffer, int length);

    [DllImport(Lib)]
    public static extern int FPDFLink_CountRects(nint linkPage, int index);

    /// <summary>
    /// The out parameters are in the order left, top, right, bottom.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFLink_GetRect(
        nint linkPage, int index, int rectIndex, out double left, out double top, out double right, out double bottom);

    [DllImport(Lib)]
    public static extern void FPDFLink_CloseWebLinks(nint linkPage);

    /// <summary>
    /// Only top-level objects are counted; a form object's children are reached through
    /// FPDFFormObj_CountObjects and FPDFFormObj_GetObject.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPage_CountObjects(nint page);

    [DllImport(Lib)]
    public static extern nint FPDFPage_GetObject(nint page, int index);

    [DllImport(Lib)]
    public static extern int FPDFPageObj_GetType(nint pageObject);

    [DllImport(Lib)]
    public static extern int FPDFPageObj_GetMatrix(nint pageObject, out FS_MATRIX matrix);

    [DllImport(Lib)]
    public static extern int FPDFFormObj_CountObjects(nint formObject);

    /// <summary>
    /// The index here is unsigned, unlike FPDFPage_GetObject.
    /// </summary>
    [DllImport(Lib)]
    public static extern nint FPDFFormObj_GetObject(nint formObject, uint index);

    [DllImport(Lib)]
    public static extern int FPDFPath_CountSegments(nint path);

    [DllImport(Lib)]
    public static extern nint FPDFPath_GetPathSegment(nint path, int index);

    /// <summary>
    /// The point is in the path's own space; apply the matrix from FPDFPageObj_GetMatrix to get
    /// page coordinates.
    /// </summary>
    [DllImport(Lib)]
    public static extern int FPDFPathSegment_GetPoint(nint segment, out float x, out float y);

    [DllImport(Lib)]
    public static extern int FPDFPathSegment_GetType(nint segment);

    [DllImport(Lib)]
    public static extern int FPDFPathSegment_GetClose(nint segment);

    [DllImport(Lib)]
    public static extern void FPDF_RenderPage(
        nint dc, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// Position and size are in pixels, and rotate counts clockwise quarter turns from 0 to 3.
    /// </summary>
    [DllImport(Lib)]
    public static extern void FPDF_RenderPageBitmap(
        nint bitmap, nint page, int startX, int startY, int sizeX, int sizeY, int rotate, int flags);

    /// <summary>
    /// Taking the lock before reading the flag lets two threads racing on the first call still
    /// initialise the library only once.
    /// </summary>
    public static void EnsureInitialised()
    {
        lock (Sync)
        {
            if (_initialised)
            {
                return;
            }
            FPDF_InitLibrary();
            _initialised = true;
        }
    }

    /// <summary>
    /// Static initialisers run before any static member is used, so Sync is ready even though
    /// EnsureInitialised is declared above it.
    /// </summary>
    public static readonly object Sync = new();

    /// <summary>
    /// Sequential layout in PDFium's order: a point (x, y) maps to (a x + c y + e, b x + d y + f).
    /// </summary>
    public struct FS_MATRIX
    {
        public float A;
        public float B;
        public float C;
        public float D;
        public float E;
        public float F;
    }

    /// <summary>
    /// Field order matches PDFium's rectangle; in page space y grows upward, so Top is normally
    /// greater than Bottom.
    /// </summary>
    public struct FS_RECTF
    {
        public float Left;
        public float Top;
        public float Right;
        public float Bottom;
    }

    /// <summary>
    /// The writer FPDF_SaveAsCopy hands each block to: version 1, then the callback.
    /// </summary>
    public unsafe struct FPDF_FILEWRITE
    {
        public int Version;
        /// <summary>
        /// PDFium calls this with the writer, a data pointer and a byte count, and takes a nonzero
        /// return as success.
        /// </summary>
        public delegate* unmanaged<nint, nint, CULong, int> WriteBlock;
    }

    [DllImport(Lib)]
    public static extern unsafe int FPDF_SaveAsCopy(nint document, FPDF_FILEWRITE* writer, uint flags);

    /// <summary>
    /// Width and height in points.
    /// </summary>
    public struct FS_SIZEF
    {
        public float Width;
        public float Height;
    }
}
