/*
 * Prints the open document and handles redaction styles and snapping for the drawing tools.
 * Printing takes a snapshot of the document, asks for options, and sends it either to a Windows
 * printer on a worker thread or, elsewhere, to a temporary PDF opened in Preview. Redaction styles
 * live in settings as the default for new boxes and in each redaction's Text as its own style.
 * Snapping scores candidate points from the PDF's geometry and from the page's markups, and keeps
 * one marker on one page in step with the pointer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfTool.Controls;
using PdfTool.Pdf;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PdfTool;

public partial class MainWindow
{
    // ---- printing ------------------------------------------------------------------

    async Task PrintAsync()
    {
        // Only one print job at a time: _printing is set once the printer is reached and cleared
        // in the finally block below.
        if (_session == null || _bytes == null || _layout.Count == 0) return;
        if (_printing)
        {
            ShowToast("Still sending the last print job to the printer.", error: false);
            return;
        }
        // Commits any text still being typed so it is part of what gets printed.
        EndTextEdit(commit: true);

        // Captures the document's state before any await, so edits made while a dialog is open
        // don't change the job.
        var source = _doc;
        var (bytes, password, layout, markups, scales, name) = (source.Bytes, source.Password,
            source.Layout, source.Markups, SaveScales(source), source.Name);

        if (!OperatingSystem.IsWindows())
        {
            // The dialog is sized from the live page count, but the pages it returns are indices
            // into the captured layout.
            var asked = await Dialogs.AskPrintAsync(this, _layout.Count, _currentPage,
                _settings.PrintFitToPaper, _settings.PrintAutoRotate, _settings.PrintMarkups);
            if (asked == null) return;
            RememberPrintOptions(asked);

            // Picks out the chosen layout entries, e.g. indices [0, 2] give the first and third
            // pages.
            await PrintWithPreviewAsync(bytes, password, asked.Pages.Select(i => layout[i]).ToList(), markups, scales, name);
            return;
        }

        // Builds the pages the chosen options ask for, as one flattened document to send.
        Task<byte[]> BuildAsync(bool withMarkups) =>
            Task.Run(() => PdfiumWriter.FlattenFormsForPrinting(PdfEditor.Build(bytes, password, layout,
                withMarkups ? markups : OnlyRedactions(markups), scales), password));

        // The window is handed BuildAsync and the password, and returns the finished document in
        // choice.Pdf along with the printer, copies and sides.
        var choice = await new PrintWindow(layout.Count, _currentPage, _settings.PrintFitToPaper,
            _settings.PrintAutoRotate, _settings.PrintMarkups,
            _settings.LastPrinter, BuildAsync, password, _settings.PrintSides).ShowDialog<PrintWindow.Choice?>(this);
        if (choice == null) return;

        var options = choice.Options;
        RememberPrintOptions(options);
        _settings.LastPrinter = choice.Printer;
        _settings.PrintSides = choice.Sides;
        _settings.Save();

        var printer = choice.Printer;
        // Reach the printer here first, so an unplugged one turns into this message.
        var hdc = WindowsPrinter.CreatePrinterDc(printer, choice.Settings, choice.Copies);
        // A zero handle means the printer couldn't be opened; nothing has been sent and _printing
        // is still false.
        if (hdc == IntPtr.Zero)
        {
            ShowToast($"Couldn't reach {printer}. Check it's switched on and connected, then try again.", error: true);
            return;
        }
        _printing = true;
        // Each part starts with ", " so they join cleanly: 3 copies two-sided gives ", 3 copies,
        // two-sided", and detail[2..] turns that into " (3 copies, two-sided)".
        var copiesText = choice.Copies > 1 ? $", {choice.Copies} copies" : "";
        var sidesText = choice.Sides != PrintSides.One ? ", two-sided" : "";
        var detail = copiesText + sidesText;
        if (detail.Length > 0) detail = " (" + detail[2..] + ")";
        ShowToast($"Sending {PageCount(options.Pages.Count)}{detail} to {printer}…", error: false);
        try
        {
            // The progress callback runs on the worker thread, so each toast is posted back to the
            // UI thread.
            var result = await Task.Run(() => WindowsPrinter.Print(hdc, printer, name,
                choice.Pdf, password, options,
                // Printing can take a while for a large document; say how far it has got.
                page => Dispatcher.UIThread.Post(() =>
                    ShowToast($"Sending page {page} of {options.Pages.Count} to {printer}…", error: false))));
            // The toast is shown as an error when any page was clipped.
            ShowToast(result.Clipped > 0
                ? $"Sent {PageCount(result.Pages)}{detail} to {result.Printer}. {PageCount(result.Clipped)} at actual size didn't fit the paper and were cut off; choose bigger paper or Fit to paper."
                : $"Sent {PageCount(result.Pages)}{detail} to {result.Printer}", result.Clipped > 0);
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't print: " + ex.Message, error: true);
        }
        finally
        {
            _printing = false;
        }
    }

    /// <summary>
    /// Shared by both print paths, so the next dialog opens with the options last chosen.
    /// </summary>
    private void RememberPrintOptions(PrintOptions options)
    {
        _settings.PrintFitToPaper = options.FitToPaper;
        _settings.PrintAutoRotate = options.AutoRotate;
        _settings.PrintMarkups = options.Markups;
        _settings.Save();
    }

    /// <summary>
    /// Keeps only redactions and stamps, so they still print when markups are switched off, and
    /// drops pages left with none: a page with a highlight and a redaction keeps just the
    /// redaction, and a page with only a highlight disappears.
    /// </summary>
    private static ImmutableDictionary<int, ImmutableList<Markup>> OnlyRedactions(ImmutableDictionary<int, ImmutableList<Markup>> markups) =>
        markups.Select(p => (p.Key, Markups: p.Value.Where(m => m.Kind is MarkupKind.Redact or MarkupKind.Stamp).ToImmutableList()))
               .Where(p => !p.Markups.IsEmpty)
               .ToImmutableDictionary(p => p.Key, p => p.Markups);

    private async Task PrintWithPreviewAsync(byte[] bytes, string? password, List<PageEntry> layout,
        ImmutableDictionary<int, ImmutableList<Markup>> markups, Scales scales, string name)
    {
        try
        {
            // The file name comes from the document's name, so printing the same document again
            // overwrites the earlier temporary file.
            var path = Path.Combine(Path.GetTempPath(), "Image Tool - " + Path.GetFileNameWithoutExtension(name) + ".pdf");
            // Builds the edited PDF from the snapshot on a worker thread. A failure here, in the
            // write or in starting the process ends up in the toast below.
            var edited = await Task.Run(() => PdfEditor.Build(bytes, password, layout, markups, scales));
            await File.WriteAllBytesAsync(path, edited);
            // Preview prints it with its own ⌘P, printer menu and options.
            var start = new System.Diagnostics.ProcessStartInfo("open") { UseShellExecute = false };
            // Runs "open -a Preview <path>", with the path passed as its own argument so spaces in
            // it need no quoting.
            start.ArgumentList.Add("-a");
            start.ArgumentList.Add("Preview");
            start.ArgumentList.Add(path);
            System.Diagnostics.Process.Start(start);
            ShowToast("Opened in Preview: press ⌘P to print", error: false);
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't prepare the document for printing: " + ex.Message, error: true);
        }
    }

    // ---- redacting -----------------------------------------------------------------

    void InitRedact()
    {
        // Left click picks the tool. Right click opens the style menu, so the setting is
        // always one click away.
        RedactToolButton.Click += (_, _) => SetTool(Tool.Redact);
        // Passing null shows the default for new redactions; marking the event handled keeps any
        // other context menu from opening.
        RedactToolButton.ContextRequested += (_, e) =>
        {
            RedactStyleMenu(null).Open(RedactToolButton);
            e.Handled = true;
        };
    }

    /// <summary>
    /// Any style without its own arm, Black included, is described as a black box.
    /// </summary>
    private static string DescribeRedactStyle(RedactStyle style) => style switch
    {
        RedactStyle.Blur => "Blurred (pixelated)",
        RedactStyle.White => "White box",
        _ => "Black box",
    };

    /// <summary>
    /// m is the page and redaction the menu was opened on, or null for the toolbar button. A
    /// redaction's style is its Text parsed as a RedactStyle name; if that fails, the current
    /// setting is shown.
    /// </summary>
    private ContextMenu RedactStyleMenu((int Page, Markup Markup)? m)
    {
        var menu = new ContextMenu();
        // Opening it on an existing redaction shows that one's style; otherwise what new
        // ones, drawn from now on, will look like.
        var current = m is { } v && Enum.TryParse<RedactStyle>(v.Markup.Text, out var s)
            ? s : _settings.RedactStyle;

        // A disabled item acts as a heading above the choices.
        menu.Items.Add(new MenuItem
        {
            Header = m == null ? "New redactions look like" : "This redaction looks like",
            IsEnabled = false,
        });
        foreach (var style in Enum.GetValues<RedactStyle>())
        {
            var item = new MenuItem
            {
                Header = DescribeRedactStyle(style),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = style == current,
            };
            item.Click += (_, _) =>
            {
                // Choosing a style always becomes the default for new redactions, even when the
                // menu was opened on an existing one.
                _settings.RedactStyle = style;
                _settings.Save();
                // An existing one changes too.
                if (m != null)
                {
                    var (page, was) = m.Value;
                    // Looks the redaction up again by Id, because the copy captured when the menu
                    // opened may be out of date. If it has gone, the click only changes the
                    // default.
                    var markup = MarkupsFor(page).FirstOrDefault(r => r.Id == was.Id);
                    if (markup != null)
                    {
                        ReplaceMarkup(page, markup with { Text = style.ToString() }, "change redaction");
                        ShowToast("Redaction changed to: " + DescribeRedactStyle(style).ToLowerInvariant(), error: false);
                        return;
                    }
                }
                ShowToast("New redactions will be: " + DescribeRedactStyle(style).ToLowerInvariant(), error: false);
            };
            menu.Items.Add(item);
        }
        return menu;
    }

    /// <summary>
    /// Takes the next markup id and records the current style's name in Text, where RedactStyleMenu
    /// reads it back.
    /// </summary>
    private Markup NewRedaction(Point a, Point b) => new(
        _nextMarkupId++, MarkupKind.Redact, a, b, Colors.Black, 0, _settings.RedactStyle.ToString(), 12);

    private void RedactSelection(TextSelection selection)
    {
        // One box per line of the selection, so a selection over three lines gives three
        // redactions.
        var lines = selection.Text.Boxes(selection.Start, selection.End);
        if (lines.Count == 0) return;

        var list = MarkupsFor(selection.Source);
        foreach (var line in lines)
        {
            // A little taller than the line, and slightly over the ends, so no sliver of
            // the text is left outside the box.
            var box = line.Inflate(new Thickness(1, 1.5));
            list = list.Add(NewRedaction(box.TopLeft, box.BottomRight));
        }
        // All the boxes are committed in one call.
        CommitMarkups(selection.Source, list, "redact text",
            $"Marked {lines.Count} line{(lines.Count == 1 ? "" : "s")} for redaction · applied when you save");
        ClearTextSelection();
    }

    // ---- snapping ------------------------------------------------------------------

    // Holding Alt/Option or Shift while drawing or dragging ignores it.
    private bool SnapsNow(PointerEventArgs e)
    {
        // Snapping needs the setting on and neither Alt nor Shift held, and then only for the
        // shape-drawing tools, the link tool or a move drag.
        var on = _settings.SnapEnabled && !e.KeyModifiers.HasFlag(KeyModifiers.Alt)
            && !e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        return on && (_tool is Tool.Rectangle or Tool.Line or Tool.Arrow or Tool.Ellipse or Tool.Highlight or Tool.Polygon or Tool.Cloud or Tool.Distance or Tool.Area or Tool.Redact or Tool.Stamp
            || _drag is DragMode.Move || _tool is Tool.Link);
    }

    // The closest snap point to p on this page.
    private Point Snap(PageView page, Point p, PointerEventArgs e, int ignoreId = -1)
    {
        (Point Point, SnapKind Kind)? best = null;
        if (SnapsNow(e) && _session is { } session)
        {
            // The radius is 8 screen pixels turned into page units: at DisplayScale 2 it is 4.
            var radius = 8 / page.DisplayScale;
            var bestScore = double.MaxValue;
            var kinds = _settings.SnapKinds;
            // Corners count as closer than other snap points, by half the snap radius.
            void Consider((Point Point, SnapKind Kind) candidate)
            {
                var dx = candidate.Point.X - p.X;
                var dy = candidate.Point.Y - p.Y;
                // Non-end points get half the radius added: with radius 8, a midpoint 1 away
                // scores 5 and loses to a corner 4 away.
                var score = Math.Sqrt(dx * dx + dy * dy) + (candidate.Kind == SnapKind.End ? 0 : radius / 2);
                if (score < bestScore)
                {
                    bestScore = score;
                    best = candidate;
                }
            }

            // The PDF's own corners and line ends, and where its lines cross.
            var load = session.SnapIfReady(page.Source);
            if (load != null)
            {
                var near = load.Nearest(p, radius, kinds);
                if (near != null) Consider(near.Value);
            }
            foreach (var m in MarkupsFor(page.Source))
            {
                // ignoreId keeps the markup being dragged from snapping to its own points.
                if (m.Id == ignoreId) continue;
                foreach (var candidate in MarkupSnapPoints(m))
                {
                    var point = candidate.Point;
                    var wanted = candidate.Kind == SnapKind.End ? SnapKinds.Ends : SnapKinds.Midpoints;
                    if (!kinds.HasFlag(wanted)) continue;
                    // Markup points are filtered by a square of side twice the radius around p,
                    // not a circle.
                    if (Math.Abs(point.X - p.X) <= radius && Math.Abs(point.Y - p.Y) <= radius)
                        Consider(candidate);
                }
            }
        }
        // Called even when nothing snapped, so a null best clears the old marker.
        ShowSnapMarker(page, best);
        return best?.Point ?? p;
    }

    // ---- what snapping is lined up with --------------------------------------------

    void PreviewSnap(PointerEventArgs e)
    {
        // Both early exits clear the marker, since nothing will snap.
        if (!SnapsNow(e)) { ShowSnapMarker(null, null); return; }
        if (PageUnder(e) is not { } under) { ShowSnapMarker(null, null); return; }
        var (page, p) = under;
        // Only the marker that Snap draws is wanted here; the snapped point is thrown away.
        Snap(page, p, e);
    }

    private static IEnumerable<(Point Point, SnapKind Kind)> MarkupSnapPoints(Markup m)
    {
        // Each path point is an end, and each segment adds its midpoint: a two-point line gives
        // three points.
        if (m.Kind is MarkupKind.Line or MarkupKind.Arrow or MarkupKind.Distance)
        {
            for (var i = 0; i < m.Path.Count; i++)
            {
                yield return (m.Path[i], SnapKind.End);
                if (i > 0) yield return (new Point((m.Path[i - 1].X + m.Path[i].X) / 2, (m.Path[i - 1].Y + m.Path[i].Y) / 2), SnapKind.Mid);
            }
        }
        else if (m.Kind is MarkupKind.Rectangle or MarkupKind.Ellipse or MarkupKind.Link)
        {
            // Normalized so the corners are right whichever way the box was dragged.
            var r = new Rect(m.A, m.B).Normalize();
            if (m.Kind == MarkupKind.Ellipse)
            {
                // A side here is on the curve, not at its corners.
                yield return (new Point(r.Center.X, r.Top), SnapKind.End);
                yield return (new Point(r.Right, r.Center.Y), SnapKind.End);
                yield return (new Point(r.Center.X, r.Bottom), SnapKind.End);
                yield return (new Point(r.Left, r.Center.Y), SnapKind.End);
            }
            else foreach (var c in new[] { r.TopLeft, r.TopRight, r.BottomRight, r.BottomLeft }) yield return (c, SnapKind.End);
        }
        else if (m.Kind is MarkupKind.Area or MarkupKind.Polygon or MarkupKind.Cloud)
        {
            foreach (var v in m.Vertices) yield return (v, SnapKind.End);
        }
        else if (m.Kind == MarkupKind.Callout) yield return (m.A, SnapKind.End);
    }

    // Only the one marker is ever drawn, and wherever the pointer left it. It also forces a
    // redraw, because nothing else would bother: nothing was changing but the pointer.
    private void ShowSnapMarker(PageView? page, (Point Point, SnapKind Kind)? marker)
    {
        // Moving to another page, or off every page, clears the marker left on the page before.
        if (_snapMarkerPage is { } previous && previous != page)
        {
            previous.SnapMarker = null;
            previous.InvalidateVisual();
        }
        _snapMarkerPage = page;
        if (page == null) return;

        // Only ask for a redraw when the marker actually changed.
        if (page.SnapMarker == marker) return;
        page.SnapMarker = marker;
        page.InvalidateVisual();
    }

    void InitSnap()
    {
        // Rebuilt each time it opens, so it always shows the current settings.
        var menu = new ContextMenu();
        // The menu is built now and again each time it opens.
        menu.Opening += (_, _) => BuildSnapMenu(menu);
        BuildSnapMenu(menu);
        SnapButton.ContextMenu = menu;
    }

    private void BuildSnapMenu(ContextMenu menu)
    {
        // Clears the old items first so rebuilding doesn't add them twice.
        menu.Items.Clear();
        var toggle = new MenuItem
        {
            Header = "Snapping on",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = _settings.SnapEnabled,
            InputGesture = new KeyGesture(Key.F3),
        };
        toggle.Click += (_, _) => ToggleSnap();
        menu.Items.Add(toggle);
        menu.Items.Add(new Separator());
        menu.Items.Add(new MenuItem { Header = "Snap to", IsEnabled = false });
        (SnapKinds kind, string label)[] kinds =
        [
            (SnapKinds.Ends, "Line ends and corners  □"),
            (SnapKinds.Midpoints, "Midpoints  △"),
            (SnapKinds.Intersections, "Intersections (where lines cross)  ×"),
            (SnapKinds.Nearest, "Nearest point on a line  ○"),
        ];
        foreach (var (kind, label) in kinds)
        {
            var item = new MenuItem
            {
                Header = label,
                ToggleType = MenuItemToggleType.CheckBox,
                IsChecked = _settings.SnapKinds.HasFlag(kind),
                StaysOpenOnClick = true,
            };
            item.Click += (_, _) =>
            {
                // XOR flips just this kind's flag and leaves the others as they are.
                _settings.SnapKinds ^= kind;
                _settings.Save();
                // The toast reads the flag after the flip, so it tells what is now in effect.
                ShowToast(_settings.SnapKinds.HasFlag(kind) ? "Snapping to " + Describe(kind) : "Not snapping to " + Describe(kind), error: false);
            };
            menu.Items.Add(item);
        }
    }

    /// <summary>
    /// Any kind without its own arm, Nearest included, is described as the nearest point on a line.
    /// </summary>
    private static string Describe(SnapKinds kind) => kind switch
    {
        SnapKinds.Ends => "line ends and corners",
        SnapKinds.Midpoints => "midpoints",
        SnapKinds.Intersections => "intersections",
        _ => "the nearest point on a line",
    };

    private void ToggleSnap()
    {
        _settings.SnapEnabled = !_settings.SnapEnabled;
        _settings.Save();
        // Turning snapping off removes any marker still showing.
        if (!_settings.SnapEnabled) ShowSnapMarker(null, null);
        UpdateToolUi();
        ShowToast(_settings.SnapEnabled ? "Snapping on: line ends and midpoints · hold Alt to pause it" : "Snapping off · F3 turns it back on", error: false);
    }

    private void ToggleRightAngles()
    {
        _settings.RightAngles = !_settings.RightAngles;
        _settings.Save();
        UpdateToolUi();
        ShowToast(_settings.RightAngles ? "Right angles only: lines, arrows and corners go horizontal or vertical · hold Shift for 45° · F8 to turn off" : "Right angles off: lines and arrows go at any angle · F8 turns it back on", error: false);
    }
}
