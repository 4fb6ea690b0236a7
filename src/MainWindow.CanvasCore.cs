/*
 * Turns pointer presses, moves and releases on the page viewer into markup actions, with helpers
 * for stamp images and for constraining dragged points. A press picks an action from the button,
 * the current tool and what lies under the pointer. Drag-based actions go through StartDrag, which
 * records the mode, page, start point and original mark and puts a draft copy on the page. Each
 * move rebuilds that draft from the unchanged original rather than from the previous draft. On
 * release the draft is read, CancelDrag clears the shared drag state, and the result is added,
 * replaced with an undo label, or handed to a finishing helper.
 */
using System;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using SkiaSharp;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

/// <summary>Markup interaction on the canvas: drawing, selecting, dragging, and resizing marks.</summary>
public partial class MainWindow
{
    // Selecting and correcting existing markup
    /// <summary>Handles a press on the viewer: panning, the mark menu, selecting, editing, or drawing.</summary>
    private void OnViewerPressed(object? sender, PointerPressedEventArgs e)
    {
        // Presses are ignored when no pages are loaded or when they land on a scrollbar, so
        // scrollbar dragging never starts markup work.
        if (_pages.Count == 0 || e.Source is Visual source && source.FindAncestorOfType<ScrollBar>(true) is not null) return;
        var props = e.GetCurrentPoint(Scroller).Properties;
        // The middle button always pans, whatever tool is active.
        if (props.IsMiddleButtonPressed) { OnPanStart(sender, e); return; }
        // A right press with the Select tool opens the mark's menu if one is hit and the text menu
        // otherwise; with other tools it reaches the left-button check below and returns.
        if (props.IsRightButtonPressed && _tool == Tool.Select)
        {
            if (PageUnder(e) is var (page, point) && HitMarkup(page, point) is var (marked, _, _))
            {
                SelectMarkup((page.Source, marked.Id));
                MarkupMenu(page.Source, marked).Open(Scroller);
                e.Handled = true;
            }
            else ShowTextMenu(e);
            return;
        }
        if (!props.IsLeftButtonPressed) return;
        EndTextEdit(true);
        // The current text selection is saved before clearing so BeginTextSelection below still
        // receives it.
        var keep = _textSelection;
        ClearTextSelection();

        if (PageUnder(e) is not (var pageView, var pagePoint)) { SelectMarkup(null); OnPanStart(sender, e); return; }

        // Clicking an existing mark selects it and arms a move; other clicks draw new marks.
        if (_tool == Tool.Select && HitMarkup(pageView, pagePoint) is var (hit, hitMode, vertex))
        {
            // With form tools off, or for a field marked Foreign, clicking a field fills it in
            // instead of selecting or moving it.
            if (hit.Kind == MarkupKind.Field && (!_settings.FormTools || (hit.Field?.Foreign ?? false)))
            {
                FillField(pageView, hit);
                e.Handled = true;
                return;
            }
            if (hit.Kind == MarkupKind.Field && e.ClickCount == 2)
            {
                SelectMarkup((pageView.Source, hit.Id));
                _ = EditFieldAsync(pageView.Source, hit.Id);
                e.Handled = true;
                return;
            }
            // A Command-modified click on a corner handle deletes that corner rather than dragging
            // it.
            if (hitMode == DragMode.Vertex && IsCommand(e.KeyModifiers))
            {
                RemoveCorner(pageView.Source, hit, vertex);
                e.Handled = true;
                return;
            }
            if (hitMode == DragMode.Bend && IsCommand(e.KeyModifiers))
            {
                // The bend at index vertex is dropped; an empty result is stored as null rather
                // than an empty array.
                var trimmed = (hit.Bends ?? Array.Empty<Point>()).Where((_, i) => i != vertex).ToArray();
                ReplaceMarkup(pageView.Source, hit with { Bends = trimmed.Length == 0 ? null : trimmed }, "remove bend");
                ShowToast("Removed a bend from the leader · Ctrl+Z to undo", false);
                e.Handled = true;
                return;
            }
            // Ctrl-click follows the link instead of selecting it.
            if (hit.Kind == MarkupKind.Link && IsCommand(e.KeyModifiers))
            {
                // A link with no target page is followed using its Text as the destination.
                FollowLink(new PdfLink(hit.Bounds, hit.LinkPage, hit.LinkPage is null ? hit.Text : null));
                e.Handled = true;
                return;
            }
            // Selection happens before the double-click checks so the editors below work on the
            // selected mark; a single click goes on to arm a drag.
            SelectMarkup((pageView.Source, hit.Id));
            if (e.ClickCount == 2 && hit.Kind == MarkupKind.Link)
            {
                _ = EditLinkAsync(pageView.Source, hit);
                e.Handled = true;
                return;
            }
            if (e.ClickCount == 2 && hit.Kind is MarkupKind.Text or MarkupKind.Distance or MarkupKind.Callout)
            {
                // Text marks are edited from their anchor A, while measurements and callouts are
                // edited from their TextOrigin.
                BeginTextEdit(pageView, hit.Kind == MarkupKind.Text ? hit.A : hit.TextOrigin, hit, null);
                e.Handled = true;
                return;
            }
            if (e.ClickCount == 2 && hit.Kind is MarkupKind.Stamp or MarkupKind.Field or MarkupKind.Count)
            {
                BeginNameEdit(pageView, hit);
                e.Handled = true;
                return;
            }
            // The hit vertex index is kept so DragCorner and DragBend know which point the move
            // affects.
            _dragVertex = vertex;
            StartDrag(hitMode, pageView, pagePoint, hit, e);
            return;
        }

        if (_tool == Tool.Select && LinkAt(pageView, pagePoint) is { } link)
        {
            FollowLink(link);
            e.Handled = true;
            return;
        }

        if (_tool == Tool.Select && BeginTextSelection(pageView, pagePoint, e, keep)) return;

        if (_tool == Tool.Text)
        {
            BeginTextEdit(pageView, pagePoint, null, null);
            e.Handled = true;
            return;
        }

        // Polygon and Area always add points here; Cloud and polyline drawing only do so once an
        // area is in progress, so their first press falls through to a normal drag below.
        if (_tool is Tool.Polygon or Tool.Area || (_tool == Tool.Cloud || DrawingPolyline) && _areaPage is not null)
        {
            AreaClick(pageView, AreaPoint(pageView, pagePoint, e), e.ClickCount);
            // Focus goes to the viewer only when no text editor is open, which avoids pulling
            // focus out of an editor.
            if (_textEditor is null) Scroller.Focus();   // so Enter and Esc reach the viewer
            e.Handled = true;
            return;
        }

        if (_tool == Tool.Ink)
        {
            // If BeginInk declines the press, it becomes a pan instead.
            if (BeginInk(pageView, pagePoint, e)) e.Handled = true;
            else OnPanStart(sender, e);
            return;
        }

        if (_tool == Tool.Count)
        {
            PlaceCount(pageView, Snap(pageView, pagePoint, e));
            Scroller.Focus();
            e.Handled = true;
            return;
        }

        if (_tool != Tool.Select)
        {
            // Calibration draws as a plain Line, and any tool not listed falls back to Rectangle.
            var kind = _tool switch
            {
                Tool.Line => MarkupKind.Line, Tool.Arrow => MarkupKind.Arrow,
                Tool.Stamp => MarkupKind.Stamp, Tool.Distance => MarkupKind.Distance,
                Tool.Ellipse => MarkupKind.Ellipse, Tool.Calibrate => MarkupKind.Line,
                Tool.Callout => MarkupKind.Callout, Tool.Link => MarkupKind.Link,
                Tool.Cloud => MarkupKind.Cloud, Tool.Redact => MarkupKind.Redact,
                Tool.Highlight => MarkupKind.Highlight, Tool.Crop => MarkupKind.Crop,
                Tool.Field => MarkupKind.Field, _ => MarkupKind.Rectangle
            };
            Point snapped = Snap(pageView, pagePoint, e);
            // A new mark starts with A and B at the same snapped point, a zero-size box the drag
            // then grows. Its id is consumed here even if the release later discards the mark.
            var markup = new Markup(_nextMarkupId++, kind,
                snapped, snapped, MarkupColour,
                _settings.LineWidth,
                "",
                FontSize: _settings.FontSize,
                Image: kind == MarkupKind.Stamp ? _stamp : null,
                Points: kind == MarkupKind.Cloud ? Corners(snapped, snapped) : null,
                Fill: Hatch.CanFill(kind) ? _settings.FillStyle : FillStyle.None,
                HatchSpacing: _settings.HatchSpacing,
                Font: _settings.MarkupFont,
                End: kind == MarkupKind.Cloud ? LineEnd.None : _settings.ArrowEnd,
                BothEnds: kind == MarkupKind.Arrow && _settings.ArrowBothEnds,
                Landing: kind is MarkupKind.Distance or MarkupKind.Callout ? _settings.Landing : 0);
            // Calibration lines always use a solid line and a fixed colour and width, whatever the
            // current settings.
            markup = markup with { LineType = Markup.TakesLineType(kind) && _tool != Tool.Calibrate
                ? _settings.LineType : LineType.Solid };
            if (_tool == Tool.Calibrate)
                markup = markup with { Color = Color.Parse("#3B82F6"), Width = 1.5 };
            // Redactions and fields are rebuilt by their own constructors but keep the id already
            // assigned.
            if (kind == MarkupKind.Redact) markup = NewRedaction(snapped, snapped) with { Id = markup.Id };
            if (kind == MarkupKind.Highlight) markup = markup with { Color = HighlightColour, Width = 0 };
            if (kind == MarkupKind.Crop) markup = markup with { Color = Colors.White, Width = 0, Fill = FillStyle.None };
            if (kind == MarkupKind.Field) markup = NewField(snapped) with { Id = markup.Id };
            StartDrag(DragMode.Draw, pageView, snapped, markup, e);
        }
        else
        {
            SelectMarkup(null);
            OnPanStart(sender, e);
        }
    }

