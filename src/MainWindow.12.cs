/*
 * Handles link dialogs, window-wide keyboard shortcuts and reloading of the active tab's document.
 * The two link methods convert between the 1-based page numbers shown in the dialog and the page
 * sources stored in markups, using `_layout`. They then pass the result to ReplaceMarkup or
 * AddMarkup and report it in a toast. The key handler tries its shortcuts in a fixed order, so
 * earlier branches win. Reloading runs on a worker thread and swaps in the new session only if the
 * same tab is still active.
 */
global using System;
global using System.Collections.Generic;
global using System.Linq;
global using System.Threading.Tasks;
global using Avalonia.Controls;
global using Avalonia.Input;
global using Avalonia.Media;
global using Avalonia.Threading;
using Avalonia;
using Avalonia.Data;
using Avalonia.VisualTree;
using PdfTool.Pdf;

namespace PdfTool;

/// <summary>The editor window.</summary>
public partial class MainWindow : Window
{
    /// <summary>Asks where an existing link should go and applies the answer.</summary>
    async Task EditLinkAsync(int source, Markup link)
    {
        // Holds the 1-based position of the link's target page in `_layout`. It stays null for a
        // URL link or for a target that is no longer in the layout.
        int? current = null;
        if (link.LinkPage is { } target)
        {
            int index = _layout.FindIndex(e => e.Source == target);
            if (index >= 0) current = index + 1;
        }
        // The link's text is offered as the starting URL only for URL links, and the last argument
        // says whether the link is currently boxed. A null answer means the dialog was cancelled.
        if (await Dialogs.AskLinkAsync(this, _layout.Count, current, link.LinkPage is null ? link.Text : null, link.Width > 0)
            is not { } answer) return;
        (int? page, string? url, bool boxed) = answer;
        // Choosing a page sets Text to "", and choosing a URL clears LinkPage. Boxed keeps an
        // existing width or uses 1, and unboxed sets the width to 0.
        Markup updated = link with
        {
            LinkPage = page is { } p ? _layout[p - 1].Source : null,
            Text = url ?? "",
            Width = boxed ? Math.Max(link.Width, 1) : 0,
        };
        // If the answer changes nothing, no replacement is recorded and no toast appears.
        if (updated == link) return;
        ReplaceMarkup(source, updated, "edit link");
        ShowToast("Link now goes " + (page is { } n ? $"to page {n}" : "to " + url), false);
    }

    /// <summary>Asks where a newly drawn link box should go and adds it to the page.</summary>
    async Task AddLinkAsync(int source, Markup box)
    {
        int index = _layout.FindIndex(e => e.Source == source);
        // Suggests the page after the box's page, capped at the last page. For example, a box on
        // entry index 2 suggests page 4, or page 3 if there are only three pages. If the source is
        // not found, the index is -1 and the suggestion is page 1.
        if (await Dialogs.AskLinkAsync(this, _layout.Count, Math.Min(index + 2, _layout.Count), null, false)
            is not { } answer) return;
        (int? page, string? url, bool boxed) = answer;
        Markup link = box with
        {
            LinkPage = page is { } p ? _layout[p - 1].Source : null,
            Text = url ?? "",
            Width = boxed ? 1 : 0,
        };
        AddMarkup(source, link);
        ShowToast($"Added a link: {(page is { } n ? $"to page {n}" : url)} · {Keys("Ctrl")}+click to follow it", false);
    }

