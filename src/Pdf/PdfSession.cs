using System.Runtime.InteropServices;
using System.Text;
using Avalonia;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;

namespace PdfTool.Pdf;

/// <summary>
/// One open document. Owns the native handle and all FPDF calls for it. Every call
/// takes Pdfium.Sync, so the UI thread must never call into this directly outside the
/// small set of getters below - those only return already-computed data.
/// </summary>
public sealed class PdfSession : IDisposable
{
    private readonly GCHandle _pin;       // pins the managed byte[] for the native lifetime of doc
    private readonly nint _doc;
    private readonly nint _form;          // 0 when the file has no interactive form
    private readonly nint _formInfo;
    private const int FormInfoSize = 512; // a zeroed FPDF_FORMFILLINFO with headroom
    private readonly Thread _worker;
    private long _sequence;
    private bool _disposed;
    private const int MaxSnapPoints = 3_000_000; // the cap is against pathological pages

    public int PageCount { get; }
    public IReadOnlyList<Size> PageSizes { get; }   // page sizes in points, pre-zoom

    public PdfSession(byte[] bytes, string? password = null)
    {
        Pdfium.EnsureInitialised();
        _pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        lock (Pdfium.Sync)
        {
            _doc = Pdfium.FPDF_LoadMemDocument64(_pin.AddrOfPinnedObject(), (nuint)bytes.Length, password);
            if (_doc == 0)
            {
                var err = Pdfium.FPDF_GetLastError();
                _pin.Free();
                throw err switch
                {
                    Pdfium.FPDF_ERR_PASSWORD => new PdfOpenException("This PDF is password protected.", needsPassword: true),
                    Pdfium.FPDF_ERR_SECURITY => new PdfOpenException("This PDF uses an unsupported security handler.", needsPassword: false),
                    Pdfium.FPDF_ERR_FORMAT => new PdfOpenException("This file isn't a valid PDF, or it's damaged.", needsPassword: false),
                    _ => new PdfOpenException($"PDFium couldn't open this file (error {err})."),
                };
            }
            PageCount = Pdfium.FPDF_GetPageCount(_doc);
            var sizes = new Size[PageCount];
            for (int i = 0; i < PageCount; i++)
            {
                // Pages whose size can't be read fall back to 595x842 points, so PageSizes always
                // has PageCount entries.
                sizes[i] = Pdfium.FPDF_GetPageSizeByIndexF(_doc, i, out var r) != 0
                    ? new Size(r.Width, r.Height)
                    : new Size(595, 842);
            }
            PageSizes = sizes;

            if (Pdfium.FPDF_GetFormType(_doc) != 0)
            {
                _formInfo = Marshal.AllocHGlobal(FormInfoSize);
                // The block is zeroed in full, so every callback pointer in FPDF_FORMFILLINFO is
                // null.
                for (int i = 0; i < FormInfoSize; i++) Marshal.WriteByte(_formInfo, i, 0);
                Marshal.WriteInt32(_formInfo, 0, 2); // version
                _form = Pdfium.FPDFDOC_InitFormFillEnvironment(_doc, _formInfo);
            }
        }
        _worker = new Thread(Run) { IsBackground = true, Name = "PDFium render" };
        _worker.Start();
    }

    /// <summary>Completed receives the bitmap on the UI thread and owns it from then on; a render nobody wants any more is disposed.</summary>
    public void Enqueue(RenderJob job)
    {
        lock (_jobs)
        {
            if (_disposed) return;
            // Sequence only grows, and it's assigned under the same lock the worker picks from, so
            // "newer" is well defined.
            job.Sequence = ++_sequence;
            _jobs.Add(job);
            Monitor.Pulse(_jobs);
        }
    }

    private readonly List<RenderJob> _jobs = new();

