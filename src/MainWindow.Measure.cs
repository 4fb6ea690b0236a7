using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Threading;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using PdfTool.Pdf;

namespace PdfTool;

/// <summary>
/// Scale, files that carry one, the measure tools, and the name a measurement takes on screen.
/// </summary>
public partial class MainWindow
{
    private string MarkupCsv()
    {
        // The file's own culture whatever the machine's — a CSV editor over there reads the last column
        // at a French or German desk where the decimal is a comma.
        var inv = CultureInfo.InvariantCulture;
        var lines = new StringBuilder("Page,Type,Text or name,Group,No.,Area (m²),Length (m),Perimeter (m),Scale,Status,Colour\r\n");
        foreach (var row in _markupRows!)
        {
            var markup = row.Markup;
            var scale = ScaleFor(row.Source);
            var measure = markup.Kind is MarkupKind.Area or MarkupKind.Distance;
            // In m², not points: a scale is calibrated by ground distance, so paper units are
            // meaningless outside this drawing.
            var area = markup.Kind == MarkupKind.Area ? Measurement.RealArea(markup, scale).ToString("0.00", inv) : "";
            // RealLength is in millimetres; dividing by 1000 gives metres, so 12345 becomes
            // 12.345.
            var distance = markup.Kind == MarkupKind.Distance ? (Measurement.RealLength(markup, scale) / 1000).ToString("0.000", inv) : "";
            // For an area, the length column holds its perimeter.
            var length = markup.Kind == MarkupKind.Area ? (Measurement.RealLength(markup, scale) / 1000).ToString("0.000", inv) : "";
            // A measurement on a page with no scale says so, rather than leaving the column blank.
            var scaleColumn = measure ? scale is null ? "None (paper size)" : Measurement.DescribeScale(scale) : "";
            // Both measurements and counts carry a group. Other markups leave it blank.
            var group = measure ? GroupName(markup) : markup.Kind == MarkupKind.Count ? GroupName(markup) : "";
            // Only counts take a number.
            var n = markup.Kind == MarkupKind.Count ? row.Number.ToString(inv) : "";
            // Pages are 1-based in the file.
            lines.Append(string.Join(",", (row.LayoutIndex + 1).ToString(inv), Csv(MarkupName(markup)), Csv(MarkupDetail(markup)),
                Csv(group), n, area, distance, length, Csv(scaleColumn), Markup.Describe(markup.Status),
                $"#{markup.Color.R:X2}{markup.Color.G:X2}{markup.Color.B:X2}")).Append("\r\n");
        }
        // The totals for each name, after the rows — easier to read than re-adding them in a spreadsheet.
        var sections = new List<string>();
        foreach (var (kind, heading, unit) in new[]
        {
            (MarkupKind.Area, "Area", "m²"),
            (MarkupKind.Distance, "Distance", "m"),
            (MarkupKind.Count, "Count", ""),
        })
        foreach (var (name, count, total) in Subtotals(kind))
        {
            var shown = kind == MarkupKind.Area ? total.ToString("0.00", inv)
                : kind == MarkupKind.Distance ? (total / 1000).ToString("0.000", inv) : count.ToString(inv);
            sections.Add(string.Join(",", heading, Csv(name), count.ToString(inv), shown, unit));
        }
        // With nothing to total, no summary section is written.
        if (sections.Count > 0)
        {
            lines.Append("\r\nSummary by name\r\nType,Name,How many,Total,Unit\r\n");
            foreach (var line in sections)
                lines.Append(line).Append("\r\n");
        }
        return lines.ToString();
    }

    private static string Csv(string value)
    {
        // A free-text measurement label is one line in principle: a newline inside a quoted cell is read
        // back as the same cell, but every reader shows it as a broken row.
        value = value.Replace("\n", " / ");
        // And one that starts like a formula isn't read as one when it's opened.
        if (value.Length > 0 && "=+-@".Contains(value[0])) value = "'" + value;
        // The decimal fields above are pre-formatted — the file's own convention — so they never need this.
        return value.IndexOfAny([',', '"', '\r']) < 0 ? value : "\"" + value.Replace("\"", "\"\"") + "\"";
    }

