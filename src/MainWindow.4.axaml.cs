using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfTool.Controls;
using PdfTool.Pdf;
using PdfTool.Pdf.Editing;
using MapPoint = Avalonia.Point;
using MapRect = Avalonia.Rect;

namespace PdfTool;

public partial class MainWindow : Window, INotifyPropertyChanged
{
    public sealed record MarkupRow(string Page, string Type, string Author, string Summary, string Status, Action? Jump);

    /// <summary>
    /// Zero when neither a PDF nor a card is open.
    /// </summary>
    public int PageCount => Pdf?.PageCount ?? CardFile?.PageCount ?? 0;
    /// <summary>
    /// Visible when no path is set, or when the path carries the hub PDF prefix, compared
    /// ordinally.
    /// </summary>
    public bool PagesTabVisible => string.IsNullOrEmpty(Path) || Path.StartsWith(HubFile.PdfPrefix, StringComparison.Ordinal);
    public double ZoomPercent => ZoomTarget * 100.0;
    public string HistoryScopeTooltip =>
        CardFile is not null ? "Undo/redo (this card)" : Path is null ? "Undo/redo" : "Undo/redo (this file)";
    private void SaveToolbarCollapsed(bool value)
    {
        SaveToolbarCollapsedPref = value;
        CollapsePref.Save(value);
        // Raised after the value is persisted so bindings read the saved state.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(SaveToolbarCollapsedPref)));
    }
    private void HistoryOpenCollapsed(bool value)
    {
        HistoryOpenCollapsedPref = value;
        CollapsePref.HistorySave(value);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HistoryOpenCollapsedPref)));
    }

    /// <summary>True while a card's history supersedes the on-disk history — read-only (a PDF card's own history, or an image's).</summary>
    public bool ReadOnlyMode => CardFile is not null;
    /// <summary>
    /// The card's own history takes precedence, then the document's undo stack, then lock undo, so
    /// the label always names the step the undo button will actually take.
    /// </summary>
    public string UndoLabel => CardFile?.Undo is { Count: > 0 } cu ? "Undo " + cu.Peek().Label
        : Undo.CanUndo ? "Undo " + Undo.UndoLabel
        : Lock.CanUndo ? "Undo " + Lock.UndoLabel : "Nothing to undo";
    public string RedoLabel => CardFile?.Redo is { Count: > 0 } cr ? "Redo " + cr.Peek().Label
        : Undo.CanRedo ? "Redo " + Undo.RedoLabel
        : Lock.CanRedo ? "Redo " + Lock.RedoLabel : "Nothing to redo";
    /// <summary>The library ⋯ menu's header — the card's title when one is shown, else the file name.</summary>
    public string MenuTitle => Library.CardTitle ?? System.IO.Path.GetFileName(DisplayPath);

    private void SetTabStrip(Border border, bool value)
    {
        // Returns early when the strip is already in the requested state, so repeated calls never
        // restart a running slide.
        if (border.IsVisible == value) return;
        bool reduce = System.Environment.GetEnvironmentVariable("PDFTOOL_E2E_MOTION") == "1";
        const double slideX = 8, tabHeight = 36;
        if (value)
        {
            // The start values are set before IsVisible so the first visible frame is already
            // collapsed and transparent, with no flash of the full-height tab strip.
            border.Opacity = 0;
            border.RenderTransform = new TranslateTransform(slideX, 0);
            border.Height = 0;
            border.IsVisible = true;
            // With reduced motion the strip jumps straight to its end state: fully opaque, no
            // offset, 36 high.
            if (reduce) { border.Opacity = 1; border.RenderTransform = new TranslateTransform(0, 0); border.Height = tabHeight; return; }
            new AutomationAnimation(
                new AutomationAnimation.Px((TranslateTransform)border.RenderTransform!, TranslateTransform.XProperty, slideX, 0, 240, AutomationAnimation.Ease.OutCubic),
                new AutomationAnimation.Px(border, Layoutable.HeightProperty, 0, tabHeight, 240, AutomationAnimation.Ease.OutCubic),
                new AutomationAnimation.Num(border, Visual.OpacityProperty, 0, 1, 240, AutomationAnimation.Ease.OutCubic)
            ).Run();
        }
        else
        {
            // The height is reset to the full 36 so the hidden strip keeps the same size as its
            // declared layout.
            if (reduce) { border.IsVisible = false; border.Height = tabHeight; return; }
            new AutomationAnimation(
                new AutomationAnimation.Px((TranslateTransform)border.RenderTransform!, TranslateTransform.XProperty, 0, slideX, 200, AutomationAnimation.Ease.InCubic),
                new AutomationAnimation.Px(border, Layoutable.HeightProperty, tabHeight, 0, 200, AutomationAnimation.Ease.InCubic),
                new AutomationAnimation.Num(border, Visual.OpacityProperty, 1, 0, 200, AutomationAnimation.Ease.InCubic)
            ).Run(() => border.IsVisible = false, guard: this);
        }
    }

    private void SetMarkupList(Button button, bool selected)
    {
        button.Classes.Set("active", selected);
        button.Content = selected ? T("toolbar.hideMarkups") : T("toolbar.markups");
    }

    private void UpdateViewerKind()
    {
        bool reader = Viewer.Kind == ViewerKind.Reader;
        ViewerHost.Classes.Set("reader", reader);
        ReaderBadge.IsVisible = reader;
    }

    private void UpdateEmptyState() => EmptyState.IsVisible = Pdf is null && CardFile is null;

    private void UpdateFormToolsPanel()
    {
        // Form tools need both a loaded PDF and existing form fields; cards never show them.
        bool form = Pdf is not null && HasFormFields;
        FormToolsSeparator.IsVisible = form;
        TextFieldButton.IsVisible = form;
        CheckboxFieldButton.IsVisible = form;
        RadioFieldButton.IsVisible = form;
        DropdownFieldButton.IsVisible = form;
        DateFieldButton.IsVisible = form;
        SignatureFieldButton.IsVisible = form;
    }

    private void UpdateRotatingDropZone()
    {
        // The drop zone appears only in mode layout, outside edit mode, and only while a document
        // has been dropped. Hiding it also clears the rotate panes.
        bool on = ModeLayoutActive && !EditMode && _droppedDoc is not null;
        _rotatingDropZone.IsVisible = on;
        if (on) UpdateRotatePanes();
        else ClearRotatePanes();
    }

    private void UpdateEditTools()
    {
        // Edit tools appear only in edit mode on a PDF with the interactive viewer, never in the
        // reader view.
        bool active = EditMode && Pdf is not null && Viewer.Kind == ViewerKind.Interactive;
        ArrowToolButton.IsVisible = active;
        RectToolButton.IsVisible = active;
        EllipseToolButton.IsVisible = active;
        PolygonToolButton.IsVisible = active;
        CalloutToolButton.IsVisible = active;
        CloudToolButton.IsVisible = active;
        TextToolButton.IsVisible = active;
        HighlightToolButton.IsVisible = active;
        InkToolButton.IsVisible = active;
        LinkToolButton.IsVisible = active;
        StampToolButton.IsVisible = active;
        RedactToolButton.IsVisible = active;
    }

    private void Lock_StateChanged()
    {
        UpdateLockDisplay();
        // Lock undo/redo folds into the same combined availability the panel buttons and ⋯ menu use.
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanUndo)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CanRedo)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UndoLabel)));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RedoLabel)));
    }

    private void UpdateLockDisplay()
    {
        AuthorizationState state = Lock.State;
        // Dimmed to half opacity while unlocked; full opacity in the Locked and Timed states.
        LockButton.Opacity = state == AuthorizationState.Unlocked ? 0.5 : 1;
        ToolTip.SetTip(LockButton, state switch
        {
            AuthorizationState.Unlocked => T("toolbar.lock.unlocked.tip"),
            AuthorizationState.Locked => T("toolbar.lock.locked.tip"),
            _ => T("toolbar.lock.timedPrefix") + LockAuthorization.Window.TotalMinutes.ToString("0.#", Loc.Culture) + T("toolbar.lock.timedSuffix"),
        });
        if (CardFile is not null) return;   // authorisation is app-wide; a card is a Locked slot
        // Nothing changes when the window already shows this state, which avoids reopening or
        // re-animating it.
        if (state == LockWindow?.State) return;
        bool reduce = StampAnimator.ReduceMotion;
        if (state == AuthorizationState.Timed)
        {
            LockWindow = new AuthorizationWindow(Lock);
            // Cleared on close so the next Timed state builds a fresh window.
            LockWindow.Closed += (_, _) => LockWindow = null;
            if (reduce) { LockWindow.Opacity = 1; LockWindow.RenderTransform = new SkewTransform(); LockWindow.Show(); return; }
            LockWindow.Opacity = 0;
            // The window starts skewed 6 degrees about the pivot and straightens to 0 while fading
            // in.
            LockWindow.RenderTransform = new SkewTransform(0, 6, StampAnimator.WindowPivot.X, StampAnimator.WindowPivot.Y);
            LockWindow.Show();
            new AutomationAnimation(
                new AutomationAnimation.Num(LockWindow, Visual.OpacityProperty, 0, 1, 160, AutomationAnimation.Ease.OutCubic),
                new AutomationAnimation.Num((SkewTransform)LockWindow.RenderTransform, SkewTransform.SkewYProperty, 6, 0, 180, AutomationAnimation.Ease.OutCubic)
            ).Run();
        }
        else if (LockWindow?.IsVisible == true)
        {
            if (reduce) { LockWindow.Close(); return; }
            new AutomationAnimation(
                new AutomationAnimation.Num(LockWindow, Visual.OpacityProperty, 1, 0, 120, AutomationAnimation.Ease.InCubic),
                new AutomationAnimation.Num((SkewTransform)LockWindow.RenderTransform!, SkewTransform.SkewYProperty, 0, -6, 140, AutomationAnimation.Ease.InCubic)
            ).Run(() => LockWindow.Close(), guard: LockWindow);
        }
        else if (LockWindow?.State == AuthorizationState.Timed)
        {
            // The window showed Timed over a Locked/Unlocked app (a card was active, or a previous
            // document) — close it now rather than leaving a stale timer badge up.
            LockWindow.Close();
        }
    }

    private async void OnAssetClicked(object? sender, RoutedEventArgs e)
    {
        if (sender is not Button b || b.Tag is not string kind || Stamps.SelectedReference is null) return;
        // Follows the selected reference through to its final object before reading keys from it.
        var (_, _, obj) = Values.ResolveUltimate(Stamps.SelectedReference, System.Threading.CancellationToken.None);
        if (obj is not PdfDictionary dict) return;
        if (kind == "ap")
        {
            // Opens only the normal appearance entry "N" under the AP dictionary; other appearance
            // states are not offered.
            if (dict.Get("AP") is PdfDictionary ap && ap.Get("N") is { } n) await Dock.OpenObjectAsync(Pdf!, n);
        }
        else if (dict.Get("EFO") is { } efo)
        {
            await Dock.OpenObjectAsync(Pdf!, efo);
        }
    }

    private void RefreshFontMenu()
    {
        // Cleared first so the menu rebuilds its items even when the same document is still shown.
        FontMenu.ItemsSource = null;
        var items = Viewer.Document?.Fonts;
        FontMenu.ItemsSource = items is null
            ? Array.Empty<object>()
            : items.Select(f => new MenuItem { Header = f.Label, Tag = f, Command = new FontTapCommand(this) }).ToList();
        // The font panel appears only when the document reports at least one font; both null and
        // empty hide it.
        FontPanel.IsVisible = items is { Count: > 0 };
    }

    private void OnFontMenuItemTapped(MenuItem mi)
    {
        if (mi.Tag is FontInfo f)
            Dock.Toast(T("font.toast." + (InsertPanel.LoadFont(f.Label, Pdf!.CryptKey) ? "bundled" : "bundledFailed")));
    }

    private void OnCleanupSelected(object? sender, RoutedEventArgs e)
    {
        if (Pdf is null) return;
        if (LockMessage(T("act.optimiseUnlock")) is { } msg) { Dock.Toast(msg); return; }
        // Cleanup starts under the interaction gate, so it cannot interleave with other work that
        // takes the same lock.
        lock (_interactionGate) CleanupPanel.StartClean();
    }

    private void OnConvertWordSelected(object? sender, RoutedEventArgs e) =>
        Dock.Toast(T("toolbar.word.unavailable"));

    internal void ReopenDoc() => _ = OpenPathAsync(Path);

    private void OnBookmarkTreeKeyDown(object? sender, KeyEventArgs e)
    {
        // Only unmodified keys are handled, so shortcuts with modifiers still reach other
        // handlers.
        if (e.KeyModifiers != KeyModifiers.None || BookmarkTree.SelectedItem is not PdfBookmark bookmark) return;
        e.Handled = true;
        // Internal destinations scroll this viewer to the target page, while every other location
        // type is handed to the dock.
        _ = bookmark.Location switch
        {
            InternalLocation loc => GoToPageAsync(loc.PageIndex),
            _ => Dock.OpenBookmarkAsync(bookmark.Location),
        };
    }

    private readonly ObservableCollection<MarkupRow> _markupRows = new();
    private SaveAnimator? _saveAnimator;

    private IEnumerable<MarkupRow> GetPdfMarkups() =>
        Viewer.Overlays.SelectMany(o => o.GetMarkups().Select(m => m with { Page = (o.Page + 1).ToString() }));

    private IReadOnlyList<MarkupRow> FilteredMarkups()
    {
        var all = CardFile is not null ? CardMarkups() : GetPdfMarkups();
        int type = MarkupFilter.SelectedIndex;
        // The status filter applies only when the second type entry is chosen. With any other
        // type, the status choice is ignored and treated as "All".
        string status = type == 1 && MarkupStatusFilter.SelectedItem as string is { } s ? s : "All";
        string query = (MarkupSearch.Text ?? "").Trim();
        IEnumerable<MarkupRow> rows = all;
        if (query.Length > 0)
        {
            // Each word must appear in at least one of type, author or summary. For example, "ink
            // bob" keeps a row with Type "Ink" and Author "Bob", but drops an Ink row by someone
            // else.
            string[] words = query.Split(' ', StringSplitOptions.RemoveEmptyEntries);
            rows = rows.Where(row => words.All(word =>
                row.Type.Contains(word, StringComparison.OrdinalIgnoreCase)
                || row.Author.Contains(word, StringComparison.OrdinalIgnoreCase)
                || row.Summary.Contains(word, StringComparison.OrdinalIgnoreCase)));
        }
        if (type == 1 && status != "All")
            rows = rows.Where(row => string.Equals(row.Status, status, StringComparison.OrdinalIgnoreCase));
        // Materialised here so the deferred Where clauses run once, not again each time the list
        // is enumerated.
        return rows.ToArray();
    }
}
