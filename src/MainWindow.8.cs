/*
 * Turns sheet-number mentions in a drawing set into link markups, follows links, and manages each
 * page's markup list together with selection, undo and the markup toolbar. Markups sit in an
 * immutable dictionary keyed by page source number. MarkupsFor reads from it, and CommitMarkups
 * replaces it whole after pushing the old layout, markups and scales onto the undo stack and
 * clearing redo. SelectMarkup changes only the selection, and AddMarkup commits first and then
 * selects. Pages are named by source number and turned into positions in _layout only to show or
 * jump, so a deleted page is the one whose source has no index.
 */
using System;
using Avalonia;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfSharp.Fonts;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

public partial class MainWindow
{
    /// <summary>
    /// Find the sheet numbers in the pages' text, ask which to use, and link every mention of one on another
    /// sheet to the sheet it names.
    /// </summary>
    private async Task LinkSheetNumbersAsync()
    {
        // Links join different sheets, so a single-page layout has nothing to link.
        if (_session is not { } session || _layout.Count < 2)
        {
            ShowToast("Open a drawing set of two or more sheets to link sheet numbers.", true);
            return;
        }
        // The open text edit is ended with commit before the markups are copied further down.
        EndTextEdit(commit: true);
        // After each await, comparing _doc with this captured tab drops the work if another
        // document became active in the meantime.
        var tab = _doc;
        // Page indexes in pages and mentions are positions in this list, so sources[i] turns one
        // back into a source number.
        var sources = _layout.Select(e => e.Source).ToList();

        ShowToast($"Reading the text on {sources.Count} sheets…", false);
        // Runs off the UI thread, and the projection keeps the order of sources, so pages[i]
        // belongs to sources[i].
        var pages = await Task.Run(() => sources.Select(s => (words: session.ReadWords(s), size: session.PageSizes[s])).ToList());
        if (_doc != tab)
        {
            return;
        }
        // Only when every sheet has no words at all; a set where just some sheets have text still
        // goes on.
        if (pages.All(p => p.words.Count == 0))
        {
            ShowToast("These sheets have no readable text (CAD often exports text as linework), so sheet numbers " +
                      "can't be found. Use the Link tool (H) to add links by hand.", true);
            return;
        }

        var proposed = SheetLinker.DetectSheetNumbers(pages);
        var answer = await Dialogs.AskSheetNumbersAsync(this, proposed);
        if (answer is not (var numbers, var onlyPageTwo) || _doc != tab)
        {
            return;
        }

        var mentions = SheetLinker.FindMentions(pages, numbers);
        // Changes build up in this copy and are stored only after the loop, so _markups is left as
        // it was when no link is made.
        var updated = _markups;
        var made = 0;
        // Grouping by page means each page's list is rebuilt once and written back with a single
        // SetItem.
        foreach (var group in mentions.GroupBy(m => m.Page))
        {
            var source = sources[group.Key];
            var markups = MarkupsFor(source);
            // The third element is the index of the sheet the mention names, stored as
            // sources[index] on the new link.
            foreach (var (_, box, index) in group)
            {
                // Don't pile a second link on top of one that's already there.
                if (markups.Any(m => m.Kind == MarkupKind.Link && m.Bounds.Intersects(box) && Overlap(m.Bounds, box) > 0.5))
                {
                    continue;
                }
                // Each link gets a fresh id from the counter, and the mention's box corners become
                // its two points.
                markups = markups.Add(new Markup(_nextMarkupId++, MarkupKind.Link, box.TopLeft, box.BottomRight,
                    MarkupColour, onlyPageTwo ? 1 : 0, "", 12, null, null, FillStyle.None, 8, MarkupFont.Standard, sources[index]));
                made++;
            }
            updated = updated.SetItem(source, markups);
        }
        if (made == 0)
        {
            // Tells apart finding nothing from finding only mentions that were already linked.
            ShowToast(mentions.Count == 0
                          ? "No mentions of these sheet numbers were found on other sheets."
                          : "Every mention found is already linked.", false);
            return;
        }
        // The snapshot holds the markups from before this command, so one Ctrl+Z takes away every
        // link just made.
        _undo.Push(new UndoState(_layout, _markups, _scales, $"link {made} sheet numbers"));
        _redo.Clear();
        _markups = updated;
        SelectMarkup(null);
        RefreshMarkups();
        UpdateTitle();
        UpdateEditUi();
        // Counts every page with a mention, including pages where all mentions were skipped as
        // already linked.
        var sheets = mentions.Select(m => m.Page).Distinct().Count();
        ShowToast($"Created {made} link{(made == 1 ? "" : "s")} on {sheets} sheet{(sheets == 1 ? "" : "s")} · " +
                  $"{Keys("Ctrl")}+click one to try it · Ctrl+Z to undo", false);
    }