    private void Run()
    {
        for (;;)
        {
            RenderJob job;
            lock (_jobs)
            {
                while (!_disposed && _jobs.Count == 0) Monitor.Wait(_jobs);
                // Jobs still queued at dispose are dropped here; Dispose clears the list and
                // pulses, so the wait wakes up and ends.
                if (_disposed) break;
                int pick = 0;
                // Highest Priority wins; between equal priorities the newest job wins (largest
                // Sequence), so the most recent scroll position is drawn first.
                for (int i = 1; i < _jobs.Count; i++)
                {
                    var a = _jobs[i];
                    var best = _jobs[pick];
                    if (a.Priority > best.Priority || a.Priority == best.Priority && a.Sequence > best.Sequence) pick = i;
                }
                job = _jobs[pick];
                _jobs.RemoveAt(pick);
            }

            // The check happens outside the lock, so a job that stops being wanted while it is
            // queued costs nothing to render.
            if (!job.IsWanted()) continue;

            Bitmap? bitmap = null;
            try { bitmap = Render(job); }
            catch { /* a bad page shouldn't wedge the queue */ }
            if (bitmap != null)
                Dispatcher.UIThread.Post(() =>
                {
                    if (!_disposed && job.IsWanted()) job.Completed(bitmap);
                    else bitmap.Dispose();
                });
        }

        // Runs once, after the loop exits on dispose; the worker thread owns teardown, so no other
        // FPDF call for this document can start while it runs, since every reader checks _disposed
        // under Pdfium.Sync first.
        lock (Pdfium.Sync)
        {
            // Snap readers can still be holding a page (the panel may close mid-scan).
            foreach (var p in _openSnapPages) Pdfium.FPDF_ClosePage(p);
            _openSnapPages.Clear();
            if (_form != 0) Pdfium.FPDFDOC_ExitFormFillEnvironment(_form);
            Pdfium.FPDF_CloseDocument(_doc);
        }
        if (_formInfo != 0) Marshal.FreeHGlobal(_formInfo);
        // The pin is freed only after FPDF_CloseDocument, because PDFium reads the document bytes
        // in place for as long as the document is open.
        _pin.Free();
    }

    private Bitmap? Render(RenderJob job)
    {
        // With no clip, the whole page is drawn at the job's pixel size, so clip is
        // (0,0)-(PageSize).
        var clip = job.Clip ?? new PixelRect(job.PageSize);
        if (clip.Width <= 0 || clip.Height <= 0) return null;

        var bitmap = new WriteableBitmap(clip.Size, new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Premul);
        using (var fb = bitmap.Lock())
        {
            lock (Pdfium.Sync)
            {
                var page = Pdfium.FPDF_LoadPage(_doc, job.PageIndex);
                // The bitmap is disposed only once its framebuffer is unlocked, below.
                if (page == 0) goto NoPage;
                // 4 = BGRA, drawn straight into the locked framebuffer with its own stride
                var native = Pdfium.FPDFBitmap_CreateEx(clip.Width, clip.Height, 4, fb.Address, fb.RowBytes);
                // Filled opaque white first, so that transparent page areas don't show the
                // premultiplied zero buffer.
                Pdfium.FPDFBitmap_FillRect(native, 0, 0, clip.Width, clip.Height, 0xFFFFFFFF);
                // The page is offset by -clip.X,-clip.Y so that only the clipped tile lands in the
                // bitmap. For example, a clip at (200,300) sized 256x256 draws page pixels
                // 200..455 across and 300..555 down.
                Pdfium.FPDF_RenderPageBitmap(native, page, -clip.X, -clip.Y, job.PageSize.Width, job.PageSize.Height, job.Rotation, 1);
                if (_form != 0)
                {
                    // Form fields are drawn over the rendered page; the load and close
                    // notifications wrap the draw for each page.
                    Pdfium.FORM_OnAfterLoadPage(page, _form);
                    Pdfium.FPDF_FFLDraw(_form, native, page, -clip.X, -clip.Y, job.PageSize.Width, job.PageSize.Height, job.Rotation, 1);
                    Pdfium.FORM_OnBeforeClosePage(page, _form);
                }
                Pdfium.FPDFBitmap_Destroy(native);
                Pdfium.FPDF_ClosePage(page);
            }
        }
        return bitmap;
    NoPage:
        bitmap.Dispose();
        return null;
    }

    // --- page info (links, text layer) -------------------------------------------------
    //
    // Parsed once per page on a Task, including every character's box. LinksIfReady and
    // TextIfReady are the synchronous "has it finished?" queries; they return null until it has.

    private readonly Dictionary<int, Task<(IReadOnlyList<PdfLink> Links, PageText Text)>> _pageInfo = new();
    private readonly Dictionary<int, Task<SnapIndex>> _snaps = new();
    private readonly LinkedList<int> _snapOrder = new(); // MRU, capped - viewports can sit many pages deep
    private readonly HashSet<nint> _openSnapPages = new();
    private const int SnapPagesKept = 6;

