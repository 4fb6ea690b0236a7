using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Data;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using PdfTool.Pdf;

namespace PdfTool;

// The markup list, in its own file.
public partial class MainWindow
{
    // ---- the list on the right ----

    // What a row says about a markup: for a link the page it goes to, for a field the value it
    // holds, for a redaction its style - and otherwise its text.
    private string MarkupDetail(Markup m)
    {
        switch (m.Kind)
        {
            case MarkupKind.Link:
                if (m.LinkPage is { } went)
                {
                    int at = _layout.FindIndex(e => e.Source == went);
                    // If the target page is not in the layout, the link's own text is shown
                    // instead of a page number.
                    return at >= 0 ? $"Goes to page {at + 1}" : m.Text;
                }
                return m.Text;

            case MarkupKind.Field:
                if (m.Field is { } fld)
                    return fld.Type is FieldType.Checkbox or FieldType.Radio
                        ? fld.Name + (fld.Type == FieldType.Radio ? " · " + fld.Export : "") +
                          ": " + (m.Text == "Yes" ? "ticked" : "not ticked")
                        : fld.Name + ": " + (m.Text.Length > 0 ? m.Text : "(empty)");
                return m.Text;

            case MarkupKind.Redact:
                return DescribeRedactStyle(
                    Enum.TryParse(m.Text, out RedactStyle style) ? style : RedactStyle.Black) +
                       " · applied when saved";

            default:
                return m.Text;
        }
    }

    // Every markup, page by page in reading order - the source of both the list and its count.
    // A page shown more than once is listed only once.
    private List<MarkupRow> AllMarkupRows()
    {
        var rows = new List<MarkupRow>();
        var seen = new HashSet<int>();

        for (int at = 0; at < _layout.Count; at++)
        {
            int source = _layout[at].Source;
            // A page laid out twice would list its markups twice and double every total; only its
            // first appearance is kept, so a row's page number is the first place that page shows.
            if (!seen.Add(source))
                continue;
            var all = MarkupsFor(source);
            var numbers = Markup.CountNumbers(all);
            // Rows are banded by vertical position in steps of 20 units, then read left to right,
            // so markups whose tops differ by a few units still sort as one line. Tops at 38 and
            // 45 both round to band 2 and order by X.
            rows.AddRange(all
                .OrderBy(m => Math.Round(m.Bounds.Y / 20))
                .ThenBy(m => m.Bounds.X)
                .Select(m => new MarkupRow(at, source, m, numbers.GetValueOrDefault(m.Id))));
        }
        return rows;
    }

    // Rebuilt only when what it shows changes - a page, a markup, a scale, a filter or the unit -
    // and not on a navigation or a zoom. A list that scrolled back to the top every time you
    // picked a markup was a trap.
    private void RefreshMarkupList()
    {
        if (!MarkupPanel.IsVisible)
            return;

        // The tuple compares the references of the document, markup, layout and scale collections,
        // not their contents, so whatever changes them has to replace the object for the list to
        // be rebuilt.
        var key = (_doc, _markups, _layout, _scales, Unit,
            MarkupSearch.Text ?? "", MarkupFilter.SelectedIndex, MarkupStatusFilter.SelectedIndex);
        if (!Equals(key, _listedKey))
        {
            _listedKey = key;
            var group = SelectedGroup;
            var status = SelectedStatus;
            string search = (MarkupSearch.Text ?? "").Trim();

            _markupRows = AllMarkupRows()
                .Where(r => group == MarkupGroup.All || GroupOf(r.Markup.Kind) == group)
                .Where(r => !status.HasValue || r.Markup.Status == status.Value)
                .Where(r => search.Length == 0 || RowText(r).Contains(search, StringComparison.CurrentCultureIgnoreCase))
                .ToList();

            // Set while the items are replaced, so that selection changes raised by clearing and
            // refilling the list are not taken as the user picking a markup.
            _syncingMarkupList = true;
            MarkupList.Items.Clear();
            foreach (var row in _markupRows)
            {
                var item = new ListBoxItem { Tag = row, Content = RowView(row), Padding = new Thickness(6, 5) };

                // Right click works on the row under the pointer, without selecting it first - so
                // you can tidy up a row without losing your place in the document.
                item.ContextRequested += (_, e) =>
                {
                    MarkupMenu(row.Source, row.Markup).Open(item);
                    e.Handled = true;
                };
                MarkupList.Items.Add(item);
            }
            _syncingMarkupList = false;

            // The title counts every markup in the document, whatever the filters hide; the footer
            // counts only the rows shown.
            int total = _markups.Values.Sum(l => l.Count);
            MarkupListTitle.Text = total == 0 ? "Markups" : $"Markups ({total})";
            MarkupTotals.Text = Totals();
            MarkupExportButton.IsEnabled = _markupRows.Count > 0;
        }

        // The selection follows the document, not the list above - it's the same selection
        // whatever the list is showing.
        _syncingMarkupList = true;
        // The selection is a pair of source page and markup id; if the selected markup is filtered
        // out, nothing in the list is selected.
        var chosen = _selected is { } s
            ? MarkupList.Items.OfType<ListBoxItem>().FirstOrDefault(item =>
                  item.Tag is MarkupRow r && r.Source == s.Item1 && r.Markup.Id == s.Item2)
            : null;

        MarkupList.SelectedItem = chosen;
        if (chosen != null)
            MarkupList.ScrollIntoView(chosen);
        _syncingMarkupList = false;
    }

