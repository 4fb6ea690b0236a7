using Avalonia;

namespace PdfTool.Pdf;

/// <summary>
/// Measuring on a drawing. Coordinates are PDF *points* (72 to the inch). A scale,
/// given as millimetres per point, turns them into real lengths. Without a scale a
/// measurement is given in millimetres on the paper and marked as such.
/// </summary>
public static class Measurement
{
    /// <summary>One PDF point in millimetres, before any printer scaling.</summary>
    public const double PaperMmPerPoint = 25.4 / 72.0;

    /// <summary>The drawn size the scale stands for, as the number of times real.</summary>
    public static double Ratio(double mmPerPoint)
    {
        // The scale is read as how many real millimetres one point stands for, so dividing by the
        // paper's millimetres per point gives the drawing ratio. At 1:100, 35.28 mm per point over
        // 0.3528 gives 100.
        return mmPerPoint / PaperMmPerPoint;
    }

    /// <summary>“1:20”, “1:7.5”, “1:1” - printed as what it means, not as what it was read from.</summary>
    public static string DescribeScale(double? mmPerPoint)
    {
        if (mmPerPoint == null) return "No scale";
        double ratio = Ratio(mmPerPoint.Value);
        // Large ratios keep one decimal and small ones keep three, so 1:7.5 and 1:1.25 stay exact
        // while 1:100 is not printed as 1:100.000.
        return "1:" + ratio.ToString(ratio >= 10 ? "0.#" : "0.###", System.Globalization.CultureInfo.CurrentCulture);
    }

    /// <summary>A length in PDF points on the page.</summary>
    public static double Length(Point a, Point b)
    {
        return Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
    }

    /// <summary>A connected run of lines, the way a pencil made them.</summary>
    public static double PathLength(IReadOnlyList<Point> points)
    {
        double total = 0;
        // Open path: n points make n-1 legs. Zero or one point gives 0.
        for (int i = 1; i < points.Count; i++) total += Length(points[i - 1], points[i]);
        return total;
    }

    /// <summary>A loop that closes from its last point back to its first.</summary>
    public static double Perimeter(IReadOnlyList<Point> points)
    {
        double total = 0;
        // The modulo closes the loop back to the first point. A single point measures 0, and an
        // empty list never enters the loop.
        for (int i = 0; i < points.Count; i++) total += Length(points[i], points[(i + 1) % points.Count]);
        return total;
    }

    /// <summary>The enclosed area in PDF points², whatever way round the loop was drawn.</summary>
    public static double Area(IReadOnlyList<Point> points)
    {
        double twice = 0;
        for (int i = 0; i < points.Count; i++)
        {
            Point a = points[i], b = points[(i + 1) % points.Count];
            // Shoelace term. The sum is twice the signed area, and its sign depends on which way
            // round the loop was drawn.
            twice += a.X * b.Y - b.X * a.Y;
        }
        // Abs makes clockwise and anticlockwise loops give the same area. A unit square drawn
        // either way sums to ±2, which gives 1.
        return Math.Abs(twice) / 2;
    }

    /// <summary>What a markup reads out - its note first, then its measurement.</summary>
    public static string Label(Markup m, double? mmPerPoint, DistanceUnit unit)
    {
        string measurement = Value(m, mmPerPoint, unit);
        if (measurement == null) return null;
        // The note goes on its own line above the measurement. A blank or whitespace note is left
        // out, so no empty first line appears.
        return string.IsNullOrWhiteSpace(m.Text) ? measurement : m.Text + "\n" + measurement;
    }

    /// <summary>What a markup measures - a length, or an area and the loop around it.</summary>
    public static string Value(Markup m, double? mmPerPoint, DistanceUnit unit)
    {
        // Without a scale, points become paper millimetres, and the suffix marks the figure as
        // paper rather than real.
        double mmPerPt = mmPerPoint ?? PaperMmPerPoint;
        string suffix = mmPerPoint == null ? " (paper)" : "";
        switch (m.Kind)
        {
            case MarkupKind.Distance:
                return FormatLength(RealLength(m, mmPerPoint), unit) + suffix;
            case MarkupKind.Area:
                if (m.Vertices.Count >= 3)
                {
                    // The perimeter is always given in metres, whatever unit was asked for, so it
                    // sits next to an area in m².
                    string around = FormatLength(Perimeter(m.Vertices) * mmPerPt, DistanceUnit.Metres);
                    return RealArea(m, mmPerPoint).ToString("N2", System.Globalization.CultureInfo.CurrentCulture)
                        + " m²  ·  P " + around + suffix;
                }
                // Fewer than three vertices enclose nothing, so an area markup then has no label.
                break;
        }
        return null;
    }

    public static double RealLength(Markup m, double? mmPerPoint)
    {
        double mmPerPt = mmPerPoint ?? PaperMmPerPoint;
        // An area markup's length is its closed perimeter. Any other kind measures its open path.
        return (m.Kind == MarkupKind.Area ? Perimeter(m.Vertices) : PathLength(m.Path)) * mmPerPt;
    }

    /// <summary>The enclosed area in real square metres.</summary>
    public static double RealArea(Markup m, double? mmPerPoint)
    {
        double mmPerPt = mmPerPoint ?? PaperMmPerPoint;
        if (m.Vertices.Count < 3) return 0;
        // Area scales by the square of the length factor. At 1 mm per point, 1,000,000 pt² is 1
        // m².
        return Area(m.Vertices) * mmPerPt * mmPerPt / 1_000_000.0; // mm² to m²
    }