    private ImmutableDictionary<int, double> _savedScales { get => _doc.SavedScales; set => _doc.SavedScales = value; }
    private ImmutableDictionary<int, double> _fileScales { get => _doc.FileScales; set => _doc.FileScales = value; }
    private ImmutableDictionary<int, double> _scales { get => _doc.Scales; set => _doc.Scales = value; }
    private PdfTool.Pdf.DistanceUnit Unit => _settings.DistanceUnit;

    private void InitMeasure()
    {
        DistanceToolButton.Click += (_, _) => SetTool(Tool.Distance);
        AreaToolButton.Click += (_, _) => SetTool(Tool.Area);
        CalibrateToolButton.Click += (_, _) => SetTool(Tool.Calibrate);

        // The menu is rebuilt as it opens, so it always names the page the toolbar is showing.
        var menu = (MenuFlyout)ScaleButton.Flyout!;
        menu.Opening += (_, _) => BuildScaleMenu(menu);
    }

    /// <summary>
    /// A page with no entry has no scale, and measurements on it read in paper units.
    /// </summary>
    private double? ScaleFor(int source) =>
        _scales.TryGetValue(source, out var scale) ? scale : null;

    private PdfTool.Pdf.Scales SaveScales()
    {
        return SaveScales(_doc);
    }

    // Every scale the tab has now, plus the pages whose scale differs from the file's own — null for a
    // scale the file held that has since been cleared.
    private PdfTool.Pdf.Scales SaveScales(DocumentTab tab)
    {
        // Only pages that differ from the file are written. A page whose scale matches the file's
        // adds nothing to save.
        var wire = new Dictionary<int, double?>();
        foreach (var (source, scale) in tab.Scales)
        {
            // A difference smaller than rounding is no change.
            if (!tab.FileScales.TryGetValue(source, out var from) || Math.Abs(from - scale) > 1e-12)
                wire[source] = scale;
        }
        // A null entry records that the user removed a scale the file had.
        foreach (var source in tab.FileScales.Keys)
            if (!tab.Scales.ContainsKey(source)) wire[source] = null;
        return new Pdf.Scales(tab.Scales, wire, Unit);
    }

    private void CommitScales(ImmutableDictionary<int, double> scales, string label, string toast)
    {
        // The state before the change is pushed first so undo restores it. A new action drops the
        // redo history.
        _undo.Push(new UndoState(_layout, _markups, _scales, label)); _redo.Clear();
        _scales = scales;
        RefreshMarkups(); UpdateScaleUi(); UpdateTitle(); UpdateEditUi();
        ShowToast(toast);
    }

    /// <summary>
    /// The label on the scale button names the scale of the page on screen.
    /// </summary>
    private void UpdateScaleUi()
    {
        var source = _layout.ElementAtOrDefault(_currentPage)?.Source;
        // With no page on screen, the button reads "No scale".
        ScaleText.Text = source is { } s ? Measurement.DescribeScale(ScaleFor(s)) : "No scale";
        // A closed menu is rebuilt here too, so it is current whenever it shows.
        if (!ScaleButton.Flyout!.IsOpen)
            BuildScaleMenu((MenuFlyout)ScaleButton.Flyout);
    }

