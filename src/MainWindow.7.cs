using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PdfTool.Controls;
using PdfTool.Pdf;
using System.Collections.Immutable;
using System.Text.RegularExpressions;

namespace PdfTool;

public partial class MainWindow : Window
{
    // --- lock for sending --------------------------------------------------------------

    private static string Megabytes(long bytes) => $"{bytes / (1024.0 * 1024.0):0.0} MB";

    private async Task LockForSendingAsync()
    {
        EndTextEdit(commit: true);
        if (_path == null || _layout.Count == 0) return;
        var options = await Dialogs.AskLockAsync(this, FileName);
        if (options == null) return;
        var destination = await PickSavePathAsync(
            "Save locked copy", Path.GetFileNameWithoutExtension(_path) + " (locked).pdf");
        if (destination == null) return;
        if (IsOpenInTab(destination)) return;
        // These fields are copied into locals before Task.Run, so the background build works from
        // one snapshot even if the tab changes meanwhile.
        var layout = _layout;
        var markups = _markups;
        var scales = SaveScales();
        var bytes = _bytes;
        var password = _password;
        try
        {
            var data = await Task.Run(() =>
            {
                var saved = PdfEditor.Build(bytes, password, layout, markups, scales);
                // The lock is applied to the freshly built bytes, so it covers the current layout
                // and markups, including unsaved ones.
                return PdfLock.Apply(saved, password, options);
            });
            await WriteFileSafelyAsync(destination, data);
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't save the locked copy: " + ex.Message, error: true);
            return;
        }
        var kept = new List<string>();
        if (options.Flatten) kept.Add("flattened");
        if (options.BlockEditing) kept.Add("editing blocked");
        if (options.OpenPassword != null) kept.Add("password to open");
        // The brackets list only the options that were chosen, so with none of them the toast ends
        // in "()".
        ShowToast($"Saved locked copy {Path.GetFileName(destination)} ({string.Join(", ", kept)})",
                  error: false);
    }

    // --- extract pages -----------------------------------------------------------------
    /// <summary>
    /// Saves a copy that keeps only the targeted pages, in their current order, as a new
    /// PDF. The open document and its unsaved changes are untouched.
    /// </summary>
    private async Task ExtractAsync()
    {
        EndTextEdit(commit: true);
        var indices = TargetIndices();
        if (indices.Count == 0 || _path == null) return;
        // The pages are taken in the order TargetIndices gives, and Ranges and Describe both use
        // that same list.
        var chosen = indices.Select(i => _layout[i]).ToList();
        var stem = Path.GetFileNameWithoutExtension(_path);
        var suggested = indices.Count == 1
            ? $"{stem} - page {indices[0] + 1}.pdf"
            : stem + " - pages " + Ranges(indices) + ".pdf";
        var destination = await PickSavePathAsync("Extract pages to", suggested);
        if (destination == null) return;
        if (IsOpenInTab(destination)) return;
        var bytes = _bytes;
        var password = _password;
        try
        {
            var markups = _markups;
            var scales = SaveScales();
            var data = await Task.Run(() =>
                PdfEditor.Extract(bytes, password, chosen, markups, scales));
            await WriteFileSafelyAsync(destination, data);
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't extract to " + Path.GetFileName(destination) + ": " + ex.Message, error: true);
            return;
        }
        ShowToast("Extracted " + Describe(indices) + " to " + Path.GetFileName(destination), error: false);
    }

    /// <summary>1-based page numbers collapsed to ranges, e.g. "1-3, 5, 8-9".</summary>
    private static string Ranges(IReadOnlyList<int> indices)
    {
        var parts = new List<string>();
        for (var i = 0; i < indices.Count; i++)
        {
            var start = indices[i];
            while (i + 1 < indices.Count && indices[i + 1] == indices[i] + 1) i++;
            // Indices are 0-based and the labels are 1-based, so both ends get +1.
            parts.Add(start == indices[i] ? $"{start + 1}" : $"{start + 1}-{indices[i] + 1}");
        }
        return string.Join(", ", parts);
    }