    private Task<(IReadOnlyList<PdfLink> Links, PageText Text)> PageInfo(int pageIndex)
    {
        lock (_pageInfo)
        {
            // One task per page, started on the first query and kept for the session's lifetime; a
            // failed task stays cached, so later queries for that page keep returning null.
            if (!_pageInfo.TryGetValue(pageIndex, out var t))
                _pageInfo[pageIndex] = t = Task.Run(() => ReadPageInfo(pageIndex));
            return t;
        }
    }
    public IReadOnlyList<PdfLink>? LinksIfReady(int pageIndex)
    {
        var t = PageInfo(pageIndex);
        return t.IsCompletedSuccessfully ? t.Result.Links : null;
    }

    public PageText? TextIfReady(int pageIndex)
    {
        var t = PageInfo(pageIndex);
        return t.IsCompletedSuccessfully ? t.Result.Text : null;
    }

    public async Task<PageText> TextAsync(int pageIndex)
    {
        try { return (await PageInfo(pageIndex)).Text; }
        catch { return PageText.Empty; }
    }

    private (IReadOnlyList<PdfLink> Links, PageText Text) ReadPageInfo(int pageIndex)
    {
        var links = new List<PdfLink>();
        var text = PageText.Empty;
        lock (Pdfium.Sync)
        {
            // Reads that begin after dispose return empty results rather than touch a closed
            // document.
            if (_disposed) return (links, text);
            var page = Pdfium.FPDF_LoadPage(_doc, pageIndex);
            if (page == 0) return (links, text);
            try
            {
                var pageSize = PageSizes[pageIndex];
                // FPDF_PageToDevice rounds to integers, which at 16x zoom is 0.0625px - under a screen pixel.
                int sw = (int)Math.Ceiling(pageSize.Width * 16), sh = (int)Math.Ceiling(pageSize.Height * 16);
                Point ToView(double px, double py)
                {
                    Pdfium.FPDF_PageToDevice(page, 0, 0, sw, sh, 0, px, py, out var dx, out var dy);
                    return new Point(dx / 16.0, dy / 16.0);
                }
                Rect Box(double left, double top, double right, double bottom)
                    => new Rect(ToView(left, top), ToView(right, bottom)).Normalize();

                for (int start = 0; Pdfium.FPDFLink_Enumerate(page, ref start, out var link) != 0;)
                {
                    if (Pdfium.FPDFLink_GetAnnotRect(link, out var r) != 0 && LinkTarget(link) is { } l)
                        links.Add(l with { Area = Box(r.Left, r.Top, r.Right, r.Bottom) });
                }

                // Links written as plain text in the page content (no annotation). PDFium reports an area per physical
                // line, so "https://example.com/very/long/path" arrives as three rows of the same URL.
                var tp = Pdfium.FPDFText_LoadPage(page);
                if (tp != 0)
                {
                    var wl = Pdfium.FPDFLink_LoadWebLinks(tp);
                    if (wl != 0)
                    {
                        for (int i = 0; i < Pdfium.FPDFLink_CountWebLinks(wl); i++)
                        {
                            int need = Pdfium.FPDFLink_GetURL(wl, i, null, 0);
                            // The count includes the terminating null, so 1 or less means an empty
                            // URL.
                            if (need <= 1) continue;
                            var urlBuf = new ushort[need];
                            Pdfium.FPDFLink_GetURL(wl, i, urlBuf, need);
                            // need - 1 drops the trailing null. Each UTF-16 unit is copied as a
                            // char, so surrogate pairs survive.
                            var url = new string(urlBuf.Take(need - 1).Select(u => (char)u).ToArray());
                            for (int k = 0; k < Pdfium.FPDFLink_CountRects(wl, i); k++)
                                if (Pdfium.FPDFLink_GetRect(wl, i, k, out var l, out var t, out var r, out var b) != 0)
                                    links.Add(new PdfLink(Box(l, t, r, b), null, url));
                        }
                        Pdfium.FPDFLink_CloseWebLinks(wl);
                    }

                    text = ReadText(page, tp, UserToView(page, pageSize), pageSize);
                    Pdfium.FPDFText_ClosePage(tp);
                }
            }
            finally { Pdfium.FPDF_ClosePage(page); }
        }
        return (links, text);
    }

