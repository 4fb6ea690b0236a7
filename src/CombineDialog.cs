/*
 * Builds a modal window where the user puts together an ordered list of sources to combine. The
 * list starts with the open tabs and can grow with tabs from a flyout menu or with PDFs picked
 * from disk. Every button edits one ObservableCollection, and its CollectionChanged handler keeps
 * the file and page total current. That handler also enables Combine only when at least two
 * entries are listed. The dialog closes with the string "combine" or with null, and ShowAsync
 * returns a snapshot of the list only in the first case.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PdfTool.Pdf;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace PdfTool;

// "Combine PDFs": join several PDFs into one, appended in the list's order. Open tabs
// are offered ready-made, already edited and unsaved changes and all.
static class CombineDialog
{
    /// <summary>
    /// Returns the entries in displayed order, or null when the dialog ends any way other than the
    /// Combine button.
    /// </summary>
    public static async Task<List<CombineSource>?> ShowAsync(Window owner, IReadOnlyList<CombineSource> openTabs,
        FilePickerFileType pdfType, Action<string> showError)
    {
        // The collection copies openTabs, so reordering or removing entries here leaves the
        // caller's list as it was.
        var items = new ObservableCollection<CombineSource>(openTabs);
        var list = new ListBox
        {
            ItemsSource = items,
            Height = 260,
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<CombineSource>((s, _) =>
                new TextBlock { Text = s?.Label, TextTrimming = TextTrimming.CharacterEllipsis, Margin = new Thickness(2, 0) })
        };
        // Shifts the selected entry by the given amount and keeps it selected. With three items
        // and index 2 selected, Move(1) gives j = 3 and does nothing; with no selection, i is -1
        // and nothing happens either.
        void Move(int by)
        {
            int i = list.SelectedIndex, j = i + by;
            if (i < 0 || j < 0 || j >= items.Count) return;
            items.Move(i, j);
            list.SelectedIndex = j;
        }
        var up = Btn("↑", "Move up"); up.Click += (_, _) => Move(-1);
        var down = Btn("↓", "Move down"); down.Click += (_, _) => Move(1);
        var remove = Btn("Remove", "Remove from the list");
        remove.Click += (_, _) =>
        {
            int i = list.SelectedIndex;
            if (i < 0) return;
            items.RemoveAt(i);
            // Selection stays at the same position, or moves to the new last entry. Removing the
            // only entry gives Math.Min(0, -1) = -1, which clears the selection.
            list.SelectedIndex = Math.Min(i, items.Count - 1);
        };

        var tabsMenu = new MenuFlyout();
        foreach (var tab in openTabs)
        {
            var item = new MenuItem { Header = tab.Name };
            // Each click appends the tab again at the end, so the same tab can appear more than
            // once.
            item.Click += (_, _) => items.Add(tab);
            tabsMenu.Items.Add(item);
        }
        var addTab = Btn("Add open tab ▾", "Add one of your open tabs") as Button;
        // With no open tabs the flyout would be empty, so the button is disabled.
        addTab!.IsEnabled = openTabs.Count > 0;
        addTab.Flyout = tabsMenu;

        // The window is created before the file button's handler, which uses its StorageProvider.
        var dialog = new Window
        {
            Title = "Combine PDFs",
            Width = 620,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Background = owner.Background,
            Icon = owner.Icon
        };

        var addFiles = Btn("Add files…", "Add PDFs from this computer");
        addFiles.Click += async (_, _) =>
        {
            var picked = await dialog.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Add PDFs to combine",
                AllowMultiple = true,
                FileTypeFilter = [pdfType]
            });
            foreach (var f in picked)
            {
                string? path = f.TryGetLocalPath();
                // Picked items without a local path are skipped silently.
                if (path is null) continue;
                try
                {
                    // Pages are counted off the UI thread, then the file is appended
                    // at the end of the list.
                    byte[] bytes = await File.ReadAllBytesAsync(path);
                    // The source's delegate returns the array read here, so later changes to the
                    // file on disk are not picked up.
                    int pages = await Task.Run(() => PdfEditor.CountPages(bytes, null));
                    items.Add(new CombineSource(Path.GetFileName(path), Path.GetDirectoryName(path) ?? "",
                        pages, () => bytes));
                }
                catch (Exception ex) { showError($"Couldn't add {Path.GetFileName(path)}: {ex.Message}"); }
            }
        };

        // The line under the list shows the number of files and the total page count.
        TextBlock total = new() { VerticalAlignment = VerticalAlignment.Center, Opacity = .75 };
        // Enabled only while at least two files are listed.
        Button combine = new() { Content = "Combine…", IsDefault = true, MinWidth = 100,
            HorizontalContentAlignment = HorizontalAlignment.Center, Classes = { "accent" } };

        void Describe()
        {
            // One file of 12 pages reads "1 file, 12 pages"; files of 3 and 4 pages read "2 files,
            // 7 pages".
            total.Text = $"{items.Count} file{(items.Count == 1 ? "" : "s")}, {items.Sum(i => i.Pages)} pages";
            combine.IsEnabled = items.Count >= 2;
        }
        items.CollectionChanged += (_, _) => Describe();
        // The first call fills in the text for the starting tabs, since the handler fires only on
        // changes.
        Describe();

        Button cancel = new() { Content = "Cancel", IsCancel = true, MinWidth = 84,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        cancel.Click += (_, _) => dialog.Close(null);
        combine.Click += (_, _) => dialog.Close("combine");

        dialog.Content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children =
            {
                new TextBlock { Text = "Pages are combined in this order. Open tabs are included as they are now, "
                    + "unsaved changes and markups too.", TextWrapping = TextWrapping.Wrap },
                new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { addFiles, addTab } },
                list,
                new DockPanel { Children =
                {
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6,
                        Children = { up, down, remove } }
                }},
                new DockPanel { LastChildFill = false, Children =
                {
                    total,
                    new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8,
                        [DockPanel.DockProperty] = Dock.Right, Children = { cancel, combine } }
                }}
            }
        };

        return await dialog.ShowDialog<string?>(owner) == "combine" ? items.ToList() : null;
    }

    /// <summary>
    /// Makes a button with centred content, a minimum width and a tooltip.
    /// </summary>
    internal static Button Btn(string text, string tip)
    {
        var b = new Button { Content = text, MinWidth = 36,
            HorizontalContentAlignment = HorizontalAlignment.Center };
        ToolTip.SetTip(b, tip);
        return b;
    }
}