    private void BuildScaleMenu(MenuFlyout menu)
    {
        menu.Items.Clear();
        var targets = TargetIndices();
        // With no target pages, the menu stays empty.
        if (targets.Count == 0) return;

        // Several layout entries can show the same source page, so each page is scaled once.
        var sources = targets.Select(i => _layout[i].Source).Distinct().ToList();
        var which = Describe(targets);
        // The tick reflects only the first targeted page's scale, even when several pages are
        // targeted.
        var current = ScaleFor(sources[0]);

        menu.Items.Add(new MenuItem { Header = $"Scale for {which}", IsEnabled = false });
        menu.Items.Add(Item("Calibrate from a known length…",
            () => SetTool(Tool.Calibrate)));
        menu.Items.Add(new Separator());
        var presets = new MenuItem { Header = "Drawing scale (PDF at true paper size)" };
        foreach (var ratio in PresetRatios)
        {
            // Presets assume the PDF is at true paper size: one point is 25.4/72 mm, so at 1:100 a
            // point covers 35.28 mm of ground. The scale is stored as ground millimetres per PDF
            // point.
            var scale = ratio * 0.35277777777777775;   // millimetres per PDF point, times the ratio
            // A preset is ticked when the current scale is within a relative 1e-6 of it. An exact
            // comparison would fail for the same ratio computed elsewhere.
            presets.Items.Add(Item($"1:{ratio}", () => ApplyScale(sources, scale, which), current is { } c && Math.Abs(c - scale) / scale < 1e-6));
        }
        menu.Items.Add(presets);
        // Clear appears only when at least one targeted page has a scale.
        if (sources.Any(_scales.ContainsKey))
            menu.Items.Add(Item("Clear scale", () => CommitScales(_scales.RemoveRange(sources), "clear scale", $"Cleared the scale on {which}")));
        menu.Items.Add(new Separator());
        menu.Items.Add(Item("Distances in mm", () => SetUnit(DistanceUnit.Millimetres), Unit == DistanceUnit.Millimetres));
        menu.Items.Add(Item("Distances in m", () => SetUnit(DistanceUnit.Metres), Unit == DistanceUnit.Metres));
    }

    private void ApplyScale(IEnumerable<int> sources, double scale, string which)
        => CommitScales(_scales.SetItems(sources.Select(s => KeyValuePair.Create(s, scale))),
            $"set scale {Measurement.DescribeScale(scale)}", $"Scale set to {Measurement.DescribeScale(scale)} on {which}");

    private void SetUnit(DistanceUnit unit)
    {
        _settings.DistanceUnit = unit;
        _settings.Save();
        // Only the labels change with the unit, so it is not an undoable edit.
        RefreshMarkups();
    }

    // A scale from a length the user reads off the page: the two ends of something of known length are
    // clicked, then its real length is typed in.
    private async Task CalibrateAsync(PdfTool.Controls.PageView page, Markup line)
    {
        var lengthPt = Measurement.Length(line.A, line.B);
        // lengthPt times DisplayScale is the length on screen. Under 8 screen units is treated as
        // a slip, at any zoom.
        if (lengthPt * page.DisplayScale < 8) return;               // a stray click, not a measurement

        var size = _session.PageSizes[page.Source];
        // Pages within 1 point in both width and height count as the same sheet size and may share
        // the calibration.
        var sameSize = _layout.Select(e => e.Source).Distinct()
            .Where(s => Math.Abs(_session.PageSizes[s].Width - size.Width) < 1 && Math.Abs(_session.PageSizes[s].Height - size.Height) < 1)
            .ToList();
        var answer = await Dialogs.AskLengthAsync(this, sameSize.Count);
        if (answer is not { } result) return;
        // Typed length over paper length gives ground units per point. A 50 pt line typed as 5000
        // gives 100.
        var scale = result.Millimetres / lengthPt;
        var apply = result.AllPages ? sameSize : [page.Source];

        // The toast numbers the page by its first place in the layout, 1-based.
        var index = _layout.FindIndex(e => e.Source == page.Source);
        var where = result.AllPages ? $"{apply.Count} pages" : $"page {index + 1}";
        CommitScales(_scales.SetItems(apply.Select(s => KeyValuePair.Create(s, scale))),
            "calibrate scale", $"Calibrated {where}: {Measurement.DescribeScale(scale)}");
        SetTool(Tool.Distance);
    }

    /// <summary>
    /// Warn once when a page with no scale gets measured — until it has one, the readings are paper size.
    /// </summary>
    private void WarnIfNoScale(int source)
    {
        // Warns once at most until ResetScales clears the flag.
        if (_paperWarned || ScaleFor(source) is not null) return;
        _paperWarned = true;
        ShowToast("This page has no scale yet, so measurements show paper size. Set one with the scale button.");
    }