    /// <summary>How much of the smaller rectangle the two share.</summary>
    private static double Overlap(Rect a, Rect b)
    {
        // Rect.Intersect gives an empty rectangle when the two don't meet, so its area comes out
        // as zero.
        var inter = a.Intersect(b);
        var smaller = Math.Min(a.Width * a.Height, b.Width * b.Height);
        // Zero-area input returns 0 instead of dividing by zero; for a 4×2 and a 2×2 sharing 1×2
        // the result is 2/4 = 0.5.
        return smaller <= 0 ? 0 : inter.Width * inter.Height / smaller;
    }

    /// <summary>Where a page link goes, in words.</summary>
    private string DescribePageLink(int source)
    {
        // The link stores a source number, so its page number is its current position plus one.
        var index = _layout.FindIndex(e => e.Source == source);
        return index < 0 ? "Goes to a page that's been deleted" : $"Go to page {index + 1}";
    }

    /// <summary>Jump to the linked page, or open a web or email address in the system's handler.</summary>
    private void FollowLink(PdfLink link)
    {
        LinkHint.IsVisible = false;
        // A page target is checked before the URL, so a link with both jumps inside the document.
        if (link.Page is { } source)
        {
            var index = _layout.FindIndex(e => e.Source == source);
            if (index < 0)
            {
                ShowToast("That link goes to a page that's been deleted (Ctrl+Z brings it back).", true);
                return;
            }
            GoToPage(index);
            return;
        }
        var url = link.Url.Trim();
        if (url.StartsWith("www.", StringComparison.OrdinalIgnoreCase))
        {
            url = "https://" + url;
        }
        // Only http, https and mailto pass; any other scheme, or text that doesn't parse as
        // absolute, is refused with a toast.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https" or "mailto"))
        {
            ShowToast("PDF Tool only opens web and email links, not “" + url + "”.", true);
            return;
        }
        try
        {
            // UseShellExecute hands the address to the operating system, which picks the browser
            // or mail program; failures land in the catch.
            Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
            ShowToast(uri.Scheme == "mailto"
                          ? "Opening an email to " + uri.AbsoluteUri.Substring(7)
                          : "Opening " + uri.Host + " in your browser", false);
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't open " + url + ": " + ex.Message, true);
        }
    }
}

/// <summary>Marking up and filling in PDFs: the markup tools and the fields a form asks for.</summary>
public partial class MainWindow
{
    // The open document's markup, and its markup as last saved.
    private ImmutableDictionary<int, ImmutableList<Markup>> _markups
    {
        // Both properties forward to the active document, so switching _doc also switches which
        // markups every method here sees.
        get => _doc.Markups;
        set => _doc.Markups = value;
    }
    private ImmutableDictionary<int, ImmutableList<Markup>> _savedMarkups
    {
        get => _doc.SavedMarkups;
        set => _doc.SavedMarkups = value;
    }

    /// <summary>
    /// The typeface the text being edited will use: the standard one for measurements, counts and fields, the
    /// box's own for other markup, and the last one picked when there is no box yet.
    /// </summary>
    private MarkupFont EditingFont => (_textOriginal ?? _textPending) switch
    {
        Markup m when m.Kind is MarkupKind.Distance or MarkupKind.Area or MarkupKind.Count or MarkupKind.Field => MarkupFont.Standard,
        Markup m => m.Font,
        null => _settings.MarkupFont,
    };