    /// <summary>
    /// Shows the save dialog, opened in the folder the current document lives in when
    /// that can be resolved. A null result is a cancel.
    /// </summary>
    private async Task<string?> PickSavePathAsync(string title, string suggestedName)
    {
        var folder = _path == null
            ? null
            : await StorageProvider.TryGetFolderFromPathAsync(Path.GetDirectoryName(_path)!);
        var result = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            SuggestedStartLocation = folder,
            DefaultExtension = "pdf",
            FileTypeChoices = new[] { PdfFileType },
            ShowOverwritePrompt = true,
        });
        // A chosen location with no local path, such as one from a sandboxed provider, comes back
        // as null and is treated like a cancel.
        return result?.TryGetLocalPath();
    }

    /// <summary>
    /// A file that is open in a tab cannot be overwritten by a copy: that tab would go on showing
    /// content that no longer matches the file on disk. Says so, and returns true, for such a path.
    /// </summary>
    private bool IsOpenInTab(string destination)
    {
        if (FindTab(destination) == null) return false;
        ShowToast(Path.GetFileName(destination) + " is open in a tab. " +
                  "Close it first, or choose another name.", error: true);
        return true;
    }

    /// <summary>
    /// Writes via a temp file and a move, so a save that overwrites another open tab's
    /// file can never hand that tab a half-written document.
    /// </summary>
    private static async Task WriteFileSafelyAsync(string path, byte[] data)
    {
        // The temp file sits next to the target, which keeps the move on the same volume. If the
        // write throws, a ".saving" file may be left behind.
        var temp = path + ".saving";
        await File.WriteAllBytesAsync(temp, data);
        File.Move(temp, path, overwrite: true);
    }

    /// <summary>
    /// Unsaved changes ask first: Save, Don't save, or Cancel. True means moving on
    /// is safe (saved or discarded); false means the change was cancelled.
    /// </summary>
    private async Task<bool> ConfirmDiscardAsync()
    {
        if (!IsDirty) return true;
        var answer = await Dialogs.ChooseAsync(this, "Unsaved changes",
            "Save your changes to " + FileName + " first?",
            "Cancel", "Don't save", "Save");
        return answer switch
        {
            "Save" => await SaveAsync(),
            "Don't save" => true,
            _ => false,
        };
    }

    protected override async void OnClosing(WindowClosingEventArgs e)
    {
        base.OnClosing(e);
        // The second Close() call comes back through here with _closeConfirmed set and is let
        // through without asking again.
        if (_closeConfirmed || !_tabs.Any(t => t.IsDirty)) return;
        // The close is always cancelled first, because the async handler cannot hold it open while
        // the dialogs wait. Close() is called again once every tab has been confirmed.
        e.Cancel = true;
        // The list is copied with ToList because saving or switching tabs can change _tabs while
        // the loop runs.
        foreach (var tab in _tabs.Where(t => t.IsDirty).ToList())
        {
            SwitchTo(tab);
            // A single Cancel stops the whole close. Tabs already answered keep whatever was done
            // to them.
            if (!await ConfirmDiscardAsync()) return;
        }
        _closeConfirmed = true;
        Close();
    }

    // --- pages: thumbnails, drag to reorder ------------------------------------------------
    /// <summary>
    /// Starts tracking a possible thumbnail drag. The handler reads the clicked item's own
    /// index (from its container) rather than trusting the list's current selection, so a
    /// press in a multi-selection can be deferred until the gesture proves to be a click.
    /// </summary>
    private void OnThumbPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(Thumbs).Properties.IsLeftButtonPressed) return;
        var container = (e.Source as Visual)?.FindAncestorOfType<ListBoxItem>(includeSelf: true);
        var index = container == null ? -1 : Thumbs.IndexFromContainer(container);
        if (index < 0) return;
        _thumbPress = (e.GetPosition(Thumbs), index);
        // Clicking one of the pages already selected defers narrowing the selection, so a
        // multi-select can still be dragged as a block; a click alone resolves it to one page.
        if (container!.IsSelected && Thumbs.Selection.Count > 1 &&
            e.KeyModifiers == KeyModifiers.None)
        {
            _deferredSelect = index;
            e.Handled = true;
        }
    }

    private void OnThumbMoved(object? sender, PointerEventArgs e)
    {
        // Until a press has been recorded there is nothing to drag, so moves with the button up or
        // outside a thumbnail pass straight through.
        if (_thumbPress is not var (origin, pressedIndex)) return;
        var point = e.GetPosition(Thumbs);
        if (!_thumbDragging)
        {
            var offset = point - origin;
            // Movement under 6 pixels, counted as |dx| + |dy|, is still a click. A press at (10,
            // 10) that ends at (13, 12) moves 3 + 2 = 5, so no drag starts and a deferred
            // selection can still happen.
            if (Math.Abs(offset.X) + Math.Abs(offset.Y) < 6) return;
            _thumbDragging = true;
            // Held pages travel together, keeping their relative order; a press outside
            // the selection carries just that one page.
            var selected = Thumbs.Selection.SelectedIndexes.Where(i => i >= 0).Order().ToList();
            // Selected indexes below 0 are removed, and the rest are sorted so the moved block
            // keeps its page order.
            _dragIndices = selected.Contains(pressedIndex) ? selected : new List<int> { pressedIndex };
            // Capturing the pointer keeps move and release events coming to the strip even after
            // the pointer leaves it, so the drag always reaches OnThumbReleased.
            e.Pointer.Capture(Thumbs);
        }

        // Nudge the strip along while the pointer rests near an edge, so pages can be
        // dragged further than one screenful.
        var scroller = Thumbs.FindDescendantOfType<ScrollViewer>();
        if (scroller != null)
        {
            // The strip scrolls by 14 pixels for each move event inside a 40-pixel band at the top
            // or bottom edge, so it only scrolls while the pointer keeps moving.
            if (point.Y < 40) scroller.Offset -= new Vector(0, 14);
            else if (point.Y > Thumbs.Bounds.Height - 40) scroller.Offset += new Vector(0, 14);
        }
        ShowDropLine(point);
        e.Handled = true;
    }

    private void OnThumbReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (_thumbDragging)
        {
            // These are read before EndThumbDrag runs, because EndThumbDrag resets the drag state.
            var moved = _dragIndices;
            var target = _dropIndex;
            e.Pointer.Capture(null);
            // The drag state is cleared before MovePages runs, so anything MovePages triggers sees
            // no drag in progress.
            EndThumbDrag();
            MovePages(moved, target);
            e.Handled = true;
        }
        else if (_deferredSelect is { } index)
        {
            // The press ended as a plain click on a page inside a multi-selection, so the
            // selection now narrows to that one page.
            Thumbs.SelectedIndex = index;
        }
        // This runs on every release, so a press that never became a drag still drops its tracking
        // and any deferred selection.
        EndThumbDrag();
    }

    private void EndThumbDrag()
    {
        _thumbPress = null;
        _thumbDragging = false;
        _deferredSelect = null;
        DropLine.IsVisible = false;
    }

    /// <summary>
    /// Positions the drop line at the nearest thumbnail boundary and records the insertion
    /// index: dropping in a thumbnail's upper half inserts before it; dropping in its lower
    /// half inserts after it.
    /// </summary>
    private void ShowDropLine(Point point)
    {
        var rows = Thumbs.GetRealizedContainers()
            .Select(c => (c, Index: Thumbs.IndexFromContainer(c)))
            .Where(c => c.Index >= 0)
            .OrderBy(c => c.Index)
            .ToList();
        if (rows.Count == 0) return;
        double lineY = 0;
        int? insert = null;
        foreach (var (control, index) in rows)
        {
            // The top is taken relative to the list, so it stays correct when the strip is
            // scrolled. If no translation is found, the top is treated as 0.
            var top = control.TranslatePoint(default, Thumbs)?.Y ?? 0;
            var bottom = top + control.Bounds.Height;
            lineY = bottom;
            if (point.Y < top + control.Bounds.Height / 2)
            {
                insert = index;
                lineY = top;
                break;
            }
        }
        // When the pointer is below the middle of every realized row, the drop goes after the last
        // one. With rows 4 to 9 realized, the pointer past row 9's middle gives an insertion index
        // of 10.
        _dropIndex = insert ?? rows[^1].Index + 1;
        // This centres the line on the boundary. The 1.5 offset is half of a 3-pixel-high line.
        Canvas.SetTop(DropLine, lineY - 1.5);
        DropLine.IsVisible = true;
    }

    // --- forms: fields -----------------------------------------------------------------------
    /// <summary>Wires the Forms group.</summary>
    private void InitForms()
    {
        foreach (var (button, fieldType) in FieldButtons())
            button.Click += (_, _) => { _fieldType = fieldType; SetTool(Tool.Field); };
        ApplyFormTools();
    }

    // --- forms: fills, overlay and ribbon group ------------------------------------------------

    private (Button Button, FieldType Type)[] FieldButtons() =>
    [
        (TextFieldButton, FieldType.Text),
        (CheckboxFieldButton, FieldType.Checkbox),
        (RadioFieldButton, FieldType.Radio),
        (DropdownFieldButton, FieldType.Dropdown),
        (DateFieldButton, FieldType.Date),
        (SignatureFieldButton, FieldType.Signature),
    ];

    private void ApplyFormTools()
    {
        var show = _settings.FormTools;
        FormToolsSeparator.IsVisible = show;
        foreach (var (button, _) in FieldButtons()) button.IsVisible = show;
        // Design grips belong to authoring; leaving the tools turns the field back into a fill-in box.
        MarkupPainter.ShowFieldNames = show;
        // A Field tool left active while the form tools are hidden would have no visible button,
        // so the tool falls back to Select.
        if (!show && _tool == Tool.Field) SetTool(Tool.Select);
        RefreshMarkups();        // the field lists follow the setting too
    }

    private void ToggleFormTools()
    {
        _settings.FormTools = !_settings.FormTools;
        _settings.Save();
        ApplyFormTools();
        ShowToast(_settings.FormTools
            ? "Form tools on: draw fields from the Forms group · double-click a field for its settings · turn off to fill the form in"
            : "Form tools off: click a field to fill it in", error: false);
    }

    private static string FieldTypeName(FieldType type) => Dialogs.FieldTypeLabel(type);

    private IEnumerable<(int Source, Markup Field)> AllFields() =>
        _markups.SelectMany(p => p.Value.Where(m => m.Kind == MarkupKind.Field).Select(f => (p.Key, f)));

    /// <summary>The field name that is free in this document, stemmed on what was drawn.</summary>
    private string UniqueFieldName(string stem)
    {
        var taken = AllFields().Select(f => f.Field.Field?.Name).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // Numbering starts at 1 and takes the first free number, so with "Text 1" and "Text 3"
        // taken the next field is "Text 2". The name comparison ignores case.
        for (var n = 1; ; n++)
        {
            var candidate = $"{stem} {n}";
            if (!taken.Contains(candidate)) return candidate;
        }
    }

    private Markup NewField(Point at)
    {
        FormField spec;
        if (_fieldType == FieldType.Radio)
        {
            // Radio buttons are independent boxes with one name between them: the group stays
            // open for the next button, the way marks do; other tools still take their box once.
            var group = _lastRadioGroup is { } last && AllFields().Any(
                    f => f.Field.Field is { Type: FieldType.Radio } field && field.Name == last)
                ? last
                : UniqueFieldName("Choice");
            var index = AllFields().Count(
                f => f.Field.Field is { Type: FieldType.Radio } field && field.Name == group);
            // The option label counts the group's existing buttons, so the third button becomes
            // "Option 3". Deleting a button can lead to a label being repeated.
            spec = new FormField(FieldType.Radio, group, Array.Empty<string>(), false, $"Option {index + 1}");
        }
        else
        {
            var stem = _fieldType switch
            {
                FieldType.Checkbox => "Checkbox",
                FieldType.Dropdown => "Dropdown",
                FieldType.Date => "Date",
                FieldType.Signature => "Signature",
                _ => "Text",
            };
            spec = new FormField(_fieldType, UniqueFieldName(stem),
                _fieldType == FieldType.Dropdown ? new[] { "Choice 1", "Choice 2" } : Array.Empty<string>());
        }

        // The field starts with both corners at the click point. Its size is filled in later by
        // whatever consumes DefaultFieldSize.
        var m = new Markup(_nextMarkupId++, MarkupKind.Field, at, at, Colors.Black, 1);
        return m with { Field = spec };
    }

    /// <summary>Drawn field size per type.</summary>
    private static Vector DefaultFieldSize(FieldType type) => type switch
    {
        FieldType.Checkbox or FieldType.Radio => new Vector(12, 12),
        FieldType.Dropdown => new Vector(120, 18),
        FieldType.Date => new Vector(80, 18),
        FieldType.Signature => new Vector(180, 40),
        FieldType.MultilineText => new Vector(200, 60),
        _ => new Vector(160, 18),
    };

    private void FieldPlaced(int source, Markup field)
    {
        if (field.Field is { Type: FieldType.Radio } radio) _lastRadioGroup = radio.Name;
        if (field.Field?.Type is FieldType.Dropdown or FieldType.Signature)
            // A dropdown needs its options and a signature field needs its border first.
            Dispatcher.UIThread.Post(async () => await EditFieldAsync(source, field.Id));
        else
            ShowToast($"Added {field.Field?.Name} · double-click it for its settings", error: false);
    }

    /// <summary>The field's settings window; a renamed field carries its drawn widgets along.</summary>
    private async Task EditFieldAsync(int source, int id)
    {
        var field = MarkupsFor(source).FirstOrDefault(m => m.Id == id);
        if (field?.Field is not { } spec) return;
        var result = await Dialogs.AskFieldAsync(this, spec,
            (name, type) => AllFields().Any(f => f.Field.Id != id &&
                f.Field.Field is { } other && string.Equals(other.Name, name, StringComparison.OrdinalIgnoreCase)
                && !(type == FieldType.Radio && other.Type == FieldType.Radio)));
        // A cancelled dialog or unchanged settings add no entry to the undo history.
        if (result == null || result == spec) return;
        // A dropdown keeps its filled value only while that value is still one of the options.
        // Otherwise the value is cleared.
        var text = result.Type == FieldType.Dropdown && !result.Options.Contains(field.Text)
            ? "" : field.Text;
        ReplaceMarkup(source, field with { Field = result, Text = text }, "change field");
        if (result.Type == FieldType.Radio) _lastRadioGroup = result.Name;
        ShowToast($"Updated field “{result.Name}”", error: false);
    }

    /// <summary>Plain click on a field: fill it in where it lies.</summary>
    private void FillField(PageView page, Markup field)
    {
        if (field.Field is not { } spec) return;
        switch (spec.Type)
        {
            case FieldType.Text or FieldType.MultilineText or FieldType.Date:
                var r = new Rect(field.A, field.B).Normalize();
                BeginTextEdit(page, new Point(r.X + 1, r.Y + 1), field);
                break;
            case FieldType.Checkbox:
                // Only the exact text "Yes" counts as ticked. Any other stored value is ticked on
                // the next click.
                var ticked = field.Text != "Yes";
                ReplaceMarkup(page.Source, field with { Text = ticked ? "Yes" : "" }, "fill in field");
                ShowToast($"{(ticked ? "Ticked" : "Unticked")} “{spec.Name}”", error: false);
                break;
            case FieldType.Radio:
                ChooseOption(page.Source, field);
                break;
            case FieldType.Dropdown:
                var choices = new ContextMenu();
                // A leading blank entry lets a dropdown be cleared again after it has been filled.
                foreach (var choice in new[] { "" }.Concat(spec.Options))
                {
                    var item = new MenuItem
                    {
                        Header = choice.Length == 0 ? "(blank)" : choice,
                        ToggleType = MenuItemToggleType.Radio,
                        IsChecked = field.Text == choice,
                    };
                    item.Click += (_, _) =>
                        ReplaceMarkup(page.Source, field with { Text = choice }, "fill in field");
                    choices.Items.Add(item);
                }
                choices.Open(Scroller);
                break;
            case FieldType.Signature:
                ShowToast("Signature fields are signed in Acrobat or Adobe Reader (Fill & Sign), once the form has been saved and sent.", error: false);
                break;
        }
    }
}
