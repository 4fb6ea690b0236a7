/*
 * A print dialog with a column of printer, page, copies, sides and size controls, and beside it a
 * live preview of one sheet. Each control change calls RefreshAsync. It reads the controls, asks
 * the selected printer for its paper off the UI thread, and gets the document bytes from the
 * cached build task. It then renders one page onto a paper-sized bitmap with Pdfium in a worker
 * task. A version counter lets only the latest refresh touch the UI. Print closes the window with
 * a Choice built from the same state, and Cancel closes it with null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using PdfTool.Pdf;

namespace PdfTool;

[System.Runtime.Versioning.SupportedOSPlatform("windows")]
internal sealed class PrintWindow : Window
{
    /// <summary>
    /// The window's result. Settings are the driver settings held in _settings, and Pdf is the
    /// built document matching Options.Markups.
    /// </summary>
    public sealed record Choice(string Printer, byte[] Settings, int Copies, PrintOptions Options,
        byte[] Pdf, PrintSides Sides);

    // The values behind the controls. Everything below reads from these, so they can't go stale.
    private readonly int _docPages;
    private readonly int _currentIndex;
    /// <summary>
    /// Called with the markups flag, through Document, which caches its task per flag.
    /// </summary>
    private readonly Func<bool, Task<byte[]>> _build;
    /// <summary>
    /// Handed to Pdfium each time RenderSheet loads its own copy of the document.
    /// </summary>
    private readonly string _password;

    private readonly ComboBox _printer = new() { HorizontalAlignment = HorizontalAlignment.Stretch };
    private readonly TextBlock _paperText = new() { FontSize = 12, Opacity = .75, TextWrapping = TextWrapping.Wrap };
    private readonly RadioButton _all, _current, _some;
    private readonly TextBox _range = new() { Width = 170, PlaceholderText = "e.g. 1-3, 5, 8-" };
    private readonly NumericUpDown _copies = new() { Minimum = 1, Maximum = 999, Value = 1, Increment = 1, Width = 120, FormatString = "0", HorizontalAlignment = HorizontalAlignment.Left };
    private readonly ComboBox _sides = new() { HorizontalAlignment = HorizontalAlignment.Stretch, ItemsSource = new[]
    {
        "One-sided",
        "Two-sided, flip on long edge",
        "Two-sided, flip on short edge",
    } };
    // What the printer reports about turning pages itself, with no more detail than that
    private readonly TextBlock _sidesNote = new() { FontSize = 12, Opacity = .75, TextWrapping = TextWrapping.Wrap };
    /// <summary>
    /// True only while ShowSides changes the selection in code, so the SelectionChanged handler
    /// doesn't lay the sides over settings that already carry them.
    /// </summary>
    private bool _syncingSides;
    private readonly RadioButton _fit, _actual;
    private readonly CheckBox _rotate, _markups;
    private readonly TextBlock _problem = new() { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap, IsVisible = false };
    private readonly Button _print = new() { Content = "Print", IsDefault = true, Padding = new Thickness(18, 6) };

    private readonly Image _preview = new() { Stretch = Stretch.None };
    private readonly Border _previewHost = new()
    {
        Background = new SolidColorBrush(Color.Parse("#5A5E66")),
        ClipToBounds = true,
    };
    private readonly TextBlock _previewStatus = new() { Foreground = Brushes.White, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock _pageText = new() { VerticalAlignment = VerticalAlignment.Center, MinWidth = 150, TextAlignment = TextAlignment.Center };
    private readonly TextBlock _clipNote = new() { Foreground = Brushes.IndianRed, FontSize = 12, TextWrapping = TextWrapping.Wrap, HorizontalAlignment = HorizontalAlignment.Right };
    private readonly Button _prev = new() { Content = "‹", Width = 34 }, _next = new() { Content = "›", Width = 34 };
    /// <summary>
    /// Null until LoadPrinterSettings runs, and null when no printer is selected. Driver edits and
    /// the sides choice are layered onto it.
    /// </summary>
    private byte[]? _settings;
    /// <summary>
    /// Null when there is no printer or the printer didn't answer; RefreshAsync asks again while it
    /// is null.
    /// </summary>
    private Paper? _paper;
    /// <summary>
    /// An index into the selected page list, not a document page number. In two-sided mode even
    /// indices are fronts and odd ones are backs.
    /// </summary>
    private int _previewIndex;
    /// <summary>
    /// Raised at the start of each RefreshAsync; after every await, a refresh that is no longer the
    /// latest stops without touching the UI.
    /// </summary>
    private int _refreshVersion;
    // Marked-up and plain documents are kept apart: flipping between preview and print shouldn't
    // build the same thing twice.
    private readonly Dictionary<bool, Task<byte[]>> _documents = new();

    public PrintWindow(int docPages, int currentIndex, bool fit, bool autoRotate, bool markups, string? lastPrinter,
        Func<bool, Task<byte[]>> build, string? password, PrintSides sides = PrintSides.One)
    {
        _docPages = docPages;
        _currentIndex = currentIndex;
        _build = build;
        _password = password;

        Title = "Print";
        Width = 1000;
        Height = 680;
        MinWidth = 760;
        MinHeight = 520;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ShowInTaskbar = false;
        Bind(BackgroundProperty, this.GetResourceObservable("ChromeBrush"));

        // The combo index is the enum value minus one, the reverse of the Sides property, so the
        // items must stay in the enum's order.
        _sides.SelectedIndex = (int)sides - 1;

        _all = new RadioButton { Content = $"All {docPages} page{(docPages == 1 ? "" : "s")}", GroupName = "pages", IsChecked = true };
        // For a one-page document _current, _some and _range are hidden, leaving only "All".
        _current = new RadioButton { Content = $"Current page ({currentIndex + 1})", GroupName = "pages", IsVisible = docPages > 1 };
        _some = new RadioButton { Content = "Pages:", GroupName = "pages", VerticalAlignment = VerticalAlignment.Center, IsVisible = docPages > 1 };
        _range.IsVisible = docPages > 1;
        _fit = new RadioButton { Content = "Fit to paper", GroupName = "size", IsChecked = fit };
        _actual = new RadioButton { Content = "Actual size (to scale)", GroupName = "size", IsChecked = !fit };
        _rotate = new CheckBox { Content = "Turn pages to suit the paper", IsChecked = autoRotate };
        _markups = new CheckBox { Content = "Print markups, stamps and measurements", IsChecked = markups };

        var (printers, def) = WindowsPrinter.Printers();
        foreach (var name in printers) _printer.Items.Add(name);
        // Prefers the last used printer, then the system default, then the first listed. With no
        // printers installed picked is null and the combo stays empty.
        var picked = printers.Contains(lastPrinter ?? "") ? lastPrinter
            : printers.Contains(def ?? "") ? def
            : printers.FirstOrDefault();
        if (picked != null) _printer.SelectedItem = picked;

        var settings = new Button { Content = "Printer settings…", HorizontalAlignment = HorizontalAlignment.Left };
        settings.Click += (_, _) => EditPrinterSettings();

        TextBlock Heading(string text) =>
            new() { Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 10, 0, 0) };

        var left = new StackPanel
        {
            Width = 300,
            Margin = new Thickness(20),
            Spacing = 8,
            Children =
            {
                Heading("Printer"), _printer, _paperText, settings,
                Heading("Pages"), _all, _current,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { _some, _range },
                },
                Heading("Copies"), _copies,
                Heading("Sides"), _sides, _sidesNote,
                Heading("Size"), _fit, _actual, _rotate, _markups,
                _problem,
            },
        };
        var cancel = new Button { Content = "Cancel", IsCancel = true, Padding = new Thickness(14, 6) };
        cancel.Click += (_, _) => Close(null);
        _print.Click += (_, _) => PrintAsync();
        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new Thickness(20),
            Spacing = 8,
            Children = { cancel, _print },
        };
        var leftSide = new DockPanel();
        leftSide.Children.Add(buttons);
        DockPanel.SetDock(buttons, Dock.Bottom);
        leftSide.Children.Add(new ScrollViewer { Content = left });

        _previewHost.Child = new Panel
        {
            Children =
            {
                _preview,
                _previewStatus,
            },
        };
        _preview.HorizontalAlignment = HorizontalAlignment.Center;
        _preview.VerticalAlignment = VerticalAlignment.Center;
        _prev.Click += (_, _) => Step(-1);
        _next.Click += (_, _) => Step(1);
        var nav = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 6,
            Children = { _prev, _pageText, _next },
        };
        var column = new StackPanel
        {
            Margin = new Thickness(10),
            Spacing = 4,
            Children = { nav, _clipNote },
        };
        var rightSide = new DockPanel();
        rightSide.Children.Add(column);
        DockPanel.SetDock(column, Dock.Bottom);
        rightSide.Children.Add(_previewHost);

        Content = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            Children =
            {
                leftSide,
                rightSide,
            },
        };
        Grid.SetColumn(rightSide, 1);

        // Driver defaults are reloaded before the refresh, so the paper lookup sees the new
        // printer's settings.
        _printer.SelectionChanged += (_, _) => { LoadPrinterSettings(); RefreshAsync(paperChanged: true); };
        _sides.SelectionChanged += (_, _) => { if (_syncingSides) return; ApplySides(); RefreshAsync(); };
        // A different page choice or size mode sends the preview back to the first selected page.
        foreach (var r in new[] { _all, _current, _some, _fit, _actual })
            r.IsCheckedChanged += (_, _) => RefreshAsync(resetPage: true);
        _rotate.IsCheckedChanged += (_, _) => RefreshAsync();
        _markups.IsCheckedChanged += (_, _) => RefreshAsync();
        // Typing a range selects "Pages:" on its own; clearing the text leaves whichever radio is
        // checked.
        _range.TextChanged += (_, _) => { if ((_range.Text ?? "").Length > 0) _some.IsChecked = true; RefreshAsync(resetPage: true); };
        _previewHost.SizeChanged += (_, _) => RefreshAsync();
        KeyDown += (_, e) =>
        {
            // Arrow and page keys page the preview, except inside a TextBox, where they belong to
            // the caret.
            if ((e.Key is Key.Right or Key.PageDown) && e.Source is not TextBox) { Step(1); return; }
            if ((e.Key is Key.Left or Key.PageUp) && e.Source is not TextBox) Step(-1);
        };
        // The printer was picked before the SelectionChanged handler was attached, so the first
        // settings load and paper lookup happen here.
        Opened += (_, _) => { LoadPrinterSettings(); RefreshAsync(paperChanged: true); };
        // Dropping the cached build tasks lets go of the document bytes.
        Closed += (_, _) => _documents.Clear();
    }

    /// <summary>
    /// Returns zero-based page indices, or null when the typed range gives no pages. With 10 pages
    /// "All" gives 0 to 9, and "Current" with currentIndex 4 gives [4].
    /// </summary>
    private List<int>? Pages()
    {
        if (_all.IsChecked == true) return Enumerable.Range(0, _docPages).ToList();
        if (_current.IsChecked == true) return [_currentIndex];
        var parsed = PageRanges.Parse(_range.Text, _docPages);
        return parsed is { Count: > 0 } ? parsed : null;
    }

    /// <summary>
    /// Null exactly when Pages is null. When "Fit to paper" is unchecked, FitToPaper is false,
    /// meaning actual size.
    /// </summary>
    private PrintOptions? Options()
    {
        var pages = Pages();
        return pages == null ? null : new PrintOptions(pages, _fit.IsChecked == true,
            _rotate.IsChecked == true, _markups.IsChecked == true);
    }

    /// <summary>
    /// One task per markups flag, started on first request and reused afterwards. Preview and print
    /// therefore await the same build, even while it is still running.
    /// </summary>
    private Task<byte[]> Document(bool markups)
    {
        if (!_documents.TryGetValue(markups, out var t)) _documents[markups] = t = _build(markups);
        return t;
    }

    /// <summary>
    /// Moves one step within the selected pages, clamped to the ends. With 3 pages at index 2,
    /// Step(1) clamps 3 back to 2 and returns without refreshing.
    /// </summary>
    private void Step(int direction)
    {
        var pages = Pages();
        if (pages == null) return;
        var next = Math.Clamp(_previewIndex + direction, 0, pages.Count - 1);
        if (next == _previewIndex) return;
        _previewIndex = next;
        RefreshAsync();
    }

    /// <summary>
    /// Opens the driver's own dialog on the current settings, owned by this window's handle, or 0
    /// if there is none. A null result leaves everything unchanged.
    /// </summary>
    private void EditPrinterSettings()
    {
        if (_printer.SelectedItem is not string printer) return;
        var edited = WindowsPrinter.EditSettings(TryGetPlatformHandle()?.Handle ?? 0, printer, _settings);
        if (edited == null) return;
        _settings = edited;
        // Shows the duplex choice made in the driver dialog in the combo, through ShowSides so it
        // isn't applied a second time.
        if (_sides.IsEnabled) ShowSides(WindowsPrinter.SidesOf(edited));
        // The dialog may have changed the paper, so it is looked up again.
        RefreshAsync(paperChanged: true);
    }

    /// <summary>
    /// Reports One whenever the printer can't print both sides or no item is selected.
    /// </summary>
    private PrintSides Sides => _sides.IsEnabled && _sides.SelectedIndex >= 0
        ? (PrintSides)(_sides.SelectedIndex + 1)
        : PrintSides.One;

    // The driver's own settings are the starting point for everything laid over them from here.
    private void LoadPrinterSettings()
    {
        var printer = _printer.SelectedItem as string;
        // Replaces _settings with the driver defaults, so edits made for the previous printer are
        // dropped.
        _settings = printer == null ? null : WindowsPrinter.DefaultSettings(printer);
        var canDuplex = printer != null && WindowsPrinter.CanPrintBothSides(printer);
        _sides.IsEnabled = canDuplex;
        _sidesNote.Text = canDuplex ? "" : "This printer can only print on one side.";
        _sidesNote.IsVisible = !canDuplex;
        // Lays the combo's current sides over the fresh defaults. On a one-sided printer the combo
        // is disabled and Sides reports One.
        if (canDuplex) ApplySides();
    }

    /// <summary>
    /// Does nothing when no printer is selected or the combo is disabled.
    /// </summary>
    private void ApplySides()
    {
        if (_printer.SelectedItem is string printer && _sides.IsEnabled)
            _settings = WindowsPrinter.WithSides(printer, _settings, Sides);
    }

    private void ShowSides(PrintSides sides)
    {
        _syncingSides = true;
        _sides.SelectedIndex = (int)sides - 1;
        _syncingSides = false;
    }

    /// <summary>
    /// Started without awaiting from every handler. Works in order: options and range message,
    /// paper, navigation text, document, then render. It checks the version after each await, so
    /// overlapping calls settle on the last one.
    /// </summary>
    private async Task RefreshAsync(bool paperChanged = false, bool resetPage = false)
    {
        var version = ++_refreshVersion;
        if (resetPage) _previewIndex = 0;

        var options = Options();
        // The text is always set, but it only shows when something was typed in the range and it
        // gave no pages.
        _problem.Text = $"Type pages between 1 and {_docPages}, like 1-3, 5.";
        _problem.IsVisible = options == null && (_range.Text ?? "").Length > 0;

        // Paper is looked up only when asked for or still unknown, on a worker thread.
        if (paperChanged || _paper == null)
        {
            var found = _printer.SelectedItem is string printer
                ? await Task.Run(() => WindowsPrinter.PaperFor(printer, _settings))
                : null;
            if (version != _refreshVersion) return;
            _paper = found;
            _paperText.Text = _paper is { } p
                ? $"{p.Describe()} ({p.WidthMm:0} × {p.HeightMm:0} mm) · {p.DpiX:0} dpi"
                : _printer.ItemCount == 0 ? "No printers are set up on this computer." : "This printer isn't answering.";
        }
        // Print is enabled only when there are pages to print and the paper is known.
        _print.IsEnabled = options != null && _paper != null;
        if (options == null || _paper is not { } paper)
        {
            ShowStatus(options == null ? "Choose which pages to print." : "No printer to preview on.");
            return;
        }

        // The selection may have shrunk since the last refresh, so the index is clamped again.
        _previewIndex = Math.Clamp(_previewIndex, 0, options.Pages.Count - 1);
        // Two-sided shows two selected pages per sheet. With 5 pages at index 3 this reads sheet
        // 3/2+1 = 2 of (5+1)/2 = 3, back.
        _pageText.Text = Sides == PrintSides.One ? $"Sheet {_previewIndex + 1} of {options.Pages.Count} (page {options.Pages[_previewIndex] + 1})"
            : $"Sheet {_previewIndex / 2 + 1} of {(options.Pages.Count + 1) / 2}, {(_previewIndex % 2 == 0 ? "front" : "back")} (page {options.Pages[_previewIndex] + 1})";
        _prev.IsEnabled = _previewIndex > 0;
        _next.IsEnabled = _previewIndex < options.Pages.Count - 1;

        var build = Document(options.Markups);
        // The status shows only while the build is still running; a cached finished task goes
        // straight to drawing.
        if (!build.IsCompleted) ShowStatus("Preparing the preview…");
        byte[] document;
        try { document = await build; }
        catch (Exception ex) { ShowStatus($"Couldn't prepare the document: {ex.Message}"); return; }
        if (version != _refreshVersion) return;

        var size = _previewHost.Bounds.Size;
        // A host under 50 pixels either way, as before layout, gets no render; its SizeChanged
        // refreshes again later.
        if (size.Width < 50 || size.Height < 50) return;
        var scaling = RenderScaling;
        // Device pixels per paper unit: the paper fills 92% of the host on its tighter side. For a
        // 600×500 host and 612×792 paper, min(552/612, 460/792) = 0.581, and at scaling 1.5 this
        // gives 0.871.
        var scale = Math.Min(size.Width * .92 / paper.Width, size.Height * .92 / paper.Height) * scaling;
        var pageIndex = options.Pages[_previewIndex];

        try
        {
            // Drawing runs on a worker thread with its own copy of the values it needs.
            var (bitmap, clipped) = await Task.Run(() => RenderSheet(document, pageIndex, paper, options, scale, scaling));
            // A result from a refresh that has been overtaken is disposed. Otherwise the old
            // preview bitmap is disposed before the new one takes its place.
            if (version != _refreshVersion) { bitmap.Dispose(); return; }
            (_preview.Source as IDisposable)?.Dispose();
            _preview.Source = bitmap;
            _previewStatus.IsVisible = false;
            // The flag comes from PrintLayout.Place via RenderSheet and only shows the note when
            // the page overflows.
            _clipNote.Text = clipped ? "At actual size this page is bigger than the paper's printable area: the edges shown cut off won't print." : "";
        }
        catch (Exception ex)
        {
            ShowStatus($"Couldn't draw the preview: {ex.Message}");
        }
    }

    private void ShowStatus(string text)
    {
        _previewStatus.Text = text;
        _previewStatus.IsVisible = true;
    }

    /// <summary>Draws a whole sheet of paper, with the page dropped on it and the part the printer
    /// can't reach painted over, from an independent copy of the document.</summary>
    private (WriteableBitmap Image, bool Clipped) RenderSheet(byte[] document, int pageIndex,
        Paper paper, PrintOptions options, double scale, double scaling)
    {
        // The bitmap is the paper times scale, at least one pixel each way. Its DPI of 96×scaling
        // makes it lay out at logical size.
        var width = Math.Max(1, (int)Math.Round(paper.Width * scale));
        var height = Math.Max(1, (int)Math.Round(paper.Height * scale));
        var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96 * scaling, 96 * scaling),
            PixelFormat.Bgra8888, AlphaFormat.Premul);
        // The bytes are pinned so Pdfium can read them at a fixed address while the document is
        // open. They are freed in the finally after the document is closed.
        var pin = GCHandle.Alloc(document, GCHandleType.Pinned);
        var clipped = false;
        try
        {
            // Pdfium calls are serialised on Pdfium.Sync, and the bitmap stays locked so its
            // pixels can be written directly.
            using (var locked = bitmap.Lock())
            lock (Pdfium.Sync)
            {
                // Each render loads its own document from the bytes and closes it in the finally,
                // whatever happens in between.
                var doc = Pdfium.FPDF_LoadMemDocument64(pin.AddrOfPinnedObject(), (nuint)document.Length, _password);
                if (doc == 0) throw new InvalidOperationException("the document couldn't be read");
                try
                {
                    // The Pdfium bitmap wraps the locked pixel buffer, so drawing lands straight
                    // in the WriteableBitmap. It is filled white first, as blank paper.
                    var canvas = Pdfium.FPDFBitmap_CreateEx(width, height, 4, locked.Address, locked.RowBytes);
                    Pdfium.FPDFBitmap_FillRect(canvas, 0, 0, width, height, 0xFFFFFFFF);
                    // The page's own size is what PrintLayout.Place uses to position and rotate it
                    // on the paper.
                    Pdfium.FPDF_GetPageSizeByIndexF(doc, pageIndex, out var size);

                    var page = Pdfium.FPDF_LoadPage(doc, pageIndex);
                    // A page that fails to load leaves a blank white sheet rather than an error.
                    if (page != 0)
                    {
                        var (rotate, drawX, drawY, drawWidth, drawHeight, overflow) =
                            PrintLayout.Place(size.Width, size.Height, paper, options.FitToPaper, options.AutoRotate);
                        clipped = overflow;
                        // Place gives a position inside the printable area, so the paper's
                        // printable offset is added before scaling to pixels.
                        Pdfium.FPDF_RenderPageBitmap(canvas, page,
                            (int)Math.Round((paper.OffsetX + drawX) * scale), (int)Math.Round((paper.OffsetY + drawY) * scale),
                            (int)Math.Round(drawWidth * scale), (int)Math.Round(drawHeight * scale),
                            rotate, WindowsPrinter.RenderFlags(options.Markups));
                        Pdfium.FPDF_ClosePage(page);
                    }
                    // Paint out everything the printer can't reach, so the preview shows what will
                    // actually come out. This is done after drawing the page so its edges stay
                    // inside the printable area.
                    var left = (int)Math.Round(paper.OffsetX * scale);
                    var top = (int)Math.Round(paper.OffsetY * scale);
                    var right = (int)Math.Round((paper.OffsetX + paper.PrintableWidth) * scale);
                    var bottom = (int)Math.Round((paper.OffsetY + paper.PrintableHeight) * scale);
                    // Four white strips cover the margins: above the top, below the bottom, left
                    // of left and right of right.
                    Pdfium.FPDFBitmap_FillRect(canvas, 0, 0, width, top, 0xFFFFFFFF);
                    Pdfium.FPDFBitmap_FillRect(canvas, 0, bottom, width, height - bottom, 0xFFFFFFFF);
                    Pdfium.FPDFBitmap_FillRect(canvas, 0, 0, left, height, 0xFFFFFFFF);
                    Pdfium.FPDFBitmap_FillRect(canvas, right, 0, width - right, height, 0xFFFFFFFF);
                    Pdfium.FPDFBitmap_Destroy(canvas);
                }
                finally { Pdfium.FPDF_CloseDocument(doc); }
            }
        }
        catch
        {
            bitmap.Dispose(); // Don't hold a paper-sized bitmap through a load failure.
            throw;
        }
        finally { pin.Free(); }
        return (bitmap, clipped);
    }

    /// <summary>
    /// Print is disabled while the document build is awaited, so a second click can't start
    /// another. It is enabled again if the build throws.
    /// </summary>
    private async Task PrintAsync()
    {
        var options = Options();
        if (options == null || _printer.SelectedItem is not string printer) return;
        _print.IsEnabled = false;
        try
        {
            var document = await Document(options.Markups);
            // Copies fall back to 1 when the NumericUpDown has no value.
            Close(new Choice(printer, _settings!, (int)(_copies.Value ?? 1), options, document, Sides));
        }
        catch (Exception ex)
        {
            ShowStatus($"Couldn't prepare the document: {ex.Message}");
            _print.IsEnabled = true;
        }
    }
}
