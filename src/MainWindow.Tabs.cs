using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Threading;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

// Document tabs: each open file keeps its own document, zoom and place.
public partial class MainWindow
{
    private DocumentTab? FindTab(string path) => _tabs.FirstOrDefault(t => t.Path is { } p && SamePath(p, path));

    /// <summary>
    /// Stores the outgoing tab's place and drops what is not per tab (gestures, selections), so
    /// nothing half-done follows into the next document.
    /// </summary>
    private void LeaveActiveTab()
    {
        _doc.Offset = Scroller.Offset;
        EndTextEdit(true);
        CancelArea();
        CancelDrag();
        ClearTextSelection();
        ShowSnapMarker(null, null);
        SelectMarkup(null);
        // A tab standing by holds no renders; its views draw again when it is shown.
        foreach (var slot in _slotCache.Values)
        {
            slot.View.Release();
        }
    }

    private void SwitchTo(DocumentTab tab)
    {
        if (tab == _doc)
        {
            return;
        }
        LeaveActiveTab();
        _doc = tab;
        EmptyState.IsVisible = false;
        // Rebuilt from the tab's own slots at its own zoom, without scrolling or fitting, so it
        // comes back where it was left.
        ApplyLayout(_layout, _layout.ElementAtOrDefault(_currentPage)?.Id, null, scroll: false);
        // Like LoadSession: the fit and the offset wait until the new pages have been measured. A
        // tab opened while another was opening never had its first fit, so a fitted tab is fitted here.
        Dispatcher.UIThread.Post(() =>
        {
            if (_doc != tab)
            {
                return;
            }
            ApplyFit();
            Scroller.Offset = tab.Offset;
            UpdateZoomText();
            UpdatePageUi();
            QueueUpdate();
        }, DispatcherPriority.Loaded);
        UpdateTabs();
    }

    /// <summary>
    /// Closes a tab without asking; callers confirm first. The active tab hands over to its
    /// neighbour, and the last one leaves an empty tab and the empty state behind.
    /// </summary>
    private void RemoveTab(DocumentTab tab)
    {
        int index = _tabs.IndexOf(tab);
        _tabs.Remove(tab);
        if (tab == _doc)
        {
            SwitchTo(_tabs.Count > 0 ? _tabs[Math.Min(index, _tabs.Count - 1)] : new DocumentTab());
            EmptyState.IsVisible = _tabs.Count == 0;
        }
        // Disposed after it is left, so nothing left on it reads a disposed session.
        tab.Session?.Dispose();
        UpdateTabs();
    }

    private void UpdateTabs()
    {
        TabsPanel.Children.Clear();
        foreach (var t in _tabs)
        {
            Button close = new() { Content = "✕", Classes = { "tabclose" } };
            close.Click += async (_, _) => await CloseTabAsync(t);
            Border item = new()
            {
                Classes = { "tab" },
                Child = new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    VerticalAlignment = VerticalAlignment.Center,
                    Children =
                    {
                        new TextBlock { Text = (t.IsDirty ? "● " : "") + t.Name, VerticalAlignment = VerticalAlignment.Center },
                        close,
                    },
                },
            };
            item.Classes.Set("active", t == _doc);
            ToolTip.SetTip(item, t.Path);
            item.PointerPressed += (_, _) => SwitchTo(t);
            TabsPanel.Children.Add(item);
        }
        TabStrip.IsVisible = !_reader && _tabs.Count > 0;
    }

    /// <summary>
    /// A tab is shown before it closes, so the unsaved-changes question is asked about it.
    /// </summary>
    private async Task CloseTabAsync(DocumentTab tab)
    {
        SwitchTo(tab);
        if (await ConfirmDiscardAsync())
        {
            RemoveTab(tab);
        }
    }

    /// <summary>Ctrl+Tab and Ctrl+Shift+Tab step through the tabs; Ctrl+W closes the current one.</summary>
    private bool HandleTabKey(KeyEventArgs e)
    {
        if (!IsCommand(e.KeyModifiers) || _tabs.Count == 0)
        {
            return false;
        }
        if (e.Key == Key.Tab)
        {
            int step = e.KeyModifiers.HasFlag(KeyModifiers.Shift) ? -1 : 1;
            SwitchTo(_tabs[(_tabs.IndexOf(_doc) + step + _tabs.Count) % _tabs.Count]);
            return true;
        }
        if (e.Key == Key.W)
        {
            _ = CloseTabAsync(_doc);
            return true;
        }
        return false;
    }

    private static async Task<(PdfSession Session, byte[] Bytes, ImmutableDictionary<int, ImmutableList<Markup>> Markups)> LoadDocumentAsync(string path, string? password)
        => OpenWithMarkups(await File.ReadAllBytesAsync(path), password);
}