    public static string FormatLength(double mm, DistanceUnit unit)
    {
        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Metres show three decimals, so millimetre precision is kept. Millimetres are shown as
        // whole numbers.
        if (unit == DistanceUnit.Metres) return (mm / 1000.0).ToString("N3", culture) + " m";
        return mm.ToString("N0", culture) + " mm";
    }

    /// <summary>
    /// The area the label is drawn in, in PDF points - at the middle of the shape, or
    /// just above the middle of the line's longest leg.
    /// </summary>
    public static Rect LabelBox(Markup m, string label)
    {
        Size label_size = Markup.TextSize(label, m.FontSize, MarkupFont.Standard);
        double margin = m.FontSize * 0.3;

        Point anchor;
        if (m.Kind == MarkupKind.Area)
        {
            anchor = Centroid(m.Vertices);
        }
        else
        {
            // On a wandering polyline the straight line between the two ends can lie far
            // from the line itself. The middle of its longest leg is a point the line
            // actually runs through, wherever it wanders.
            IReadOnlyList<Point> path = m.Path;
            // The first leg is the starting candidate. A path needs at least two points here, or
            // indexing path[1] throws.
            int leg = 1;
            for (int i = 2; i < path.Count; i++)
            {
                // Strictly greater means the first of several equal longest legs wins.
                if (Length(path[i - 1], path[i]) > Length(path[leg - 1], path[leg])) leg = i;
            }
            Point a = path[leg - 1], b = path[leg];
            var mid = new Point((a.X + b.X) / 2, (a.Y + b.Y) / 2);
            // The label is lifted above the leg by half its height, the margin and the stroke
            // width, so it does not sit on the line.
            anchor = new Point(mid.X, mid.Y - label_size.Height / 2 - margin - m.Width);
        }
        // The box is centred on the anchor. It is padded by the margin on each side horizontally,
        // and by half a margin top and bottom.
        return new Rect(anchor.X - label_size.Width / 2 - margin,
                        anchor.Y - label_size.Height / 2 - margin / 2,
                        label_size.Width + margin * 2,
                        label_size.Height + margin);
    }

    /// <summary>The two points a cross stroke is drawn between at each point of a distance's line.</summary>
    public static (Point a, Point b)[] Ticks(Markup m)
    {
        // Where the line is actually travelling, so a wandering polyline takes its cross
        // strokes with it rather than standing square to the whole thing.
        IReadOnlyList<Point> path = m.Path;
        // Tick half-length grows with stroke width but is never below 4 points, so thin lines
        // still show ticks.
        double half = Math.Max(4, m.Width * 3);
        var ticks = new List<(Point a, Point b)>();
        for (int i = 0; i < path.Count; i++)
        {
            Vector along = default;
            // Summing the unit vectors of the incoming and outgoing legs bisects the corner. End
            // points only have one leg.
            if (i > 0) along += Unit(path[i - 1], path[i]);
            if (i < path.Count - 1) along += Unit(path[i], path[i + 1]);
            double length = Math.Sqrt(along.X * along.X + along.Y * along.Y);
            // A point where the legs exactly reverse, or where points coincide, has no direction,
            // so no tick is drawn there.
            if (length < 1e-9) continue;

            // Square to where it is going, so the stroke crosses the line rather than
            // stroking along it.
            var across = new Vector(-along.Y / length, along.X / length) * half;
            ticks.Add((path[i] - across, path[i] + across));
        }
        return ticks.ToArray();
    }

    private static Vector Unit(Point a, Point b)
    {
        double length = Length(a, b);
        // Coincident points give a zero vector rather than a division by zero.
        return length < 1e-9 ? default : (b - a) / length;
    }

    /// <summary>The centroid of a polygon, or the mean of its points where it encloses nothing.</summary>
    private static Point Centroid(IReadOnlyList<Point> points)
    {
        double signed = 0, cx = 0, cy = 0;
        for (int i = 0; i < points.Count; i++)
        {
            Point a = points[i], b = points[(i + 1) % points.Count];
            double step = a.X * b.Y - b.X * a.Y;
            signed += step;
            cx += (a.X + b.X) * step;
            cy += (a.Y + b.Y) * step;
        }
        // A zero signed area, as with collinear or degenerate loops, would divide by zero, so the
        // plain mean of the points is used.
        if (Math.Abs(signed) < 1e-9)
        {
            return new Point(points.Average(p => p.X), points.Average(p => p.Y));
        }
        // Standard polygon centroid. The signed sums make the result the same whichever way round
        // the loop runs.
        return new Point(cx / (3 * signed), cy / (3 * signed));
    }

    /// <summary>
    /// How many millimetres one of these units is, or null if the unit is not one.
    /// <c>'</c> and <c>"</c> stand for feet and inches.
    /// An unknown unit is no scale: better no scale than a silently wrong one.
    /// </summary>
    public static double? MillimetresPer(string unit)
    {
        // Matching is case-insensitive and ignores surrounding spaces, so " MM " reads as mm.
        switch (unit.Trim().ToLowerInvariant())
        {
            case "mm": return 1;
            case "cm": return 10;
            case "m": return 1000;
            case "km": return 1_000_000;
            case "in":
            case "\"": return 25.4;
            case "ft":
            case "'": return 304.8;
            case "yd": return 914.4;
            case "pt": return PaperMmPerPoint;
            default: return null;
        }
    }
}
