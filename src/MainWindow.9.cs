/*
 * Works out what a press on a page means for markups and builds the markup right-click menu, the
 * copy and status edits behind it, and the corner, bend and cloud finishing steps. HitMarkup
 * checks the selected markup's handles before any markup body, then asks each markup on the page,
 * last first, whether the point falls on its shape. DragCorner and DragBend read the shared _drag
 * mode and _dragVertex index, the same kinds of values HitMarkup returns, and rebuild the markup
 * around the dragged point. CopyToEveryPage and SetStatus change _markups through an undo step,
 * and WithCorners writes an edited corner list back into a markup according to its kind.
 */
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

public partial class MainWindow : Window
{
    /// <summary>The markup the pointer is over, and what dragging it would do: its endpoints, its grab line, or its body.</summary>
    (Markup markup, DragMode kind, int index)? HitMarkup(PageView page, Point point)
    {
        // For example, at a DisplayScale of 2 the reach is 2.5 page units.
        var reach = 5 / page.DisplayScale;             // 5 px on screen, whatever the zoom
        var markups = MarkupsFor(page.Source);
        var shown = SelectedMarkup;
        // Handles are tested only when the selected markup is on this page, and they win over
        // every markup body, even one drawn over them.
        if (shown is not null && _selected?.Page == page.Source)
        {
            // Only the second point of LandingLine is tested, with the wider 1.6× reach, and the
            // index is -1 because there is a single landing handle.
            if (shown.LandingLine is (var bodyEnd, var ignored) && Distance(point, ignored) <= reach * 1.6)
                return (shown, DragMode.Landing, -1);
            // Bends first: they sit on the path, clear of the corners, where a press means reshaping it.
            foreach (var (bend, index) in (shown.Bends ?? []).Select((b, i) => (b, i)))
                if (Distance(point, bend) <= reach * 1.6)
                    return (shown, DragMode.Bend, index);
            // Tested after the bends, so where a bend and a leader midpoint are both within reach
            // the bend wins; the midpoint's index is where DragBend will insert.
            foreach (var (mid, index) in shown.LeaderMidpoints.Select((m, i) => (m, i)))
                if (Distance(point, mid) <= reach * 1.4)
                    return (shown, DragMode.InsertBend, index);
            // A corner hit returns the corner's index for Vertex; an edge-midpoint hit returns the
            // edge's index, which DragCorner turns into an insertion just after that corner.
            if (MarkupPainter.CornerEditable(shown))   // any of its corners, and the spot between two
            {
                foreach (var (vertex, index) in shown.Vertices.Select((v, i) => (v, i)))
                    if (Distance(point, vertex) <= reach * 1.6)
                        return (shown, DragMode.Vertex, index);
                foreach (var (mid, index) in MarkupPainter.EdgeMidpoints(shown).Select((m, i) => (m, i)))
                    if (Distance(point, mid) <= reach * 1.4)
                        return (shown, DragMode.InsertVertex, index);
            }
            else if (shown.Kind is MarkupKind.Text or MarkupKind.Area or MarkupKind.Polygon or MarkupKind.Cloud or MarkupKind.Count)
            { /* a few corners, not two ends: they are all edited by dragging their body */ }
            else if (Distance(point, shown.A) <= reach * 1.6)
                return (shown, DragMode.HandleA, -1);
            else if (shown.Kind != MarkupKind.Callout && Distance(point, shown.B) <= reach * 1.6)
                return (shown, DragMode.HandleB, -1);
        }
        // Walks the list backwards, so where markups overlap the last one in the list is the one
        // picked.
        for (var i = markups.Count - 1; i >= 0; i--)
        {
            var m = markups[i];
            // The margin grows with half the stroke width so a thick stroke is caught anywhere on
            // its ink: width 4 at a reach of 2.5 gives 4.5.
            var g = reach + m.Width / 2;
            // The comment box is tried before the shape, so a press on the box moves the box
            // alone, while a press near the leader moves the whole markup.
            if (m.HasComment && m.CommentBox.Inflate(g).Contains(point))
                return (m, DragMode.MoveBox, -1);
            if (m.LeaderPath is { } path && NearPath(path, point, g))
                return (m, DragMode.Move, -1);
            // Filled rectangles, ellipses and polygons count their inside, unfilled ones only
            // their outline; an area always counts inside; a cloud's margin widens by half a
            // scallop chord; a crop gets double the margin; a distance also answers on its label
            // box; a callout is found only through its box and leader above.
            var hit = m.Kind switch
            {
                MarkupKind.Line or MarkupKind.Arrow => NearPath(m.Path, point, g),
                MarkupKind.Distance => NearPath(m.Path, point, g)
                                       || (Measurement.Label(m, ScaleFor(page.Source), Unit) is { } label
                                           && Measurement.LabelBox(m, label).Contains(point)),
                MarkupKind.Area => InsidePolygon(m.Vertices, point) || NearPolygonEdge(m.Vertices, point, g),
                MarkupKind.Rectangle => (m.Fill != FillStyle.None && new Rect(m.A, m.B).Normalize().Contains(point))
                                        || NearRectangleEdge(new Rect(m.A, m.B).Normalize(), point, g),
                MarkupKind.Ellipse => NearEllipse(new Rect(m.A, m.B).Normalize(), point, g, m.Fill != FillStyle.None),
                MarkupKind.Polygon => (m.Fill != FillStyle.None && InsidePolygon(m.Vertices, point)) || NearPolygonEdge(m.Vertices, point, g),
                MarkupKind.Cloud => NearPolygonEdge(m.Vertices, point, g + Markup.CloudChord(m.Width) * 0.5),
                MarkupKind.Callout => false,
                MarkupKind.Ink => NearPath(m.Vertices, point, g + m.Width),
                MarkupKind.Highlight => m.HighlightRects.Any(r => r.Inflate(g).Contains(point)),
                MarkupKind.Crop => NearRectangleEdge(new Rect(m.A, m.B).Normalize(), point, g * 2),
                _ => m.Bounds.Contains(point),
            };
            if (hit) return (m, DragMode.Move, -1);
        }
        // Null means nothing under the pointer.
        return null;
    }

