using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfTool.Pdf;
using Path = System.IO.Path;

namespace PdfTool;

// Image Edition: a picture is its own kind of tab. One picture fills the body, while the
// toolbar, the tabs and the markup tools stay.
public partial class MainWindow : Window
{
    // Take away the commands that don't suit pictures: pages, bookmarks, links, find and
    // the sidebar.
    private void InitImageEdition()
    {
        foreach (Control c in new Control[] { LockButton, CompressButton, ExtractButton, InsertButton, CombineButton, DeleteButton, FindButton, LinkToolButton, PagesTab, BookmarksTab })
            c.IsVisible = false;

        // The sidebar stays hidden for pictures, and _sidebarWanted is cleared with it.
        _sidebarWanted = false;
        Sidebar.IsVisible = false;
        EmptyText.Text = "Open an image, or drop one here · Ctrl+V pastes a screenshot";
        EmptyOpenButton.Content = "Open image…";

        // The crop tool belongs to Image Edition.
        CropToolButton.IsVisible = true;
        CropToolButton.Click += (_, _) => SetTool(Tool.Crop);
        Tip(CropToolButton, "Crop", null, "Drag a frame round the part to keep · drag its corners to adjust · applied when you save the picture");

        InitBrowsing();
    }

    // One picture fills the body, Viewing or Edit; ‹ › and the arrow keys step through the
    // pictures of its folder.
    private void InitBrowsing()
    {
        // The button names the mode it switches to (Ctrl+E does the same).
        _editButton = new Button
        {
            Padding = new Thickness(12, 4),
            Margin = new Thickness(0, 0, 6, 0),
            VerticalAlignment = VerticalAlignment.Center,
            FontWeight = FontWeight.SemiBold,
            IsVisible = false,
        };
        _editButton.Click += (_, _) => SetViewing(!_viewing);

        // It sits at the front of the bar that holds the markup list button.
        if (MarkupListButton.Parent is Panel bar)
            bar.Children.Insert(0, _editButton);

        _prevButton = ArrowButton("M15,5 L8,12 L15,19", HorizontalAlignment.Left);
        _nextButton = ArrowButton("M9,5 L16,12 L9,19", HorizontalAlignment.Right);
        _prevButton.Click += async (_, _) => await BrowseAsync(-1);
        _nextButton.Click += async (_, _) => await BrowseAsync(1);
        Tip(_prevButton, "Previous picture", "Left");
        Tip(_nextButton, "Next picture", "Right");

        // 'one of N': without the number the arrows don't say what they go through.
        // Quiet charcoal pill, same family as the crop bar.
        _counterText = new TextBlock { Foreground = Brushes.White, FontSize = 12.5 };
        _counter = new Border
        {
            Child = _counterText,
            IsVisible = false,
            IsHitTestVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(12, 5),
            CornerRadius = new CornerRadius(14),
            Background = new SolidColorBrush(Color.Parse("#B0202124")),
        };

        _cropText = new TextBlock { Foreground = Brushes.White, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(4, 0, 10, 0) };
        Button cancel = new Button { Content = "Cancel", Padding = new Thickness(10, 3) };
        Button apply = new Button { Content = "✓  Crop", Padding = new Thickness(14, 3), FontWeight = FontWeight.SemiBold };
        cancel.Click += (_, _) => RemoveCrop();
        apply.Click += async (_, _) => await ApplyCropAsync();
        Tip(cancel, "Cancel", "Esc", "Takes the crop frame away; the picture stays as it is");
        Tip(apply, "Crop", "Enter", "Crops the picture now, so you see exactly what will be saved · Ctrl+Z puts the rest back");
        _cropBar = new Border
        {
            IsVisible = false,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Top,
            Margin = new Thickness(0, 10, 0, 0),
            Padding = new Thickness(10, 6),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.Parse("#E0202124")),
            BoxShadow = BoxShadows.Parse("0 4 16 0 #40000000"),
            Child = new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 6,
                Children =
                {
                    new Avalonia.Controls.Shapes.Path
                    {
                        Data = Geometry.Parse("M7,3 V17 H21 M3,7 H17 V21"),
                        Stroke = Brushes.White, StrokeThickness = 1.6,
                        Width = 24, Height = 24, Stretch = Stretch.Uniform,
                        VerticalAlignment = VerticalAlignment.Center,
                    },
                    _cropText, cancel, apply
                }
            },
        };

        // Below the toasts, so the shortcut reminders stay readable.
        int i = ViewerHost.Children.IndexOf(Toast);
        // Inserted one after another at the toast's old index, which keeps all four below the
        // toast in order.
        foreach (Control c in new Control[] { _prevButton, _nextButton, _counter, _cropBar })
            ViewerHost.Children.Insert(i++, c);
        // Run once, after the controls exist, so their visibility matches the starting state.
        UpdateImageChrome();
    }

    private static Button ArrowButton(string data, HorizontalAlignment side)
        => new Button
        {
            Width = 44, Height = 72, Padding = new Thickness(0),
            IsVisible = false, HorizontalAlignment = side, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(12, 0),
            CornerRadius = new CornerRadius(10),
            Background = new SolidColorBrush(Color.Parse("#80202124")),
            Content = new Avalonia.Controls.Shapes.Path
            {
                Data = Geometry.Parse(data),
                Stroke = Brushes.White, StrokeThickness = 2.2,
                Width = 18, Height = 18, Stretch = Stretch.Uniform,
                StrokeLineCap = PenLineCap.Round, StrokeJoin = PenLineJoin.Round
            }
        };

    // ---- Viewing and editing -----------------------------------------------------------

    // A picture opens for LOOKING: ‹ › through the folder. The markup tools (and the Select
    // arrow with them) appear with Edit. Ctrl+E flips between the two.
    private void SetViewing(bool on)
    {
        if (on)
        {
            // Nothing of editing stays alive while it's hidden: text, area, tool, selection.
            EndTextEdit(true);
            CancelArea();
            SetTool(Tool.Select);
            SelectMarkup(null);
        }
        _viewing = on;
        UpdateImageChrome();

        // Entering Edit says where the tools are and how to get back.
        if (!on)
            ShowToast("Editing · pick a tool on the left · Done (Ctrl+E) goes back to viewing");

        // Focus goes back to the scroller, where the Esc, Enter and arrow keys are handled.
        Scroller.Focus();
    }

    // Which image chrome is visible depends on the tab and the two modes: the Edit/Done
    // button, the tool strip, the browse/counter pair (Viewing + a folder with ≥2 pictures)
    // and the crop bar.
    private void UpdateImageChrome()
    {
        // Null until InitBrowsing has built the controls.
        if (_editButton == null) return;
        // Image chrome only applies when the current document is a picture that is still an open
        // tab; otherwise Viewing is dropped too.
        bool on = _doc.Images != null && _tabs.Contains(_doc);
        if (!on) _viewing = false;
        _editButton.IsVisible = on && !_reader;
        _editButton.Content = _viewing ? "✎  Edit" : "✓  Done";
        // The button names what it switches to. Ctrl+E either way.
        Tip(_editButton, _viewing ? "Edit" : "Done editing", "Ctrl+E", _viewing ? "Brings out the markup, crop and blur tools" : "Back to viewing: ‹ › and the arrow keys go through the folder");

        // Out while Reading and while Viewing: in Viewing the markup tools are nothing but
        // a target to miss.
        ToolStrip.IsVisible = !_reader && !_viewing;
        if (_viewing)
            MarkupPanel.IsVisible = false;
        else if (!_reader)
            MarkupPanel.IsVisible = _settings.MarkupListOpen;

        var files = _viewing && _path != null ? FolderPictures(_path) : null;
        int at = files?.FindIndex(f => SamePath(f, _path!)) ?? -1;
        // The arrows and counter appear only in Viewing, with at least two pictures, and only when
        // this file is found in its folder's listing.
        bool browsing = files != null && files.Count > 1 && at >= 0;
        _prevButton.IsVisible = _nextButton.IsVisible = browsing;
        _prevButton.IsEnabled = at > 0;
        _nextButton.IsEnabled = browsing && at < files!.Count - 1;
        _counter.IsVisible = browsing;
        if (browsing) _counterText.Text = $"{at + 1} of {files!.Count}";

        // The crop's size in pixels, and the bar itself — shown only while a crop exists.
        (int slot, Markup box)? crop = _viewing || !on ? null : CurrentCrop();
        _cropBar.IsVisible = crop != null;
        if (crop is { } k && _doc.Images is { } infos)
        {
            // Clamped so a slot past the list's end can't throw while the label is being drawn.
            ImageInfo info = infos[Math.Clamp(k.slot, 0, infos.Count - 1)];
            Rect r = new Rect(k.box.A, k.box.B).Normalize();
            // Frame size in points times Dpi/72 gives pixels; at 300 dpi a 72 pt wide frame is
            // shown as 300 px.
            double px = info.Dpi / 72.0;
            _cropText.Text = $"Crop {Math.Round(r.Width * px):0} × {Math.Round(r.Height * px):0} px";
        }
    }

    // The crop frame on the page you're on — the last one drawn there.
    private (int slot, Markup box)? CurrentCrop()
    {
        if (_layout.Count == 0) return null;
        // The current page is clamped into the layout, and the layout entry gives the source page
        // slot that owns the markups.
        int slot = _layout[Math.Clamp(_currentPage, 0, _layout.Count - 1)].Source;
        Markup? box = MarkupsFor(slot).LastOrDefault(m => m.Kind == MarkupKind.Crop);
        return box == null ? null : (slot, box);
    }

    // Cancel takes the crop frame out of the page's markups — one commit, same machinery
    // as delete, so it can be undone. It leaves the picture as it was.
    private void RemoveCrop()
    {
        // Nothing to do when this page has no crop frame.
        if (CurrentCrop() is not var (slot, box)) return;
        SelectMarkup(null);
        CommitMarkups(slot, MarkupsFor(slot).Remove(box), "cancel crop", "Crop cancelled");
        SetTool(Tool.Select);

        // Esc and Enter live on the SCROLLER, and the click on Cancel left focus on the
        // button — so without this the next keypress does nothing until you click the page.
        Scroller.Focus();
    }

    // ✓ Crop or Enter: the pixels inside the frame become a new page at the end of the
    // document, which takes the old page's place in the layout; the other markups on it
    // move along with the crop's corner. One history step, so Ctrl+Z puts it all back.
    private async System.Threading.Tasks.Task ApplyCropAsync()
    {
        if (CurrentCrop() is not var (slot, box) || _doc.Images is not { } infos ||
            _bytes is not { } bytes || _session is not { } session)
            return;

        int place = _layout.FindIndex(e => e.Source == slot);
        // The crop reads infos by page index, so it only goes ahead while the picture list and the
        // session's pages line up one to one and the slot is in range.
        if (place < 0 || infos.Count != session.PageCount || slot >= infos.Count) return;

        ImageInfo info = infos[slot];
        double pt = 72.0 / info.Dpi;
        Rect b = new Rect(box.A, box.B).Normalize();
        // Pixel rectangle of the frame: frame points divided by pt (72/Dpi) give pixels, floored
        // at the left and top and ceiled at the right and bottom so the frame's edge pixels are
        // kept. The 0.001 nudge keeps a corner that sits on a pixel edge, give or take rounding,
        // from taking in one more pixel. Example: at 144 dpi pt is 0.5, so a left edge at 10.0 pt
        // is pixel 20, not 19.
        int x0 = (int)Math.Clamp(Math.Floor(b.X / pt + 0.001), 0, info.Width);
        int y0 = (int)Math.Clamp(Math.Floor(b.Y / pt + 0.001), 0, info.Height);
        int x1 = (int)Math.Clamp(Math.Ceiling(b.Right / pt - 0.001), 0, info.Width);
        int y1 = (int)Math.Clamp(Math.Ceiling(b.Bottom / pt - 0.001), 0, info.Height);
        // Fewer than 2 pixels either way is refused before any bytes are made; x1 can equal x0
        // once both are clamped to the picture's edges.
        if (x1 - x0 < 2 || y1 - y0 < 2)
        {
            ShowToast("That crop is too small. Drag the frame's corners out, or Cancel.", error: true);
            return;
        }
        // The whole-pixel rectangle — not the frame dragged — so the preview is the truth.
        Rect crop = new Rect(x0 * pt, y0 * pt, (x1 - x0) * pt, (y1 - y0) * pt);

        DocumentTab tab = _doc;
        byte[] cropped;
        try
        {
            cropped = await System.Threading.Tasks.Task.Run(() => ImageCrop.AppendCroppedPage(bytes, slot, crop));
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't crop: " + ex.Message, error: true);
            return;
        }
        PdfSession fresh = await System.Threading.Tasks.Task.Run(() => new PdfSession(cropped));
        // Cropping and parsing are awaited off the UI thread; if the tab was switched or closed
        // meanwhile, the finished result belongs to no open tab, so the new session is disposed
        // and nothing is applied.
        if (_doc != tab || !_tabs.Contains(tab))
        {
            fresh.Dispose();
            return;
        }

        // The new page is the first one past the old page count; it gets a fresh layout id
        // and takes the old page's place, with the old page's rotation.
        int fresh0 = session.PageCount;
        UseMergedDocument(cropped, fresh);
        // The new page's picture is the crop's pixel size.
        infos.Add(info with { Width = x1 - x0, Height = y1 - y0 });
        // Markups are kept in page points, so moving them by minus the crop's corner keeps them on
        // the same pixels of the cropped picture. The crop frame itself is dropped.
        Vector shift = new Vector(-crop.X, -crop.Y);
        ImmutableList<Markup> moved = MarkupsFor(slot).Where(m => m.Id != box.Id)
            .Select(m => m.Moved(shift)).ToImmutableList();
        // One more than the largest id in use, in the layout or the slot cache, so the new page's
        // cached render can't clash with an old entry; -1 on empty gives 0.
        int id = _layout.Select(e => e.Id).Concat(_slotCache.Keys.Select(k => k.Item1)).DefaultIfEmpty(-1).Max() + 1;
        var layout = new List<PageEntry>(_layout);
        layout[place] = new PageEntry(id, fresh0, layout[place].Rotation);

        SelectMarkup(null);
        // The state before the crop is saved in one undo step (layout, markups and scales
        // together), which is how Ctrl+Z restores the uncropped page. A new action makes the redo
        // list invalid.
        _undo.Push(new UndoState(_layout, _markups, _scales, "crop"));
        _redo.Clear();
        // The old slot's markups leave with it; an empty list isn't stored for the new page.
        _markups = moved.IsEmpty ? _markups.Remove(slot) : _markups.Remove(slot).SetItem(fresh0, moved);
        // The old page's scale carries over to the new page, if it had one.
        if (_scales.TryGetValue(slot, out double s)) _scales = _scales.SetItem(fresh0, s);

        SetTool(Tool.Select);
        ApplyLayout(layout, id);
        SetFit(FitMode.Page);
        UpdateTitle();
        UpdateEditUi();
        UpdateScaleUi();
        ShowToast($"Cropped to {x1 - x0} × {y1 - y0} px · Ctrl+Z puts the rest back");
        Scroller.Focus();
    }

    // ---- Keyboard ----------------------------------------------------------------------

    // Returns true when the key was used (so the PDF keys don't ALSO run).
    // A modifier chord is never the image's business, and in Edit mode we leave the plain
    // keys to the markup shortcuts rather than taking them for browsing.
    private async System.Threading.Tasks.Task<bool> HandleImageKeyAsync(KeyEventArgs e, bool command)
    {
        if (_doc.Images == null || !_tabs.Contains(_doc)) return false;

        // Ctrl+E: Edit ⇄ back to Viewing.
        if (command && e.Key == Key.E)
        {
            SetViewing(!_viewing);
            return true;
        }
        if (!_viewing)
        {
            // Enter crops (if there's a frame to crop), Esc cancels it.
            if (CurrentCrop() != null && e.KeyModifiers == KeyModifiers.None && _textEditor == null)
            {
                if (e.Key == Key.Enter) { await ApplyCropAsync(); return true; }
                // Esc cancels the crop only when no drag is running, so it doesn't undo the frame
                // halfway through a drag.
                if (e.Key == Key.Escape && _drag == DragMode.None) { RemoveCrop(); return true; }
            }
            return false;
        }
        // Any modifier chord is left for the other shortcuts.
        if (e.KeyModifiers != KeyModifiers.None) return false;

        switch (e.Key)
        {
            case Key.Right: await BrowseAsync(1); return true;
            case Key.Left: await BrowseAsync(-1); return true;
            // int.MinValue and int.MaxValue mean first and last; BrowseAsync reads them that way.
            case Key.Home: await BrowseAsync(int.MinValue); return true;
            case Key.End: await BrowseAsync(int.MaxValue); return true;
            default: return false;
        }
    }

    // Step through the current file's folder by NAME ("sorted how Explorer sorts"): the
    // picture's own siblings are the navigation.
    private async System.Threading.Tasks.Task BrowseAsync(int step)
    {
        if (_path == null || _doc.Images == null) return;
        // The listing is read again on each step so added or removed files are seen.
        _folderCache = null;   // no stale listing: the folder may have changed under us
        var files = FolderPictures(_path);
        int at = files.FindIndex(f => SamePath(f, _path));
        if (at < 0)
        {
            ShowToast("This picture isn't saved in a folder yet, so there's nothing next to it.");
            return;
        }
        int target = step switch
        {
            int.MinValue => 0,
            int.MaxValue => files.Count - 1,
            _ => at + step
        };
        // Off either end, or already there (Home on the first picture), gives a message and no
        // move.
        if (target < 0 || target >= files.Count || target == at)
        {
            ShowToast(step > 0 ? "That's the last picture in this folder" : "That's the first picture in this folder");
            return;
        }

        // Unsaved edits on the picture you leave are asked about first.
        if (!await ConfirmDiscardAsync()) return;
        DocumentTab old = _doc;
        // Taken before opening, since opening adds a tab and moves the current document.
        int place = _tabs.IndexOf(old);

        var existing = FindTab(files[target]);
        if (existing != null)
        {
            SwitchTo(existing);               // already open — keep your edits and place
            return;
        }

        await OpenImageAsync(files[target], viewing: true);
        // When opening fails, OpenImageAsync only shows a toast and _doc stays the old tab.
        if (_doc == old)
        {
            // That one wasn't a picture (or didn't open) — the message is shown, stay put.
            return;
        }
        // Replace the tab we left, in the same place.
        DocumentTab opened = _doc;
        // The opened tab is moved into the old tab's place before the old one is closed, so the
        // strip doesn't shift.
        _tabs.Remove(opened);
        _tabs.Insert(place, opened);
        RemoveTab(old);
    }

    // The images in that picture's folder, sorted how Explorer sorts. Cached per folder so
    // 'one of N' doesn't walk the disk on every redraw.
    //
    // It walks the ONE folder, not subfolders, and skips hidden files. A folder that can't
    // be read gives an empty list.
    private List<string> FolderPictures(string path)
    {
        string folder = Path.GetDirectoryName(Path.GetFullPath(path)) ?? "";
        // A cache hit needs the same folder; BrowseAsync clears the cache to make the next call
        // read the disk.
        if (_folderCache is { } c && SamePath(c.FolderKey, folder)) return c.Files;

        List<string> files;
        try
        {
            files = Directory.EnumerateFiles(folder).Where(f =>
                ImageImport.IsImage(f) && (File.GetAttributes(f) & FileAttributes.Hidden) == 0).ToList();
        }
        catch { files = new List<string>(); }
        // On Windows, StrCmpLogicalW compares the digits in names as numbers, so "2" comes before
        // "10"; elsewhere names are compared as text with case ignored, in the current culture.
        files.Sort(OperatingSystem.IsWindows()
            ? (a, b) => StrCmpLogicalW(Path.GetFileName(a), Path.GetFileName(b))
            : (a, b) => string.Compare(Path.GetFileName(a), Path.GetFileName(b), StringComparison.CurrentCultureIgnoreCase));
        _folderCache = (folder, files);
        return files;
    }

    /// <summary>
    /// Both paths are made full before comparing; case is ignored only on Windows.
    /// </summary>
    private static bool SamePath(string a, string b)
        => string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    // ---- Opening and pasting ---------------------------------------------------------

    // A picture opens like a document, in a tab. The bytes are converted to PDF HERE —
    // everything downstream is the PDF world.
    private async System.Threading.Tasks.Task OpenImageAsync(string? path, byte[]? bytes = null,
        string? name = null, bool viewing = true)
    {
        name ??= Path.GetFileName(path);
        try
        {
            // Pasted bytes come in ready; only a real path is read from disk.
            bytes ??= await File.ReadAllBytesAsync(path!);
            // A copy of the reference for the lambda, since bytes is a captured parameter.
            byte[] raw = bytes;
            var (pdf, pictures) = await System.Threading.Tasks.Task.Run(() => ImageImport.ToPdf(raw, path));
            PdfSession fresh = await System.Threading.Tasks.Task.Run(() => new PdfSession(pdf));
            LoadSession(fresh, path, pdf, null, ImmutableDictionary<int, ImmutableList<Markup>>.Empty);
            // Set after LoadSession, which makes the new tab _doc.
            _doc.Images = pictures;
            SetFit(FitMode.Page);
            // SetViewing also refreshes the chrome, now that Images is set.
            SetViewing(viewing);
            UpdateTitle();
            if (pictures.Count > 1)
                ShowToast($"{name}: {pictures.Count} pages");
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't open " + name + ": " + ex.Message, error: true);
        }
    }

    // Ctrl+V: the clipboard's bitmap opens as a new picture, named for the time it was
    // pasted and placed in the Pictures folder, ready to edit.
    private async System.Threading.Tasks.Task PasteImageAsync()
    {
        IClipboard? clip = Clipboard;
        if (clip == null) return;
        using Bitmap? bmp = await clip.TryGetBitmapAsync();
        if (bmp == null)
        {
            ShowToast("There's no picture on the clipboard to paste. Take a screenshot (Win+Shift+S) or copy an image first.");
            return;
        }
        using var png = new MemoryStream();
        bmp.Save(png);
        // Named by minute, so two pastes in the same minute get the same name.
        string name = $"Pasted image {DateTime.Now:dd-MM-yyyy HHmm}.png";
        string folder = Environment.GetFolderPath(Environment.SpecialFolder.MyPictures);
        // The path is where Ctrl+S will save; nothing is written here, and the bytes are passed
        // in.
        await OpenImageAsync(Path.Combine(folder, name), png.ToArray(), name, viewing: false);

        // Say where Ctrl+S will land before Ctrl+S.
        ShowToast("Pasted as a new picture · Ctrl+S saves it (to " + Path.GetFileName(folder) + " unless you choose elsewhere)");
    }
}
