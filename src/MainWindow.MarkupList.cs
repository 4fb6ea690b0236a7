using Avalonia.Controls;
using Avalonia.Input;
using PdfTool.Pdf;

namespace PdfTool;

// The markup list panel, and the canvas keyboard.
public partial class MainWindow
{
    private void InitMarkupList()
    {
        foreach (var (_, label) in MarkupGroups) MarkupFilter.Items.Add(label);
        foreach (var (_, label) in StatusFilters) MarkupStatusFilter.Items.Add(label);
        MarkupFilter.SelectedIndex = MarkupStatusFilter.SelectedIndex = 0;
        // The list's key covers the search and both filters, so each change just refreshes it.
        MarkupSearch.TextChanged += (_, _) => RefreshMarkupList();
        MarkupFilter.SelectionChanged += (_, _) => RefreshMarkupList();
        MarkupStatusFilter.SelectionChanged += (_, _) => RefreshMarkupList();
        // Picking a row goes to its markup; the list filling itself in does not.
        MarkupList.SelectionChanged += (_, _) =>
        {
            if (!_syncingMarkupList && MarkupList.SelectedItem is ListBoxItem { Tag: MarkupRow row })
                GoToMarkup(row);
        };
        MarkupExportButton.Click += async (_, _) => await ExportMarkupsAsync();
        MarkupListButton.Click += (_, _) => ToggleMarkupList();
        MarkupListCloseButton.Click += (_, _) => ToggleMarkupList();
    }

    private void ToggleMarkupList()
    {
        // Kept in the settings, since the reader and the picture view re-derive the panel from it.
        bool open = _settings.MarkupListOpen = !_settings.MarkupListOpen;
        _settings.Save();
        MarkupPanel.IsVisible = open && !_reader && !_viewing;
        MarkupListButton.Classes.Set("active", open);
        RefreshMarkupList();
    }

    // Taken from the indices, since the list's key compares indices.
    private MarkupGroup SelectedGroup => MarkupGroups[Math.Max(0, MarkupFilter.SelectedIndex)].Group;
    private MarkupStatus? SelectedStatus => StatusFilters[Math.Max(0, MarkupStatusFilter.SelectedIndex)].Item1;

    // Never All: the caller handles that.
    private static MarkupGroup GroupOf(MarkupKind kind) => kind switch
    {
        MarkupKind.Distance or MarkupKind.Area => MarkupGroup.Measurements,
        MarkupKind.Count => MarkupGroup.Counts,
        MarkupKind.Stamp or MarkupKind.Link => MarkupGroup.StampsAndLinks,
        MarkupKind.Field => MarkupGroup.Fields,
        MarkupKind.Redact => MarkupGroup.Redactions,
        MarkupKind.Text or MarkupKind.Callout or MarkupKind.Highlight => MarkupGroup.Comments,
        // Lines, arrows, the closed shapes, clouds, free writing and crop frames.
        _ => MarkupGroup.Shapes,
    };

    /// <summary>The canvas keyboard: a shape being drawn first, then Delete, Esc and the tool
    /// letters. False when the key is none of these, so the page keys still get it.</summary>
    private bool HandleMarkupKey(KeyEventArgs e)
    {
        if (HandleAreaKey(e.Key)) return true;
        // Only the selected markup is deleted with the Delete key.
        if (e.Key == Key.Delete && _selected is { } s && SelectedMarkup is { } selected)
        {
            DeleteMarkup(s.Page, selected);
            return true;
        }
        if (e.Key == Key.Escape && (_drag != DragMode.None || _tool != Tool.Select || _selected != null))
        {
            CancelDrag();
            SetTool(Tool.Select);
            SelectMarkup(null);
            return true;
        }
        if (e.KeyModifiers != KeyModifiers.None) return false;
        if (e.Key == Key.F3) ToggleSnap();
        else if (e.Key == Key.F8) ToggleRightAngles();
        // S places the last stamp: the one picked this session, else the one used last time;
        // with neither, the stamp menu opens to pick one.
        else if (e.Key == Key.S && _stamp == null
            && _stampLibrary.Entries.Find(entry => entry.Id == _settings.LastStampId) is { } last) UseStamp(last);
        else if (e.Key == Key.S && _stamp == null) StampToolButton.Flyout?.ShowAt(StampToolButton);
        else if (e.Key switch
        {
            Key.V => Tool.Select, Key.L => Tool.Line, Key.A => Tool.Arrow, Key.R => Tool.Rectangle,
            Key.E => Tool.Ellipse, Key.P => Tool.Polygon, Key.T => Tool.Text, Key.B => Tool.Callout,
            Key.C => Tool.Cloud, Key.H => Tool.Link, Key.S => Tool.Stamp, Key.D => Tool.Distance,
            Key.M => Tool.Area, Key.N => Tool.Count, Key.K => Tool.Calibrate, Key.X => Tool.Redact,
            Key.I => Tool.Highlight, Key.F => Tool.Ink, _ => (Tool?)null
        } is { } tool) SetTool(tool);
        else return false;
        return true;
    }
}
