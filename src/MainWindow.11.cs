/*
 * Turns presses and drags over a page's text layer into a text selection, and offers copy,
 * highlight, redact and select-all on that selection through the clipboard and a right-click menu.
 * It also runs find across the whole document and sets the toolbar tooltips. Pointer handlers
 * write `_textSelection` and `_selectingPage`. `RefreshTextMarks` then pushes the selection and
 * the find matches into each cached page view's `TextMarks`. Find goes through `OpenFind`, then
 * `StartFind`, which walks the pages asynchronously and fills `_hits`. `StepFind`, `ShowHit` and
 * `Reveal` then move between the matches. `_findSession` and `_findLayout` record what the matches
 * were computed against, so a changed document or layout restarts the search.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

public partial class MainWindow
{
    // --- Text selection and find ---

    /// <summary>
    /// First press of a drag, or a double- or triple-click, on a page's text. False when there's no text under it.
    /// </summary>
    private bool BeginTextSelection(PageView page, Point point, PointerPressedEventArgs e, TextSelection previous)
    {
        // A null or zero-length text means this press is not a text selection, so the caller can
        // treat it some other way.
        PageText? text = _session?.TextIfReady(page.Source);
        if (text is null || text.Length <= 0) return false;
        // Shift extends the earlier selection only on the same page and the same `PageText`
        // instance, since its offsets are only valid in that text. The anchor stays and only the
        // caret moves.
        if (e.KeyModifiers.HasFlag(KeyModifiers.Shift) && previous is not null
            && previous.Source == page.Source && ReferenceEquals(previous.Text, text))
            _textSelection = previous with { Caret = text.CaretAt(point) };
        else
        {
            // The hit tolerance is three display units converted to page units. At a display scale
            // of 1.5, a character within 2 page units counts, and a negative index means nothing
            // is near.
            int index = text.CharAt(point, 3 / page.DisplayScale);
            if (index < 0) return false;
            // A double-click takes the word and a triple or later click takes the line. This
            // returns before `_selectingPage` is set or the pointer captured, so no drag follows.
            if (e.ClickCount >= 2)
            {
                (int start, int end) = e.ClickCount == 2 ? text.WordAt(index) : text.LineAt(index);
                _textSelection = new TextSelection(page.Source, text, start, end);
                RefreshTextMarks();
                e.Handled = true;
                return true;
            }
            // A single press starts an empty selection with the anchor and caret at the same spot,
            // which the drag then stretches.
            int caret = text.CaretAt(point);
            _textSelection = new TextSelection(page.Source, text, caret, caret);
        }
        // `_selectingPage` marks a drag in progress. Capturing the pointer on `Scroller` keeps
        // move and release events coming when the pointer leaves the page.
        _selectingPage = page;
        e.Pointer.Capture(Scroller);
        Scroller.Focus();
        e.Handled = true;
        RefreshTextMarks();
        return true;
    }

    private bool DragTextSelection(PointerEventArgs e)
    {
        if (_selectingPage is not { } page || _textSelection is not { } selection) return false;
        // The pointer position is taken relative to the page and mapped with `ToView` into the
        // same space `CaretAt` uses on a press.
        int caret = selection.Text.CaretAt(page.ToView(e.GetPosition(page)));
        // It redraws only when the caret actually moved, but still reports true for every move
        // during a drag.
        if (caret != selection.Caret)
        {
            _textSelection = selection with { Caret = caret };
            RefreshTextMarks();
        }
        return true;
    }

    private bool EndTextSelection(PointerReleasedEventArgs e)
    {
        // It returns false when no drag is under way, so a release that didn't start here isn't
        // claimed.
        if (_selectingPage is null) return false;
        _selectingPage = null;
        // `e` may be null here, in which case there's no pointer capture to release.
        e?.Pointer.Capture(null);
        if (_textSelection is { IsEmpty: true }) ClearTextSelection(); // a click is just a place to click again
        return true;
    }

    private void ClearTextSelection()
    {
        // Any drag is always ended, but the marks are redrawn only if a selection existed to
        // remove.
        _selectingPage = null;
        if (_textSelection is null) return;
        _textSelection = null;
        RefreshTextMarks();
    }

    /// <summary>
    /// This records which cursor was last set, so `Scroller.Cursor` is replaced only when the state
    /// flips.
    /// </summary>
    private bool _textCursor;

    /// <summary>I-beam over a page's selectable text with the Select tool. Off it - and mid-pan, over a markup or over a link -
    /// it's a pointing hand, so the I-beam never appears somewhere a click wouldn't select.</summary>
    private void UpdateTextCursor(PointerEventArgs e)
    {
        // These are the same text lookup and 3-unit tolerance as `BeginTextSelection`, so the
        // I-beam shows exactly where a press would start a selection.
        bool on = _tool == Tool.Select && _panStart is null && PageUnder(e) is var (page, point)
            && _session?.TextIfReady(page.Source) is { Length: > 0 } text
            && HitMarkup(page, point) is null && LinkAt(page, point) is null
            && text.CharAt(point, 3 / page.DisplayScale) >= 0;
        if (on == _textCursor) return;
        _textCursor = on;
        Scroller.Cursor = new Cursor(on ? StandardCursorType.Ibeam : StandardCursorType.Hand);
    }

    /// <summary>Copies the selection, or with none says how you'd make one.</summary>
    private async Task CopyTextAsync()
    {
        // The copied text is empty either when there is no selection or when the selected range
        // copies to no characters.
        string copied = _textSelection is { IsEmpty: false } selection
            ? selection.Text.Copy(selection.Start, selection.End) : "";
        if (copied.Length == 0)
        {
            ShowToast("Select some text first: drag over it with the Select tool (V), or " + Keys("Ctrl+A") + " for the whole page.", error: true);
            return;
        }
        try
        {
            // A missing clipboard throws, so it ends in the same error toast as a failed
            // `SetTextAsync`.
            var clipboard = Clipboard ?? throw new InvalidOperationException("the clipboard isn't available");
            await clipboard.SetTextAsync(copied);
            // A short single-line copy is quoted back in full. Anything longer, or spanning lines,
            // is reported as a count, such as "Copied 1,234 characters" with culture-specific
            // grouping.
            ShowToast(copied.Length <= 60 && !copied.Contains('\n')
                ? $"Copied “{copied}”" : $"Copied {copied.Length:N0} characters", error: false);
        }
        catch (Exception error) { ShowToast("Couldn't copy the text: " + error.Message, error: true); }
    }

    /// <summary>Selects every word on a page's text, ready to copy.</summary>
    private async Task SelectPageTextAsync(PageView? page = null)
    {
        if (_session is not { } session || _pages.Count == 0) return;
        // With no page given, the current page is used.
        page ??= _pages[_currentPage];
        // The tab and session are captured before the await. If the user switches document while
        // the text loads, the result is dropped rather than selected in the wrong document.
        DocumentTab? tab = _doc;
        PageText text = await session.TextAsync(page.Source);
        if (!ReferenceEquals(_doc, tab) || !ReferenceEquals(_session, session)) return;
        // Emptiness is judged by what `Copy` yields for the whole range, not by `Length` alone.
        if (text.Copy(0, text.Length).Length == 0)
        {
            ShowToast(MainWindow.NoTextMessage, error: true);
            return;
        }
        _textSelection = new TextSelection(page.Source, text, 0, text.Length);
        RefreshTextMarks();
        // The page number shown is the page's position in `_pages` plus one, not its `Source`.
        int number = _pages.IndexOf(page) + 1;
        ShowToast($"Selected all the text on page {number} · {Keys("Ctrl+C")} to copy", error: false);
    }

    /// <summary>What a right-click on a page with a text layer offers: copy the selection, find it, highlight or redact it,
    /// select the page's text.</summary>
    private void ShowTextMenu(PointerPressedEventArgs e)
    {
        // No menu opens unless there is selected text or the page under the pointer has text.
        string selected = _textSelection is { IsEmpty: false } s ? s.Text.Copy(s.Start, s.End) : "";
        PageView? page = PageUnder(e)?.Item1;
        bool pageText = page is not null && _session?.TextIfReady(page.Source) is { Length: > 0 };
        if (selected.Length == 0 && !pageText) return;
        // The gestures shown use Cmd on macOS and Ctrl elsewhere.
        KeyModifiers shortcut = OperatingSystem.IsMacOS() ? KeyModifiers.Meta : KeyModifiers.Control;
        var menu = new ContextMenu();
        if (selected.Length > 0)
        {
            var copy = new MenuItem { Header = "Copy", InputGesture = new KeyGesture(Key.C, shortcut) };
            copy.Click += async (_, _) => await CopyTextAsync();
            menu.Items.Add(copy);
            if (IsFindable(selected))
            {
                // The menu header quotes at most 30 characters of the selection, followed by an
                // ellipsis.
                var find = new MenuItem { Header = $"Find “{(selected.Length > 30 ? selected[..30] + "…" : selected)}”",
                    InputGesture = new KeyGesture(Key.F, shortcut) };
                find.Click += (_, _) => OpenFind();
                menu.Items.Add(find);
            }
        }
        // `sel` is captured when the menu opens, so highlight and redact act on that selection
        // even if it changes before the click.
        if (selected.Length > 0 && _textSelection is { } sel)
        {
            var highlight = new MenuItem { Header = "Highlight selected text" };
            highlight.Click += (_, _) => HighlightSelection(sel);
            menu.Items.Add(highlight);
            var redact = new MenuItem { Header = "Redact selected text" };
            redact.Click += (_, _) => RedactSelection(sel);
            menu.Items.Add(redact);
        }
        if (pageText)
        {
            var all = new MenuItem { Header = "Select all text on this page", InputGesture = new KeyGesture(Key.A, shortcut) };
            all.Click += async (_, _) => await SelectPageTextAsync(page);
            menu.Items.Add(all);
        }
        menu.Open(Scroller);
        e.Handled = true;
    }

    /// <summary>
    /// Only single-line text up to 80 characters is offered as a find query.
    /// </summary>
    private static bool IsFindable(string text) => text.Length <= 80 && !text.Contains('\n');

    /// <summary>Shows the selection and, while find is open, the matches - which stay on until Esc.</summary>
    private void RefreshTextMarks()
    {
        // Closing clears the find state and hides the bar before calling back here, so this branch
        // doesn't repeat.
        if (FindBar.IsVisible && _session is null) { CloseFind(); return; }
        // `StartFind` sets `_findSession` and `_findLayout` to the current ones before calling
        // back here, so this restart doesn't loop.
        if (FindBar.IsVisible && _findQuery.Length > 0
            && (!ReferenceEquals(_findSession, _session) || !ReferenceEquals(_findLayout, _layout)))
        { StartFind(); return; } // the document or its pages changed: the matches are positions in the old ones
        // A selection whose page now has a different text instance is dropped, but not mid-drag.
        if (_textSelection is { } mine && _selectingPage is null // a drag that got away isn't the selection
            && !ReferenceEquals(_session?.TextIfReady(mine.Source), mine.Text))
            _textSelection = null; // the pages changed under the highlight, which would sit over the wrong words
        // Hits are grouped by page source so each slot looks up only its own matches.
        ILookup<int, FindHit> hitsByPage = _hits.ToLookup(h => h.Source);
        // The focused match is the current hit, or none when `_hitIndex` is -1 or out of range.
        FindHit? focus = _hitIndex >= 0 && _hitIndex < _hits.Count ? _hits[_hitIndex] : null;
        // Only cached page slots get marks; a page gains its marks when a later refresh finds it
        // in the cache.
        foreach (var slot in _slotCache.Values)
        {
            int source = slot.View.Source;
            IReadOnlyList<Rect> selection = _textSelection is { } text && !text.IsEmpty && text.Source == source
                ? text.Text.Boxes(text.Start, text.End) : new List<Rect>();
            IReadOnlyList<Rect> matches = hitsByPage[source].SelectMany(h => h.Boxes).ToList();
            IReadOnlyList<Rect> focused = focus is not null && focus.Source == source ? focus.Boxes : new List<Rect>();
            // A page with nothing to show gets null marks rather than three empty lists.
            TextMarks? marks = selection.Count + matches.Count + focused.Count == 0
                ? null : new TextMarks(selection, matches, focused);
            // Pages that had no marks and still have none are skipped, so they aren't redrawn.
            if (marks is null && slot.View.TextMarks is null) continue;
            slot.View.TextMarks = marks;
            slot.View.InvalidateVisual();
        }
    }

    /// <summary>Find lives at the top of the window, searching as you type and listing every match greyed over the pages.</summary>
    private void OpenFind()
    {
        if (_session is null) return;
        // A word already selected is what most searches are for: it's there rather than "typed" afresh.
        if (_textSelection is { IsEmpty: false } selection)
        {
            string copied = selection.Text.Copy(selection.Start, selection.End);
            if (copied is { Length: > 0 } && IsFindable(copied)) FindBox.Text = copied;
        }
        FindBar.IsVisible = true;
        FindBox.Focus();
        FindBox.SelectAll();
        // The search restarts only when the query differs from the last one searched or the
        // document or layout changed. Otherwise reopening keeps the existing matches and position.
        if (FindQuery.Length > 0 && (FindQuery != _findQuery
            || !ReferenceEquals(_findSession, _session) || !ReferenceEquals(_findLayout, _layout)))
            StartFind();
    }

    private void CloseFind()
    {
        // Cancelling makes any running `StartFind` loop stop at its next check after an await.
        _findCts?.Cancel();
        _findTimer.Stop();
        FindBar.IsVisible = false;
        _hits.Clear();
        _hitIndex = -1;
        _findQuery = "";
        _findSession = null;
        _findLayout = null;
        RefreshTextMarks();
        Scroller.Focus();
    }

    private void OnFindKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Enter steps forward and Shift+Enter steps back.
            StepFind(e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1);
            e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            CloseFind();
            e.Handled = true;
        }
    }

    private async void StartFind()
    {
        // The previous search is cancelled first, so only one walk adds to `_hits` at a time.
        _findCts?.Cancel();
        var cts = _findCts = new CancellationTokenSource();
        _findTimer.Stop();
        _hits.Clear();
        _hitIndex = -1;
        _findDone = false;
        // The query, session and layout are recorded before any await. `RefreshTextMarks` and
        // `OpenFind` compare against them to tell whether these matches are current.
        string query = _findQuery = FindQuery;
        _findSession = _session;
        _findLayout = _layout;
        RefreshTextMarks(); // forget the last document's matches
        // A query that normalises to nothing is not searched, and the count is blanked.
        if (_session is not { } session || PageText.Normalise(query, new List<int>()).Length == 0)
        {
            FindCount.Text = "";
            return;
        }
        // The layout, markups and starting page are captured once, so the walk keeps to the
        // snapshot it began with.
        var layout = _layout;
        var markups = _markups; // the snapshot this search started against
        int from = _currentPage;
        // Walk the whole document page by page, showing the matches as they're found.
        int pagesWithText = 0;
        UpdateFindCount();
        for (int layoutIndex = 0; layoutIndex < layout.Count; layoutIndex++)
        {
            PageText text = await session.TextAsync(layout[layoutIndex].Source);
            // Cancellation is checked after each page's text arrives, because a newer search may
            // have cleared `_hits` in the meantime.
            if (cts.IsCancellationRequested) return;
            if (text.Length > 0) pagesWithText++;
            // The page's own text and its markups' text (comments, names, readouts) are both searched; links are left out.
            List<(int Start, int End)> found = text.Find(query);
            foreach (var (start, end) in found)
            {
                List<Rect> boxes = text.Boxes(start, end);
                // A text match with no boxes can't be drawn or scrolled to, so it is not kept.
                if (boxes.Count > 0) _hits.Add(new FindHit(layoutIndex, layout[layoutIndex].Source, boxes));
            }
            // Markup text is matched against the trimmed query, ignoring case in the current
            // culture, and links are excluded.
            List<Markup> markupHits = markups.TryGetValue(layout[layoutIndex].Source, out var list)
                ? list.Where(m => m.Kind != MarkupKind.Link && m.Text.Contains(query.Trim(), StringComparison.CurrentCultureIgnoreCase)).ToList()
                : new List<Markup>();
            foreach (Markup markup in markupHits) _hits.Add(new FindHit(layoutIndex, layout[layoutIndex].Source, new List<Rect> { markup.Bounds }));
            // Pages without matches skip the redraw and count update.
            if (found.Count + markupHits.Count == 0) continue;

            // The first match sought: the nearest ahead of where the document is being looked at.
            if (_hitIndex < 0 && layoutIndex >= from && _hits.Count > 0)
            {
                _hitIndex = _hits.FindIndex(h => h.LayoutIndex >= from);
                ShowHit();
            }
            else { RefreshTextMarks(); UpdateFindCount(); }
        }
        _findDone = true;
        // If nothing lay at or after the starting page, the search wraps to the first match in the
        // document.
        if (_hitIndex < 0 && _hits.Count > 0) { _hitIndex = 0; ShowHit(); }
        UpdateFindCount();
        // No text on any page and no markup match means the document can't be searched at all,
        // which is different from having no matches.
        if (pagesWithText == 0 && _hits.Count == 0)
        {
            FindCount.Text = "No text";
            ShowToast("This document has no searchable text: it's scanned, or the CAD program exported its text as linework.", error: true);
        }
    }

    private void UpdateFindCount()
    {
        // A "+" shows while the walk is still running. With no hit focused yet, the position reads
        // as 1, so nine matches found so far shows "1 of 9+".
        FindCount.Text = _hits.Count == 0
            ? (_findDone ? "No matches" : "Searching…")
            : $"{Math.Max(_hitIndex, 0) + 1} of {_hits.Count}{(_findDone ? "" : "+")}";
    }

    private void StepFind(int direction)
    {
        // Stepping while the bar is closed just opens find.
        if (!FindBar.IsVisible) { OpenFind(); return; }
        // An edited query that hasn't been searched yet starts a new search instead of stepping
        // through stale matches.
        if (FindQuery != _findQuery) { StartFind(); return; }
        if (_hits.Count == 0) return;
        // Stepping wraps around. With 5 matches at index 0, stepping back gives (0 − 1 + 5) % 5 =
        // 4. With none focused, forward goes to the first and back to the last.
        _hitIndex = _hitIndex < 0
            ? (direction > 0 ? 0 : _hits.Count - 1)
            : (_hitIndex + direction + _hits.Count) % _hits.Count;
        ShowHit();
    }

    /// <summary>Scrolls to a match, zooming in when it's too small to read.</summary>
    private void ShowHit()
    {
        if (_hitIndex < 0 || _hitIndex >= _hits.Count) return;
        var hit = _hits[_hitIndex];
        // A match beyond the current pages is ignored.
        if (hit.LayoutIndex >= _pages.Count) return;
        // The match's boxes are merged into one bounding rectangle, so a match spanning lines is
        // revealed as a whole.
        Rect words = hit.Boxes[0];
        foreach (Rect box in hit.Boxes)
            words = new Rect(new Point(Math.Min(words.Left, box.Left), Math.Min(words.Top, box.Top)),
                             new Point(Math.Max(words.Right, box.Right), Math.Max(words.Bottom, box.Bottom)));
        Reveal(hit.LayoutIndex, words);
        RefreshTextMarks();
        UpdateFindCount();
    }

    /// <summary>Brings a part of a page into view, zooming in when too small to make out (for text, about fourteen points tall;
    /// for anything else, just to be seen).</summary>
    private void Reveal(int layoutIndex, Rect box, bool isText = true)
    {
        PageView page = _pages[layoutIndex];
        // Text is judged by its smaller side, roughly the line height, and anything else by its
        // larger side, both in display units.
        double apparentPt = (isText ? Math.Min(box.Width, box.Height) : Math.Max(box.Width, box.Height)) * page.DisplayScale;
        (double wanted, double to) = isText ? (6.0, 14.0) : (30.0, 120.0);
        // Below the threshold, the zoom is scaled so the box reaches the target size, capped at
        // `MaxZoom`. Text at 4 units gets 14 / 4 = 3.5 times the zoom. The 0.5 floor keeps a
        // zero-size box from dividing by zero.
        if (apparentPt < wanted)
            SetZoom(Math.Min(MaxZoom, _zoom * to / Math.Max(apparentPt, 0.5)), anchor: null);
        // The page rectangle is computed after any zoom change, so the box is placed at the new
        // scale.
        var pageRect = PageRect(layoutIndex, PanelOrigin());
        // `Normalize` keeps the rectangle valid even if the two mapped corners come out reversed.
        var inView = new Rect(page.ToDisplay(box.TopLeft), page.ToDisplay(box.BottomRight)).Normalize()
            .Translate(pageRect.Position);
        Rect viewport = ViewportRect;
        // The view scrolls only when the box isn't already inside the viewport inset by 40 on each
        // side. It then centres the box, with offsets clamped at zero.
        if (!viewport.Deflate(40).Contains(inView))
            Scroller.Offset = new Vector(Math.Max(0, inView.Center.X - viewport.Width / 2),
                                         Math.Max(0, inView.Center.Y - viewport.Height / 2));
        // The revealed page becomes the current one, and the page UI is updated to match.
        _currentPage = layoutIndex;
        UpdatePageUi();
        QueueUpdate();
    }

    /// <summary>Tooltips for the toolbar and panels: a title, its shortcut and a line on what the control does.</summary>
    private void InitTooltips()
    {
        Tip(SidebarButton, "Thumbnails", "F4");
        Tip(OpenButton, "Open PDF", "Ctrl+O", "Or drop a PDF on the window");
        Tip(SaveButton, "Save", "Ctrl+S", "Save as: " + Keys("Ctrl+Shift+S"));
        Tip(PrintButton, "Print", "Ctrl+P", "All, current or chosen pages · fit to paper or actual size (to scale)");
        Tip(LockButton, "Lock for sending", "Ctrl+Shift+L", "Saves a flattened, edit-locked copy, with an optional password; this file stays editable");
        Tip(CompressButton, "Compress PDF", null, "Shrinks photos, renders and scans");
        Tip(PrevButton, "Previous page", "Page Up");
        Tip(NextButton, "Next page", "Page Down");
        Tip(ZoomOutButton, "Zoom out", "Ctrl+−", $"{Keys("Ctrl")} + scroll to zoom at the cursor");
        Tip(ZoomButton, "Zoom level");
        Tip(ZoomInButton, "Zoom in", "Ctrl++", $"{Keys("Ctrl")} + scroll to zoom at the cursor");
        Tip(FitWidthButton, "Fit width", "Ctrl+2");
        Tip(FitPageButton, "Fit page", "Ctrl+0", "Actual size: " + Keys("Ctrl+1"));
        Tip(RotateLeftButton, "Rotate page left", "Ctrl+Shift+−");
        Tip(RotateRightButton, "Rotate page right", "Ctrl+Shift++");
        Tip(ExtractButton, "Extract pages to a new PDF", "Ctrl+E", "Uses the selected thumbnails, or the current page");
        Tip(InsertButton, "Insert pages from a PDF", "Ctrl+I", "All or some of its pages, before or after any page · also on the thumbnails' right-click menu");
        Tip(CombineButton, "Combine PDFs", "Ctrl+Shift+M", "Join open tabs and/or files into one new PDF");
        Tip(DeleteButton, "Delete pages", "Delete", "Uses the selected thumbnails, or the current page");
        Tip(ScaleButton, "Page scale", null, "Set a drawing scale, or calibrate from a known length");
        Tip(ReaderButton, "Full-screen reader", "F11", $"Also {Keys("Ctrl+L")} · Esc to leave");
        Tip(SettingsButton, "Settings");
        Tip(FindButton, "Find text", "Ctrl+F", "Enter for the next match, Shift+Enter for the previous · searches the PDF's text and markup text (comments, names of areas)");
        Tip(MarkupListButton, "Markups list", "F6", "Every markup in the document: search, filter by type, click to go to one · totals for areas and distances · export to CSV");
        Tip(MarkupExportButton, "Export to CSV", null, "The markups shown, with page, text, areas and lengths, for a spreadsheet");
        Tip(MarkupListCloseButton, "Close", "F6");
        Tip(FindPrevButton, "Previous match", "Shift+Enter");
        Tip(FindNextButton, "Next match", "Enter");
        Tip(FindCloseButton, "Close", "Esc");
        // Markups
        Tip(SelectToolButton, "Select and pan", "V", $"Click a markup to select it, right-click it for status · drag a corner of a selected shape to move it, a mid-edge dot to add one, Ctrl+click a corner to remove it · drag over text to select it ({Keys("Ctrl+C")} copies) · drag empty space, or with the middle button anywhere, to pan");
        Tip(LineToolButton, "Line", "L", "Drag for a line, or click each point for a polyline (double-click or Enter to finish) · Shift snaps to 45°");
        Tip(ArrowToolButton, "Arrow", "A", "Drag for an arrow, or click each point for one through several (double-click or Enter to finish) · Shift snaps to 45° · right-click for a double-headed arrow");
        Tip(RectToolButton, "Rectangle", "R", "Hold Shift for a square · fill or hatch from the fill button");
        Tip(EllipseToolButton, "Ellipse", "E", "Hold Shift for a circle · fill or hatch from the fill button");
        Tip(PolygonToolButton, "Polygon", "P", "Click each corner · double-click or Enter to finish · fill or hatch from the fill button");
        Tip(TextToolButton, "Text", "T", $"Click away or {Keys("Ctrl+Enter")} to finish · double-click text to edit");
        Tip(CalloutToolButton, "Callout", "B", "Press on what it's about, drag to where the comment box goes, then type");
        Tip(CloudToolButton, "Revision cloud", "C", "Drag a rectangle, or click each corner (double-click or Enter to finish), then type an optional comment");
        Tip(LinkToolButton, "Link", "H", "Drag a box over something, then choose a page, web address or email · Ctrl+click a link to follow it · right-click to link sheet numbers automatically");
        Tip(StampToolButton, "Stamps", "S", "Saved stamps, text stamps with the date, or a one-off image · S places the last one · right-click a placed stamp › Copy to every page");
        Tip(DistanceToolButton, "Measure distance", "D", "Drag for a straight distance, or click each point to measure along a path (double-click or Enter to finish) · Shift snaps to 45° · double-click one to name it");
        Tip(AreaToolButton, "Measure area", "M", "Click each corner · double-click or Enter to finish, then type a name (optional) · Backspace undoes a corner · double-click an area to rename it");
        Tip(TextFieldButton, "Text field", null, "Drag a box, or click for the usual size · double-click for its settings (name, several lines, required)");
        Tip(CheckboxFieldButton, "Checkbox", null, "Click to place, or drag to size");
        Tip(RadioFieldButton, "Option buttons", null, "Place one per answer: buttons placed one after another are one choice (e.g. Yes / No) · double-click to set the answer");
        Tip(DropdownFieldButton, "Dropdown", null, "A list to choose from · its choices are set as it's placed");
        Tip(DateFieldButton, "Date field", null, "A text field for a date (DD/MM/YYYY; Acrobat checks it)");
        Tip(SignatureFieldButton, "Signature field", null, "Where to sign: signed in Acrobat or Adobe Reader once sent");
        Tip(RedactToolButton, "Redact", "X", "Drag a box over anything to remove it for good: black, white or blurred (right-click to choose) · or select text, right-click › Redact selected text · applied when you save");
        Tip(HighlightToolButton, "Highlight", "I", "Drag over text to highlight it, or over anything else to highlight an area · click a word for just that word · or select text, right-click › Highlight · stays on until Esc");
        Tip(InkToolButton, "Free write", "F", "Write or sketch freehand with a pen, mouse or trackpad · a pen's pressure sets the line weight and its eraser end rubs out strokes · fingers pan · stays on until Esc");
        Tip(CountToolButton, "Count", "N", "Click to drop numbered markers (stays on until Esc) · double-click a marker to name what's counted · another colour starts a new count · totals in the markups list (F6)");
        Tip(RightAnglesButton, "Right angles only", "F8", "Lines, arrows, distances, callout arrows and the corners of polylines, polygons, areas and clouds go horizontal or vertical · hold Shift for 45°");
        Tip(SnapButton, "Snap to points", "F3", "While drawing or measuring · hold Alt to pause · right-click to choose ends, midpoints, intersections or nearest point on a line");
        Tip(CalibrateToolButton, "Calibrate scale", "K", "Draw over a dimension you know, then type its length");
        Tip(ColourButton, "Colour");
        Tip(WeightButton, "Line weight and text size");
        Tip(FillButton, "Fill and hatch", null, "For the selected shape, and new rectangles, ellipses, polygons and areas");
        // Edit controls are updated once the tips are set.
        UpdateEditUi();
    }

    /// <summary>
    /// Each tip shows a bold title, with the shortcut beside it slightly faded and an optional
    /// wrapped hint line underneath, capped at 260 wide.
    /// </summary>
    private static void Tip(Control control, string title, string? shortcut = null, string? hint = null)
    {
        var titleRow = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 10,
            Children = { new TextBlock { Text = title, FontWeight = FontWeight.SemiBold } } };
        if (shortcut is not null) titleRow.Children.Add(new TextBlock { Text = Keys(shortcut), Opacity = 0.65 });
        var content = new StackPanel { Spacing = 2, Children = { titleRow } };
        if (hint is not null) content.Children.Add(new TextBlock
        {
            Text = hint, Opacity = 0.75, FontSize = 12, TextWrapping = TextWrapping.Wrap, MaxWidth = 260
        });
        ToolTip.SetTip(control, content);
        // Tips appear after a 350 ms hover.
        ToolTip.SetShowDelay(control, 350);
        ToolTip.SetShowOnDisabled(control, true); // a disabled button's tip says how to enable it
    }
}