    private static PageText ReadText(nint page, nint text, Matrix toView, Size size)
    {
        int n = Math.Max(0, Pdfium.FPDFText_CountChars(text));
        var chars = new char[n];
        var rects = new float[n * 4]; // NaN where there's no usable area
        var page0 = new Rect(size).Inflate(1);

        // A char rect must be ink: when a char's text object is clipped and the char's box
        // centre lies outside the clip, the char keeps its text but gets no box.
        var objects = new HashSet<nint>();
        for (int i = Pdfium.FPDFPage_CountObjects(page) - 1; i >= 0; i--)
            objects.Add(Pdfium.FPDFPage_GetObject(page, i));
        var clips = new Dictionary<nint, Rect?>();

        for (int i = 0; i < n; i++)
        {
            uint u = Pdfium.FPDFText_GetUnicode(text, i);
            // Code points above the BMP don't fit in one char and become U+FFFD, which keeps chars
            // index-aligned with PDFium's character indices.
            chars[i] = u <= 0xFFFF ? (char)u : (char)0xFFFD;
            Rect? r = null;
            // Generated characters (spaces and line breaks that PDFium inserts) keep their text
            // but get no box.
            if (Pdfium.FPDFText_IsGenerated(text, i) != 1)
            {
                Rect? loose = null;
                if (Pdfium.FPDFText_GetLooseCharBox(text, i, out var l) != 0)
                    loose = new Rect(new Point(l.Left, l.Top), new Point(l.Right, l.Bottom)).Normalize();
                else if (Pdfium.FPDFText_GetCharBox(text, i, out var cl, out var cr, out var ct, out var cb) != 0)
                    loose = new Rect(new Point(cl, cb), new Point(cr, ct)).Normalize();
                if (loose is { } b)
                {
                    var obj = Pdfium.FPDFText_GetTextObject(text, i);
                    // Only top-level page objects are checked for clipping; text inside form
                    // XObjects keeps its box.
                    if (obj != 0 && objects.Contains(obj))
                    {
                        if (!clips.TryGetValue(obj, out var clip)) clips[obj] = clip = ClipBounds(obj);
                        if (clip is { } c && !c.Inflate(1).Contains(b.Center)) loose = null;
                    }
                }
                if (loose is { } shown)
                {
                    r = new Rect(toView.Transform(shown.TopLeft), toView.Transform(shown.BottomRight)).Normalize();
                    // Boxes whose centre lies more than 1pt off the page are dropped.
                    if (!page0.Contains(r.Value.Center)) r = null;
                }
                // A boxless non-generated char is blanked to '\0', so it reads as no text at that
                // index while indices stay aligned.
                if (r == null) chars[i] = '\0';
            }
            // Four floats per char: left, top, right, bottom in view space. A NaN left marks a
            // char with no box.
            if (r is { } k) { rects[i * 4] = (float)k.Left; rects[i * 4 + 1] = (float)k.Top; rects[i * 4 + 2] = (float)k.Right; rects[i * 4 + 3] = (float)k.Bottom; }
            else rects[i * 4] = float.NaN;
        }
        return new PageText(new string(chars), rects);
    }

    // The intersection of a text object's clip paths' bounds, when it has any.
    private static Rect? ClipBounds(nint obj)
    {
        var clip = Pdfium.FPDFPageObj_GetClipPath(obj);
        if (clip == 0) return null;
        Rect? union = null;
        for (int p = 0; p < Pdfium.FPDFClipPath_CountPaths(clip); p++)
        {
            // The min/max sentinels only survive if no point of the path was read.
            var (l, t, r, b) = (double.MaxValue, double.MaxValue, double.MinValue, double.MinValue);
            for (int k = 0; k < Pdfium.FPDFClipPath_CountPathSegments(clip, p); k++)
            {
                var seg = Pdfium.FPDFClipPath_GetPathSegment(clip, p, k);
                if (seg == 0 || Pdfium.FPDFPathSegment_GetPoint(seg, out var x, out var y) == 0) continue;
                l = Math.Min(l, x);
                r = Math.Max(r, x);
                t = Math.Min(t, y);
                b = Math.Max(b, y);
            }
            // No point read: skip the path so its sentinels never reach the result.
            if (l > r) continue;
            // Each path's bounds are intersected with the running result. The Max calls keep the
            // rect from going negative when the bounds are disjoint; it collapses to zero size
            // instead.
            if (union is { } u)
            {
                l = Math.Max(l, u.Left);
                t = Math.Max(t, u.Top);
                r = Math.Max(l, Math.Min(r, u.Right));
                b = Math.Max(t, Math.Min(b, u.Bottom));
            }
            union = new Rect(new Point(l, t), new Point(r, b));
        }
        return union;
    }

