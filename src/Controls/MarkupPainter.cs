/*
 * Paints annotation markups onto an Avalonia drawing context so that on-screen output follows the
 * layout the PDF export uses. Draw switches on the markup's kind and hands the shape, its ends,
 * fill, label or form field to small helpers that share brushes and pens built once at type load.
 * Decoded stamp images are cached per byte array, and the static ShowFieldNames switch affects
 * every field drawn. DrawSelection is a separate pass that adds a dashed bounding box and edit
 * handles, sized by the zoom scale so they stay the same on-screen size.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using Avalonia;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PdfTool.Pdf;

namespace PdfTool.Controls;

public static class MarkupPainter
{
    /// <summary>
    /// One family per MarkupFont value, in the order GetValues returns them. FamilyFor indexes this
    /// array by the enum's numeric value, so it finds the right family only while the MarkupFont
    /// values run 0, 1, 2 and so on.
    /// </summary>
    static readonly FontFamily[] Families = System.Enum.GetValues<MarkupFont>()
        .Select(f => new FontFamily($"avares://{Edition.Assembly}/Assets/Fonts#{MarkupFonts.Get(f).Family}")).ToArray();

    public static FontFamily Font => FamilyFor(MarkupFont.Standard);
    public static FontFamily FamilyFor(MarkupFont font) => Families[(int)font];

    /// <summary>
    /// Each newline starts a new line of text. Empty lines draw nothing, but the index still
    /// advances, so the lines after a blank one keep their place.
    /// </summary>
    public static void DrawText(DrawingContext context, string text, Point origin, double size, MarkupFont font, IBrush brush)
    {
        var info = MarkupFonts.Get(font);
        var face = new Typeface(FamilyFor(font));
        var lines = text.Split('\n');
        for (int i = 0; i < lines.Length; i++)
        {
            if (lines[i].Length == 0) continue;
            var line = new FormattedText(lines[i],
                System.Globalization.CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                face, size, brush);
            // Markup text and the exported PDF share one layout: each line sits
            // `LineHeight` below the last at the font's ascent, rather than
            // letting the shaping engine space lines on its own.
            var top = origin.Y + (info.Ascent + i * info.LineHeight) * size;
            // FormattedText is positioned by its top-left corner, so subtracting its own Baseline
            // puts the glyph baseline exactly at `top`.
            context.DrawText(line, new Point(origin.X, top - line.Baseline));
        }
    }

    static readonly IBrush SelectionBrush = new SolidColorBrush(Color.Parse("#3B82F6"));
    static readonly IBrush LinkTint = new SolidColorBrush(Color.Parse("#3B82F6"), 0.1);
    static readonly IBrush CropShade = new SolidColorBrush(Colors.Black, 0.5);
    static readonly IBrush MosaicDark = new SolidColorBrush(Color.Parse("#8A8A8A"));
    static readonly IBrush MosaicLight = new SolidColorBrush(Color.Parse("#B4B4B4"));
    static readonly Pen PendingRedaction = new(new SolidColorBrush(Color.Parse("#E53935")), 1,
        new DashStyle([3, 2], 0));
    static readonly Pen LinkOutline = new(new SolidColorBrush(Color.Parse("#3B82F6"), 0.7), 0.75,
        new DashStyle([4, 3], 0));
    static readonly IBrush FieldTint = new SolidColorBrush(Color.Parse("#3B82F6"), 0.08);
    static readonly Pen FieldBorder = new(new SolidColorBrush(Color.Parse("#3B82F6"), 0.55), 0.75);
    static readonly IBrush FieldHint = new SolidColorBrush(Color.Parse("#999999"));
    static readonly IBrush FieldName = new SolidColorBrush(Color.Parse("#1E63D6"));
    public static bool ShowFieldNames { get; set; }

    // Decoded once per markup, not per repaint: a live-zoom frame would otherwise
    // decode every stamp again.
    static readonly ConditionalWeakTable<byte[], Bitmap> Bitmaps = new();

    /// <param name="label">Distance/Area readout; null when the owner has not attached one.</param>
    public static void Draw(DrawingContext context, Markup m, string? label = null)
    {
        // `pen` is a plain solid stroke used for arrowheads, leaders, clouds, ink and distance
        // lines. `linePen` adds the dash pattern from LineType and is used only for lines, arrow
        // shafts and shape outlines.
        var brush = new SolidColorBrush(m.Color);
        var pen = new Pen(brush, m.Width, null, PenLineCap.Round, PenLineJoin.Round);
        var linePen = LinePen(m, brush);
        switch (m.Kind)
        {
            case MarkupKind.Line:
            {
                DrawPath(context, linePen, m.Path);
                break;
            }

            case MarkupKind.Arrow:
            {
                // The heads go on the endpoints the user placed; the shaft stops
                // short of each head.
                var shaft = m.Path.ToList();
                shaft[^1] = Markup.ShaftEnd(m.LastFrom, m.B, m.Width, m.End);
                if (m.BothEnds) shaft[0] = Markup.ShaftEnd(m.FirstTo, m.A, m.Width, m.End);
                DrawPath(context, linePen, shaft);
                DrawHead(context, m.LastFrom, m.B, m.Width, pen, brush, m.End);
                if (m.BothEnds) DrawHead(context, m.FirstTo, m.A, m.Width, pen, brush, m.End);
                break;
            }

            case MarkupKind.Link:
            {
                var r = new Rect(m.A, m.B).Normalize();
                // A positive width draws a solid border in the markup's colour. A zero width shows
                // the link as a faint tinted area with a dashed outline.
                if (m.Width > 0)
                    context.DrawRectangle(null, new Pen(brush, m.Width), r);
                else
                {
                    context.DrawRectangle(LinkTint, LinkOutline, r);
                }

                break;
            }

            case MarkupKind.Callout:
            {
                DrawLeader(context, m, pen, brush);
                if (m.LandingLine is var (shoulder, landing))
                    context.DrawLine(pen, shoulder, landing);
                if (m.HasComment)
                    DrawComment(context, m, brush);
                break;
            }

            case MarkupKind.Cloud:
            {
                // Stroke only.
                if (CloudGeometry(m) is { } cloud) context.DrawGeometry(null, pen, cloud);
                DrawLeader(context, m, pen, brush);
                if (m.LandingLine is var (origin, end))
                    context.DrawLine(pen, origin, end);
                if (m.HasComment)
                    DrawComment(context, m, brush);
                break;
            }

            // The fill goes first so that the outline stroke is painted on top of it.
            case MarkupKind.Rectangle: case MarkupKind.Ellipse: case MarkupKind.Polygon:
                if (Outline(m) is { } shape)
                {
                    DrawFill(context, m, shape);
                    context.DrawGeometry(null, linePen, shape);
                }

                break;

            case MarkupKind.Stamp:
                if (StampBitmap(m.Image) is { } bitmap)
                {
                    // Preview the resample quality the PDF output will get: without
                    // this, a strong downsample shows aliasing speckle.
                    using (context.PushRenderOptions(new RenderOptions
                    {
                        BitmapInterpolationMode = BitmapInterpolationMode.HighQuality,
                    }))
                        context.DrawImage(bitmap, new Rect(m.A, m.B).Normalize());
                }
                break;

            case MarkupKind.Text:
                DrawText(context, m.Text, m.A, m.FontSize, m.Font, brush);
                break;

            case MarkupKind.Field:
                DrawField(context, m);
                break;

            // Four translucent bands darken everything outside the crop rectangle. The left and
            // right bands span only the rectangle's height, so no area is covered twice and the
            // shade stays the same everywhere.
            case MarkupKind.Crop:
            {
                var band = new Rect(m.A, m.B).Normalize();
                // Far beyond any page size, so the shade reaches past every visible edge at any
                // pan or zoom.
                const double beyond = 100_000;
                context.FillRectangle(CropShade,
                    new Rect(-beyond, -beyond, 2 * beyond, band.Top + beyond));
                context.FillRectangle(CropShade,
                    new Rect(-beyond, band.Bottom, 2 * beyond, beyond));
                context.FillRectangle(CropShade,
                    new Rect(-beyond, band.Top, band.Left + beyond, band.Height));
                context.FillRectangle(CropShade,
                    new Rect(band.Right, band.Top, beyond, band.Height));
                // A white solid stroke under a black dashed one keeps the crop edge visible on
                // both light and dark pages.
                context.DrawRectangle(null, new Pen(Brushes.White, 1.5), band);
                context.DrawRectangle(null, new Pen(Brushes.Black, 1.5, new DashStyle([4, 4], 0)), band);
                break;
            }

            case MarkupKind.Highlight:
            {
                // Multiply blend in the PDF. Alpha 0.4 here is a visual guide, not exact.
                var band = new SolidColorBrush(m.Color, 0.4);
                foreach (var r in m.HighlightRects)
                    context.FillRectangle(band, r);
                break;
            }

            case MarkupKind.Redact:
            {
                var r = new Rect(m.A, m.B).Normalize();
                // The style the user chose — or black, if none parses.
                var style = System.Enum.TryParse(m.Text, out RedactStyle fill) ? fill : RedactStyle.Black;
                // The covering fill marks the pending redaction visually, so it is
                // not mistaken for an area that is already clear.
                switch (style)
                {
                    case RedactStyle.White:
                        context.FillRectangle(Brushes.White, r);
                        break;
                    case RedactStyle.Blur:
                    {
                        // The tile is a third of the shorter side, but at least 6. A 30 by 60 area
                        // gives tiles of 10, and a 12 by 12 area gives tiles of 6.
                        double tile = Math.Max(6, Math.Min(r.Width, r.Height) / 3);
                        // The clip cuts off the last row and column of tiles where they run past
                        // the rectangle's right or bottom edge.
                        using (context.PushClip(r))
                        for (double y = r.Top; y < r.Bottom; y += tile)
                        for (double x = r.Left; x < r.Right; x += tile)
                        {
                            // A checkerboard stands in for the blurred content —
                            // what matters here is the visual cue itself (covered,
                            // not blank), not matching its exact texture.
                            bool dark = ((int)((x - r.Left) / tile) + (int)((y - r.Top) / tile)) % 2 == 1;
                            context.FillRectangle(dark ? MosaicDark : MosaicLight,
                                new Rect(x, y, tile, tile));
                        }
                        break;
                    }
                    default:
                        context.FillRectangle(Brushes.Black, r);
                        break;
                }
                // The dashed outline goes on top of every style, including white, which would
                // otherwise be invisible on a white page.
                context.DrawRectangle(null, PendingRedaction, r);
                break;
            }

            case MarkupKind.Ink:
            {
                if (m.Vertices.Count >= 2)
                {
                    // Without pressure samples, the stroke is drawn as one smoothed Bezier path
                    // with a uniform width, and then the case ends here.
                    if (m.Pressures is null)
                    {
                        var (start, segments) = m.SmoothInk();
                        var smooth = new StreamGeometry();
                        using (var g = smooth.Open())
                        {
                            g.BeginFigure(start, false);
                            foreach (var (c1, c2, end) in segments)
                                g.CubicBezierTo(c1, c2, end, true);
                            g.EndFigure(false);
                        }
                        context.DrawGeometry(null, pen, smooth);
                        break;
                    }
                    // Each segment takes the mean width of its two samples.
                    for (int i = 1; i < m.Vertices.Count; i++)
                    {
                        // Widths 2 and 4 at the two ends give a segment 3 wide. Each segment is a
                        // separate line, so round caps hide the gaps between them.
                        var segment = new Pen(brush, (m.InkWidth(i - 1) + m.InkWidth(i)) / 2,
                            null, PenLineCap.Round, PenLineJoin.Miter);
                        context.DrawLine(segment, m.Vertices[i - 1], m.Vertices[i]);
                    }
                }

                break;
            }

            case MarkupKind.Count:
                // The white ring is 12% of the radius, but at least 0.75. A radius of 10 gives
                // 1.2, and a radius of 5 gives 0.75.
                context.DrawEllipse(brush, new Pen(Brushes.White, System.Math.Max(0.75, m.CountRadius * 0.12)),
                    m.A, m.CountRadius, m.CountRadius);
                // The number is drawn only when the caller supplies it. CountText then fits its
                // position and size to the circle.
                if (label is not null)
                {
                    var (origin, fontSize) = m.CountText(label);
                    DrawText(context, label, origin, fontSize, MarkupFont.Standard, Brushes.White);
                }
                break;

            case MarkupKind.Distance:
            {
                DrawPath(context, pen, m.Path);
                foreach (var (u, v) in Measurement.Ticks(m))
                    context.DrawLine(pen, u, v);
                if (label is not null)
                    DrawLabel(context, m, label, brush);
                break;
            }

            case MarkupKind.Area:
            {
                if (Outline(m) is { } area)
                {
                    DrawFill(context, m, area);
                    context.DrawGeometry(null, linePen, area);
                    // The area label is drawn only once there are at least three vertices, which
                    // means the polygon actually encloses a region.
                    if (label is not null && m.Vertices.Count >= 3)
                        DrawLabel(context, m, label, brush);
                }

                break;
            }
        }
    }

    static Pen LinePen(Markup m, IBrush brush)
    {
        // Dashes are skipped when there is no pattern for the line type, or when the width is not
        // positive, which also catches NaN. This is needed because the pattern below is divided by
        // the width.
        var pattern = Markup.DashPattern(m.LineType, m.Width);
        return pattern is null || !(m.Width > 0)
            ? new Pen(brush, m.Width, null, PenLineCap.Round, PenLineJoin.Round)
            : new Pen(brush, m.Width, new DashStyle(pattern.Select(d => d / m.Width), 0),
                PenLineCap.Round, PenLineJoin.Round);
    }

    /// <summary>Joined lines go through one geometry so their corners join instead of
    /// every segment ending in its own cap.</summary>
    static void DrawPath(DrawingContext context, Pen pen, IReadOnlyList<Point> points)
    {
        // A single segment has no corners to join.
        if (points.Count == 2)
        {
            context.DrawLine(pen, points[0], points[1]);
            return;
        }
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(points[0], false);
            foreach (var p in points.Skip(1))
                g.LineTo(p);
            g.EndFigure(false);
        }
        context.DrawGeometry(null, pen, geometry);
    }

    /// <summary>
    /// LeaderPath runs from the comment box out to the arrow tip. A null path means the callout or
    /// cloud has no leader.
    /// </summary>
    static void DrawLeader(DrawingContext context, Markup m, Pen pen, IBrush brush)
    {
        var path = m.LeaderPath;
        if (path is null) return;
        // Everything but the last segment, which the arrow draws.
        if (path.Count > 2)
            DrawPath(context, pen, path.Take(path.Count - 1).ToList());
        // The last segment goes through DrawArrow, which shortens it so the shaft does not poke
        // through the head.
        DrawArrow(context, path[^2], path[^1], m.Width, pen, brush, m.End);
    }

    static void DrawArrow(DrawingContext context, Point a, Point b, double width, Pen pen, IBrush brush, LineEnd end)
    {
        // ShaftEnd moves the line's end back from b according to the head style and the line
        // width.
        context.DrawLine(pen, a, Markup.ShaftEnd(a, b, width, end));
        DrawHead(context, a, b, width, pen, brush, end);
    }

    /// <summary>One end's cap, drawn at <paramref name="b"/> pointing back along the
    /// leader. None draws nothing; OpenArrow is the closed triangle's chevron; Dot and
    /// Tick fill and stroke with the line's own colour.</summary>
    static void DrawHead(DrawingContext context, Point a, Point b, double width, Pen pen, IBrush brush, LineEnd end)
    {
        switch (end)
        {
            case LineEnd.ClosedArrow:
                // ArrowHead returns the tip first, then the two back corners. The chevron below
                // relies on the same order.
                var tri = Markup.ArrowHead(a, b, width);
                var head = new StreamGeometry();
                using (var g = head.Open())
                {
                    g.BeginFigure(tri[0], true);
                    g.LineTo(tri[1]);
                    g.LineTo(tri[2]);
                    g.EndFigure(true);
                }
                // Filled only, with no outline, so the head's size does not grow with the stroke
                // width.
                context.DrawGeometry(brush, null, head);
                break;

            case LineEnd.OpenArrow:
                // Two strokes rather than one polyline: a join would miter off at
                // the point on a narrow line.
                var chev = Markup.ArrowHead(a, b, width);
                context.DrawLine(pen, chev[1], chev[0]);
                context.DrawLine(pen, chev[2], chev[0]);
                break;

            case LineEnd.Dot:
                // DotRadius gives the radius from the line width, and the dot is centred exactly
                // on the endpoint.
                var radius = Markup.DotRadius(width);
                context.DrawEllipse(brush, null, b, radius, radius);
                break;

            case LineEnd.Tick:
                // Width-proportional, but never thinner than one unit.
                var (p, q) = Markup.TickLine(a, b, width);
                context.DrawLine(new Pen(brush, System.Math.Max(width * 1.5, 1), null,
                    PenLineCap.Round, PenLineJoin.Miter), p, q);
                break;
        }
    }

    static void DrawComment(DrawingContext context, Markup m, IBrush brush)
    {
        // The opaque white box hides whatever lies under the comment. Its border thickness comes
        // from the markup's stroke width through CommentBorder.
        context.DrawRectangle(Brushes.White, new Pen(brush, Markup.CommentBorder(m.Width)),
            m.CommentBox);
        DrawText(context, m.Text, m.TextOrigin, m.FontSize, m.Font, brush);
    }

    /// <summary>Scallops bulge outward from the traced polygon: every point of a figure
    /// outside its vertex chain sits on one side of it, whatever the winding direction.</summary>
    static StreamGeometry? CloudGeometry(Markup m)
    {
        var curves = m.CloudOutline();
        // No curves means there is nothing to outline, and the Cloud case in Draw then skips the
        // stroke.
        if (curves.Count == 0) return null;
        var start = curves[0].Item1;
        var geometry = new StreamGeometry();
        using (var g = geometry.Open())
        {
            g.BeginFigure(start, false);
            // Each tuple repeats its segment's start point, but only the first one is used, to
            // begin the figure. After that, each curve continues from the previous end.
            foreach (var (_, c1, c2, end) in curves) g.CubicBezierTo(c1, c2, end);
            g.EndFigure(isClosed: true);
        }
        return geometry;
    }

    /// <summary>The region a Rectangle, Ellipse, Polygon or Area markup encloses, used
    /// both to draw that markup's fill and to clip its hatch lines to the same boundary.</summary>
    public static Geometry? Outline(Markup m)
    {
        switch (m.Kind)
        {
            case MarkupKind.Rectangle: return new RectangleGeometry(new Rect(m.A, m.B).Normalize());
            case MarkupKind.Ellipse: return new EllipseGeometry(new Rect(m.A, m.B).Normalize());
            case MarkupKind.Area or MarkupKind.Polygon:
                // Two vertices already give a closed figure, a line doubled back on itself. Fewer
                // than two vertices return null, and callers then draw nothing.
                if (m.Vertices.Count >= 2)
                {
                    var path = new StreamGeometry();
                    using (var g = path.Open())
                    {
                        g.BeginFigure(m.Vertices[0], true);
                        foreach (var p in m.Vertices.Skip(1)) g.LineTo(p);
                        // The figure is closed so that it has a fill region and the edge from the
                        // last vertex back to the first is stroked.
                        g.EndFigure(true);
                    }
                    return path;
                }

                break;
        }

        return null;
    }

    /// <summary>Applies the markup's Solid or Hatched fill; None draws nothing except
    /// the tinted fill of an Area.</summary>
    public static void DrawFill(DrawingContext context, Markup m, Geometry shape)
    {
        var style = m.Fill;
        if (style == FillStyle.None)
        {
            // Area's tinted translucent fill is its "open shape" mode, drawn by default.
            if (m.Kind == MarkupKind.Area)
                context.DrawGeometry(new SolidColorBrush(m.Color, 0.15), null, shape);
            return;
        }

        // Solid is drawn at a quarter opacity, so the page content under the shape still shows
        // through.
        if (style == FillStyle.Solid)
        {
            context.DrawGeometry(new SolidColorBrush(m.Color, 0.25), null, shape);
            return;
        }

        var brush = new SolidColorBrush(m.Color);
        var pen = new Pen(brush, Hatch.LineWidth(m.Width));
        // The hatch lines are generated across the whole bounding box, and the clip then trims
        // them to the shape's real edge, for example a circle's curve.
        using (context.PushGeometryClip(shape))
            foreach (var (start, end) in Hatch.Lines(shape.Bounds, style, m.HatchSpacing))
                context.DrawLine(pen, start, end);
    }

    static void DrawLabel(DrawingContext context, Markup m, string label, IBrush brush)
    {
        // Measurement.LabelBox sets the box's position and size. The padding of 0.3 and 0.15 font
        // sizes below is what places the text inside it.
        var box = Measurement.LabelBox(m, label);
        context.DrawRectangle(
            new SolidColorBrush(Colors.White, 0.9), new Pen(brush, System.Math.Max(0.5, m.Width / 2)),
            box, 2, 2);
        DrawText(context, label,
            new Point(box.X + m.FontSize * 0.3, box.Y + m.FontSize * 0.15),
            m.FontSize, MarkupFont.Standard, brush);
    }

    static Bitmap? StampBitmap(byte[]? image)
    {
        if (image is null) return null;
        // Only successful decodes are stored. A failed decode returns null and is tried again on
        // the next paint.
        if (Bitmaps.TryGetValue(image, out var cached)) return cached;
        try
        {
            // Bitmap reads the stream to create the image. Undecodable bytes throw here and are
            // caught below.
            var decoded = new Bitmap(new MemoryStream(image));
            Bitmaps.AddOrUpdate(image, decoded);
            return decoded;
        }
        catch
        {
            return null;
        }
    }

    static void DrawField(DrawingContext context, Markup m)
    {
        // A markup without a FormField is drawn as an empty, unnamed text field.
        var field = m.Field ?? new FormField(FieldType.Text, "", System.Array.Empty<string>(), false, "", "", false);
        var box = new Rect(m.A, m.B).Normalize();
        // A font size of zero or less falls back to 10.
        double size = m.FontSize > 0 ? m.FontSize : 10;
        // A checkbox or radio is on only when its value is exactly "Yes". Any other text leaves it
        // empty.
        bool on = m.Text == "Yes";
        var border = field.Foreign ? null : FieldBorder;

        if (field.Type == FieldType.Radio)
        {
            // Half the shorter side, minus half a unit, keeps the ring's one-unit border inside
            // the box.
            double ring = System.Math.Min(box.Width, box.Height) / 2 - 0.5;
            context.DrawEllipse(FieldTint, border, box.Center, ring, ring);
            if (on) context.DrawEllipse(Brushes.Black, null, box.Center, ring * 0.45, ring * 0.45);
        }
        else
        {
            context.DrawRectangle(FieldTint, border, box);
            // The value is clipped to the box, so an overlong entry does not spill
            // past it.
            using (context.PushClip(box.Deflate(1)))
            switch (field.Type)
            {
                case FieldType.Checkbox:
                    if (on)
                    {
                        var tick = new StreamGeometry();
                        using (var g = tick.Open())
                        {
                            // The tick's three points are fractions of the box, so the mark scales
                            // with the field. The pen is 12% of the shorter side.
                            g.BeginFigure(new Point(box.X + box.Width * 0.2, box.Y + box.Height * 0.55), false);
                            g.LineTo(new Point(box.X + box.Width * 0.42, box.Y + box.Height * 0.76));
                            g.LineTo(new Point(box.X + box.Width * 0.8, box.Y + box.Height * 0.24));
                            g.EndFigure(false);
                        }
                        context.DrawGeometry(null,
                            new Pen(Brushes.Black, System.Math.Min(box.Width, box.Height) * 0.12,
                                null, PenLineCap.Round, PenLineJoin.Round),
                            tick);
                    }
                    break;

                case FieldType.Signature:
                {
                    // The hint text is at most 8 units, and smaller in short boxes. For example, a
                    // box 10 high gives a size of 4.
                    double hint = System.Math.Min(8, box.Height * 0.4);
                    if (hint > 0) DrawText(context, "Sign here", new Point(box.X + 3, box.Bottom - 3 - 0.905 * hint),
                        hint, MarkupFont.Standard, FieldHint);
                    break;
                }

                case FieldType.Text or FieldType.MultilineText or FieldType.Dropdown or FieldType.Date:
                {
                    bool empty = m.Text.Length == 0;
                    // An empty date shows a format placeholder, and the other empty fields show
                    // nothing. Either way, the text is then drawn in the hint colour.
                    string shown = empty
                        ? field.Type == FieldType.Date ? "DD/MM/YYYY" : ""
                        : m.Text;
                    var lines = field.Type == FieldType.MultilineText
                        ? MarkupPdf.Wrap(shown, size, box.Width - 4)
                        : [shown.Replace('\n', ' ')];
                    // A single-line value is centred on the box's own middle; several
                    // lines run down from the top instead.
                    double first = lines.Count == 1 && field.Type != FieldType.MultilineText
                        ? box.Center.Y + size * 0.35
                        : box.Y + 2 + 0.905 * size;
                    for (int i = 0; i < lines.Count; i++)
                        DrawText(context, lines[i], new Point(box.X + 2, first + i * size * 1.15 - 0.905 * size),
                            size, MarkupFont.Standard, empty ? FieldHint : Brushes.Black);
                    if (field.Type == FieldType.Dropdown)
                    {
                        // The chevron is half-width 4, or a fifth of the box height if that is
                        // smaller. A box 15 high gives 3.
                        double arrow = System.Math.Min(4d, box.Height * 0.2);
                        var a = new Point(box.Right - arrow - 3, box.Center.Y);
                        var chevron = new StreamGeometry();
                        using (var g = chevron.Open())
                        {
                            g.BeginFigure(a + new Vector(-arrow, -arrow / 2), true);
                            g.LineTo(a + new Vector(arrow, -arrow / 2));
                            g.LineTo(a + new Vector(0, arrow / 2));
                            g.EndFigure(true);
                        }
                        context.DrawGeometry(FieldHint, null, chevron);
                    }
                    break;
                }
            }
        }

        // Names sit just above the box in small type, whatever the field type, and only when the
        // global ShowFieldNames switch is on.
        if (ShowFieldNames && field.Name.Length > 0)
            DrawText(context, field.Name, new Point(box.X, box.Y - 6.5), 5.5,
                MarkupFont.Standard, FieldName);
    }

    public static void DrawSelection(DrawingContext context, Markup m, double scale)
    {
        // Every size here is divided by the zoom scale so handles keep a fixed on-screen size. At
        // scale 2, the 1-unit pen is 0.5 page units, which is one screen pixel.
        var pen = new Pen(SelectionBrush, 1 / scale, new DashStyle([4, 3], 0));
        context.DrawRectangle(null, pen, m.Bounds);

        // A diamond marks the end of the landing line.
        if (m.LandingLine is var (_, anchor))
        {
            double arm = 5 / scale;
            var diamond = new StreamGeometry();
            using (var g = diamond.Open())
            {
                g.BeginFigure(anchor + new Vector(0, -arm), true);
                g.LineTo(anchor + new Vector(arm, 0));
                g.LineTo(anchor + new Vector(0, arm));
                g.LineTo(anchor + new Vector(-arm, 0));
                g.EndFigure(true);
            }
            context.DrawGeometry(Brushes.White, new Pen(SelectionBrush, 1.5 / scale), diamond);
        }

        // Text/Count/Highlight never get handles.
        if (m.Kind is MarkupKind.Text or MarkupKind.Count or MarkupKind.Highlight) return;

        // The leader's bends, and a midpoint on each of its segments.
        if (m.LeaderPath is not null)
        {
            double end = 4.5 / scale;
            // Bends are the leader's interior points and can be dragged. The filled midpoints are
            // where a new bend can be added.
            foreach (var bend in m.Bends ?? System.Array.Empty<Point>())
                context.DrawEllipse(Brushes.White,
                    new Pen(SelectionBrush, 1.5 / scale), bend, end, end);
            foreach (var mid in m.LeaderMidpoints)
                context.DrawEllipse(SelectionBrush, null, mid, 3 / scale, 3 / scale);
        }

        if (CornerEditable(m))
        {
            double corner = 8 / scale;
            double half = 3.5 / scale;
            foreach (var p in m.Vertices)
                context.DrawRectangle(Brushes.White, new Pen(SelectionBrush, 1.5 / scale),
                    new Rect(p.X - corner / 2, p.Y - corner / 2, corner, corner));
            // A midpoint on each edge marks where a vertex can be inserted.
            foreach (var mid in EdgeMidpoints(m))
                context.DrawEllipse(SelectionBrush, null, mid, half, half);
            // Shapes with per-vertex handles skip the two corner handles below, since their
            // vertices already mark the shape.
            return;
        }

        double fixedSide = 8 / scale;
        // A callout has a single handle, at its first point.
        var points = m.Kind == MarkupKind.Callout ? new[] { m.A } : new[] { m.A, m.B };
        foreach (var p in points)
        {
            var handle = new Rect(p.X - fixedSide / 2, p.Y - fixedSide / 2, fixedSide, fixedSide);
            context.DrawRectangle(Brushes.White, new Pen(SelectionBrush, 1.5 / scale), handle);
        }
    }

    /// <summary>The midpoint of each segment between consecutive vertices — the
    /// handles that grow the shape there, rather than moving an existing corner.</summary>
    public static List<Point> EdgeMidpoints(Markup m)
    {
        var v = m.Vertices;
        // A polyline has no closing edge from the last vertex back to the first.
        int count = m.IsPolyline ? v.Count - 1 : v.Count;
        return System.Linq.Enumerable.Range(0, count)
            .Select(i => v[i] + (v[(i + 1) % v.Count] - v[i]) * 0.5).ToList();
    }

    /// <summary>Whether the shape gets one handle per vertex: a polyline, or an area,
    /// polygon or cloud with at least three vertices.</summary>
    public static bool CornerEditable(Markup m) =>
        m.IsPolyline ||
        (m.Kind is MarkupKind.Area or MarkupKind.Polygon or MarkupKind.Cloud && m.Vertices.Count >= 3);
}