    /// <summary>
    /// The Redo branch comes before Undo, so Ctrl+Shift+Z redoes. Shifted plus and minus rotate
    /// before the unshifted zoom branches are reached. Undo and paste skip text boxes, and once a
    /// text box is the source, all later shortcuts are left to it.
    /// </summary>
    async void OnWindowKeyDown(object? sender, KeyEventArgs e)
    {
        bool command = IsCommand(e.KeyModifiers);
        bool handled = true;
        bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
        if (HandleTabKey(e)) { }
        else if (command && e.Key == Key.O) await OpenWithDialogAsync();
        else if (command && e.Key == Key.S) await (shift ? SaveAsAsync() : SaveAsync());
        else if (command && (e.Key == Key.Y || shift && e.Key == Key.Z)) Redo();
        else if (command && e.Key == Key.Z && e.Source is not TextBox) Undo();
        else if (command && e.Key == Key.V && e.Source is not TextBox) await PasteImageAsync();
        else if (command && e.Key == Key.P) await PrintAsync();
        else if (command && shift && e.Key is Key.Add or Key.OemPlus) Rotate(1);
        else if (command && shift && e.Key is Key.Subtract or Key.OemMinus) Rotate(-1);
        else if (command && e.Key is Key.Add or Key.OemPlus) StepZoom(1);
        else if (command && e.Key is Key.Subtract or Key.OemMinus) StepZoom(-1);
        else if (command && e.Key is Key.D0 or Key.NumPad0) SetFit(FitMode.Page);
        else if (command && e.Key is Key.D1 or Key.NumPad1) SetZoom(1, null, false);
        else if (command && e.Key is Key.D2 or Key.NumPad2) SetFit(FitMode.Width);
        else if (e.Key == Key.F11 || command && e.Key == Key.L
            || e.Key == Key.F && e.KeyModifiers.HasFlag(KeyModifiers.Meta) && e.KeyModifiers.HasFlag(KeyModifiers.Control))
            SetReader(!_reader);
        else if (e.Key == Key.F4) ToggleSidebar();
        else if (e.Key == Key.F6) ToggleMarkupList();
        else if (command && e.Key == Key.G) StepFind(shift ? -1 : 1);
        else if (e.Key == Key.Escape && _reader) SetReader(false);
        else if (e.Source is TextBox) handled = false;
        else if (command && e.Key == Key.C) await CopyTextAsync();
        else if (command && e.Key == Key.A
            && !(e.Source is Visual visual && visual.FindAncestorOfType<ListBox>(true) == Thumbs))
            await SelectPageTextAsync(null);
        else if (e.Key == Key.Escape && _textSelection is not null) ClearTextSelection();
        else if (await HandleImageKeyAsync(e, command)) { }
        else if (!_viewing && HandleMarkupKey(e)) { }
        else if (e.Key == Key.Escape && FindBar.IsVisible) CloseFind();
        else if (e.Key == Key.PageDown || _reader && e.Key is Key.Space or Key.Right or Key.Down)
            GoToPage(_currentPage + 1);
        else if (e.Key == Key.PageUp || _reader && e.Key is Key.Back or Key.Left or Key.Up)
            GoToPage(_currentPage - 1);
        else if (e.Key == Key.Home && !command) GoToPage(0);
        else if (e.Key == Key.End && !command) GoToPage(_frames.Count - 1);
        else handled = false;
        // Only consumed keys are marked handled, so the rest keep routing normally.
        if (handled) e.Handled = true;
    }

    /// <summary>Reopens the current tab's document from <paramref name="path"/> (after it was written there).</summary>
    async Task ReloadFromAsync(string path)
    {
        var tab = _doc;
        string? password = tab.Password;
        // Loading runs off the UI thread and reuses the tab's password.
        var (session, bytes, markups) = await Task.Run(() => LoadDocumentAsync(path, password));
        // The user switched tabs during the load, so the fresh session is dropped and the tab is
        // left as it was.
        if (_doc != tab)
        {
            session.Dispose();
            return;
        }
        PdfSession? old = tab.Session;
        tab.Session = session;
        tab.Bytes = bytes;
        tab.Path = path;
        ResetLayout(session.PageCount, markups);
        // The pages are drawn again from the new session, as LoadSession has them drawn.
        QueueUpdate();
        _overwriteConfirmed = true;
        ReadScalesInBackground(tab);
        UpdateTabs();
        UpdateTitle();
        // The old session is disposed only after the tab and layout point at the new one.
        old?.Dispose();
    }

    /// <summary>Small wrapped text bound to a property of its data context.</summary>
    static TextBlock CreateWrappedTextBlock(string bindingPath) => new()
    {
        [!TextBlock.TextProperty] = new Binding(bindingPath),
        FontSize = 12,
        TextWrapping = TextWrapping.Wrap,
    };
}