    private void SetStamp(byte[] bytes, PixelSize pixels, double dpi)
    {
        _stamp = bytes;
        _stampPixels = pixels;
        // The aspect ratio is width over height and is reused by KeepAspect while a new stamp is
        // dragged out.
        _stampAspect = (double)pixels.Width / pixels.Height;
        _stampDpi = dpi;
        SetTool(Tool.Stamp);
    }

    /// <summary>Keeps a stamp's bytes as given when they are modest, otherwise scales them so
    /// the longest side is 2,500 pixels.</summary>
    private static (byte[] Bytes, PixelSize Pixels) PrepareStamp(byte[] bytes)
    {
        // A null decode result means the bytes are not an image SkiaSharp can read, which is
        // reported as an exception.
        using var source = SKBitmap.Decode(bytes) ?? throw new InvalidDataException("not a readable PNG or JPEG");
        if (Math.Max(source.Width, source.Height) <= 2500)
            return (bytes, new PixelSize(source.Width, source.Height));
        // For example, a 4000×3000 image gives ratio 0.625 and is resized to 2500×1875.
        // Math.Max(1, …) keeps a very thin image at least one pixel wide or tall.
        double ratio = 2500.0 / Math.Max(source.Width, source.Height);
        var size = new SKImageInfo(Math.Max(1, (int)(source.Width * ratio)), Math.Max(1, (int)(source.Height * ratio)),
            SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var small = source.Resize(size, new SKSamplingOptions(SKCubicResampler.Mitchell));
        using var image = SKImage.FromBitmap(small);
        // Scaled stamps are always re-encoded as PNG at full quality, whatever the input format.
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        return (png.ToArray(), new PixelSize(small.Width, small.Height));
    }

    private Vector DefaultStampSize(PageView page)
    {
        // For example, 600 pixels at 300 dpi gives 144 points; that width is capped at a third of
        // the page width in page units, floored at 24, and the height follows from the aspect
        // ratio.
        double width = _stampPixels.Width * 72.0 / _stampDpi;          // natural point size
        double onScreen = page.Bounds.Width / page.DisplayScale / 3;  // at most a third of the page
        if (width > onScreen) width = onScreen;
        width = Math.Max(width, 24);
        return new Vector(width, width / _stampAspect);
    }

    private static double Aspect(Markup m)
    {
        var box = new Rect(m.A, m.B).Normalize();
        // A zero-height box reports an aspect of 1 so callers never divide by zero.
        return box.Height > 0 ? box.Width / box.Height : 1;
    }

    /// <summary>Keeps a stamp's proportions while its box is being set: the opposite corner
    /// stays fixed, and the nearer edge follows the pointer.</summary>
    private static Point KeepAspect(Point anchor, Point point, double aspect)
    {
        Point d = point - anchor;
        double w = Math.Abs(d.X), h = Math.Abs(d.Y);
        // For example, anchor (0,0), pointer (100,30) and aspect 2 give w/h ≈ 3.3 > 2, so w
        // becomes 60 and the result is (60,30). The 1e-9 floor stops a division by zero on a flat
        // drag.
        if (w / Math.Max(h, 1e-9) > aspect) w = h * aspect; else h = w / aspect;
        return anchor + new Vector(d.X < 0 ? -w : w, d.Y < 0 ? -h : h);
    }

    private void StartDrag(DragMode mode, PageView page, Point point, Markup markup, PointerPressedEventArgs e)
    {
        _drag = mode;
        _dragPage = page;
        _dragStart = point;
        _dragOriginal = markup;
        // The draft is what the page draws during the drag; HiddenId hides the stored original so
        // it is not drawn twice, and -1 hides nothing for a brand-new mark.
        page.Draft = markup;
        page.HiddenId = mode == DragMode.Draw ? -1 : markup.Id;
        // Capturing the pointer keeps move and release events coming to the viewer even if the
        // pointer leaves it.
        e.Pointer.Capture(Scroller);
        Scroller.Focus();                             // so Enter and Esc reach the viewer
        e.Handled = true;
    }

    private void OnViewerMoved(object? sender, PointerEventArgs e)
    {
        // Ink strokes and text selection take pointer moves before any markup drag.
        if (_inkPage is not null) { MoveInk(e); return; }
        if (DragTextSelection(e)) return;
        if (_drag != DragMode.None && _dragPage is { } page && _dragOriginal is { } original)
        {
            var point = page.ToView(e.GetPosition(page));
            // Only drawing and point-editing modes snap, never whole-mark moves and never stamps,
            // whose aspect ratio snapping would break.
            if (_drag is DragMode.Draw or DragMode.HandleA or DragMode.HandleB
                or DragMode.Vertex or DragMode.InsertVertex or DragMode.Bend or DragMode.InsertBend
                && original.Kind != MarkupKind.Stamp)
                point = Snap(page, point, e, original.Id);
            bool shift = e.KeyModifiers.HasFlag(KeyModifiers.Shift);
            // The delta is measured from the press point and applied to the untouched original, so
            // repeated moves do not accumulate error.
            var delta = point - _dragStart;
            // Arm order matters: the stamp and cloud drawing arms must come before the general
            // Draw arm, and the stamp handle arms before the general handle arms. A Landing drag
            // with no LandingLine falls to the final arm and moves the whole mark.
            page.Draft = _drag switch
            {
                DragMode.Draw when original.Kind == MarkupKind.Stamp =>
                    original with { B = KeepAspect(original.A, point, _stampAspect) },
                // A cloud's vertices closely follow the dragged box while a rectangle stays true.
                DragMode.Draw when original.Kind == MarkupKind.Cloud =>
                    original with { B = point, Points = Corners(original.A, Constrain(original.A, point, shift, MarkupKind.Rectangle)) },
                DragMode.Vertex or DragMode.InsertVertex => DragCorner(original, point, shift),
                DragMode.Bend or DragMode.InsertBend => DragBend(original, point, shift),
                // A callout's middle drags its whole comment box, arrow tip untouched.
                DragMode.MoveBox => original with { B = original.B + delta },
                // A landing drags along its dimension line, which it is pinned to.
                DragMode.Landing when original.LandingLine is { } span =>
                    original with { Landing = Math.Round(Math.Clamp(
                        Math.Abs(point.X - span.From.X), 0, 300)) },
                DragMode.Draw => original with { B = Constrain(original.A, point, shift, original.Kind) },
                DragMode.HandleA when original.Kind == MarkupKind.Stamp =>
                    original with { A = KeepAspect(original.B, point, Aspect(original)) },
                DragMode.HandleB when original.Kind == MarkupKind.Stamp =>
                    original with { B = KeepAspect(original.A, point, Aspect(original)) },
                DragMode.HandleA => original with { A = Constrain(original.B, point, shift, original.Kind) },
                DragMode.HandleB => original with { B = Constrain(original.A, point, shift, original.Kind) },
                _ => original.Moved(delta)
            };
            page.InvalidateVisual();
            return;
        }
        else if (_areaPage is { } areaPage)
        {
            // While an area or polyline is being built, moves update its trailing rubber-band
            // point.
            UpdateAreaDraft(AreaPoint(areaPage, areaPage.ToView(e.GetPosition(areaPage)), e));
        }
        else if (_panStart is null)
            PreviewSnap(e);
        UpdateLinkHint(e);
        UpdateTextCursor(e);
        OnPanMove(sender, e);
    }

    private void OnViewerReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (EndInk(e)) return;
        if (EndTextSelection(e)) return;
        if (_drag == DragMode.None) { OnPanEnd(sender, e); return; }
        var page = _dragPage!;
        var committed = page.Draft;
        var original = _dragOriginal!;
        var mode = _drag;
        // The draft is read before CancelDrag clears it and restores the hidden original; every
        // branch below works from these saved copies.
        CancelDrag();
        e.Pointer.Capture(null);
        if (committed is null) return;

        // Sizeable means the larger side spans at least 4 screen pixels; for example, 3 page units
        // at display scale 1.5 is 4.5 pixels and counts.
        bool sizeable = Math.Max(Math.Abs(committed.B.X - committed.A.X), Math.Abs(committed.B.Y - committed.A.Y))
            * page.DisplayScale >= 4;
        if (mode == DragMode.Draw && _tool == Tool.Calibrate) { _ = CalibrateAsync(page, committed); return; }
        if (mode == DragMode.Draw && committed.Kind == MarkupKind.Cloud)
        {
            // A cloud drag too small to be a box is treated as a click that starts a
            // point-by-point cloud.
            if (sizeable) FinishCloud(page, committed);
            else AreaClick(page, committed.A, 1);
            return;
        }
        if (mode == DragMode.Draw && committed.Kind == MarkupKind.Crop)
        {
            if (sizeable) PlaceCrop(page.Source, committed);
            else ShowToast("Drag a frame around the part of the picture to keep.", false);
            return;
        }
        if (mode == DragMode.Draw && committed.Kind == MarkupKind.Highlight)
        {
            FinishHighlight(page, new Rect(committed.A, committed.B).Normalize(), sizeable);
            return;
        }
        if (mode == DragMode.Draw && DrawingPolyline && !sizeable) { AreaClick(page, committed.A, 1); return; }
        if (mode == DragMode.Draw && committed.Kind == MarkupKind.Link)
        {
            if (sizeable) _ = AddLinkAsync(page.Source, committed);
            else ShowToast("Drag a box over what should be clickable.", false);
            return;
        }
        if (mode == DragMode.Draw && committed.Kind == MarkupKind.Callout)
        {
            // A click simply asks what it says; a box sets both the note and its size.
            if (!sizeable) committed = committed with { B = committed.A + new Vector(24, -24 - committed.FontSize * 2) };
            BeginTextEdit(page, committed.TextOrigin, null, committed);
            return;
        }
        if (mode == DragMode.Draw)
        {
            // A single click places a stamp or field at a default size.
            var box = new Rect(committed.A, committed.B).Normalize();
            if (committed.Kind == MarkupKind.Distance) WarnIfNoScale(page.Source);
            // The box is measured before default sizing; stamps and fields under 8 screen pixels
            // get default sizes, and both are always added, while other kinds under 4 pixels are
            // dropped.
            if (committed.Kind == MarkupKind.Stamp && Math.Max(box.Width, box.Height) * page.DisplayScale < 8)
                committed = committed with { B = committed.A + DefaultStampSize(page) };
            if (committed.Kind == MarkupKind.Field && Math.Max(box.Width, box.Height) * page.DisplayScale < 8)
                committed = committed with { B = committed.A + DefaultFieldSize(committed.Field!.Type) };
            bool large = Math.Max(box.Width, box.Height) * page.DisplayScale >= 4 || committed.Kind is MarkupKind.Stamp or MarkupKind.Field;
            if (large) AddMarkup(page.Source, committed);
            if (committed.Kind == MarkupKind.Field) FieldPlaced(page.Source, committed);
        }
        else if (mode == DragMode.Move ? committed.A != original.A : committed != original)
        {
            int pageOf = page.Source;
            var changed = committed;
            // The default arm covers the HandleA and HandleB resizes; on a callout these move the
            // arrow tip.
            string undo = mode switch
            {
                DragMode.Move => "move " + MarkupName(committed),
                DragMode.MoveBox => "move comment",
                DragMode.Vertex => "move corner",
                DragMode.InsertVertex => "add corner",
                DragMode.Bend => "move bend",
                DragMode.InsertBend => "bend leader",
                DragMode.Landing => "change landing",
                _ => committed.Kind == MarkupKind.Callout ? "move arrow tip" : "resize " + MarkupName(committed)
            };
            ReplaceMarkup(pageOf, changed, undo);
        }
    }