    /// <summary>
    /// Where a link annotation leads: a page index or a URI.
    /// </summary>
    private PdfLink? LinkTarget(nint link)
    {
        var dest = Pdfium.FPDFLink_GetDest(_doc, link);
        if (dest == 0)
        {
            var action = Pdfium.FPDFLink_GetAction(link);
            // Only a GoTo or URI action yields a target; any other action type falls through to
            // return null.
            if (action != 0) switch (Pdfium.FPDFAction_GetType(action))
            {
                case Pdfium.PDFACTION_GOTO: dest = Pdfium.FPDFAction_GetDest(_doc, action); break;
                case Pdfium.PDFACTION_URI:
                    uint need = Pdfium.FPDFAction_GetURIPath(_doc, action, null, 0);
                    if (need <= 1) return null;
                    var buf = new byte[need];
                    Pdfium.FPDFAction_GetURIPath(_doc, action, buf, need);
                    // The path includes a trailing null byte, which is dropped; Area is left
                    // default for the caller to set.
                    return new PdfLink(default, null, Encoding.UTF8.GetString(buf, 0, (int)need - 1));
            }
        }
        if (dest == 0) return null;
        int p = Pdfium.FPDFDest_GetDestPageIndex(_doc, dest);
        // A negative page index means the destination couldn't be resolved.
        return p >= 0 ? new PdfLink(default, p, null) : null;
    }

    public bool HasForm => _form != 0;

    // --- bookmarks / previews ---------------------------------------------------------

    private Task<IReadOnlyList<PdfBookmark>>? _bookmarks;

    /// <summary>
    /// Read once, on a worker, the first time it is asked for.
    /// </summary>
    public Task<IReadOnlyList<PdfBookmark>> BookmarksAsync() => _bookmarks ??= Task.Run(ReadBookmarks);

    private IReadOnlyList<PdfBookmark> ReadBookmarks()
    {
        lock (Pdfium.Sync) { return _disposed ? [] : ReadBookmarks(_doc, PageCount); }
    }

    /// <summary>Bookmarks of a document that has no open session.</summary>
    public static IReadOnlyList<PdfBookmark> ReadBookmarks(byte[] bytes, string? password)
    {
        Pdfium.EnsureInitialised();
        // This document is loaded and closed inside the call, separately from any open session.
        var pin = GCHandle.Alloc(bytes, GCHandleType.Pinned);
        try
        {
            lock (Pdfium.Sync)
            {
                var doc = Pdfium.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (nuint)bytes.Length, password);
                if (doc == 0) return [];
                try { return ReadBookmarks(doc, Pdfium.FPDF_GetPageCount(doc)); }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
        }
        finally { pin.Free(); }
    }

    private static List<PdfBookmark> ReadBookmarks(nint doc, int pageCount)
    {
        var seen = new HashSet<nint>(); // a malformed file can chain back on itself

        List<PdfBookmark> Children(nint parent, int depth)
        {
            var list = new List<PdfBookmark>();
            // Depth and the 20000-entry visit set bound both recursion and the total count.
            // seen.Add returns false on a revisited bookmark, which ends that sibling chain.
            if (depth > 32) return list;
            for (var b = Pdfium.FPDFBookmark_GetFirstChild(doc, parent); b != 0 && seen.Count < 20000 && seen.Add(b);
                 b = Pdfium.FPDFBookmark_GetNextSibling(doc, b))
                list.Add(new PdfBookmark(BookmarkTitle(b), BookmarkPage(doc, b, pageCount), Children(b, depth + 1)));
            return list;
        }

        return Children(0, 0);
    }

    private static string BookmarkTitle(nint bookmark)
    {
        int need = (int)Pdfium.FPDFBookmark_GetTitle(bookmark, null, new CULong(0)).Value;
        // The length is in bytes of UTF-16 and includes a 2-byte terminator, so 2 or less means an
        // empty title.
        if (need <= 2) return "(untitled)";
        var buf = new byte[need];
        Pdfium.FPDFBookmark_GetTitle(bookmark, buf, new CULong((nuint)need));
        return Encoding.Unicode.GetString(buf, 0, need - 2).Trim();
    }