    /// <summary>The four corners of the box spanned by two diagonal points.</summary>
    static Point[] Corners(Point a, Point b) =>
        [a, new Point(b.X, a.Y), b, new Point(a.X, b.Y)];

    /// <summary>Drops a count marker: the next number, in whatever name the neighbours use.</summary>
    void PlaceCount(PageView page, Point point)
    {
        var markups = MarkupsFor(page.Source);
        var colour = MarkupColour;              // the same colour selects one count
        // Takes the name of the last count marker of this colour on the page, or an empty name
        // when there is none, which starts a new, unnamed count.
        var name = markups.LastOrDefault(m => m.Kind == MarkupKind.Count && m.Color == colour)?.Text ?? "";
        var marker = new Markup(_nextMarkupId++, MarkupKind.Count, point, point, colour,
                                _settings.LineWidth, name, _settings.FontSize);
        // The marker is committed first because its number is worked out from the committed list;
        // if it is missing, GetValueOrDefault gives 0.
        CommitMarkups(page.Source, markups.Add(marker), "add count marker");
        var number = Markup.CountNumbers(MarkupsFor(page.Source)).GetValueOrDefault(marker.Id);
        ShowToast(name.Length > 0 ? $"{name} {number} on this page" : $"Count {number} on this page · double-click a marker to name what's counted · another colour starts a new count", false);
    }