    private void CancelDrag()
    {
        if (_dragPage is { } page)
        {
            page.Draft = null;
            // Resetting HiddenId to -1 makes the page draw every stored mark again.
            page.HiddenId = -1;
            page.InvalidateVisual();
        }
        _drag = DragMode.None;
        _dragPage = null;
        _dragOriginal = null;
    }

    /// <summary>With right angles on, lines, arrows, measurements, and callouts keep to the axes
    /// unless Shift is held; holding Shift constrains a rectangle or ellipse to a square and
    /// other marks to 45° steps.</summary>
    private Point Constrain(Point anchor, Point point, bool shift, MarkupKind kind)
    {
        Vector d = point - anchor;
        // With right angles on and Shift not held, lines, arrows, measurements and callouts snap
        // to the dominant axis; for example, an offset of (30,10) keeps the pointer's X and the
        // anchor's Y.
        bool angled = !shift && _settings.RightAngles
            && kind is MarkupKind.Line or MarkupKind.Arrow or MarkupKind.Distance or MarkupKind.Callout;
        if (angled)
            return Math.Abs(d.X) >= Math.Abs(d.Y) ? new Point(point.X, anchor.Y) : new Point(anchor.X, point.Y);
        // Without Shift, rectangles, ellipses and other marks outside the right-angle group follow
        // the pointer freely.
        if (!shift) return point;
        if (kind == MarkupKind.Rectangle || kind == MarkupKind.Ellipse)
        {
            // The square takes the larger side and keeps each direction's sign, so it can open
            // toward any quadrant.
            double m = Math.Max(Math.Abs(d.X), Math.Abs(d.Y));
            return anchor + new Vector(Math.CopySign(m, d.X), Math.CopySign(m, d.Y));
        }
        double length = Math.Sqrt(d.X * d.X + d.Y * d.Y);
        // For example, an offset of (10,8) is about 38.7°, which rounds to 45°; its length of
        // about 12.8 gives (9.06, 9.06).
        double angle = Math.Round(Math.Atan2(d.Y, d.X) / (Math.PI / 4)) * (Math.PI / 4);
        return anchor + new Vector(Math.Cos(angle) * length, Math.Sin(angle) * length);
    }
}