    // What a row is searched by.
    private string RowText(MarkupRow r) =>
        $"{MarkupName(r.Markup)} p{r.LayoutIndex + 1} {MarkupDetail(r.Markup)} {RowValue(r)}" +
        $" {Markup.Describe(r.Markup.Status)}";

    private string RowValue(MarkupRow r)
    {
        // Count markups have no measured value; their row shows the number taken from the page's
        // own numbering.
        if (r.Markup.Kind == MarkupKind.Count)
            return $"No. {r.Number}";
        return Measurement.Value(r.Markup, ScaleFor(r.Source), Unit);
    }

    private Control RowView(MarkupRow row)
    {
        var m = row.Markup;
        string kind = MarkupName(m);

        var header = new DockPanel();
        var page = new TextBlock
        {
            Text = $"p. {row.LayoutIndex + 1}",
            FontSize = 11,
            Opacity = 0.65,
            VerticalAlignment = VerticalAlignment.Center
        };
        DockPanel.SetDock(page, Dock.Right);
        header.Children.Add(page);

        if (m.Status != MarkupStatus.Open && StatusColours.TryGetValue(m.Status, out var colour))
        {
            var pill = new Border
            {
                Background = new SolidColorBrush(Color.Parse(colour), 1),
                CornerRadius = new CornerRadius(3),
                Padding = new Thickness(5, 0),
                Margin = new Thickness(0, 0, 6, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Child = new TextBlock { Text = m.Status.ToString(), FontSize = 10, Foreground = Brushes.White }
            };
            DockPanel.SetDock(pill, Dock.Right);
            header.Children.Add(pill);
        }

        header.Children.Add(new TextBlock
        {
            Text = char.ToUpper(kind[0]) + kind[1..],
            FontSize = 12,
            FontWeight = FontWeight.SemiBold
        });

        var text = new StackPanel { Spacing = 1 };
        text.Children.Add(header);
        string detail = MarkupDetail(m);
        if (!string.IsNullOrEmpty(detail))
            text.Children.Add(new TextBlock
            {
                Text = detail,
                FontSize = 12,
                TextWrapping = TextWrapping.Wrap,
                MaxLines = 3,
                TextTrimming = TextTrimming.CharacterEllipsis
            });
        string value = RowValue(row);
        // Null from the measurement means the markup has nothing to measure, and no value line is
        // added.
        if (value != null)
            text.Children.Add(new TextBlock { Text = value, FontSize = 12, Opacity = 0.8 });

        var swatch = new Ellipse
        {
            Width = 10,
            Height = 10,
            Fill = new SolidColorBrush(m.Color, 1),
            Margin = new Thickness(0, 4, 8, 0),
            VerticalAlignment = VerticalAlignment.Top
        };

        // Rejected ones stay in view for a record, but are plainly not taken.
        var panel = new DockPanel
        {
            Opacity = m.Status is MarkupStatus.Rejected or MarkupStatus.Withdrawn ? 0.6 : 1
        };
        DockPanel.SetDock(swatch, Dock.Left);
        panel.Children.Add(swatch);
        panel.Children.Add(text);
        return panel;
    }

    // Measurements collected under one name, to sum by name. The name comes from the label: the
    // part before a number at the end, so "Plain C 1" and "plain C 2" add up as one name. A
    // measurement with no label goes under its kind.
    private static string GroupName(Markup m)
    {
        string text = m.Text.Trim();
        if (text.Length == 0)
            return m.Kind == MarkupKind.Count ? "Count" : "(unnamed)";
        // Strips a trailing number, an optional single letter and the separators before it: "Plain
        // C 1" and "Plain C-2b" both become "Plain C". If the label is only a number, nothing is
        // left and the whole label is kept.
        string strip = System.Text.RegularExpressions.Regex.Replace(text, @"[\s\-_#.]+\d+[A-Za-z]?$", "").Trim();
        return strip.Length > 0 ? strip : text;
    }

    // The listed markups of one kind, by name: how many, and their total length, area or count.
    private List<(string name, int count, double total)> Subtotals(MarkupKind kind)
    {
        return _markupRows
            .Where(r => r.Markup.Kind == kind)
            .GroupBy(r => GroupName(r.Markup), StringComparer.CurrentCultureIgnoreCase)
            .Select(g => (
                name: g.Key,
                count: g.Count(),
                total: g.Sum(r => kind switch
                {
                    MarkupKind.Distance => Measurement.RealLength(r.Markup, ScaleFor(r.Source)),
                    MarkupKind.Area => Measurement.RealArea(r.Markup, ScaleFor(r.Source)),
                    _ => 1
                })))
            .ToList();
    }

    private string FormatTotal(MarkupKind kind, double total) => kind switch
    {
        MarkupKind.Distance => Measurement.FormatLength(total, Unit),
        MarkupKind.Area => total.ToString("N2", CultureInfo.CurrentCulture) + " m²",
        _ => total.ToString("N0", CultureInfo.CurrentCulture)
    };

    // What the footer shows: how many, how they break down by review status, and the totals -
    // with a breakdown by name underneath whenever there are names to break down by.
    private string Totals()
    {
        if (_markupRows.Count == 0)
            return _markups.IsEmpty ? "No markups yet." : "Nothing matches.";

        var lines = new List<string> { $"{_markupRows.Count} shown" + StatusSummary() };

        // One line per kind, and its figure broken up underneath wherever names are what
        // distinguishes them.
        foreach (var (kind, word) in new (MarkupKind kind, string word)[]
        {
            (MarkupKind.Area, "Areas"),
            (MarkupKind.Distance, "Distances"),
            (MarkupKind.Count, "Counts")
        })
        {
            var groups = Subtotals(kind);
            if (groups.Count == 0)
                continue;

            double all = groups.Sum(g => g.total);
            int count = groups.Sum(g => g.count);
            string head = kind == MarkupKind.Count ? $"{word}: {count}" : $"{word}: {count}, {FormatTotal(kind, all)}";

            // A name per row is only worth showing where there are names to show.
            bool named = groups.Count > 1 || groups[0].name is not ("(unnamed)" or "Count");
            if (named)
                head += "\n" + string.Join("\n", groups.Select(g =>
                    "   " + g.name + (g.count > 1 && kind != MarkupKind.Count ? $" ×{g.count}" : "") +
                    ": " + FormatTotal(kind, g.total)));
            lines.Add(head);
        }

        // A scale set on the page is all it takes to make the totals true.
        var scaled = _markupRows.Where(r => r.Markup.Kind is MarkupKind.Distance or MarkupKind.Area).ToList();
        // Only distances and areas need a scale; counts are left out of this check.
        int unscaled = scaled.Count(r => ScaleFor(r.Source) is null);
        if (unscaled > 0)
            lines.Add(unscaled == scaled.Count
                ? "Paper size: no scale set."
                : "Some at paper size: no scale set.");
        return string.Join("\n", lines);
    }

    // " · 2 open, 1 done" - nothing when none are open, done or rejected.
    private string StatusSummary()
    {
        // Statuses other than open, done and rejected, such as withdrawn, are not counted here,
        // though the rows are still in the "shown" total.
        var counts = new[] { MarkupStatus.Open, MarkupStatus.Done, MarkupStatus.Rejected }
            .Select(s => (status: s, count: _markupRows.Count(r => r.Markup.Status == s)))
            .Where(p => p.count > 0)
            .Select(p => $"{p.count} {p.status.ToString().ToLowerInvariant()}")
            .ToList();

        return counts.Count == 0 ? "" : " · " + string.Join(", ", counts);
    }

    private void GoToMarkup(MarkupRow row)
    {
        // The row may refer to a layout position that no longer exists once the pages have
        // changed; such a row is ignored rather than revealed.
        if (row.LayoutIndex >= _pages.Count)
            return;
        // Selecting a markup is only done in the Select tool, so the tool is switched first.
        if (_tool != Tool.Select)
            SetTool(Tool.Select);
        Reveal(row.LayoutIndex, row.Markup.Bounds, false);
        SelectMarkup((row.Source, row.Markup.Id));
    }

    private async Task ExportMarkupsAsync()
    {
        if (_markupRows.Count == 0)
            return;

        var folder = _path == null
            ? null
            : await StorageProvider.TryGetFolderFromPathAsync(System.IO.Path.GetDirectoryName(_path));
        string suggested = _path == null ? "Markups" : System.IO.Path.GetFileNameWithoutExtension(_path) + " markups";

        var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = "Export markups",
            SuggestedFileName = suggested + ".csv",
            SuggestedStartLocation = folder,
            DefaultExtension = "csv",
            FileTypeChoices = new[]
            {
                new FilePickerFileType("CSV (spreadsheet)")
                {
                    Patterns = new[] { "*.csv" },
                    MimeTypes = new[] { "text/csv" },
                    AppleUniformTypeIdentifiers = new[] { "public.comma-separated-values-text" }
                }
            },
            ShowOverwritePrompt = true
        });

        // Null when the picker was cancelled, or when the chosen file has no local path, such as
        // some sandboxed or remote locations; in either case nothing is written.
        string path = file?.TryGetLocalPath();
        if (path == null)
            return;

        try
        {
            // Written with a UTF-8 byte order mark, so spreadsheet programs read non-ASCII text
            // such as "m²" correctly.
            await File.WriteAllTextAsync(path, MarkupCsv(), new UTF8Encoding(true));
            ShowToast($"Exported {_markupRows.Count} markup{(_markupRows.Count == 1 ? "" : "s")} " +
                      $"to {System.IO.Path.GetFileName(path)}");
        }
        catch (Exception ex)
        {
            // Any failure to write, such as a file open elsewhere or no permission, is reported as
            // a toast rather than thrown.
            ShowToast("Couldn't export the markups: " + ex.Message, error: true);
        }
    }
}
