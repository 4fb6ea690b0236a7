using System.Collections.Immutable;
using System.IO;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

// The fill and stamp menus, and the markup menu's actions.
public partial class MainWindow
{
    // -- The fill popover: no fill, a tint or a hatch, and the hatch's spacing ----------

    /// <summary>The fill menu: for the selected shape, and new rectangles, ellipses, polygons and areas.</summary>
    private void BuildFillMenu(MenuFlyout menu)
    {
        // Rebuilt on every opening, like the weight menu; only a shape that takes a fill shows its
        // own, anything else shows the setting.
        var m = SelectedMarkup is { } s && Hatch.CanFill(s.Kind) ? s : null;
        menu.Items.Clear();

        menu.Items.Add(new MenuItem { Header = "Fill", IsEnabled = false });
        var fill = m?.Fill ?? _settings.FillStyle;
        foreach (var style in Enum.GetValues<FillStyle>())
        {
            var item = new MenuItem
            {
                Header = Hatch.Describe(style),
                Icon = new FillSwatch { Style = style, Color = m?.Color ?? MarkupColour },
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = style == fill
            };
            item.Click += (_, _) =>
            {
                _settings.FillStyle = style;
                _settings.Save();
                var name = Hatch.Describe(style).ToLowerInvariant();
                if (SelectedMarkup is { } sm && Hatch.CanFill(sm.Kind) && _selected is (var p, var i))
                {
                    ReplaceMarkup(p, sm with { Fill = style }, "change fill");
                    ShowToast($"Changed the {MarkupName(sm)}'s fill to {name} · Ctrl+Z to undo");
                }
                else ShowToast($"New shapes will have {name}");
                UpdateToolUi();
            };
            menu.Items.Add(item);
        }

        menu.Items.Add(new Separator());
        // How far apart the hatch lines are, for the selected shape and new ones.
        var spacing = m?.HatchSpacing ?? _settings.HatchSpacing;
        var spacings = new MenuItem { Header = "Hatch spacing" };
        foreach (var (name, value) in Hatch.Spacings)
        {
            var item = new MenuItem
            {
                Header = name,
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = Math.Abs(spacing - value) < 0.01
            };
            item.Click += (_, _) =>
            {
                _settings.HatchSpacing = value;
                _settings.Save();
                if (SelectedMarkup is { } sm && Hatch.CanFill(sm.Kind) && _selected is (var p, var i))
                    ReplaceMarkup(p, sm with { HatchSpacing = value }, "change hatch spacing");
                ShowToast($"Hatch spacing: {name.ToLowerInvariant()}");
                UpdateToolUi();
            };
            spacings.Items.Add(item);
        }
        menu.Items.Add(spacings);
    }

    // -- The stamp menu: saved stamps, a new text stamp, a picture or PDF page ----------

    /// <summary>Saved stamps, text stamps with the date, or a one-off image.</summary>
    private void BuildStampMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        // Until a stamp is picked in this session, the one used last time is ticked.
        var current = _stamp is null ? _settings.LastStampId : _stampEntryId;
        foreach (var entry in _stampLibrary.Entries)
        {
            var item = new MenuItem
            {
                Header = entry.Name,
                Icon = StampPreview(entry),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = entry.Id == current
            };
            item.Click += (_, _) => UseStamp(entry);
            menu.Items.Add(item);
        }
        if (menu.Items.Count > 0) menu.Items.Add(new Separator());

        var text = new MenuItem { Header = "New text stamp…" };
        text.Click += async (_, _) => await NewTextStampAsync();
        menu.Items.Add(text);
        var saved = new MenuItem { Header = "Save a picture or PDF page as a stamp…" };
        saved.Click += async (_, _) => await PickStampFileAsync(keep: true);
        menu.Items.Add(saved);
        var once = new MenuItem { Header = "Use a picture or PDF page once…" };
        once.Click += async (_, _) => await PickStampFileAsync(keep: false);
        menu.Items.Add(once);