    private static int? BookmarkPage(nint doc, nint bookmark, int pageCount)
    {
        // Only a destination or a GoTo action leads to a page.
        var dest = Pdfium.FPDFBookmark_GetDest(doc, bookmark);
        if (dest == 0)
        {
            var action = Pdfium.FPDFBookmark_GetAction(bookmark);
            if (action != 0 && Pdfium.FPDFAction_GetType(action) == Pdfium.PDFACTION_GOTO)
                dest = Pdfium.FPDFAction_GetDest(doc, action);
        }

        // Pages outside 0..pageCount-1 give null.
        return dest != 0 && Pdfium.FPDFDest_GetDestPageIndex(doc, dest) is var p && p >= 0 && p < pageCount ? p : null;
    }

    // --- text stream (Ctrl+C without a selection) --------------------------------------

    /// <summary>
    /// The page's words in PDFium's character order, with their boxes in view space. A word
    /// ends at whitespace, a control character, a character without a box, or a gap.
    /// </summary>
    public List<PdfWord> ReadWords(int pageIndex)
    {
        var words = new List<PdfWord>();
        lock (Pdfium.Sync)
        {
            if (_disposed) return words;
            var page = Pdfium.FPDF_LoadPage(_doc, pageIndex);
            if (page == 0) return words;
            var text = Pdfium.FPDFText_LoadPage(page);
            try
            {
                if (text == 0) return words;
                var toView = UserToView(page, PageSizes[pageIndex]);
                var n = Pdfium.FPDFText_CountChars(text);

                Point? lastCentre = null;
                var chars = new StringBuilder();
                var boxes = new List<Rect>();
                double size = 0;
                void Finish()
                {
                    if (chars.Length > 0) words.Add(new PdfWord(chars.ToString(), [.. boxes], size));
                    chars.Clear();
                    boxes.Clear();
                    size = 0;
                    lastCentre = null;
                }

                for (int i = 0; i < n; i++)
                {
                    // A code point above 0xFFFF becomes U+FFFD, as in the text layer, so each char
                    // keeps its one box.
                    var code = Pdfium.FPDFText_GetUnicode(text, i);
                    var u = code <= 0xFFFF ? (char)code : (char)0xFFFD;
                    if (char.IsWhiteSpace(u) || u < ' ' ||
                        Pdfium.FPDFText_GetCharBox(text, i, out var l, out var r, out var t, out var b) == 0)
                    {
                        Finish(); // a space ends the word
                        continue;
                    }
                    var box = new Rect(toView.Transform(new Point(l, b)), toView.Transform(new Point(r, t))).Normalize();

                    var centre = box.Center;
                    var height = Pdfium.FPDFText_GetFontSize(text, i);
                    // The gap threshold is 1.6 times the font size, with the size floored at 2.
                    // For example, at 10pt, centres more than 16 view units apart start a new
                    // word.
                    if (lastCentre is { } prev && Measurement.Length(prev, centre) > Math.Max(height, 2) * 1.6)
                        Finish(); // gapped: never merge across a gap

                    chars.Append(u);
                    boxes.Add(box);
                    size = Math.Max(size, height);
                    lastCentre = centre;
                }
                Finish();
            }
            finally
            {
                if (text != 0) Pdfium.FPDFText_ClosePage(text);
                Pdfium.FPDF_ClosePage(page);
            }
        }
        return words;
    }

    // --- snap index (static vector geometry) -------------------------------------------

    /// <summary>
    /// The page's snap index, computed on a worker and kept for the most recently asked-for
    /// pages. Null until it's ready.
    /// </summary>
    public SnapIndex? SnapIfReady(int pageIndex)
    {
        lock (_snaps)
        {
            if (!_snaps.TryGetValue(pageIndex, out var t))
            {
                _snaps[pageIndex] = t = Task.Run(() => ReadSnapPoints(pageIndex));
                _snapOrder.AddFirst(pageIndex);
                // Evicting an entry only drops the cached task; a read still in flight runs to the
                // end.
                while (_snapOrder.Count > SnapPagesKept) { _snaps.Remove(_snapOrder.Last!.Value); _snapOrder.RemoveLast(); }
            }
            else if (_snapOrder.First!.Value != pageIndex) { _snapOrder.Remove(pageIndex); _snapOrder.AddFirst(pageIndex); } // scrolled back to one - most recent again
            // Every call counts as use, including calls that return null while the read is still
            // running.
            return t.IsCompletedSuccessfully ? t.Result : null;
        }
    }