    /// <summary>
    /// Whether an existing measurement, count, or name or date field is being edited.
    /// </summary>
    private bool EditingName => _textOriginal is { Kind: MarkupKind.Distance or MarkupKind.Area or MarkupKind.Count }
                                              or { Kind: MarkupKind.Field, Field.Type: FieldType.Name or FieldType.Date };

    private Color MarkupColour => Avalonia.Media.Color.Parse(_settings.MarkupColour);

    private void InitMarkup()
    {
        SelectToolButton.Click += (_, _) => SetTool(Tool.Select);
        LineToolButton.Click += (_, _) => SetTool(Tool.Line);
        ArrowToolButton.Click += (_, _) => SetTool(Tool.Arrow);
        // A right-click on the arrow button offers single or double heads as radio items, checked
        // to match the current setting, and picking one also selects the arrow tool.
        ArrowToolButton.ContextRequested += (_, e) =>
        {
            var menu = new ContextMenu();
            foreach (var (header, both) in new[] { ("Single-headed arrow", false), ("Double-headed arrow", true) })
            {
                var item = new MenuItem { Header = header, ToggleType = MenuItemToggleType.Radio,
                                          IsChecked = _settings.ArrowBothEnds == both };
                item.Click += (_, _) => { SetBothEnds(both); SetTool(Tool.Arrow); };
                menu.Items.Add(item);
            }
            menu.Open(ArrowToolButton);
            e.Handled = true;
        };
        RectToolButton.Click += (_, _) => SetTool(Tool.Rectangle);
        EllipseToolButton.Click += (_, _) => SetTool(Tool.Ellipse);
        PolygonToolButton.Click += (_, _) => SetTool(Tool.Polygon);
        TextToolButton.Click += (_, _) => SetTool(Tool.Text);
        CalloutToolButton.Click += (_, _) => SetTool(Tool.Callout);
        CloudToolButton.Click += (_, _) => SetTool(Tool.Cloud);
        LinkToolButton.Click += (_, _) => SetTool(Tool.Link);
        CountToolButton.Click += (_, _) => SetTool(Tool.Count);
        InkToolButton.Click += (_, _) => SetTool(Tool.Ink);
        InitHighlight();
        SnapButton.Click += (_, _) => ToggleSnap();
        RightAnglesButton.Click += (_, _) => ToggleRightAngles();
        InitSnap();
        InitLinks();
        InitStamps();

        foreach (var colour in Palette)
        {
            ColourPanel.Children.Add(Swatch(colour));
        }
        ShowRecentColours();
        CustomColourButton.Click += async (_, _) => { ColourButton.Flyout?.Hide(); await PickCustomColourAsync(); };
        // The weight and fill menus are rebuilt each time they open.
        var weightMenu = (MenuFlyout)WeightButton.Flyout!;
        // Built once here and again on each Opening, so the flyouts have items even before their
        // first open.
        BuildWeightMenu(weightMenu);
        weightMenu.Opening += (_, _) => BuildWeightMenu(weightMenu);
        var fillMenu = (MenuFlyout)FillButton.Flyout!;
        BuildFillMenu(fillMenu);
        fillMenu.Opening += (_, _) => BuildFillMenu(fillMenu);
        UpdateToolUi();
    }

    /// <summary>
    /// Pages without markups have no key, so a missing entry reads as an empty list.
    /// </summary>
    private ImmutableList<Markup> MarkupsFor(int source) =>
        _markups.TryGetValue(source, out var list) ? list : ImmutableList<Markup>.Empty;

    /// <summary>
    /// Null when nothing is selected or when the selected id no longer exists on that page.
    /// </summary>
    private Markup? SelectedMarkup =>
        _selected is not ({ } s, { } id) ? null :
        MarkupsFor(s).FirstOrDefault(m => m.Id == id);