        if (_stampLibrary.Entries.Count == 0) return;
        var remove = new MenuItem { Header = "Remove a saved stamp" };
        foreach (var entry in _stampLibrary.Entries)
        {
            var item = new MenuItem { Header = entry.Name };
            item.Click += (_, _) =>
            {
                try { _stampLibrary.Remove(entry); }
                catch (Exception ex) { ShowToast($"Couldn't remove “{entry.Name}”: {ex.Message}", true); return; }
                _stampPreviews.Remove(entry.Id);
                ShowToast($"Removed the stamp “{entry.Name}”");
            };
            remove.Items.Add(item);
        }
        menu.Items.Add(remove);
    }

    /// <summary>A small picture of a saved stamp for its menu entry; none when it can't be read.</summary>
    private Image? StampPreview(StampEntry entry)
    {
        if (!_stampPreviews.TryGetValue(entry.Id, out var bitmap))
        {
            try { _stampPreviews[entry.Id] = bitmap = Bitmap.DecodeToHeight(new MemoryStream(_stampLibrary.Image(entry)), 40); }
            catch (Exception) { return null; }
        }
        return new Image { Source = bitmap, Height = 20, MaxWidth = 60 };
    }

    /// <summary>Makes a saved stamp the one the Stamp tool places, and remembers it.</summary>
    private void UseStamp(StampEntry entry)
    {
        try
        {
            var (bytes, pixels) = PrepareStamp(_stampLibrary.Image(entry));
            SetStamp(bytes, pixels, entry.Dpi ?? (entry.IsText ? StampLibrary.TextDpi : StampLibrary.ImageDpi));
        }
        catch (Exception ex) { ShowToast($"Couldn't load the stamp “{entry.Name}”: {ex.Message}", true); return; }
        _stampEntryId = _settings.LastStampId = entry.Id;
        _settings.Save();
        ShowToast($"Click or drag on the page to place “{entry.Name}”");
    }

    /// <summary>Asks for the words, colour and date of a text stamp, saves it and makes it the stamp.</summary>
    private async Task NewTextStampAsync()
    {
        if (await Dialogs.AskTextStampAsync(this, Palette, _settings.MarkupColour) is not { } answer) return;
        StampEntry entry;
        try { entry = _stampLibrary.AddText(answer.Text, answer.Colour, answer.WithDate); }
        catch (Exception ex) { ShowToast("Couldn't save the stamp: " + ex.Message, true); return; }
        UseStamp(entry);
    }

    /// <summary>Picks the picture or PDF a stamp is made from.</summary>
    private async Task PickStampFileAsync(bool keep)
    {
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = keep ? "Save a stamp from…" : "Stamp with…",
            AllowMultiple = false,
            FileTypeFilter = [StampFileType],
        });
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            await StampFromFileAsync(path, keep);
    }

    /// <summary>A picture, or one page of a PDF cropped to its ink, as the stamp: saved in the
    /// library, or used once.</summary>
    private async Task StampFromFileAsync(string path, bool keep)
    {
        var name = Path.GetFileNameWithoutExtension(path);
        try
        {
            var bytes = await File.ReadAllBytesAsync(path);
            double? dpi = null;
            if (Path.GetExtension(path).Equals(".pdf", StringComparison.OrdinalIgnoreCase))
            {
                var page = 1;
                // A PDF of several pages asks which one; the stamp keeps the DPI it was drawn at.
                if (PdfStamp.PageCount(bytes) is var count and > 1)
                {
                    if (await Dialogs.AskTextAsync(this, "Stamp from a PDF", $"Which page, 1 to {count}?", "1", "Use page") is not { } answer) return;
                    page = int.TryParse(answer, out var n) ? Math.Clamp(n, 1, count) : 1;
                }
                (bytes, _, _, var rendered) = PdfStamp.Render(bytes, page - 1);
                dpi = rendered;
            }
            var (image, pixels) = PrepareStamp(bytes);
            if (keep)
            {
                UseStamp(_stampLibrary.AddImage(name, image, dpi));
                return;
            }
            SetStamp(image, pixels, dpi ?? StampLibrary.ImageDpi);
            _stampEntryId = null;
            ShowToast($"Click or drag on the page to place {name} (used once, not saved)");
        }
        catch (Exception ex) { ShowToast($"Couldn't use {Path.GetFileName(path)} as a stamp: {ex.Message}", true); }
    }

    // -- The markup menu's actions ------------------------------------------------------

    /// <summary>The redaction style menu, on this redaction: it changes it and the default.</summary>
    private void OpenLooksLike(int source, int id)
    {
        if (MarkupsFor(source).FirstOrDefault(m => m.Id == id) is { } markup)
            RedactStyleMenu((source, markup)).Open(Scroller);
    }

    /// <summary>A field's settings window, as a double-click with form tools on opens it.</summary>
    private void OpenFieldSettings(FormField field)
    {
        var (source, m) = AllFields().FirstOrDefault(f => ReferenceEquals(f.Field.Field, field));
        if (m is not null) _ = EditFieldAsync(source, m.Id);
    }

    /// <summary>Puts the cursor in a markup's text or name, as a double-click does.</summary>
    private void RenameMarkup(int source, int id)
    {
        if (_pages.FirstOrDefault(v => v.Source == source) is not { } page
            || MarkupsFor(source).FirstOrDefault(m => m.Id == id) is not { } m) return;
        // Renaming one count marker splits it from its series, since a series is colour and name.
        if (m.Kind == MarkupKind.Count) BeginNameEdit(page, m);
        else BeginTextEdit(page, m.Kind == MarkupKind.Text ? m.A : m.TextOrigin, m);
    }
}