    /// <summary>
    /// Click the corners of a polygon; a double-click, or a click back on the first corner of a closed shape,
    /// finishes it. Cloud takes the same points and is cloudified when it's finished.
    /// </summary>
    private void AreaClick(PdfTool.Controls.PageView page, Avalonia.Point point, int clickCount)
    {
        if (_areaPage is not null && _areaPage != page) CancelArea();
        if (_areaPage is null)
        {
            _areaPage = page;
            _areaPoints.Clear();
            _areaPoints.Add(point);
            _areaDraftId = _nextMarkupId++;
            UpdateAreaDraft(point);
            return;
        }
        // Clicking back within 8 screen units of the first corner closes the shape. This needs at
        // least three corners and never applies to open lines.
        var back = !DrawingPolyline && _areaPoints.Count >= 3 && Measurement.Length(point, _areaPoints[0]) * page.DisplayScale < 8;
        // A double-click finishes without adding the clicked point, since its first click already
        // added it.
        if (clickCount >= 2 || back) FinishArea();
        else
        {
            _areaPoints.Add(point);
            UpdateAreaDraft(point);
        }
    }

    private void UpdateAreaDraft(Avalonia.Point cursor)
    {
        if (_areaPage is not { } page) return;
        page.Draft = AreaMarkup(_areaDraftId, [.. _areaPoints, cursor]);
        page.InvalidateVisual();
    }

    /// <summary>Whether the tool draws an open line through its points rather than a closed shape.</summary>
    private bool DrawingPolyline =>
        _tool is Tool.Line or Tool.Arrow or Tool.Distance;

    private Markup AreaMarkup(int id, Avalonia.Point[] points)
    {
        var kind = _tool switch { Tool.Polygon => MarkupKind.Polygon, Tool.Cloud => MarkupKind.Cloud,
            Tool.Line => MarkupKind.Line, Tool.Arrow => MarkupKind.Arrow, Tool.Distance => MarkupKind.Distance,
            _ => MarkupKind.Area };
        var polyline = DrawingPolyline;
        // An open line ends at its last point. A closed shape's B equals A.
        return new(id, kind, points[0], polyline ? points[^1] : points[0],
            MarkupColour, _settings.LineWidth, "", _settings.FontSize,
            Points: polyline && points.Length < 3 ? null : points,
            Fill: polyline || _tool == Tool.Cloud ? FillStyle.None : _settings.FillStyle,
            HatchSpacing: _settings.HatchSpacing, Font: _settings.MarkupFont,
            End: kind == MarkupKind.Arrow ? _settings.ArrowEnd : Markup.DefaultEnd(kind),
            Landing: kind == MarkupKind.Cloud ? _settings.Landing : 0,
            BothEnds: kind == MarkupKind.Arrow && _settings.ArrowBothEnds,
            LineType: Markup.TakesLineType(kind) ? _settings.LineType : Pdf.LineType.Solid);
    }

    private void FinishArea()
    {
        if (_areaPage is not { } page) return;
        // The points are copied first, because CancelArea clears the list.
        var points = _areaPoints.ToArray();
        CancelArea();
        // An open line needs two points and a closed shape three. Fewer is discarded quietly.
        if (points.Length < (DrawingPolyline ? 2 : 3)) return;
        var markup = AreaMarkup(_areaDraftId, points);
        if (markup.Kind == MarkupKind.Cloud)
        {
            FinishCloud(page, markup);
            return;
        }
        AddMarkup(page.Source, markup);
        if (markup.Kind is MarkupKind.Area or MarkupKind.Distance) WarnIfNoScale(page.Source);
        if (markup.Kind == MarkupKind.Area && _settings.NameAreas)
            Avalonia.Threading.Dispatcher.UIThread.Post(() => BeginNameEdit(page, markup));
    }

    private void CancelArea()
    {
        if (_areaPage is { } page) { page.Draft = null; page.InvalidateVisual(); }
        _areaPage = null;
        _areaPoints.Clear();
    }

    /// <summary>
    /// A polygon point, snapped if snapping's on, then squared up against the previous corner if shift is held.
    /// </summary>
    private Avalonia.Point AreaPoint(PdfTool.Controls.PageView page, Avalonia.Point point, PointerEventArgs e)
    {
        point = Snap(page, point, e);
        return _areaPage == page && _areaPoints.Count > 0
            ? Constrain(_areaPoints[^1], point, e.KeyModifiers.HasFlag(KeyModifiers.Shift), MarkupKind.Line)
            : point;
    }