    private void RefreshMarkups()
    {
        // Only views held in the slot cache are updated; the other pages pick up the dictionary
        // when next shown.
        foreach (var slot in _slotCache.Values)
        {
            slot.View.Markups = MarkupsFor(slot.View.Source);
            // -1 marks no selection on views of pages other than the selected one.
            slot.View.SelectedId = _selected is ({ } s, { } id) && s == slot.View.Source ? id : -1;
            slot.View.MmPerPoint = ScaleFor(slot.View.Source);
            slot.View.Unit = Unit;
            slot.View.InvalidateVisual();
        }
        RefreshTextMarks();
        RefreshMarkupList();
        UpdateImageChrome();
    }

    /// <summary>Change what's selected without touching the undo history.</summary>
    private void SelectMarkup((int, int)? selection)
    {
        _selected = selection;
        RefreshMarkups();
        UpdateToolUi();
    }

    /// <summary>Commit a change to one page's markups, with undo.</summary>
    private void CommitMarkups(int source, ImmutableList<Markup> list, string label, string? toast = null)
    {
        // The snapshot is taken before _markups changes, so undo brings back the previous state.
        _undo.Push(new UndoState(_layout, _markups, _scales, label));
        _redo.Clear();
        // An emptied page loses its key, so the dictionary never holds an empty list and
        // MarkupsFor falls back to Empty.
        _markups = list.IsEmpty ? _markups.Remove(source) : _markups.SetItem(source, list);
        RefreshMarkups();
        UpdateTitle();
        UpdateEditUi();
        if (toast != null)
        {
            ShowToast(toast);
        }
    }

    /// <summary>Add a markup, select it, and hand back to the pointer (unless the tool is sticky).</summary>
    private void AddMarkup(int source, Markup markup)
    {
        // Committing first means the new markup is in the list by the time SelectMarkup looks it
        // up by id.
        CommitMarkups(source, MarkupsFor(source).Add(markup), $"add {MarkupName(markup)}");
        SelectMarkup((source, markup.Id));
        // Switches back to Select only when the setting asks for it, the tool isn't sticky, and
        // Select isn't already active.
        if (_settings.ReturnToSelect && !_stickyTool && _tool != Tool.Select)
        {
            _tool = Tool.Select;
            ShowSnapMarker(null, null);
            UpdateToolUi();
        }
    }

    /// <summary>
    /// Keep a tool on for several shapes in a row, until another tool is picked.
    /// </summary>
    private void MakeSticky(Tool tool, string name)
    {
        SetTool(tool);
        // Set after SetTool, which clears stickiness whenever the tool changes.
        _stickyTool = true;
        ShowToast($"{name} stays on for several in a row · Esc or V to stop");
    }

    private void ReplaceMarkup(int source, Markup markup, string label)
    {
        var list = MarkupsFor(source);
        // Matched by id; if the markup is no longer on that page, nothing is committed and no undo
        // entry is made.
        var index = list.FindIndex(m => m.Id == markup.Id);
        if (index >= 0)
        {
            CommitMarkups(source, list.SetItem(index, markup), label);
        }
    }

    private void DeleteMarkup(int source, Markup markup)
    {
        // Fields that belong to the form itself are never removed; only a toast explains why.
        if (markup.Field is { Foreign: true } foreign)
        {
            ShowToast($"“{foreign.Name}” is part of the form itself: it can be filled in or cleared, not deleted", true);
            return;
        }
        // The selection is cleared before removal so it never points at an id that is gone.
        SelectMarkup(null);
        CommitMarkups(source, MarkupsFor(source).RemoveAll(m => m.Id == markup.Id), $"delete {MarkupName(markup)}",
            $"Deleted {MarkupName(markup)} · Ctrl+Z to undo");
    }

