/*
 * Carries out editing actions on the open document: filling shared form fields and radio groups on
 * every page, highlighting text or areas, freehand ink and pen erasing, inserting pages from
 * another PDF, and link hover hints. Each edit builds a new markup list for a page and passes it
 * to CommitMarkups with an action name. Ink strokes keep their state in the shared _ink fields, so
 * BeginInk must come before MoveInk and EndInk; EndInk clears _inkPage, so later moves do nothing.
 * Page insertion loads and merges off the UI thread, then swaps in the new session and pushes one
 * undo state.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

public partial class MainWindow
{
    /// <summary>
    /// Copies the text into every markup on every page whose field is foreign and has this name;
    /// checkbox and radio fields are left alone.
    /// </summary>
    private void FillEverywhere(string name, string text)
    {
        // Loops over a snapshot of the keys, so commits made inside the loop don't affect which
        // pages are visited.
        foreach (var source in _markups.Keys.ToList())
        {
            var markups = MarkupsFor(source);
            var filled = markups.Select(m =>
            {
                var field = m.Field;
                var matches = field != null && field.Foreign && field.Name == name
                    && field.Type is not (FieldType.Checkbox or FieldType.Radio);
                return matches ? m with { Text = text } : m;
            }).ToList();
            // Markup is compared by value, so pages with no matching field produce an equal list
            // and are not committed.
            if (!filled.SequenceEqual(markups))
                CommitMarkups(source, [.. filled], "fill in field", null);
        }
    }

    /// <summary>
    /// Treats every radio markup with the chosen field's name as one group, on any page: the chosen
    /// markup gets "Yes" and the rest get "". Chosen must have a non-null Field.
    /// </summary>
    private void ChooseOption(int source, Markup chosen)
    {
        var name = chosen.Field.Name;
        foreach (var page in _markups.Keys.ToList())
        {
            var markups = MarkupsFor(page);
            var filled = markups.Select(m =>
            {
                var field = m.Field;
                if (field == null || field.Type != FieldType.Radio || field.Name != name)
                    return m;
                return m with { Text = m.Id == chosen.Id ? "Yes" : "" };
            }).ToList();
            if (!filled.SequenceEqual(markups))
                CommitMarkups(page, [.. filled], "fill in field", null);
        }
        ShowToast($"Chose “{chosen.Field.Export}” for “{name}”", false);
    }

    private Color HighlightColour => Color.Parse(_settings.HighlightColour);

    private void InitHighlight()
    {
        HighlightToolButton.Click += (_, _) => SetTool(Tool.Highlight);
    }

    /// <summary>
    /// A click highlights the word under the pointer, and a drag highlights every character whose
    /// box touches the area. If a drag finds no text, the dragged rectangle itself is highlighted;
    /// a click that finds nothing only shows a hint.
    /// </summary>
    private void FinishHighlight(PageView page, Rect area, bool dragged)
    {
        var text = _session?.TextIfReady(page.Source);
        var rects = new List<Rect>();
        var words = "";
        if (text != null && text.Length > 0)
        {
            if (!dragged)
            {
                // The tolerance is 3 screen pixels converted to page units; at DisplayScale 1.5
                // that is 2 units.
                var at = text.CharAt(area.TopLeft, 3d / page.DisplayScale);
                if (at >= 0 && !char.IsWhiteSpace(text.Text[at]))
                {
                    var (start, end) = text.WordAt(at);
                    rects = text.Boxes(start, end);
                    words = text.Copy(start, end);
                }
            }
            else
            {
                // Tests each character's box against the area, so the cost grows with the page's
                // character count.
                var inside = Enumerable.Range(0, text.Length)
                    .Where(i => text.Boxes(i, i + 1).Any(box => box.Intersects(area)))
                    .ToList();
                // Each run of nearby characters adds its boxes, and its trimmed text is joined to
                // the rest with single spaces.
                foreach (var (first, last) in Runs(inside))
                {
                    rects.AddRange(text.Boxes(first, last + 1));
                    words = words + (words.Length > 0 ? " " : "") + text.Copy(first, last + 1).Trim();
                }
            }
        }
        if (rects.Count == 0)
        {
            if (!dragged)
            {
                ShowToast("Drag over text to highlight it, or over anything to highlight an area.", false);
                return;
            }
            rects = [area];
        }
        AddHighlight(page.Source, rects, words.Trim());
    }

    /// <summary>
    /// Groups ascending indexes into runs, allowing gaps of one missing index. For [3,4,6,10]: 6 ≤
    /// 4+2 keeps 3..6 together, and 10 &gt; 6+2 starts a new run, giving (3,6) and (10,10). The
    /// input must be sorted.
    /// </summary>
    private static IEnumerable<(int First, int Last)> Runs(List<int> sorted)
    {
        var i = 0;
        while (i < sorted.Count)
        {
            var j = i;
            while (j + 1 < sorted.Count && sorted[j + 1] <= sorted[j] + 2)
                j++;
            yield return (sorted[i], sorted[j]);
            i = j + 1;
        }
    }

    /// <summary>
    /// Widens each box by 0.5 units on each side and by 12% of its height above and below; a
    /// 10-unit-tall box grows by 1.2 at the top and bottom. Each box is stored as its two opposite
    /// corners, and the markup bounds enclose all of them.
    /// </summary>
    private void AddHighlight(int source, List<Rect> rects, string words)
    {
        var points = rects
            .Select(r => r.Inflate(new Thickness(0.5, r.Height * 0.12)))
            .SelectMany(r => new[] { r.TopLeft, r.BottomRight })
            .ToArray();
        var bounds = Markup.Enclose(points);
        var markup = new Markup(_nextMarkupId++, MarkupKind.Highlight, bounds.TopLeft, bounds.BottomRight,
            HighlightColour, 0d, words, 12d, null, points, FillStyle.None, 8d, MarkupFont.Standard, null,
            MarkupStatus.None, LineEnd.ClosedArrow, 0d, null, null, false, null, LineType.Solid);
        // Labels longer than 40 characters are cut to 40 and end with an ellipsis.
        var label = words.Length > 0
            ? "Highlighted “" + (words.Length > 40 ? words.Substring(0, 40) + "…" : words) + "”"
            : "Highlighted an area";
        CommitMarkups(source, MarkupsFor(source).Add(markup), "highlight", label);
    }

    private void HighlightSelection(TextSelection selection)
    {
        // An empty selection has no boxes and adds nothing.
        var rects = selection.Text.Boxes(selection.Start, selection.End);
        if (rects.Count == 0)
            return;
        AddHighlight(selection.Source, rects,
            selection.Text.Copy(selection.Start, selection.End).Replace("\r", "").Replace('\n', ' ').Trim());
        ClearTextSelection();
    }

    /// <summary>
    /// Returns false for touch without starting a stroke. The pen's eraser end switches to erase
    /// mode. The draft id is reserved now, so the live draft and the committed stroke share one id.
    /// Capturing the pointer on Scroller keeps the moves coming when the pointer leaves the page.
    /// </summary>
    private bool BeginInk(PageView page, Point point, PointerPressedEventArgs e)
    {
        if (e.Pointer.Type == PointerType.Touch)
            return false;
        var properties = e.GetCurrentPoint(page).Properties;
        _inkPage = page;
        _inkPoints.Clear();
        _inkPressures.Clear();
        _inkFromPen = e.Pointer.Type == PointerType.Pen;
        _inkErasing = _inkFromPen && properties.IsEraser;
        _inkErased = 0;
        _inkDraftId = _nextMarkupId++;
        e.Pointer.Capture(Scroller);
        Scroller.Focus();
        if (_inkErasing)
            EraseInkAt(page, point);
        else
            AddInkPoint(point, properties.Pressure, true);
        return true;
    }

    private void MoveInk(PointerEventArgs e)
    {
        var page = _inkPage;
        if (page == null)
            return;
        // Takes every sample gathered since the last event, not just the latest one, so fast
        // strokes keep their shape.
        foreach (var intermediate in e.GetIntermediatePoints(page))
        {
            var point = page.ToView(intermediate.Position);
            if (_inkErasing)
                EraseInkAt(page, point);
            else
                AddInkPoint(point, intermediate.Properties.Pressure, false);
        }
    }

    /// <summary>
    /// Skips points closer than 1.2 screen pixels to the last one; force makes sure the first point
    /// is always kept. Zero or negative pressure is stored as 0.5.
    /// </summary>
    private void AddInkPoint(Point point, float pressure, bool force = false)
    {
        if (!force && _inkPoints.Count > 0
            && Distance(point, _inkPoints[^1]) * _inkPage.DisplayScale < 1.2)
            return;
        _inkPoints.Add(point);
        _inkPressures.Add(pressure <= 0f ? 0.5f : pressure);
        _inkPage.Draft = InkMarkup(_inkDraftId);
        _inkPage.InvalidateVisual();
    }

    /// <summary>
    /// A single point is doubled so a tap still gives a two-vertex stroke. Pressures are kept only
    /// for pen input, so mouse strokes get null.
    /// </summary>
    private Markup InkMarkup(int id)
    {
        var points = _inkPoints.Count == 1
            ? new[] { _inkPoints[0], _inkPoints[0] }
            : _inkPoints.ToArray();
        var pressures = _inkFromPen
            ? _inkPressures.Count == 1
                ? new[] { _inkPressures[0], _inkPressures[0] }
                : _inkPressures.ToArray()
            : null;
        return new Markup(id, MarkupKind.Ink, points[0], points[^1], MarkupColour, _settings.LineWidth, "", 12d,
            null, points, FillStyle.None, 8d, MarkupFont.Standard, null, MarkupStatus.None, LineEnd.ClosedArrow,
            0d, pressures, null, false, null, LineType.Solid);
    }

    /// <summary>
    /// Returns false only if no stroke was in progress. e may be null, and then no pointer capture
    /// is released.
    /// </summary>
    private bool EndInk(PointerReleasedEventArgs e)
    {
        var page = _inkPage;
        if (page == null)
            return false;
        _inkPage = null;
        e?.Pointer.Capture(null);
        page.Draft = null;
        page.InvalidateVisual();
        // Erasing has already committed each removal as it happened, so here it only reports how
        // many strokes went.
        if (_inkErasing)
        {
            if (_inkErased > 0)
                ShowToast($"Erased {_inkErased} ink stroke{(_inkErased == 1 ? "" : "s")} · Ctrl+Z to undo", false);
            return true;
        }
        // Zero points cannot normally occur in draw mode, because BeginInk always adds the first
        // point; the check avoids committing an empty stroke.
        if (_inkPoints.Count == 0)
            return true;
        var stroke = InkMarkup(_inkDraftId);
        CommitMarkups(page.Source, MarkupsFor(page.Source).Add(stroke), "free write", null);
        return true;
    }

    private void EraseInkAt(PageView page, Point point)
    {
        // The hit distance is 6 screen pixels in page units plus the stroke's own width, so thick
        // strokes are easier to hit. Every hit is committed on its own, so one eraser drag can
        // make several commits.
        var reach = 6d / page.DisplayScale;
        var hit = MarkupsFor(page.Source)
            .Where(m => m.Kind == MarkupKind.Ink && NearPath(m.Vertices, point, reach + m.Width))
            .ToList();
        if (hit.Count == 0)
            return;
        var ids = hit.Select(m => m.Id).ToHashSet();
        _inkErased += hit.Count;
        CommitMarkups(page.Source, MarkupsFor(page.Source).RemoveAll(m => ids.Contains(m.Id)), "erase ink", null);
    }

    private async Task InsertPagesAsync(int? at = null, bool before = false)
    {
        if (_session == null || _bytes == null || _layout.Count == 0)
            return;
        EndTextEdit(true);
        CancelArea();
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Insert pages from…",
            AllowMultiple = false,
            FileTypeFilter = [PdfFileType],
        });
        if (files.Count == 0)
            return;
        var path = files[0].TryGetLocalPath();
        if (path == null)
            return;
        var name = Path.GetFileName(path);
        string otherPassword = null;
        byte[] other;
        int otherCount;
        try
        {
            other = await File.ReadAllBytesAsync(path);
            // Retries with a new password for as long as the file asks for one; after the first
            // prompt the dialog is told that the earlier password failed. Cancelling the prompt
            // returns null and ends the insert.
            while (true)
            {
                try
                {
                    var pw = otherPassword;
                    otherCount = await Task.Run(() => PdfEditor.CountPages(other, pw));
                    break;
                }
                catch (PdfOpenException ex) when (ex.NeedsPassword)
                {
                    otherPassword = await Dialogs.AskPasswordAsync(this, name, otherPassword != null);
                    if (otherPassword == null)
                        return;
                }
            }
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't read " + name + ": " + ex.Message, true);
            return;
        }

        var choice = await Dialogs.AskInsertAsync(this, name, otherCount, _layout.Count, at ?? _currentPage, before);
        if (choice is not { } picked)
            return;
        var (pages, insertIndex) = picked;

        // Captures the tab, bytes and password before the background work, so that work uses the
        // document as it was when the insert began.
        var tab = _doc;
        var baseCount = _session.PageCount;
        var bytes = _bytes;
        var password = _password;
        ShowToast($"Inserting {PageCount(pages.Count)} from {name}…", false);
        try
        {
            var (merged, markups, scales) = await Task.Run(
                () => MergeInsertedPages(bytes, password, other, otherPassword, pages, baseCount));
            var session = await Task.Run(() => OpenMergedSession(merged, password));
            // If the user switched or closed the tab meanwhile, the new session is disposed and
            // nothing is applied.
            if (_doc != tab || !_tabs.Contains(tab))
            {
                session.Dispose();
                return;
            }
            UseMergedDocument(merged, session);
            // New page ids start one above the highest id used by the slot cache or the layout;
            // with neither, the -1 default gives 0.
            var nextId = _slotCache.Keys.Select(k => k.Item1)
                .Concat(_layout.Select(p => p.Id))
                .DefaultIfEmpty(-1)
                .Max() + 1;
            var inserted = pages.Select((page, i) => InsertedPageEntry(page, i, baseCount, nextId)).ToList();
            var layout = new List<PageEntry>(_layout);
            layout.InsertRange(insertIndex, inserted);
            // Saves the layout, markups and scales from before the insert as one undo step and
            // clears redo, before the new markups and scales are merged in.
            _undo.Push(new UndoState(_layout, _markups, _scales, "insert " + PageCount(pages.Count)));
            _redo.Clear();
            _markups = _markups.SetItems(markups);
            _fileScales = _fileScales.SetItems(scales);
            _scales = _scales.SetItems(scales);
            ApplyLayout(layout, inserted[0].Id, inserted.Select(p => p.Id).ToList(), true);
            UpdateScaleUi();
            ShowToast($"Inserted {PageCount(pages.Count)} from {name} at page {insertIndex + 1} · Ctrl+Z to undo", false);
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't insert pages from " + name + ": " + ex.Message, true);
        }
    }

    private static string PageCount(int count) => count == 1 ? "1 page" : $"{count} pages";

    /// <summary>
    /// Points every cached page view at the new session before disposing the old one. Thumbnails
    /// that have no image yet get priority -1.
    /// </summary>
    private void UseMergedDocument(byte[] merged, PdfSession session)
    {
        var old = _doc.Session;
        _doc.Bytes = merged;
        _doc.Session = session;
        foreach (var slot in _slotCache.Values)
        {
            slot.View.SwitchSession(session);
            if (slot.Thumb.Image == null)
                slot.Thumb.RequestedPriority = -1;
        }
        old?.Dispose();
        QueueUpdate();
    }

    /// <summary>
    /// Searches from the last link to the first, so a later link wins where links overlap; each
    /// area is grown by 1 unit to allow for small misses.
    /// </summary>
    private PdfLink LinkAt(PageView page, Point viewPoint)
    {
        var links = _session?.LinksIfReady(page.Source);
        if (links == null)
            return null;
        for (var i = links.Count - 1; i >= 0; i--)
        {
            if (links[i].Area.Inflate(1d).Contains(viewPoint))
                return links[i];
        }
        return null;
    }

    private void UpdateLinkHint(PointerEventArgs e)
    {
        string hint = null;
        // Drawn link markups take precedence over links stored in the PDF. A markup link shows its
        // page, its text, or a no-target notice, plus how to follow or edit it.
        if (_tool == Tool.Select && PageUnder(e) is { } under)
        {
            var (page, point) = under;
            var link = MarkupsFor(page.Source)
                .LastOrDefault(m => m.Kind == MarkupKind.Link && m.Bounds.Contains(point));
            if (link != null)
            {
                string target;
                if (link.LinkPage is { } linkPage)
                    target = DescribePageLink(linkPage);
                else
                    target = link.Text.Length > 0 ? link.Text : "Link with no target";
                hint = target + "  ·  " + Keys("Ctrl") + "+click to follow, double-click to edit";
            }
            else if (LinkAt(page, point) is { } pdfLink)
            {
                // A PDF link without a Url must have a Page here, because Value is read without a
                // check.
                hint = pdfLink.Url ?? DescribePageLink(pdfLink.Page.Value);
            }
        }
        // Hides the hint whenever the Select tool is not active or nothing under the pointer is a
        // link.
        LinkHint.IsVisible = hint != null;
        if (hint != null)
            LinkHintText.Text = hint;
    }

    private void InitLinks()
    {
        // The link tool button gets a context menu with two actions: drawing a link box and
        // linking sheet numbers automatically.
        var menu = new ContextMenu();
        var drawItem = new MenuItem
        {
            Header = "Draw a link (drag a box)",
            InputGesture = new KeyGesture(Key.H, KeyModifiers.None),
        };
        drawItem.Click += (_, _) => SetTool(Tool.Link);
        var autoItem = new MenuItem { Header = "Link sheet numbers automatically…" };
        autoItem.Click += async (_, _) => await LinkSheetNumbersAsync();
        menu.Items.Add(drawItem);
        menu.Items.Add(autoItem);
        LinkToolButton.ContextMenu = menu;
    }
}