    /// <summary>
    /// Put the cursor in a markup's name — beside the marker for a Count, above its measurement label
    /// otherwise.
    /// </summary>
    private void BeginNameEdit(PdfTool.Controls.PageView page, Markup m)
    {
        // The page may have closed, or the markup been removed, before this runs. Either way
        // nothing is edited.
        if (!_pages.Contains(page) || MarkupsFor(page.Source).FirstOrDefault(x => x.Id == m.Id) is not { } stored) return;
        if (stored.Kind == MarkupKind.Count)
        {
            // For a Count, the editor opens just right of the marker, about level with its text.
            BeginTextEdit(page, stored.A + new Vector(stored.CountRadius + 6, -stored.FontSize * 0.6), stored);
            return;
        }
        var box = Measurement.LabelBox(stored, Measurement.Label(stored, ScaleFor(page.Source), Unit) ?? "");
        // Otherwise it opens above the label box, one line height plus an 8-unit gap.
        BeginTextEdit(page, new Avalonia.Point(box.X, box.Y - stored.FontSize * 1.15 - 8), stored);
    }

    /// <summary>
    /// Enter finishes the shape being drawn, Escape cancels it, Backspace or Delete steps back a point.
    /// These edit the shape being made, so they don't reach the document-level handler.
    /// </summary>
    private bool HandleAreaKey(Key key)
    {
        if (_areaPage is null) return false;
        switch (key)
        {
            case Key.Enter:     FinishArea(); return true;
            case Key.Escape:    CancelArea(); return true;
            case Key.Back: case Key.Delete:
                // The draft is redrawn ending at the new last point. Removing the only point
                // abandons the shape.
                if (_areaPoints.Count > 1) { _areaPoints.RemoveAt(_areaPoints.Count - 1); UpdateAreaDraft(_areaPoints[^1]); }
                else CancelArea();
                return true;
            default: return false;
        }
    }

    /// <summary>
    /// A new document may warn about a missing scale again. Any shape being drawn is dropped with
    /// the old document.
    /// </summary>
    private void ResetScales() { _scales = _savedScales = _fileScales = ImmutableDictionary<int, double>.Empty; _paperWarned = false; CancelArea(); }

    /// <summary>
    /// A PDF's own scales, read off the thread: opening one shouldn't sit and work out all a large file's
    /// title blocks before the first page shows.
    /// </summary>
    private void ReadScalesInBackground(DocumentTab tab)
    {
        // A file this large isn't parsed a second time for its scales.
        if (tab.Bytes.Length > 419430400) return;
        var (bytes, password) = (tab.Bytes, tab.Password);
        Task.Run(() => ScalePdf.Read(bytes, password))
            .ContinueWith(task => Dispatcher.UIThread.Post(() =>
            {
                // A tab closed while reading, or a read that threw, leaves the tab as it was.
                if (!_tabs.Contains(tab) || !task.IsCompletedSuccessfully) return;
                // An empty result changes nothing and shows no toast.
                var found = task.Result.ToImmutableDictionary();
                if (found.IsEmpty) return;
                // Scales the user set while the file was being read are kept over the file's.
                var pristine = ReferenceEquals(tab.Scales, tab.SavedScales);
                // Both the file baseline and the saved state become what the file holds, so
                // SaveScales afterwards writes only real departures from it.
                tab.FileScales = tab.SavedScales = found;
                // SetItems puts the user's entries over the file's, so a page the user scaled
                // keeps that scale. File pages the user never touched still gain theirs.
                tab.Scales = pristine ? found : found.SetItems(tab.Scales);
                UpdateTabs();
                // A background tab gets its scales but leaves the screen alone.
                if (tab != _doc) return;          // not the document on screen
                RefreshMarkups(); UpdateScaleUi(); UpdateTitle();
                // Scales are compared by their description, so two pages at the same stated ratio
                // count once.
                var distinct = found.Values.Select(v => Measurement.DescribeScale(v)).Distinct().ToList();
                var message = distinct.Count == 1
                    ? $"Scale found in the PDF: {distinct[0]} ({found.Count} page{(found.Count == 1 ? "" : "s")})"
                    : $"Scales found in the PDF on {found.Count} pages";
                ShowToast(message);
            }));
    }
}