    private SnapIndex? ReadSnapPoints(int pageIndex)
    {
        var sw = System.Diagnostics.Stopwatch.StartNew();
        var points = new List<(float X, float Y, SnapKind K)>();
        var lines = new List<(float X1, float Y1, float X2, float Y2)>(); // segments between kept vertices (view space), for projection
        nint page;
        Matrix toView;
        Rect bounds;
        int n;
        // The longest single hold of the lock during this read, the page load included.
        var longestHold = TimeSpan.Zero;
        lock (Pdfium.Sync)
        {
            if (_disposed) return null;
            var load = System.Diagnostics.Stopwatch.StartNew();
            page = Pdfium.FPDF_LoadPage(_doc, pageIndex);
            longestHold = load.Elapsed;
            if (page == 0) return null;
            // The page is recorded so that teardown can close it if the session is disposed while
            // the read is between slices.
            _openSnapPages.Add(page);
            var size = PageSizes[pageIndex];
            toView = UserToView(page, size);
            bounds = new Rect(size).Inflate(1);
            n = Pdfium.FPDFPage_CountObjects(page);
        }
        var identity = new Matrix(1, 0, 0, 1, 0, 0);

        int i = 0;
        for (;;)
        {
            // Hold the lock for slices of at most ~25ms, so work waiting on it gets through in between.
            lock (Pdfium.Sync)
            {
                // Returning here leaves the page in _openSnapPages, so the worker's teardown
                // closes it.
                if (_disposed) return null;
                var slice = System.Diagnostics.Stopwatch.StartNew();
                while (i < n && points.Count < MaxSnapPoints && slice.ElapsedMilliseconds < 25)
                    AddSnapPoints(Pdfium.FPDFPage_GetObject(page, i++), identity, toView, bounds, points, lines, 0);
                if (slice.Elapsed > longestHold) longestHold = slice.Elapsed;
                // Stop once over the cap.
                if (i >= n || points.Count >= MaxSnapPoints) { _openSnapPages.Remove(page); Pdfium.FPDF_ClosePage(page); break; }
            }
            // Yielding between slices lets the render worker and other readers take Pdfium.Sync.
            Thread.Yield();
        }
        return new SnapIndex(points, lines) { ReadTime = sw.Elapsed, LongestHold = longestHold };
    }

    /// <summary>Page user space to the zoom-1 view (y-down from the top-left), as FPDF_PageToDevice maps it.</summary>
    internal static Matrix UserToView(nint page, Size size)
    {
        // FPDF_PageToDevice rounds to integers; at 16x zoom that's 0.0625px of error - under a
        // screen pixel.
        int w = (int)Math.Ceiling(size.Width * 16), h = (int)Math.Ceiling(size.Height * 16);
        Point Map(double x, double y)
        {
            Pdfium.FPDF_PageToDevice(page, 0, 0, w, h, 0, x, y, out var dx, out var dy);
            return new Point(dx / 16.0, dy / 16.0);
        }
        // Each mapped point is rounded, so the axes are taken from points 1000 units away to keep that error small.
        var o = Map(0, 0);
        var ux = Map(1000, 0) - o;
        var uy = Map(0, 1000) - o;
        // For example, if Map(1000,0) minus Map(0,0) gives (1000,0), then ux/1000 is the unit x
        // axis with sub-pixel rounding divided down by 1000.
        return new Matrix(ux.X / 1000, ux.Y / 1000, uy.X / 1000, uy.Y / 1000, o.X, o.Y);
    }