    /// <summary>What the right-click menu offers for the markup under the pointer.</summary>
    ContextMenu MarkupMenu(int source, Markup m)
    {
        var menu = new ContextMenu();
        // A disabled item serving as a heading over the status choices.
        menu.Items.Add(new MenuItem { Header = "Status", IsEnabled = false });
        // One radio item for each status value, with the markup's current status checked.
        foreach (var status in Enum.GetValues<MarkupStatus>())
        {
            var item = new MenuItem
            {
                Header = status == MarkupStatus.None ? "No status" : status.ToString(),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = m.Status == status,
            };
            // The handler captures the page and id, not the markup, so SetStatus looks up the
            // markup as it stands when clicked.
            item.Click += (_, _) => SetStatus(source, m.Id, status);
            menu.Items.Add(item);
        }
        menu.Items.Add(new Separator());
        if (m.Kind == MarkupKind.Redact)
        {
            var looksLike = new MenuItem { Header = "Looks like…" };
            looksLike.Click += (_, _) => OpenLooksLike(source, m.Id);
            menu.Items.Add(looksLike);
        }
        // Settings are offered only for fields whose Field is not Foreign.
        if (m is { Kind: MarkupKind.Field, Field: { Foreign: false } f })
        {
            var settings = new MenuItem { Header = "Field settings…" };
            settings.Click += (_, _) => OpenFieldSettings(f);
            menu.Items.Add(settings);
        }
        if (m.Kind is MarkupKind.Text or MarkupKind.Callout or MarkupKind.Count)
        {
            var rename = new MenuItem { Header = m.Kind == MarkupKind.Count ? "Name what's counted…" : "Name…" };
            rename.Click += (_, _) => RenameMarkup(source, m.Id);
            menu.Items.Add(rename);
        }
        // A measurement, link, count, form field, highlight or crop travels with one page and has no
        // meaning anywhere else; everything else can be laid onto the pages around it at once.
        var isForArea = m.Kind is MarkupKind.Distance or MarkupKind.Area or MarkupKind.Link
                          or MarkupKind.Count or MarkupKind.Field or MarkupKind.Highlight or MarkupKind.Crop;
        // Offered only when the layout holds more than one distinct source page.
        if (!isForArea && _layout.Select(e => e.Source).Distinct().Count() > 1)
        {
            var copyAll = new MenuItem { Header = "Copy to every page" };
            var sizes = _session?.PageSizes;
            // With no sizes known, or every laid-out page the same size, one item copies with no
            // anchor, which means top-left; otherwise a submenu offers every anchor.
            if (sizes is null || _layout.Select(e => sizes[e.Source]).Distinct().Count() <= 1)
            {
                copyAll.Click += (_, _) => CopyToEveryPage(source, m.Id);
            }
            else   // the pages differ — say how they were lined up
            {
                // A bounds centre lying exactly on a page midline counts as left or top, since
                // NearestAnchor compares with a strict greater-than.
                var nearest = sizes is null ? PageAnchor.TopLeft : NearestAnchor(m.Bounds.Center, sizes[source]);
                // OrderBy puts false before true, so the nearest anchor comes first and the rest
                // keep their enum order.
                foreach (var anchor in Enum.GetValues<PageAnchor>().OrderBy(a => a != nearest))
                {
                    var choice = new MenuItem { Header = $"From the {AnchorName(anchor)}" + (anchor == nearest ? " (nearest)" : "") };
                    choice.Click += (_, _) => CopyToEveryPage(source, m.Id, anchor);
                    copyAll.Items.Add(choice);
                }
            }
            menu.Items.Add(copyAll);
        }
        var delete = new MenuItem { Header = $"Delete {MarkupName(m)}" };
        delete.InputGesture = new KeyGesture(Key.Delete, KeyModifiers.None);
        delete.Click += (_, _) => DeleteMarkup(source, m);
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary>
    /// Any anchor other than the four corners is described as the centre.
    /// </summary>
    static string AnchorName(PageAnchor a) => a switch
    {
        PageAnchor.TopLeft => "top-left corner",
        PageAnchor.TopRight => "top-right corner",
        PageAnchor.BottomLeft => "bottom-left corner",
        PageAnchor.BottomRight => "bottom-right corner",
        _ => "centre of the page",
    };

    /// <summary>Which corner of the page a point is nearest.</summary>
    static PageAnchor NearestAnchor(Point p, Size page) => (p.X > page.Width / 2, p.Y > page.Height / 2) switch
    {
        (false, false) => PageAnchor.TopLeft,
        (true, false) => PageAnchor.TopRight,
        (false, true) => PageAnchor.BottomLeft,
        (true, true) => PageAnchor.BottomRight,
    };
  
    /// <summary>
    /// Copies a markup onto every other page, shifted so it keeps its place relative to the chosen
    /// corner or the centre; without an anchor, relative to the top-left corner.
    /// </summary>
    void CopyToEveryPage(int source, int id, PageAnchor? anchor = null)
    {
        // Does nothing when there is no session or the markup id is no longer on the page.
        if (_session is { } session
            && MarkupsFor(source).FirstOrDefault(x => x.Id == id) is { } m)
        {
            // Distinct sources, so a page laid out twice still gets one copy.
            var pages = _layout.Select(e => e.Source).Distinct().Where(s => s != source).ToList();
            if (pages.Count == 0) return;
            var sourceSize = session.PageSizes[source];
            // Works on a local copy of the immutable map; _markups is replaced only after every
            // page is done, so the undo entry holds the state before any copy.
            var markups = _markups;
            foreach (var target in pages)
            {
                var targetSize = session.PageSizes[target];
                // Example: source 600 wide, target 800, TopRight gives an offset of (200, 0), so a
                // markup 50 from the right edge stays 50 from it; Centre shifts by half, 100.
                var overhang = targetSize.Width - sourceSize.Width;
                var underhang = targetSize.Height - sourceSize.Height;
                var offset = anchor switch
                {
                    PageAnchor.TopRight => new Vector(overhang, 0),
                    PageAnchor.BottomLeft => new Vector(0, underhang),
                    PageAnchor.BottomRight => new Vector(overhang, underhang),
                    PageAnchor.Centre => new Vector(overhang / 2, underhang / 2),
                    _ => new Vector(0, 0), // top-left
                };
                var copies = markups.TryGetValue(target, out var existing) ? existing : ImmutableList<Markup>.Empty;
                // Each copy takes a fresh id from _nextMarkupId.
                markups = markups.SetItem(target, copies.Add(m.Moved(offset) with { Id = _nextMarkupId++ }));
            }
            // Pushed with the old _markups before the assignment below, so one Ctrl+Z removes
            // every copy; a new edit clears redo.
            _undo.Push(new UndoState(_layout, _markups, _scales, $"copy {MarkupName(m)} to every page"));
            _redo.Clear();
            _markups = markups;
            RefreshMarkups();
            UpdateTitle();
            UpdateEditUi();
            ShowToast($"Copied the {MarkupName(m)} to {pages.Count} other page{(pages.Count == 1 ? "" : "s")} · Ctrl+Z to undo", false);
        }
    }

    void SetStatus(int source, int id, MarkupStatus status)
    {
        var markup = MarkupsFor(source).FirstOrDefault(x => x.Id == id);
        // A missing markup or an unchanged status leaves no undo entry.
        if (markup is null || markup.Status == status) return;
        ReplaceMarkup(source, markup with { Status = status }, "change status");
        ShowToast(status == MarkupStatus.None ? $"Cleared the {MarkupName(markup)}'s status" : $"Marked the {MarkupName(markup)} {status.ToString().ToLowerInvariant()}", false);
    }

    /// <summary>
    /// Lines keep their ends in A and B and keep Points only with three or more corners; a cloud
    /// keeps its B, which FinishCloud places beside the shape; every other kind puts A and B both
    /// on the first corner.
    /// </summary>
    static Markup WithCorners(Markup m, Point[] corners) =>
        m.Kind is MarkupKind.Line or MarkupKind.Arrow or MarkupKind.Distance
            ? m with { A = corners[0], B = corners[^1], Points = corners.Length >= 3 ? corners : null }
            : m.Kind == MarkupKind.Cloud
                ? m with { A = corners[0], Points = corners }
                : m with { A = corners[0], B = corners[0], Points = corners };

    /// <summary>Moves or inserts the corner under the pointer, constrained against the corner before it.</summary>
    Markup DragCorner(Markup o, Point point, bool shift)
    {
        var corners = o.Vertices.ToList();
        var index = _dragVertex;
        // The index is an edge's; incrementing first puts the new corner between that corner and
        // the next.
        if (_drag == DragMode.InsertVertex) corners.Insert(++index, point);
        if (index < 0 || index >= corners.Count) return o;
        var open = !o.IsPolyline;
        // Shift constrains against the previous corner; the first corner uses the last one for a
        // closed shape, and for a polyline the second one, or itself when it is alone.
        var anchor = index > 0 ? corners[index - 1] : open ? corners[^1] : corners[Math.Min(1, corners.Count - 1)];
        corners[index] = Constrain(anchor, point, shift, MarkupKind.Line);
        return WithCorners(o, [.. corners]);
    }

    /// <summary>Moves or inserts a bend in a callout's leader.</summary>
    Markup DragBend(Markup o, Point point, bool shift)
    {
        if (o.LeaderPath is not { } path) return o;
        var bends = (o.Bends ?? []).ToList();
        var index = _dragVertex;
        // Unlike corners, a bend is inserted at the index itself, and it is constrained against
        // path[index].
        if (_drag == DragMode.InsertBend) bends.Insert(index, point);
        // An index out of range leaves the markup unchanged.
        if (index < 0 || index >= bends.Count) return o;
        var anchor = path[index];
        bends[index] = Constrain(anchor, point, shift, MarkupKind.Callout);
        return o with { Bends = [.. bends] };
    }

    /// <summary>Takes a corner off a shape, keeping a line two points and an enclosing shape a triangle.</summary>
    void RemoveCorner(int source, Markup m, int index)
    {
        // At the minimum, two points for a polyline and three otherwise, nothing changes and an
        // error toast is shown.
        int minimum = m.IsPolyline ? 2 : 3;
        if (m.Vertices.Count <= minimum)
        {
            ShowToast($"A {MarkupName(m)} needs at least {minimum} points.", true);
            return;
        }
        var corners = m.Vertices.Where((_, i) => i != index).ToArray();
        ReplaceMarkup(source, WithCorners(m, corners), "remove corner");
        ShowToast($"Removed a corner from the {MarkupName(m)} · Ctrl+Z to undo", false);
    }

    void FinishCloud(PageView page, Markup cloud)
    {
        // The shape's enclosing box grown by 0.4 of a scallop chord, so the drawn bumps are
        // included.
        var ink = Markup.Enclose(cloud.Vertices).Inflate(Markup.CloudChord(cloud.Width) * 0.4);
        // The rotated width is used, so a sideways page is measured across its displayed width.
        var pageWidth = PageView.RotatedSize(page.SizeInPoints, page.Rotation).Width;
        // The comment box goes MaxZoom to the right of the ink when it and 120 more still fit the
        // page; otherwise it goes MaxZoom plus 120 to the left, never closer than 4 to the edge.
        var boxX = ink.Right + MaxZoom + 120 <= pageWidth ? ink.Right + MaxZoom : Math.Max(4, ink.X - MaxZoom - 120);
        cloud = cloud with { A = cloud.Vertices[0], B = new Point(boxX, Math.Max(4, ink.Y)) };
        // The cloud goes in as pending, with the text edit starting at its text origin.
        BeginTextEdit(page, cloud.TextOrigin, null, pending: cloud);
    }

    /// <summary>Is the point within <paramref name="reach"/> of the ellipse's outline — or, when filled, anywhere inside it?</summary>
    static bool NearEllipse(Rect r, Point p, double reach, bool filled)
    {
        // The ellipse equation for semi-axes ax and ay: 1 or less means the point lies on or
        // inside that ellipse.
        double Value(double ax, double ay) =>
            (p.X - r.Center.X) * (p.X - r.Center.X) / (ax * ax)
            + (p.Y - r.Center.Y) * (p.Y - r.Center.Y) / (ay * ay);
        var rx = r.Width / 2;
        var ry = r.Height / 2;
        // With a radius below the reach, the inner ellipse would have no positive size, so the
        // test falls back to the box grown by the reach.
        if (rx < reach || ry < reach) return r.Inflate(reach).Contains(p);
        var inOuter = Value(rx + reach, ry + reach) <= 1;
        var inInner = Value(rx - reach, ry - reach) <= 1;
        // A ring test: on a circle of radius 10 with reach 2, a point 11 from the centre is inside
        // the outer ellipse (12) and outside the inner one (8), so it hits; a point 5 away hits
        // only when filled.
        return inOuter && (filled || !inInner);
    }
}
