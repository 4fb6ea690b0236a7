using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PdfTool.Pdf;
using PdfTool.Controls;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Media.Transformation;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PdfTool;

public partial class MainWindow : Window
{
        /// <summary>
        /// Saves the image being viewed — with its markups, cropping and redaction —
        /// to a file the user picks.
        /// </summary>
        private async Task<bool> SaveImageAsync()
        {
            if (_doc.Images is not { } images || _path == null || _layout.Count == 0)
            {
                return false;
            }
            // Commit any open text editor first so the text being typed is part of the markups
            // captured below.
            EndTextEdit(commit: true);

            // Clamped so a stale page index can never read past the layout; the layout's source
            // index is clamped the same way against the image list.
            int cur = Math.Clamp(_currentPage, 0, _layout.Count - 1);
            var entry = _layout[cur];
            var info = images[Math.Clamp(entry.Source, 0, images.Count - 1)];
            // The dialog is offered the picture's own format; any format other than JPEG or WebP
            // defaults to PNG.
            var here = info.Format switch
            {
                "JPEG" => ImageFormat.Jpeg,
                "WebP" => ImageFormat.Webp,
                _ => ImageFormat.Png
            };
            var choice = await Dialogs.AskImageSaveAsync(this, info, here, _settings.JpegQuality);
            if (choice == null)
            {
                return false;
            }
            // The chosen quality is remembered for the next save even if the file picker is then
            // cancelled.
            _settings.JpegQuality = choice.Quality;
            _settings.Save();

            string stem = Path.GetFileNameWithoutExtension(_path);
            // Saving a file already named "... (marked up)" keeps a single suffix instead of
            // stacking another one.
            if (!stem.EndsWith("(marked up)", StringComparison.Ordinal))
            {
                stem += " (marked up)";
            }
            string extension = choice.Pdf ? ".pdf" : choice.Format switch
            {
                ImageFormat.Jpeg => ".jpg",
                ImageFormat.Webp => ".webp",
                _ => ".png"
            };
            var folder = await StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(_path));
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = choice.Pdf ? "Save as PDF (markups stay editable)" : "Save picture",
                SuggestedFileName = stem + extension,
                SuggestedStartLocation = folder,
                DefaultExtension = extension.TrimStart('.'),
                ShowOverwritePrompt = true
            });
            if (file?.TryGetLocalPath() is not { } path)
            {
                return false;
            }
            // Render it and write the file off the UI thread — a full-quality page can
            // be a large PNG/JPEG.
            var originalBytes = _bytes;
            var layout = _layout;
            var markups = _markups;
            var scales = SaveScales();
            try
            {
                if (choice.Pdf)
                {
                    // Keep every markup as a real, re-editable annotation — open it
                    // back in Image Tool and move / delete / rotate them like any
                    // other.
                    byte[] data = await Task.Run(() => ImageExport.ToMarkedUpPdf(
                        originalBytes, layout, markups, scales));
                    await WriteFileSafelyAsync(path, data);
                }
                else
                {
                    // A picture has no annotations: the markups are drawn in, redacted
                    // areas are blacked out, and the chosen crop frame — if any — trims
                    // the page.
                    int src = entry.Source;
                    var markupList = MarkupsFor(src);
                    // Only the last crop frame counts; with none, crop stays null and the whole
                    // page is written.
                    var frame = markupList.LastOrDefault(m => m.Kind == MarkupKind.Crop);
                    Rect? crop = frame == null
                        ? null
                        : new Rect(frame.A, frame.B).Normalize();
                    // Pages without redactions get an empty list, so the exporter never sees null.
                    var redactions = Redactor.From(markups).GetValueOrDefault(src) ?? new List<Redaction>();
                    // Redaction boxes and the crop frame are applied as blacking and trimming, not
                    // drawn as markups.
                    var drawable = markupList.RemoveAll(
                        m => m.Kind is MarkupKind.Redact or MarkupKind.Crop);
                    // The exporter takes a per-page dictionary; only this page's drawable markups
                    // go in, keyed by its source index.
                    var single = new Dictionary<int, ImmutableList<Markup>> { [src] = drawable };
                    byte[] data = await Task.Run(() => ImageExport.ToImage(
                        originalBytes, images[src], layout[cur].Rotation, single, choice.Format,
                        choice.Quality, src, scales, choice.Scale, redactions, crop));
                    await WriteFileSafelyAsync(path, data);
                }
            }
            catch (Exception ex)
            {
                // Any render or write failure is shown, and the document stays marked unsaved
                // because the saved markers below are not updated.
                ShowToast("Couldn't save " + Path.GetFileName(path) + ": " + ex.Message, true);
                return false;
            }
            // Recording the snapshot as saved is what clears the unsaved-changes state in the
            // title and edit controls.
            _savedLayout = layout;
            _savedMarkups = markups;
            _savedScales = (ImmutableDictionary<int, double>)scales.Current;
            UpdateTitle();
            UpdateEditUi();
            ShowToast("Saved " + Path.GetFileName(path)
                + (choice.Pdf ? " (markups stay editable in Image Tool)" : ""), false);
            return true;
        }

        private void PlaceCrop(int source, Markup frame)
        {
            // One frame per page: replace any earlier, unapplied selection.
            var list = MarkupsFor(source).RemoveAll(m => m.Kind == MarkupKind.Crop).Add(frame);
            CommitMarkups(source, list, "crop frame",
                "Drag the corners to adjust · Enter or Crop to crop · Esc to cancel");
            // After placing a frame, drop back to Select and select it so its corners can be
            // dragged straight away.
            _stickyTool = false;
            _tool = Tool.Select;
            UpdateToolUi();
            SelectMarkup((source, frame.Id));
        }

    // ───────────────────────────────────────────────────────────────
    //  Document tabs (one open image at a time is shown; the others
    //  are standing by, each with its own zoom and place)
    // ───────────────────────────────────────────────────────────────
    private PdfSession _session => _doc.Session;
    /// <summary>
    /// These forward to the current tab, so switching tabs swaps zoom, fit mode and page together.
    /// </summary>
    private double _zoom { get => _doc.Zoom; set => _doc.Zoom = value; }
    private FitMode _fit { get => _doc.Fit; set => _doc.Fit = value; }
    private int _currentPage { get => _doc.CurrentPage; set => _doc.CurrentPage = value; }

    private readonly List<PageView> _pages = new();
    private readonly List<Border> _frames = new();
    private System.Collections.Generic.List<ThumbItem> _thumbs = new();
    private bool _sidebarWanted = true;
    /// <summary>
    /// Detail rendering waits until scrolling has been quiet for 150 ms; each QueueUpdate restarts
    /// it.
    /// </summary>
    private readonly DispatcherTimer _detailTimer = new() { Interval = TimeSpan.FromMilliseconds(150) };
    private readonly DispatcherTimer _toastTimer = new();
    private readonly DispatcherTimer _badgeTimer = new() { Interval = TimeSpan.FromSeconds(1.6) };
    private readonly AppSettings _settings = AppSettings.Load();

    // ───────────────────────────────────────────────────────────────
    //  Annotation
    // ───────────────────────────────────────────────────────────────
    private List<int> _dragIndices = new();

    // Inking (pen / scribe)
    private readonly System.Collections.Generic.List<Avalonia.Point> _inkPoints = new();
    private readonly System.Collections.Generic.List<float> _inkPressures = new();

    private int _dragVertex = -1;
    /// <summary>
    /// Starts high, presumably to stay clear of ids given to markups read from a file; this is not
    /// enforced here.
    /// </summary>
    private int _nextMarkupId = 1_000_000;

    /// <summary>width ÷ height of the source: keeps the placed rectangle the image's shape (default 1).</summary>
    private double _stampAspect = 1.0;
    /// <summary>Resolution of the source clip (for the point-size info row).</summary>
    private double _stampDpi = 150.0;

    /// <summary>
    /// One row of the markup panel: a header for a page, or one markup of it.
    /// </summary>
    private System.Collections.Generic.List<MarkupRow> _markupRows = new();

    // ───────────────────────────────────────────────────────────────
    //  Area marks (polygon)

    private readonly System.Collections.Generic.List<Avalonia.Point> _areaPoints = new();

    // ───────────────────────────────────────────────────────────────
    //  Stamps (Stamp strip)
    private readonly StampLibrary _stampLibrary = StampLibrary.Load();
    private readonly Dictionary<string, Bitmap> _stampPreviews = new();

    // ───────────────────────────────────────────────────────────────
    //  Document tabs (one shown at a time; the others keep their place)
    // ───────────────────────────────────────────────────────────────
    private readonly List<DocumentTab> _tabs = new();
    /// <summary>
    /// Never null: an empty tab stands in until a document is opened.
    /// </summary>
    private DocumentTab _doc = new();
    private readonly List<FindHit> _hits = new();
    private int _hitIndex = -1;
    private string _findQuery = "";
    private readonly DispatcherTimer _findTimer = new() { Interval = TimeSpan.FromMilliseconds(250) };

    public MainWindow()
    {
        InitializeComponent();
        OpenButton.Click += async (_, _) => await OpenWithDialogAsync();
        EmptyOpenButton.Click += async (_, _) => await OpenWithDialogAsync();
        SidebarButton.Click += (_, _) => ToggleSidebar();
        PrevButton.Click += (_, _) => GoToPage(_currentPage - 1);
        NextButton.Click += (_, _) => GoToPage(_currentPage + 1);
        ZoomInButton.Click += (_, _) => StepZoom(1);
        ZoomOutButton.Click += (_, _) => StepZoom(-1);
        FitWidthButton.Click += (_, _) => SetFit(FitMode.Width);
        FitPageButton.Click += (_, _) => SetFit(FitMode.Page);
        ReaderButton.Click += (_, _) => SetReader(!_reader);
        BuildZoomMenu();
        PageBox.KeyDown += OnPageBoxKeyDown;
        PageBox.LostFocus += (_, _) => UpdatePageUi();

        Scroller.ScrollChanged += (_, _) => QueueUpdate();
        Scroller.SizeChanged += (_, _) => OnViewportResized();
        Scroller.AddHandler(InputElement.PointerWheelChangedEvent, OnWheel, RoutingStrategies.Tunnel);
        Scroller.AddHandler(InputElement.PointerTouchPadGestureMagnifyEvent, OnMagnify, RoutingStrategies.Bubble);
        Scroller.PointerPressed += OnViewerPressed;
        Scroller.PointerMoved += OnViewerMoved;
        Scroller.PointerReleased += OnViewerReleased;
        // Only a capture lost by the scroller itself cancels gestures; losses bubbling up from
        // child controls are ignored.
        Scroller.PointerCaptureLost += (_, e) =>
        {
            if (e.Source != Scroller)
            {
                return;
            }
            // Pending pan, ink, drag and text selection are dropped without committing, since the
            // gesture never finished.
            _panStart = null;
            EndInk(null);
            CancelDrag();
            EndTextSelection(null);
        };
        Scroller.Cursor = new Cursor(StandardCursorType.Hand);

        Thumbs.SelectionChanged += (_, _) =>
        {
            // Skip while the code itself is syncing the thumbnail selection, and when several
            // thumbnails are selected, so multi-selection doesn't jump pages.
            if (!_syncingThumbs && Thumbs.Selection.Count == 1 && Thumbs.SelectedIndex >= 0)
            {
                // Click to jump, shift-click to range, ctrl-click to toggle.
                GoToPage(Thumbs.SelectedIndex);
            }
        };
        Thumbs.ContainerPrepared += (_, e) =>
        {
            // Selectors build item visuals after the generator's prepare callback; use
            // those prepared events so page-tile placeholders never come from scroll timing.
            if (e.Index >= 0 && e.Index < _thumbs.Count)
            {
                RequestThumb(_thumbs[e.Index], 1);
            }
        };

        // Tunnel so nested controls (text box, sidebar buttons) don't swallow keys first.
        AddHandler(InputElement.KeyDownEvent, OnWindowKeyDown, RoutingStrategies.Tunnel);
        // Handlers live on the window itself so drops are received no matter which
        // child control is under the cursor when the files are released.
        AddHandler(DragDrop.DragOverEvent, OnDragOver);
        AddHandler(DragDrop.DropEvent, OnDrop);

        _detailTimer.Tick += (_, _) =>
        {
            _detailTimer.Stop();
            UpdateVisiblePages(allowDetail: true);
        };
        _toastTimer.Tick += (_, _) =>
        {
            _toastTimer.Stop();
            HideOverlay(Toast);
        };
        _badgeTimer.Tick += (_, _) =>
        {
            _badgeTimer.Stop();
            HideOverlay(ReaderBadge);
        };
        InitEditing();
        InitMarkup();
        InitText();
        InitMeasure();
        InitMarkupList();
        InitBookmarks();
        InitRedact();
        InitForms();
        InitTooltips();
        InitDocking();
        InitImageEdition();
        Title = "Image Tool";
        UpdatePageUi();
        UpdateEditUi();
        UpdateZoomText();
    }

    // ───────────────────────────────────────────────────────────────
    //  Opening / closing
    // ───────────────────────────────────────────────────────────────

    private async Task OpenWithDialogAsync()
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Open image",
            AllowMultiple = true,
            FileTypeFilter = [ImagesFileType, PdfFileType]
        });
        foreach (var file in files)
        {
            if (file.TryGetLocalPath() is { } path)
            {
                await OpenFileAsync(path);
            }
            else
            {
                ShowToast("Couldn't open " + file.Name + ": only files on this computer are supported.", true);
            }
        }
    }

    /// <summary>Shows this window, bringing it forward even if it had been hidden or minimized.</summary>
    public void BringToFront()
    {
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
        // Turning Topmost on and straight off raises the window above others without leaving it
        // pinned on top.
        Topmost = true;
        Topmost = false;
    }

    public async Task OpenFileAsync(string path)
    {
        // Already open? Bring that tab forward (this is also what keeps the single-instance
        // hand-off from doubling a file).
        if (FindTab(path) is { } open)
        {
            SwitchTo(open);
            return;
        }
        // Images take their own loader; everything else is treated as a PDF.
        if (PdfTool.Pdf.ImageImport.IsImage(path))
        {
            await OpenImageAsync(path, null, null, viewing: true);
            return;
        }

        string name = Path.GetFileName(path);
        byte[] bytes;
        try
        {
            bytes = await File.ReadAllBytesAsync(path);
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't read " + name + ": " + ex.Message, true);
            return;
        }

        string? password = null;
        // Loops until it opens, the password prompt is cancelled, or a non-password error occurs;
        // a wrong password asks again, flagged as incorrect.
        while (true)
        {
            PdfSession session;
            byte[] strippedBytes;
            ImmutableDictionary<int, ImmutableList<Markup>> readMarkups;
            try
            {
                // Opening parses the whole file (and measures every page); the markups
                // are read out of the saved PDF too. Both off the UI thread, so opening
                // a large document never freezes the window.
                string? pw = password;
                (session, strippedBytes, readMarkups) = await Task.Run(() => OpenWithMarkups(bytes, pw));
                LoadSession(session, path, strippedBytes, pw, readMarkups);
                break;
            }
            catch (PdfOpenException ex) when (ex.NeedsPassword)
            {
                password = await Dialogs.AskPasswordAsync(this, name, retry: password != null);
                if (password == null)
                {
                    break;
                }
            }
            catch (PdfOpenException ex)
            {
                ShowToast("Couldn't open " + name + ": " + ex.Message, true);
                break;
            }
            catch (DllNotFoundException)
            {
                ShowToast("The PDF engine (pdfium) is missing from the app folder.", true);
                break;
            }
        }
    }

    /// <summary>
    /// Opens the document and reads its Image Tool markups out of the file.
    /// Markups are an overlay: untouched PDFs go straight through.
    /// </summary>
    private static (PdfSession, byte[], ImmutableDictionary<int, ImmutableList<Markup>>) OpenWithMarkups(
        byte[] bytes, string? password)
    {
        var session = new PdfSession(bytes, password);
        // Quick scan first: a file with no markup trace and no form is passed through unparsed.
        if (!MarkupPdf.MightContain(bytes) && !session.HasForm)
        {
            return (session, bytes, ImmutableDictionary<int, ImmutableList<Markup>>.Empty);
        }
        try
        {
            (byte[] clean, var read) = MarkupPdf.Strip(bytes, password);
            // Nothing was stripped, so keep the session on the original bytes.
            if (read.Count == 0)
            {
                return (session, bytes, ImmutableDictionary<int, ImmutableList<Markup>>.Empty);
            }
            // The first session was opened on the unstripped bytes; it is replaced by one on the
            // cleaned bytes, and disposed only once that one has opened.
            var markups = read.ToImmutableDictionary(p => p.Key, p => p.Value.ToImmutableList());
            var cleaned = new PdfSession(clean, password);
            session.Dispose();
            return (cleaned, clean, markups);
        }
        catch
        {
            return (session, bytes, ImmutableDictionary<int, ImmutableList<Markup>>.Empty);
        }
    }

    /// <summary>Points the viewer at a freshly opened document. Only cheap work here;
    /// bitmaps are loaded page by page as they scroll into view.</summary>
    private void LoadSession(PdfSession session, string path, byte[] bytes, string? password,
        ImmutableDictionary<int, ImmutableList<Markup>> markups)
    {
        // The document tab is made before anything loads: everything below — and
        // every adoption done off the UI thread afterwards — works on the tab it
        // was started for, never on whatever happens to be open by then.
        var tab = new DocumentTab
        {
            Session = session,
            Bytes = bytes,
            Password = password,
            Path = path,
            Fit = _reader ? FitMode.Width : FitMode.Page
        };
        _tabs.Add(tab);
        // The outgoing tab is left before _doc changes, so its state is stored on the right tab.
        LeaveActiveTab();
        _doc = tab;
        EmptyState.IsVisible = false;
        ResetLayout(session.PageCount, markups);
        ReadScalesInBackground(tab);
        UpdateTabs();
        // The first paint needs the viewport's measured size for the fit mode.
        Dispatcher.UIThread.Post(() =>
        {
            // Another tab may have been opened or selected before this runs; then don't touch the
            // view.
            if (_doc != tab)
            {
                return;
            }
            // Posted at Loaded priority so the viewport has its measured size when the fit is
            // computed.
            ApplyFit();
            Scroller.Offset = new Vector();
            UpdatePageUi();
            QueueUpdate();
        }, DispatcherPriority.Loaded);
    }

    protected override void OnClosed(EventArgs e)
    {
        // Every tab's session is disposed, not just the visible one.
        foreach (var t in _tabs)
        {
            t.Session?.Dispose();
        }
        base.OnClosed(e);
    }

    // ───────────────────────────────────────────────────────────────
    //  Drag and drop
    // ───────────────────────────────────────────────────────────────

    private void OnDragOver(object? sender, DragEventArgs e)
    {
        // Copy is offered for any file drag; the file type is only checked on drop.
        e.DragEffects = e.DataTransfer.Contains(DataFormat.File)
            ? DragDropEffects.Copy
            : DragDropEffects.None;
    }

    /// <summary>
    /// async void is required for an event handler; files open one at a time in drop order.
    /// </summary>
    private async void OnDrop(object? sender, DragEventArgs e)
    {
        // A drop without files yields an empty sequence, not null.
        foreach (var item in e.DataTransfer.TryGetFiles() ?? Array.Empty<IStorageItem>())
        {
            if (item.TryGetLocalPath() is { } path
                && (path.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase)
                    || PdfTool.Pdf.ImageImport.IsImage(path)))
            {
                await OpenFileAsync(path);
            }
        }
    }

    // ───────────────────────────────────────────────────────────────
    //  Page layout and rendering
    // ───────────────────────────────────────────────────────────────

    /// <summary>
    /// Defers the expensive per-page work until scrolling stops: visibility updates
    /// immediately (cheap), detail rendering waits a beat.
    /// </summary>
    private void QueueUpdate()
    {
        // Stop then Start restarts the interval, so detail rendering waits for a pause in
        // scrolling.
        _detailTimer.Stop();
        _detailTimer.Start();
        // Many scroll events collapse into a single posted visibility update.
        if (_updateQueued)
        {
            return;
        }
        _updateQueued = true;
        Dispatcher.UIThread.Post(() =>
        {
            _updateQueued = false;
            UpdateVisiblePages(allowDetail: false);
        }, DispatcherPriority.Background);
    }

    /// <summary>
    /// Where the panel's top-left corner sits inside the scroll viewport's content
    /// right now (positive when the panel is smaller than the viewport and centred).
    /// </summary>
    private Point PanelOrigin()
    {
        Point translated = Pages.TranslatePoint(new Point(), Scroller) ?? new Point();
        // Adding the scroll offset turns a viewport-relative point into content coordinates.
        return new Point(translated.X + Scroller.Offset.X, translated.Y + Scroller.Offset.Y);
    }

    private Rect PageRect(int index, Point origin) =>
        _frames[index].Bounds.Translate(origin);

    private Rect ViewportRect => new(Scroller.Offset.X, Scroller.Offset.Y,
        Scroller.Viewport.Width, Scroller.Viewport.Height);

    /// <summary>Index of the page occupying the given point vertically (for the "current page" indicator).</summary>
    private int PageAtY(double y, Point origin)
    {
        double half = Pages.Spacing / 2;
        for (int i = 0; i < _frames.Count; i++)
        {
            Rect r = PageRect(i, origin);
            // Half the gap between pages counts toward the page above, so a point in the gap
            // belongs to that page.
            if (r.Bottom + half >= y)
            {
                return i;
            }
        }
        // A point below every page maps to the last page; with no frames this is 0.
        return Math.Max(0, _frames.Count - 1);
    }

    private void UpdateVisiblePages(bool allowDetail)
    {
        if (_session == null || _pages.Count == 0)
        {
            return;
        }
        // A field editor lives in panel coordinates and must follow a scroll.
        PositionTextEditor();
        Rect view = ViewportRect;
        // A collapsed viewport (e.g. minimized) has nothing to render.
        if (view.Width <= 0 || view.Height <= 0)
        {
            return;
        }
        // Render a little beyond the visible area so scrolling rarely shows blank pages.
        Rect retain = view.Inflate(new Thickness(view.Width * 0.5, view.Height));
        Point origin = PanelOrigin();
        for (int i = 0; i < _pages.Count; i++)
        {
            Rect page = PageRect(i, origin);
            if (!page.Intersects(retain))
            {
                // Pages outside the retained area get a null view so they release their render.
                _pages[i].UpdateView(null, allowDetail: false);
                continue;
            }
            Rect clip = page.Intersect(view);
            // A page in the retained area but not on screen gets an empty viewport: kept, not
            // detail-rendered.
            Rect viewport = clip.Width <= 0 || clip.Height <= 0
                ? default
                : clip.Translate(-new Vector(page.X, page.Y));
            _pages[i].UpdateView(viewport, allowDetail);
        }

        // The current page is whichever one holds the viewport's vertical centre.
        int current = PageAtY(view.Y + view.Height / 2, origin);
        // While a page is pinned, scrolling does not move the current-page indicator.
        if (_pinnedPage == null && current != _currentPage)
        {
            _currentPage = current;
            UpdatePageUi();
        }
    }
}
