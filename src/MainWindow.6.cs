/*
 * Builds the settings flyout and manages the page layout: it rebuilds the page views and
 * thumbnails from a list of page entries, and routes rotate, delete and move through one commit
 * step that records undo snapshots. Several fields are shared across these methods: _layout,
 * _markups and _scales hold the current state, _undo and _redo hold snapshots of those three, and
 * _savedLayout, _savedMarkups and _savedScales record what was last written. Commit must push the
 * snapshot before ApplyLayout replaces _layout. Saving collects the current state, builds the PDF
 * on a background task, writes it, and updates the saved fields only when it replaced the
 * document's own file.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// The menu is rebuilt from scratch on each call, so each item's check state reflects the
    /// settings at that moment rather than tracking later changes by itself.
    /// </summary>
    private void BuildSettingsMenu(MenuFlyout menu)
    {
        // Wraps every click so the settings are saved right after the item's own action runs; no
        // item needs to save for itself.
        MenuItem Item(string header, bool isChecked, MenuItemToggleType type, Action onClick)
        {
            MenuItem item = new()
            {
                Header = header,
                ToggleType = type,
                IsChecked = isChecked,
            };
            item.Click += (_, _) =>
            {
                onClick();
                _settings.Save();
            };
            return item;
        }

        MenuItem compressOnSave = new() { Header = "Compress on save" };
        // Each radio item's lambda captures its own mode from the loop, so clicking it sets that
        // mode; only the item matching the current setting starts checked.
        foreach (var (mode, label) in new[]
                 {
                     (CompressOnSave.Ask, "Ask each time"),
                     (CompressOnSave.Always, "Always"),
                     (CompressOnSave.Never, "Never"),
                 })
        {
            compressOnSave.Items.Add(Item(label, _settings.CompressOnSave == mode, MenuItemToggleType.Radio,
                () => _settings.CompressOnSave = mode));
        }

        MenuItem compressionLevel = new() { Header = "Compression level" };
        // One radio item per enum value, labelled with the value's name, so adding a level to the
        // enum adds a menu entry with no other change.
        foreach (CompressionLevel level in Enum.GetValues<CompressionLevel>())
        {
            compressionLevel.Items.Add(Item(level.ToString(), _settings.CompressionLevel == level, MenuItemToggleType.Radio,
                () => _settings.CompressionLevel = level));
        }

        // Clearing first lets this method run again on the same flyout without duplicating items.
        menu.Items.Clear();
        // Checkbox actions flip the stored setting instead of reading item.IsChecked, so the
        // setting stays the single source of truth.
        menu.Items.Add(Item("Confirm before deleting pages", _settings.ConfirmDelete, MenuItemToggleType.CheckBox, () =>
        {
            _settings.ConfirmDelete = !_settings.ConfirmDelete;
        }));
        menu.Items.Add(Item("Return to Select after each markup", _settings.ReturnToSelect, MenuItemToggleType.CheckBox, () =>
        {
            _settings.ReturnToSelect = !_settings.ReturnToSelect;
            ShowToast(_settings.ReturnToSelect
                ? "Tools now place one markup, then go back to Select · double-click a tool to keep it on"
                : "Tools now stay on until you press Esc or V", false);
        }));
        // The tabs option appears only on Windows, and its toast says it takes effect from the
        // next start.
        if (OperatingSystem.IsWindows())
        {
            menu.Items.Add(Item("Open images in tabs (one window)", _settings.OpenInTabs, MenuItemToggleType.CheckBox, () =>
            {
                _settings.OpenInTabs = !_settings.OpenInTabs;
                ShowToast(_settings.OpenInTabs
                    ? "images opened from Explorer will open as tabs in this window (from the next time Image Tool starts)"
                    : "Each image opened from Explorer will open in its own window (from the next time Image Tool starts)", false);
            }));
        }
        menu.Items.Add(Item("Ask for a name after measuring an area", _settings.NameAreas, MenuItemToggleType.CheckBox, () =>
        {
            _settings.NameAreas = !_settings.NameAreas;
            ShowToast(_settings.NameAreas
                ? "Areas will ask for a name (e.g. Living) when finished · Enter or Esc skips"
                : "Areas won't ask for a name · double-click one to name it", false);
        }));
        // ToggleFormTools is passed straight in; the Item wrapper still saves the settings after
        // it runs.
        menu.Items.Add(Item("Form tools (design fields)", _settings.FormTools, MenuItemToggleType.CheckBox, ToggleFormTools));
        menu.Items.Add(new Separator());
        menu.Items.Add(compressOnSave);
        menu.Items.Add(compressionLevel);
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Check for updates weekly", _settings.CheckForUpdates, MenuItemToggleType.CheckBox, () =>
        {
            _settings.CheckForUpdates = !_settings.CheckForUpdates;
            ShowToast(_settings.CheckForUpdates
                ? "Image Tool will look for a newer version once a week"
                : "Image Tool won't look for updates · ⋯ › Check for updates now still works", false);
        }));
        // A plain command, not a toggle, so it is never shown checked; its header shows the
        // running Edition.Version.
        menu.Items.Add(Item($"Check for updates now (you have {Edition.Version})", false, MenuItemToggleType.None, () =>
        {
            CheckForUpdatesAsync(true);
        }));
    }

    /// <summary>
    /// Prepares a freshly loaded document: the given markups also become the saved baseline, and
    /// the cache, undo and redo are emptied. The layout is one unmoved entry per source page, so 3
    /// pages give entries numbered 0, 1 and 2. ApplyLayout is called with scroll false, which skips
    /// the deferred fit and scroll.
    /// </summary>
    private void ResetLayout(int pageCount, ImmutableDictionary<int, ImmutableList<Markup>> markups)
    {
        _markups = _savedMarkups = markups;
        ResetScales();
        SelectMarkup(null);
        _slotCache.Clear();
        _undo.Clear();
        _redo.Clear();
        _overwriteConfirmed = false;
        _layout = Enumerable.Range(0, pageCount).Select(i => new PageEntry(i, i, 0)).ToList();
        _savedLayout = _layout;
        ApplyLayout(_layout, 0, null, false);
    }

    /// <summary>
    /// Slots are cached by (Id, Rotation). Moving a page reuses its view, rotating it creates a new
    /// one, and rotating back, for example after an undo, finds the earlier slot again.
    /// </summary>
    private Slot GetSlot(PageEntry entry)
    {
        if (_slotCache.TryGetValue((entry.Id, entry.Rotation), out Slot? cached))
        {
            return cached;
        }

        PdfSession session = _session;
        // The thumbnail is sized from the rotated page size, so its orientation matches the
        // rotated view.
        ThumbItem thumb = new(entry.Source, entry.Rotation,
            PageView.RotatedSize(session.PageSizes[entry.Source], entry.Rotation));
        PageView view = new(session, entry.Source, entry.Rotation)
        {
            Zoom = _zoom,
            Placeholder = () => thumb.Image,
            Markups = MarkupsFor(entry.Source),
        };
        // Any thumbnail property change repaints the page view, so the placeholder drawn from
        // thumb.Image refreshes as the thumbnail updates.
        thumb.PropertyChanged += (_, _) => view.InvalidateVisual();
        Border frame = new()
        {
            Child = view,
            HorizontalAlignment = HorizontalAlignment.Center,
            BoxShadow = BoxShadows.Parse("0 1 4 0 #40000000"),
        };
        Slot slot = new(view, frame, thumb);
        _slotCache[(entry.Id, entry.Rotation)] = slot;
        return slot;
    }

    /// <summary>
    /// Makes a layout live. It gets or builds a slot per entry, updates zoom on slots in use and
    /// calls Release on cached slots that are not. Released slots stay in _slotCache, so undo can
    /// bring them back.
    /// </summary>
    private void ApplyLayout(List<PageEntry> layout, int? focusId, IReadOnlyCollection<int>? selectIds = null, bool scroll = true)
    {
        List<Slot> slots = layout.Select(GetSlot).ToList();
        HashSet<Slot> live = slots.ToHashSet();
        foreach (Slot slot in _slotCache.Values)
        {
            if (live.Contains(slot))
            {
                slot.View.Zoom = _zoom;
            }
            else
            {
                slot.View.Release();
            }
        }

        _layout = layout;
        _pages.Clear();
        _pages.AddRange(slots.Select(s => s.View));
        _frames.Clear();
        _frames.AddRange(slots.Select(s => s.Frame));
        Pages.Children.Clear();
        Pages.Children.AddRange(_frames);
        // Labels are 1-based positions in the current layout, not source page numbers, so they
        // renumber after a move or delete.
        for (int i = 0; i < slots.Count; i++)
        {
            slots[i].Thumb.Label = (i + 1).ToString();
        }
        _thumbs = slots.Select(s => s.Thumb).ToList();

        // A focusId found in the layout wins; otherwise _currentPage is kept. Either way the
        // result is clamped into range. With 3 entries, no focusId and _currentPage 5, the current
        // page becomes 2; an empty layout gives 0.
        int index = focusId is int id ? layout.FindIndex(e => e.Id == id) : -1;
        _currentPage = Math.Clamp(index >= 0 ? index : _currentPage, 0, Math.Max(0, layout.Count - 1));

        // The flag is held true only while the thumbnail source and selection are replaced
        // programmatically below.
        _syncingThumbs = true;
        Thumbs.ItemsSource = _thumbs;
        Thumbs.Selection.Clear();
        // Selection is matched by entry Id, not by index, so pages stay selected after a rotate or
        // move changes their positions. With no ids, only the current page is selected.
        if (selectIds != null && selectIds.Count > 0)
        {
            for (int i = 0; i < layout.Count; i++)
            {
                if (selectIds.Contains(layout[i].Id))
                {
                    Thumbs.Selection.Select(i);
                }
            }
        }
        else if (layout.Count > 0)
        {
            Thumbs.SelectedIndex = _currentPage;
        }
        _syncingThumbs = false;

        // Requests a thumbnail for every entry, going from the last one to the first.
        for (int i = _thumbs.Count - 1; i >= 0; i--)
        {
            RequestThumb(_thumbs[i], 0);
        }

        UpdateTitle();
        UpdateEditUi();
        UpdatePageUi();
        RefreshMarkups();
        RefreshBookmarks();
        if (!scroll)
        {
            return;
        }

        PinPage(_currentPage);
        // Posted at Loaded priority so the fit and the scroll run after the new frames have been
        // laid out.
        Dispatcher.UIThread.Post(() =>
        {
            if (_fit != FitMode.None)
            {
                ApplyFit();
            }
            GoToPage(_currentPage);
            Thumbs.ScrollIntoView(_currentPage);
        }, DispatcherPriority.Loaded);
    }

    private void UpdateTitle()
    {
        // Without a path the title is just the app name; a dirty document gets a leading bullet.
        Title = _path == null ? "Image Tool" : (IsDirty ? "● " : "") + FileName + " — Image Tool";
        UpdateTabs();
    }

    private void UpdateEditUi()
    {
        bool hasPages = _layout.Count > 0;
        SaveButton.IsEnabled = CompressButton.IsEnabled = LockButton.IsEnabled = PrintButton.IsEnabled = hasPages;
        UndoButton.IsEnabled = _undo.Count > 0;
        RedoButton.IsEnabled = _redo.Count > 0;
        RotateLeftButton.IsEnabled = RotateRightButton.IsEnabled =
            DeleteButton.IsEnabled = ExtractButton.IsEnabled = InsertButton.IsEnabled = hasPages;
        // Tooltips name the action on top of each stack, so Undo reads like "Undo rotate page 3".
        Tip(UndoButton, _undo.Count > 0 ? "Undo " + _undo.Peek().Label : "Undo", "Ctrl+Z", null);
        Tip(RedoButton, _redo.Count > 0 ? "Redo " + _redo.Peek().Label : "Redo", "Ctrl+Y", "Also " + Keys("Ctrl+Shift+Z"));
        ScaleButton.IsEnabled = DistanceToolButton.IsEnabled =
            AreaToolButton.IsEnabled = CalibrateToolButton.IsEnabled = hasPages;
    }

    /// <summary>
    /// Returns the selected thumbnail indexes, dropping out-of-range values and duplicates, sorted
    /// ascending. With no selection it returns the current page, or an empty list when there are no
    /// pages.
    /// </summary>
    private List<int> TargetIndices()
    {
        List<int> selected = Thumbs.Selection.SelectedIndexes
            .Where(i => i >= 0 && i < _layout.Count)
            .Distinct()
            .Order()
            .ToList();
        if (selected.Count > 0)
        {
            return selected;
        }
        return _layout.Count > 0 ? [_currentPage] : [];
    }

    /// <summary>
    /// For example [4] gives "page 5" and [0, 2] gives "2 pages".
    /// </summary>
    private static string Describe(IReadOnlyList<int> indices) =>
        indices.Count == 1 ? $"page {indices[0] + 1}" : $"{indices.Count} pages";

    /// <summary>
    /// Pushes the state from before the edit, then clears redo, because a new edit starts a new
    /// branch of history. The push must happen before ApplyLayout, which overwrites _layout.
    /// </summary>
    private void Commit(List<PageEntry> layout, string label, string message, int? focusId, IReadOnlyCollection<int>? selectIds)
    {
        _undo.Push(new UndoState(_layout, _markups, _scales, label));
        _redo.Clear();
        ApplyLayout(layout, focusId, selectIds, true);
        ShowToast(message, false);
    }

    /// <summary>
    /// Positive turns rotate right. Adding 4 before the modulo keeps the result within 0 to 3, so
    /// rotation 0 turned left gives (0 - 1 + 4) % 4 = 3. Focus stays on the current page's Id, and
    /// the rotated pages stay selected.
    /// </summary>
    private void Rotate(int quarterTurns)
    {
        List<int> indices = TargetIndices();
        if (indices.Count == 0)
        {
            return;
        }

        HashSet<int> ids = indices.Select(i => _layout[i].Id).ToHashSet();
        List<PageEntry> layout = _layout
            .Select(e => ids.Contains(e.Id) ? e with { Rotation = (e.Rotation + quarterTurns + 4) % 4 } : e)
            .ToList();
        string direction = quarterTurns > 0 ? "right" : "left";
        Commit(layout, "rotate " + Describe(indices), "Rotated " + Describe(indices) + " " + direction,
            _layout[_currentPage].Id, ids);
    }

    private async Task DeletePagesAsync()
    {
        List<int> indices = TargetIndices();
        if (indices.Count == 0)
        {
            return;
        }
        // Deleting every page is refused before any dialog, so an empty layout can never be
        // committed from here.
        if (indices.Count == _layout.Count)
        {
            ShowToast("Can't delete every page: a PDF needs at least one.", true);
            return;
        }

        if (_settings.ConfirmDelete)
        {
            // Only an explicit "Delete" goes on. The "don't ask" choice is saved at once, even
            // though the delete is still to come.
            var (choice, dontAskAgain) = await Dialogs.ChooseWithCheckAsync(this, "Delete pages",
                "Delete " + Describe(indices) + "? You can undo with Ctrl+Z until you save.",
                "Don't show this again", new[] { "Cancel", "Delete" });
            if (choice != "Delete")
            {
                return;
            }
            if (dontAskAgain)
            {
                _settings.ConfirmDelete = false;
                _settings.Save();
            }
        }

        HashSet<int> ids = indices.Select(i => _layout[i].Id).ToHashSet();
        List<PageEntry> layout = _layout.Where(e => !ids.Contains(e.Id)).ToList();
        // Focus moves to the first surviving page at or after the first deleted position,
        // otherwise to the last remaining page. In A B C D, deleting C and D leaves nothing after
        // index 2, so focus falls to B. layout[^1] exists because at least one page was kept.
        PageEntry focus = _layout.Skip(indices[0]).FirstOrDefault(e => !ids.Contains(e.Id)) ?? layout[^1];
        Commit(layout, "delete " + Describe(indices), "Deleted " + Describe(indices) + " · Ctrl+Z to undo", focus.Id, null);
    }

    /// <summary>
    /// insertIndex counts positions in the old layout, and the moved pages keep the order given in
    /// indices. Removing pages that sat before insertIndex shifts the target left. For example,
    /// moving [0, 1] of 5 pages to 4 gives target 4 - 2 = 2.
    /// </summary>
    private void MovePages(IReadOnlyList<int> indices, int insertIndex)
    {
        HashSet<int> ids = indices.Select(i => _layout[i].Id).ToHashSet();
        List<PageEntry> moved = indices.Select(i => _layout[i]).ToList();
        List<PageEntry> layout = _layout.Where(e => !ids.Contains(e.Id)).ToList();
        int target = insertIndex - indices.Count(i => i < insertIndex);
        layout.InsertRange(target, moved);
        // A move that leaves the order unchanged returns early, with no undo entry and no toast.
        if (layout.SequenceEqual(_layout))
        {
            return;
        }

        string message = indices.Count == 1
            ? $"Moved page {indices[0] + 1} to position {target + 1}"
            : $"Moved {indices.Count} pages to position {target + 1}";
        Commit(layout, "move " + Describe(indices), message, moved[0].Id, ids);
    }

    private void Undo()
    {
        if (_undo.Count == 0)
        {
            return;
        }

        // Any open text edit is ended first so its result is part of the state being saved to the
        // redo stack.
        EndTextEdit(true);
        UndoState state = _undo.Pop();
        // The current state goes onto the opposite stack under the same label, so Redo can reverse
        // this step and its toast names the same action.
        _redo.Push(new UndoState(_layout, _markups, _scales, state.Label));
        Restore(state.Layout, state.Markups, state.Scales);
        ShowToast("Undid " + state.Label, false);
    }

    private void Redo()
    {
        if (_redo.Count == 0)
        {
            return;
        }

        EndTextEdit(true);
        UndoState state = _redo.Pop();
        _undo.Push(new UndoState(_layout, _markups, _scales, state.Label));
        Restore(state.Layout, state.Markups, state.Scales);
        ShowToast("Redid " + state.Label, false);
    }

    /// <summary>
    /// Markups and scales are always replaced. The check is by reference, so only the very same
    /// list object takes the light path; an equal but separate list is applied in full, keeping
    /// focus on the current page's Id if it still exists.
    /// </summary>
    private void Restore(List<PageEntry> layout, ImmutableDictionary<int, ImmutableList<Markup>> markups, ImmutableDictionary<int, double> scales)
    {
        _markups = markups;
        _scales = scales;
        SelectMarkup(null);
        if (ReferenceEquals(layout, _layout))
        {
            RefreshMarkups();
            UpdateScaleUi();
            UpdateTitle();
            UpdateEditUi();
            return;
        }
        ApplyLayout(layout, _layout.ElementAtOrDefault(_currentPage)?.Id, null, true);
    }

    /// <summary>
    /// Image documents go to their own saver. A PDF needs a path and at least one page, and an
    /// unchanged document reports success without writing. Overwriting needs confirmation, and the
    /// compression choice can still cancel.
    /// </summary>
    private async Task<bool> SaveAsync()
    {
        if (_doc.Images != null)
        {
            return await SaveImageAsync();
        }
        if (_path == null || _layout.Count == 0)
        {
            return false;
        }
        if (!IsDirty)
        {
            ShowToast("No changes to save.", false);
            return true;
        }
        if (!await ConfirmOverwriteAsync())
        {
            return false;
        }

        var (cancelled, compression) = await AskCompressionAsync();
        if (cancelled)
        {
            return false;
        }
        return await WriteAsync(_path, compression);
    }

    /// <summary>
    /// The file picker replaces the overwrite dialog here. After a successful write the document
    /// points at the new path, and later plain saves to it need no confirmation.
    /// </summary>
    private async Task<bool> SaveAsAsync()
    {
        if (_doc.Images != null)
        {
            return await SaveImageAsync();
        }
        if (_path == null || _layout.Count == 0)
        {
            return false;
        }

        string? path = await PickSavePathAsync("Save PDF as", Path.GetFileNameWithoutExtension(_path) + " (edited).pdf");
        if (path == null)
        {
            return false;
        }

        var (cancelled, compression) = await AskCompressionAsync();
        if (cancelled || !await WriteAsync(path, compression))
        {
            return false;
        }

        _path = path;
        _overwriteConfirmed = true;
        UpdateTitle();
        return true;
    }

    private async Task CompressAsync()
    {
        if (_path == null || _layout.Count == 0)
        {
            return;
        }

        // The chosen level is remembered even if the later confirmation or file picker is
        // cancelled.
        var picked = await Dialogs.ChooseCompressionAsync(this, _settings.CompressionLevel,
            new[] { "Save compressed copy…", "Compress and save" });
        if (picked is not { } choice)
        {
            return;
        }
        var (level, action) = choice;

        _settings.CompressionLevel = level;
        _settings.Save();
        if (action == "Compress and save")
        {
            if (await ConfirmOverwriteAsync())
            {
                // onlyIfSmaller is true only when there are no unsaved edits, so a clean file is
                // left alone if compressing would not shrink it.
                await WriteAsync(_path, level, false, !IsDirty);
            }
            return;
        }

        string name = Path.GetFileNameWithoutExtension(_path);
        string? path = await PickSavePathAsync("Save compressed copy", name + " (compressed).pdf");
        if (path != null)
        {
            // isCopy keeps the document's saved baseline and path as they are.
            await WriteAsync(path, level, true, false);
        }
    }

    /// <summary>
    /// Asks at most once per document: a "Save" is remembered, while cancel leaves the flag false
    /// so the next save asks again.
    /// </summary>
    private async Task<bool> ConfirmOverwriteAsync()
    {
        if (_overwriteConfirmed)
        {
            return true;
        }

        _overwriteConfirmed = await Dialogs.ChooseAsync(this, "Save changes",
            "Save to " + FileName + "? This replaces the original file.", new[] { "Cancel", "Save" }) == "Save";
        return _overwriteConfirmed;
    }

    private async Task<bool> WriteAsync(string path, CompressionLevel? compression, bool isCopy = false, bool onlyIfSmaller = false)
    {
        // Ends any text edit, then copies state into locals before the first await, so the build
        // uses the state as of this call even if edits happen during dialogs.
        EndTextEdit(true);
        List<PageEntry> layout = _layout;
        ImmutableDictionary<int, ImmutableList<Markup>> markups = _markups;
        Scales scales = SaveScales();
        byte[] bytes = _bytes;
        string password = _password;
        // Counts redactions per distinct source page, so a source page that appears twice in the
        // layout is counted once.
        int redactions = layout
            .Select(e => e.Source)
            .Distinct()
            .Sum(s => MarkupsFor(s).Count(m => m.Kind == MarkupKind.Redact));

        // Only writes of the document's own state ask about redactions; copies skip this dialog.
        if (redactions > 0 && !isCopy)
        {
            string question =
                $"Saving applies {redactions} redaction{(redactions == 1 ? "" : "s")} to {Path.GetFileName(path)}. " +
                "Text, pictures and comments under them are removed from the file for good: this can't be undone once saved.\n\n" +
                "To keep the original, choose Cancel and use Save as (Ctrl+Shift+S) instead.";
            if (await Dialogs.ChooseAsync(this, "Apply redactions?", question, new[] { "Cancel", "Apply and save" }) != "Apply and save")
            {
                return false;
            }
        }

        // Compares against the existing file's size at the target path, or against the loaded
        // bytes when nothing is there yet.
        long before = File.Exists(path) ? new FileInfo(path).Length : bytes.Length;
        long after;
        try
        {
            // The PDF is built on a worker thread, and any exception from building or writing
            // becomes an error toast with a false result.
            byte[] output = await Task.Run(() => PdfEditor.Build(bytes, password, layout, markups, scales, compression));
            // A result that is not smaller counts as success but writes nothing, and the saved
            // baseline stays as it was.
            if (onlyIfSmaller && output.Length >= before)
            {
                ShowToast(Path.GetFileName(path) + " is already compact (" + Megabytes(before) + "). Left unchanged.", false);
                return true;
            }
            await WriteFileSafelyAsync(path, output);
            after = output.Length;
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't save " + Path.GetFileName(path) + ": " + ex.Message, true);
            return false;
        }

        // Only saves of the document itself move the saved baseline, which is what the title's
        // dirty marker reflects.
        if (!isCopy)
        {
            _savedLayout = layout;
            _savedMarkups = markups;
            _savedScales = (ImmutableDictionary<int, double>)scales.Current;
            UpdateTitle();
            UpdateEditUi();
        }

        // Sizes appear only when compression was requested.
        string sizes = compression == null ? "" : " · " + Megabytes(before) + " → " + Megabytes(after);
        if (redactions > 0 && !isCopy)
        {
            // After applying redactions, the document is reloaded from the saved path before the
            // toast.
            await ReloadFromAsync(path);
            ShowToast($"Saved {Path.GetFileName(path)} with {redactions} redaction{(redactions == 1 ? "" : "s")} applied: what was under them is gone from the file{sizes}", false);
            return true;
        }

        ShowToast("Saved " + Path.GetFileName(path) + sizes, false);
        return true;
    }
}