    /// <summary>
    /// Any kind not listed, such as plain text, is named "text".
    /// </summary>
    private static string MarkupName(Markup m) => m.Kind switch
    {
        MarkupKind.Line => m.IsPolyline ? "polyline" : "line",
        MarkupKind.Arrow => "arrow",
        MarkupKind.Rectangle => "rectangle",
        MarkupKind.Stamp => "stamp",
        MarkupKind.Distance => "distance",
        MarkupKind.Area => "area",
        MarkupKind.Ellipse => "ellipse",
        MarkupKind.Polygon => "polygon",
        MarkupKind.Callout => "callout",
        MarkupKind.Cloud => "revision cloud",
        MarkupKind.Link => "link",
        MarkupKind.Count => "count marker",
        MarkupKind.Ink => "free writing",
        MarkupKind.Highlight => "highlight",
        MarkupKind.Crop => "crop frame",
        MarkupKind.Redact => "redaction",
        MarkupKind.Field => m.Field is { } f ? $"{FieldTypeName(f.Type)} field" : "form field",
        _ => "text",
    };

    private void SetTool(Tool tool)
    {
        // A pending text edit and an unfinished area are closed before the tool changes, whichever
        // tool is picked.
        EndTextEdit(commit: true);
        CancelArea();
        if (tool != _tool)
        {
            _stickyTool = false;     // switching tools is how you stop repeating one
        }
        _tool = tool;
        ShowSnapMarker(null, null);
        // A selection stays only under the Select tool; every drawing tool starts with nothing
        // selected.
        if (tool != Tool.Select)
        {
            SelectMarkup(null);
        }
        UpdateToolUi();
    }

    private void UpdateToolUi()
    {
        SelectToolButton.Classes.Set("active", _tool == Tool.Select);
        LineToolButton.Classes.Set("active", _tool == Tool.Line);
        ArrowToolButton.Classes.Set("active", _tool == Tool.Arrow);
        RectToolButton.Classes.Set("active", _tool == Tool.Rectangle);
        EllipseToolButton.Classes.Set("active", _tool == Tool.Ellipse);
        PolygonToolButton.Classes.Set("active", _tool == Tool.Polygon);
        TextToolButton.Classes.Set("active", _tool == Tool.Text);
        CalloutToolButton.Classes.Set("active", _tool == Tool.Callout);
        CloudToolButton.Classes.Set("active", _tool == Tool.Cloud);
        LinkToolButton.Classes.Set("active", _tool == Tool.Link);
        CountToolButton.Classes.Set("active", _tool == Tool.Count);
        InkToolButton.Classes.Set("active", _tool == Tool.Ink);
        HighlightToolButton.Classes.Set("active", _tool == Tool.Highlight);
        RedactToolButton.Classes.Set("active", _tool == Tool.Redact);
        CropToolButton.Classes.Set("active", _tool == Tool.Crop);
        SnapButton.Classes.Set("active", _settings.SnapEnabled);
        RightAnglesButton.Classes.Set("active", _settings.RightAngles);
        StampToolButton.Classes.Set("active", _tool == Tool.Stamp);
        DistanceToolButton.Classes.Set("active", _tool == Tool.Distance);
        AreaToolButton.Classes.Set("active", _tool == Tool.Area);
        CalibrateToolButton.Classes.Set("active", _tool == Tool.Calibrate);
        var selected = SelectedMarkup;
        // With nothing selected, the highlight tool shows its own colour and every other tool
        // shows the markup colour.
        ColourSwatch.Background = new SolidColorBrush(selected?.Color ?? (_tool == Tool.Highlight ? HighlightColour : MarkupColour));
        FillPreview.Color = selected?.Color ?? MarkupColour;
        FillPreview.Style = selected is { } fm && Hatch.CanFill(fm.Kind) ? fm.Fill : _settings.FillStyle;
        // Text shows font size and other tools show line width, formatted with "0.#" so 12 reads
        // "12 pt" and 0.5 reads "0.5 pt".
        WeightText.Text = selected?.Kind == MarkupKind.Text || (selected is null && _tool == Tool.Text)
            ? $"{selected?.FontSize ?? _settings.FontSize:0.#} pt"
            : $"{selected?.Width ?? _settings.LineWidth:0.#} pt";
        _textCursor = false;
        // Select gets a hand, Text an I-beam, and every drawing tool a crosshair.
        Scroller.Cursor = new Cursor(_tool switch
        {
            Tool.Select => StandardCursorType.Hand,
            Tool.Text => StandardCursorType.Ibeam,
            _ => StandardCursorType.Cross,
        });
    }
}