    private static void AddSnapPoints(nint obj, Matrix parent, Matrix toView, Rect bounds, List<(float X, float Y, SnapKind K)> points, List<(float, float, float, float)> lines, int depth)
    {
        // Only paths and form XObjects carry snap geometry. Nesting deeper than 8 levels is
        // ignored.
        if (Pdfium.FPDFPageObj_GetType(obj) is not (Pdfium.FPDF_PAGEOBJ_PATH or Pdfium.FPDF_PAGEOBJ_FORM) || depth > 8) return;

        var m = Pdfium.FPDFPageObj_GetMatrix(obj, out var fm) != 0
            ? new Matrix(fm.A, fm.B, fm.C, fm.D, fm.E, fm.F) : identity_;
        // Form XObjects nest in their own space rather than page space - recurse with the accumulated matrix so their
        // segments return in the same (page-view) coordinates as ordinary paths instead of being rejected by bounds.
        m = m * parent;
        if (Pdfium.FPDFPageObj_GetType(obj) == Pdfium.FPDF_PAGEOBJ_FORM)
        {
            int fc = Pdfium.FPDFFormObj_CountObjects(obj);
            for (int i = 0; i < fc && points.Count < MaxSnapPoints; i++)
                AddSnapPoints(Pdfium.FPDFFormObj_GetObject(obj, (uint)i), m, toView, bounds, points, lines, depth + 1);
            return;
        }
        var mat = m * toView;

        var cur = default(Point);
        var start = default(Point);
        var cp1 = default(Point);
        var cp2 = default(Point);
        // Bezier segment density.
        const int bezierSteps = 6;
        // ckd is reset on each moveto. A path that starts with a Bezier point without a moveto
        // still counts from 0.
        int ckd = 0; // Bezier points since the last moveto - every 3rd one is an end point
        int n = Pdfium.FPDFPath_CountSegments(obj);
        for (int i = 0; i < n; i++)
        {
            var seg = Pdfium.FPDFPath_GetPathSegment(obj, i);
            if (seg == 0 || Pdfium.FPDFPathSegment_GetPoint(seg, out var x, out var y) == 0) continue;
            var p = mat.Transform(new Point(x, y));
            switch (Pdfium.FPDFPathSegment_GetType(seg))
            {
                case Pdfium.FPDF_SEGMENT_MOVETO:
                    cur = start = p;
                    ckd = 0;
                    Keep(p, SnapKind.End);
                    continue;
                case Pdfium.FPDF_SEGMENT_LINETO:
                    Segment(cur, p);
                    cur = p;
                    break;
                case Pdfium.FPDF_SEGMENT_BEZIERTO:
                    switch ((ckd += 1) % 3) // PDFium's segment order: control 1, control 2, end point
                    {
                        case 1: cp1 = p; continue;
                        case 2: cp2 = p; continue;
                    }
                    // Each cubic curve is flattened into 6 chords for projection; only its end
                    // point snaps, never its midpoint.
                    if (Measurement.Length(cur, p) >= 0.5) Keep(p, SnapKind.End);
                    var prev = cur;
                    for (int s = 1; s <= bezierSteps; s++)
                    {
                        double t = s / (double)bezierSteps, u = 1 - t;
                        var b = new Point(u * u * u * cur.X + 3 * u * u * t * cp1.X + 3 * u * t * t * cp2.X + t * t * t * p.X,
                                          u * u * u * cur.Y + 3 * u * u * t * cp1.Y + 3 * u * t * t * cp2.Y + t * t * t * p.Y);
                        Line(prev, b);
                        prev = b;
                    }
                    cur = p;
                    break;
            }
            // A close always returns to the subpath's start.
            if (Pdfium.FPDFPathSegment_GetClose(seg) != 0) { Segment(cur, start); cur = start; }
        }
        return;

        void Keep(Point point, SnapKind kind)
        {
            // Points are kept only inside the page bounds plus 1pt.
            if (bounds.Contains(point)) points.Add(((float)point.X, (float)point.Y, kind));
        }

        void Line(Point from, Point to)
        {
            // Lines shorter than half a unit are dropped, and a line is kept if either end lies
            // within the bounds.
            if (Measurement.Length(from, to) >= 0.5 && (bounds.Contains(from) || bounds.Contains(to)))
                lines.Add(((float)from.X, (float)from.Y, (float)to.X, (float)to.Y));
        }

        void Segment(Point from, Point to)
        {
            double len = Measurement.Length(from, to);
            if (len >= 0.5) Keep(to, SnapKind.End);
            // Only segments at least 6 units long get a midpoint, so short strokes don't crowd the
            // index.
            if (len >= 6) Keep(new Point((from.X + to.X) / 2, (from.Y + to.Y) / 2), SnapKind.Mid);
            Line(from, to);
        }
    }

    private static readonly Matrix identity_ = new(1, 0, 0, 1, 0, 0);

    public void Dispose()
    {
        lock (_jobs)
        {
            // Dispose only flags and wakes the worker; the native handles are released on the
            // worker thread after its loop ends.
            if (_disposed) return;
            _disposed = true;
            _jobs.Clear();
            Monitor.PulseAll(_jobs);
        }
    }
}
