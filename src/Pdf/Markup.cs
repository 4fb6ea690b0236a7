using Avalonia;
using Avalonia.Media;

namespace PdfTool.Pdf;

/// A drawing on a page: model in PDF points, top-left y-down. The kind picks which
/// points are used; B is the loose end of a callout (text origin).
public sealed record Markup(int Id, MarkupKind Kind, Point A, Point B, Color Color,
    /// Width in points. Text markups use it as the stroke width (0 = no outline).
    double Width, string Text = "", double FontSize = 12, byte[]? Image = null,
    /// Every vertex of an Area, a Polygon, an Ink stroke, or a stateful Arrow's bends.
    Point[]? Points = null, FillStyle Fill = FillStyle.None, double HatchSpacing = 8,
    /// The standard face, or a bundled embedding that carries its own spacing and
    /// works on any machine — the path that puts accents, fractions and symbols onto
    /// the page instead of offering them on screen.
    MarkupFont Font = MarkupFont.Standard,
    /// A page to visit rather than a web address. A hyperlink is nothing but a target:
    /// it has no kind of its own, and this (or the web one it already had) is what
    /// decides where a click goes and what /Subtype is published. Null on every other
    /// kind, and while the target is still being supplied.
    int? LinkPage = null,
    /// Approved/Rejected/Completed/Cryptic is one of these markups with a badge: the
    /// colour, the drawing and the text all stay the reviewer's, and this is what the
    /// stamp-box design adds to make a status legible at a glance.
    MarkupStatus Status = MarkupStatus.None,
    /// Distance's endings, and the leader line's landing: which heads the measurement
    /// is drawn with when there is room.
    LineEnd End = LineEnd.ClosedArrow,
    /// Leader line: how far the line runs horizontally at the comment end before it
    /// turns toward the body. 0 (the default and the old PDF's value) draws it straight
    /// to the comment's nearest wall.
    double Landing = 0,
    /// Per-vertex pressure, parallel to Points when present: a width multiplier per
    /// sample, which is what turns an Ink stroke from a highlighter into a pen. Null
    /// on every other kind and on strokes with no pressure signal (mouse, eraser flag).
    float[]? Pressures = null,
    /// A fillable field: a captioned box of the caption's theme's colour, holding the
    /// name a grader keys values under and the value keyed — the Text here so the
    /// caption stays the editable text it is. Its Kind names which form control its
    /// AcroForm object becomes: a multiline box, a checkbox or a radio button.
    FormField? Field = null,
    /// Distance's either-end arrow, per markup so it survives the trip and turns back
    /// out of a saved file as a stateful line would.
    bool BothEnds = false,
    /// The points the line turns at, between its two ends — empty and the line is the
    /// single A–B that plain Line and Arrow have always been. Every stateful markup
    /// keeps its bends here; a stateful Arrow keeps its Points too (A, then the bends,
    /// then B), which is what makes an Ink stroke's Points and this one tell them apart
    /// on a page that held both. Its two ends still say where it goes: A always, B only
    /// once the release has come. It is that release that commits the run as a whole
    /// — see <see cref="Markups.Stateful"/>.
    Point[]? Bends = null,
    /// How the line is dashed: solid by default, so every markup saved before this
    /// came out drawn exactly as it always was — a null or 0 in the file is the line
    /// it has been. It rides in the same dictionary as the width and the colour, which
    /// is the one place a whole line's look already lives, so a markup is nothing for
    /// a window or a writer to special-case however many patterns exist.
    LineType LineType = LineType.Solid)
{
    /// One line of text's height and the ink above its baseline, as factors of the
    /// point size, and the padding around a text box and a comment.
    public const double LineHeight = 1.15, Ascent = 0.905, TextPadding = 2, CommentPadding = 4;

    /// Whether a markup's lines take a dash pattern — and so what the window's
    /// Line type control is enabled by, and what a pen rebinding with no current
    /// markup can make sense of: the kinds whose edge is drawn as a stroked path,
    /// and not the text, the roadmap, the glyph-painted marks, the stamp — whose
    /// border is the rule of a highlighter and a dash in the middle of one of
    /// those is the wrong answer to its own question — or Ink.
    public static bool TakesLineType(MarkupKind kind) =>
        kind is MarkupKind.Line or MarkupKind.Arrow or MarkupKind.Rectangle or MarkupKind.Ellipse
            or MarkupKind.Area or MarkupKind.Polygon;

    /// The dash pattern a line type draws as, in points of line, or null for a
    /// solid line — which is every line that has never had a dash drawn into it.
    /// The pattern scales with the stroke, never below a one-point width, so a
    /// striped pen looks the same whatever width the line is.
    public static double[]? DashPattern(LineType type, double width) => type switch
    {
        LineType.Dashed => [6, 3],
        LineType.Dotted => [0, 2.5],
        LineType.DashDot => [8, 2.5, 0, 2.5],
        LineType.DashDotDot => [8, 2.5, 0, 2.5, 0, 2.5],
        LineType.Centre => [16, 3, 4, 3],
        LineType.Phantom => [16, 3, 4, 3, 4, 3],
        _ => (double[]?)null,
    } is { } pattern
        ? pattern.Select(u => u * Math.Max(1, width)).ToArray()
        : null;

    /// One rectangle per marked line — a Highlight stores the lines themselves,
    /// every other markup a single drag between its two corners. What the save
    /// writes as quadpoints, the screen overlays and the canvas draws over.
    public IReadOnlyList<Rect> HighlightRects => Points is { Length: >= 2 } p
        ? Enumerable.Range(0, p.Length / 2).Select(i => new Rect(p[i * 2], p[i * 2 + 1]).Normalize()).ToList()
        : [new Rect(A, B).Normalize()];

    /// Where the first stretch ends: the second point of a polyline and the drag's
    /// far end everywhere else — the lead-in of a head drawn at A.
    public Point FirstTo => IsPolyline ? Points![1] : B;

    /// The heads Distance is drawn with unless the user has chosen instead, per window:
    /// closed arrows at each end for an engineer's drawing, nothing at all for a cloud
    /// — which is what a reviewer's cloud has always looked like, and why that markup's
    /// window asks a question instead of offering heads a corrective cloud would wear.
    public static LineEnd DefaultEnd(MarkupKind kind) =>
        kind == MarkupKind.Cloud ? LineEnd.None : LineEnd.ClosedArrow;

    /// A Count marker's circle: tall enough for a digit to read, growing with the
    /// font size.
    public double CountRadius => Math.Max(5, FontSize * 0.8);

    /// A numbered marker's series: its colour and its trimmed, lower-cased text.
    /// Its number is its place among the markers of that series, in page order.
    public (Color, string) Series => (Color, Text.Trim().ToLowerInvariant());

    public static Dictionary<int, int> CountNumbers(IEnumerable<Markup> page)
    {
        var numbers = new Dictionary<int, int>();
        var next = new Dictionary<(Color, string), int>();
        foreach (var m in page.Where(m => m.Kind == MarkupKind.Count))
            next[m.Series] = numbers[m.Id] = next.GetValueOrDefault(m.Series) + 1;
        return numbers;
    }

    /// A marker's number: the point it is set from and its size — centred on the
    /// circle and shrunk so a long number still fits across it.
    public (Point, double) CountText(string number)
    {
        var font = MarkupFonts.Get(MarkupFont.Standard);
        var width = MarkupFonts.LineWidth(number, MarkupFont.Standard);
        // Glyph widths come in thousandths of the point size, which is where the 1000 and 2000
        // come from. The size is capped at 1.1·radius, and for wider numbers it shrinks so the
        // text spans about 1.6·radius. A zero width is clamped to 1 to avoid dividing by zero.
        var size = Math.Min(CountRadius * 1.1, CountRadius * 1.6 * 1000 / Math.Max(width, 1));
        // The baseline sits half a cap height below the centre so digits sit vertically centred.
        // The returned point is the top of the line box, which is why the ascent is subtracted.
        var baseline = A.Y + font.CapHeight * size / 2;
        return (new Point(A.X - width * size / 2000, baseline - font.Ascent * size), size);
    }

    /// The width the sample ran at: the stroke when it carries no pressure, and a
    /// pressed line's swing around it when it does — from about a third of the pen
    /// to two-thirds again as wide.
    public double InkWidth(int i) =>
        Pressures is null || i >= Pressures.Length
            ? Width : Width * (0.35 + 1.3 * Math.Clamp(Pressures[i], 0f, 1f));

    /// The sampled outline as a smooth one, written as Bézier curves through the
    /// real points: each sample becomes first a control of the segment before it
    /// and then an end, at the halfway point of its chord toward the next — which
    /// is how a sketch's corners stop being corners. Points stays the record of
    /// what was made. The endpoints are the real ends of the line, so a closed
    /// line closes for real rather than resting among controls. Written as
    /// control–control–end triples, the pen's own unit.
    public (Point Start, List<(Point C1, Point C2, Point End)> Segments) SmoothInk()
    {
        var pts = Vertices;
        var segments = new List<(Point, Point, Point)>();
        // With fewer than three samples there is nothing to smooth. A pair becomes one straight
        // cubic, a single point gives no segments, and an empty stroke falls back to A.
        if (pts.Count < 3)
            return (pts.Count > 0 ? pts[0] : A,
                pts.Count == 2 ? [(pts[0], pts[1], pts[1])] : segments);

        var start = pts[0];
        var prev = pts[0];
        // Each end after the first is the midpoint of a chord, and the real sample sits between
        // two ends as the shared control. The last iteration ends on the true final point so the
        // curve finishes where the stroke did. For example, five points give three segments.
        for (var i = 1; i < pts.Count - 1; i++)
        {
            var end = i == pts.Count - 2 ? pts[^1] : pts[i] + (pts[i + 1] - pts[i]) * 0.5;
            // Segment i-1→i arrives with control 2/3 toward its end; the tangents
            // meet at the halfway points so each joint flows through its vertex
            // without overshooting it.
            segments.Add((prev + (pts[i] - prev) * (2.0 / 3), end + (pts[i] - end) * (2.0 / 3), end));
            prev = end;
        }
        return (start, segments);
    }

    /// The stamp's status word: the status's own name, or nothing when there is none.
    public static string Describe(MarkupStatus status) => status == MarkupStatus.None
        ? "" : status.ToString();

    public IReadOnlyList<Point> Vertices => Points ?? [];
    /// <summary>
    /// Polyline handling needs at least three points. With two or fewer, a line is drawn from A and
    /// B only.
    /// </summary>
    public bool IsPolyline => Kind is MarkupKind.Line or MarkupKind.Arrow or MarkupKind.Distance
        && Points is { Length: >= 3 };

    /// The whole line as the model holds it — Points when there are any, else the
    /// single A–B every plain line is, so a consumer reads one list and the kind's
    /// allocation is not this one's problem.
    public IReadOnlyList<Point> Path => IsPolyline ? Points! : [A, B];

    /// Where the last stretch begins: the second-to-last point of the polyline, A
    /// for a plain line — the heads' own lead-in, which is how they are shortened.
    public Point LastFrom => IsPolyline ? Points![^2] : A;

    public Rect Bounds => Kind switch
    {
        MarkupKind.Text => new Rect(A, TextSize(Text, FontSize, Font)).Inflate(TextPadding),
        MarkupKind.Stamp => new Rect(A, B).Normalize(),
        MarkupKind.Count => new Rect(A.X - CountRadius, A.Y - CountRadius,
            CountRadius * 2, CountRadius * 2).Inflate(1),
        MarkupKind.Ink when Vertices.Count > 0 => Enclose(Vertices).Inflate(Width * 1.65 / 2 + 1),
        MarkupKind.Crop or MarkupKind.FilledBox or MarkupKind.ObscureBox => new Rect(A, B).Normalize(),
        MarkupKind.Highlight => Enclose(HighlightRects.SelectMany(r => new[] { r.TopLeft, r.BottomRight }).ToList()),
        MarkupKind.Area or MarkupKind.Polygon when Vertices.Count > 0 => Enclose(Vertices).Inflate(Width / 2 + 1),
        MarkupKind.Callout or MarkupKind.Cloud => CalloutBounds(),
        MarkupKind.Arrow =>
            Enclose([.. Path,
                .. EndOutline(LastFrom, B, Width, End),
                .. BothEnds ? EndOutline(FirstTo, A, Width, End) : []]).Inflate(Width / 2 + 1),
        _ => IsPolyline ? Enclose(Path).Inflate(Width / 2 + 1) : new Rect(A, B).Normalize().Inflate(Width / 2 + 1),
    };

    /// A callout's or a cloud's reach: the comment box, the leader with its head,
    /// the landing and the cloud's bumps — or A alone when there is none of these.
    private Rect CalloutBounds()
    {
        var points = new List<Point>();
        if (HasComment) points.AddRange([CommentBox.TopLeft, CommentBox.BottomRight]);
        if (LeaderPath is { } path) points.AddRange(path);
        if (Leader is { } leader) points.AddRange([leader.From, .. EndOutline(leader.From, leader.To, Width, End)]);
        if (LandingLine is { } landing) points.AddRange([landing.From, landing.To]);
        // Only P2–P4 of each piece are included, because P1 repeats the previous piece's P4. The
        // control points are added too, since a cubic stays inside its control hull.
        if (Kind == MarkupKind.Cloud) points.AddRange(CloudOutline().SelectMany(c => new[] { c.P2, c.P3, c.P4 }));
        // A is used when there is nothing else, so Enclose never sees an empty list, which Min and
        // Max would throw on.
        if (points.Count == 0) points.Add(A);
        return Enclose(points).Inflate(Width / 2 + 1);
    }

    /// <summary>
    /// This throws on an empty list because of Min and Max, so callers pass at least one point.
    /// </summary>
    public static Rect Enclose(IReadOnlyList<Point> points) => new(
        points.Min(p => p.X), points.Min(p => p.Y),
        points.Max(p => p.X) - points.Min(p => p.X), points.Max(p => p.Y) - points.Min(p => p.Y));

    /// The three points of a flat arrowhead: its tip and the base corners.
    public static Point[] ArrowHead(Point a, Point b, double width)
    {
        // Heads are never shorter than 10 points and grow as 5.5·width. Each side is 0.42 rad
        // (about 24°) off the line's reverse direction.
        var head = Math.Max(10, width * 5.5);
        var angle = Math.Atan2(b.Y - a.Y, b.X - a.X);
        return [b,
            new Point(b.X - head * Math.Cos(angle - 0.42), b.Y - head * Math.Sin(angle - 0.42)),
            new Point(b.X - head * Math.Cos(angle + 0.42), b.Y - head * Math.Sin(angle + 0.42))];
    }

    public static Point ArrowShaftEnd(Point a, Point b, double width)
    {
        // The shaft stops 80% of the head's length short of the tip, so it is hidden under a
        // closed head. If the line is no longer than that, the shaft collapses to its start.
        var head = Math.Max(10, width * 5.5) * 0.8;
        var length = Math.Sqrt((b.X - a.X) * (b.X - a.X) + (b.Y - a.Y) * (b.Y - a.Y));
        if (length <= head) return a;
        var keep = (length - head) / length;
        return new Point(a.X + (b.X - a.X) * keep, a.Y + (b.Y - a.Y) * keep);
    }

    /// A roadmap box's border weight: the line width sets the object's weight, kept
    /// inside what looks like a frame.
    public static double CommentBorder(double width) => Math.Clamp(width, 0.5, 1.5);

    public bool HasComment => Kind is MarkupKind.Callout or MarkupKind.Cloud && !string.IsNullOrWhiteSpace(Text);

    /// The text's origin inside its comment box.
    public Point TextOrigin => B + new Vector(CommentPadding, CommentPadding);

    public Rect CommentBox
    {
        get
        {
            var s = TextSize(Text, FontSize, Font);
            return new Rect(B.X, B.Y, s.Width + CommentPadding * 2, s.Height + CommentPadding * 2);
        }
    }

    /// The leader's last stretch, the one that ends on the body.
    public (Point From, Point To)? Leader => LeaderPath is { } path
        ? (path[^2], path[^1])
        : null;

    /// The full open path of the leader line: from the comment end, through the
    /// bend points, to the body point.
    public IReadOnlyList<Point>? LeaderPath
    {
        get
        {
            Point body;
            var bends = Bends ?? [];
            if (Kind == MarkupKind.Callout)
                body = A;
            else if (Kind == MarkupKind.Cloud && HasComment && Vertices.Count >= 2)
            {
                // The leader aims at the cloud outline spot nearest its first-to-body bend, or
                // nearest the comment's centre when there are no bends.
                var target = bends.Length > 0 ? bends[^1] : CommentBox.Center;
                body = NearestOnOutline(Vertices, target);
                // With no bends and the body point touching the comment box (within 2 points), no
                // leader is drawn, since it would have zero or negative length.
                if (bends.Length == 0 && CommentBox.Inflate(2).Contains(body)) return null;
            }
            else
                return null;

            var comment = bends.Length > 0 ? bends[0] : body;
            // The comment end is the landing's outer end when a landing exists. Otherwise it is
            // the box point nearest the first bend (or body). Without a comment it is B.
            Point last = LandingLine is { } landing
                ? landing.To : HasComment ? Nearest(CommentBox, comment) : B;
            return [last, .. bends, body];
        }
    }

    /// The middle of each leader segment.
    public IReadOnlyList<Point> LeaderMidpoints => LeaderPath is { } p
        ? [.. Enumerable.Range(0, p.Count - 1).Select(i => p[i] + (p[i + 1] - p[i]) * 0.5)]
        : [];

    /// The markup shifted by a drag: both ends, every point and every bend.
    public Markup Moved(Vector delta) => this with
    {
        A = A + delta, B = B + delta,
        Points = Points?.Select(p => p + delta).ToArray(),
        Bends = Bends?.Select(p => p + delta).ToArray(),
    };

    /// The callout's landing line: starts at the comment box's side nearest the
    /// arrow tip and runs Landing points horizontally outward. Returns null when
    /// Landing is 0, when there is no comment, or when there is nothing to aim at.
    public (Point From, Point To)? LandingLine
    {
        get
        {
            if (Landing <= 0 || !HasComment) return null;
            var box = CommentBox;
            Point target;
            if (Bends is { Length: > 0 } b) target = b[0];
            else if (Kind == MarkupKind.Callout) target = A;
            else if (Kind == MarkupKind.Cloud && Vertices.Count >= 2)
                target = NearestOnOutline(Vertices, box.Center);
            else return null;
            // The landing leaves from the box side facing its target, at the box's mid-height.
            // Ties go right.
            var goesLeft = target.X < box.Center.X;
            var end = new Point(goesLeft ? box.Left : box.Right, box.Center.Y);
            return (end, end + new Vector(goesLeft ? -Landing : Landing, 0));
        }
    }

    /// Half the size of a dot ending.
    public static double DotRadius(double width) => Math.Max(2.5, width * 2);

    /// The two ends of a tick: a stroke through the tip at 45° to the line.
    public static (Point A, Point B) TickLine(Point from, Point tip, double width)
    {
        var half = Math.Max(5, width * 3.5);
        // The tick is a stroke through the tip at 45° to the line, reaching at least 5 points each
        // side and growing as 3.5·width.
        var angle = Math.Atan2(tip.Y - from.Y, tip.X - from.X) + Math.PI / 4;
        var across = new Vector(Math.Cos(angle) * half, Math.Sin(angle) * half);
        return (tip - across, tip + across);
    }

    /// Where a line's stroke ends: at a closed head the shaft goes only as far back
    /// as the head's own reach, which is how a shortened line reads — and at the tip
    /// itself for every other ending.
    public static Point ShaftEnd(Point from, Point tip, double width, LineEnd end) =>
        end == LineEnd.ClosedArrow ? ArrowShaftEnd(from, tip, width) : tip;

    /// The points one of Distance's endings reaches around the tip, pointing along
    /// the line: a head's outline, a dot's corners, a tick's two ends.
    public static Point[] EndOutline(Point from, Point tip, double width, LineEnd end) => end switch
    {
        LineEnd.OpenArrow or LineEnd.ClosedArrow => ArrowHead(from, tip, width),
        LineEnd.Dot => [tip - new Vector(DotRadius(width), DotRadius(width)),
            tip + new Vector(DotRadius(width), DotRadius(width))],
        LineEnd.Tick => TickLine(from, tip, width) is var (ta, tb) ? [ta, tb] : [tip],
        _ => [tip],
    };

    /// The closest point of a rectangle — the side a leader line departs from.
    private static Point Nearest(Rect r, Point p) =>
        new(Math.Clamp(p.X, r.Left, r.Right), Math.Clamp(p.Y, r.Top, r.Bottom));

    /// The closest spot on any of a cloud's outline edges — where its leader is drawn to.
    private static Point NearestOnOutline(IReadOnlyList<Point> outline, Point p)
    {
        var best = outline[0];
        var bestGap = double.MaxValue;
        for (var i = 0; i < outline.Count; i++)
        {
            // The modulo wraps back to the first vertex, so the closing edge of the outline is
            // tested too.
            var (a, b) = (outline[i], outline[(i + 1) % outline.Count]);
            var dir = b - a;
            // A zero-length edge from repeated vertices is treated as its start point rather than
            // dividing by zero. t is clamped so the foot stays on the segment.
            var t = dir.X == 0 && dir.Y == 0 ? 0
                : Math.Clamp(((p.X - a.X) * dir.X + (p.Y - a.Y) * dir.Y) /
                    (dir.X * dir.X + dir.Y * dir.Y), 0, 1);
            var foot = a + dir * t;
            var gap = Measurement.Length(p, foot);
            if (gap < bestGap) { best = foot; bestGap = gap; }
        }
        return best;
    }

    /// One bump's chord: wide enough that a bump's own bulge outruns rendering error
    /// and the stroke's corners, narrow as the line narrows.
    public static double CloudChord(double width) => Math.Max(14, width * 7);

    /// The cloud's outline as cubic pieces in reading order — two bulging arcs per
    /// chord of the polygon's edges, each independent so one vertex moving while the
    /// polygon is still being tracked draws exactly. Empty while there are fewer than
    /// two vertices.
    public IReadOnlyList<(Point P1, Point P2, Point P3, Point P4)> CloudOutline()
    {
        var pieces = new List<(Point, Point, Point, Point)>();
        var pts = Vertices;
        if (pts.Count < 2) return pieces;

        // Bulge outward, whichever way the polygon winds.
        var signedArea = 0.0;
        for (var i = 0; i < pts.Count; i++)
        {
            var (a, b) = (pts[i], pts[(i + 1) % pts.Count]);
            signedArea += a.X * b.Y - b.X * a.Y;
        }
        var chord = CloudChord(Width);
        for (var i = 0; i < pts.Count; i++)
        {
            var (a, b) = (pts[i], pts[(i + 1) % pts.Count]);
            var length = Measurement.Length(a, b);
            // Chords shorter than 0.01 points are skipped, so a repeated vertex never divides by a
            // zero length or adds a degenerate bump.
            if (length < 0.01) continue;
            var dir = (b - a) * (1 / length);
            var normal = signedArea >= 0 ? new Vector(dir.Y, -dir.X) : new Vector(-dir.Y, dir.X);
            // At least one bump is drawn per edge, and the edge is divided evenly. For example, a
            // 50-point edge with a 14-point chord gets round(3.57) = 4 bumps of 12.5 points each.
            var bumps = Math.Max(1, (int)Math.Round(length / chord));
            for (var k = 0; k < bumps; k++)
                AddScallop(pieces, a + (b - a) * ((double)k / bumps),
                    a + (b - a) * ((double)(k + 1) / bumps), normal);
        }
        return pieces;
    }

    /// One bump between two points of the outline: two circular arcs meeting at the
    /// peak on the outward normal, written as cubics — the chord takes 150° of a
    /// circle whose centre is pulled back from the chord's midpoint. Each chord owns
    /// its own part of the outline, so a moved vertex touches exactly the pieces of
    /// its two chords.
    private static void AddScallop(List<(Point, Point, Point, Point)> pieces, Point s, Point e, Vector outward)
    {
        // Each half-arc turns 75°, so the two arcs of a bump together span the 150° named above.
        // The radius r = chord / (2·sin 75°) makes that span meet the chord's ends. For a 14-point
        // chord, r is about 7.25.
        const double half = 1.3089969389957472; // 75°
        var r = Measurement.Length(s, e) / (2 * Math.Sin(half));
        // The centre sits r·cos 75° back from the chord's midpoint, against the outward normal, so
        // the peak lands on the outward side. For a 14-point chord that is about 1.9 points
        // inward.
        var centre = s + (e - s) * 0.5 - outward * (r * Math.Cos(half));
        var start = Math.Atan2(s.Y - centre.Y, s.X - centre.X);
        // The turn from the start to the peak on the outward normal, the short way round.
        var turn = Math.Atan2(outward.Y, outward.X) - start;
        while (turn > Math.PI) turn -= 2 * Math.PI;
        while (turn < -Math.PI) turn += 2 * Math.PI;
        // The cubic circle approximation: the handles run along the tangents, in
        // proportion to the turn each arc makes and the arc's own size.
        var k = 4.0 / 3 * Math.Tan(turn / 4) * r;
        for (var arc = 0; arc < 2; arc++)
        {
            var from = start + turn * arc;
            var to = from + turn;
            var p1 = centre + new Vector(Math.Cos(from), Math.Sin(from)) * r;
            var p4 = centre + new Vector(Math.Cos(to), Math.Sin(to)) * r;
            // The handles lie along the circle's tangent at each end, which is perpendicular to
            // the radius. p3 is subtracted because the second handle points back from its end
            // along the same direction of travel.
            var p2 = p1 + new Vector(-Math.Sin(from), Math.Cos(from)) * k;
            var p3 = p4 - new Vector(-Math.Sin(to), Math.Cos(to)) * k;
            pieces.Add((p1, p2, p3, p4));
        }
    }

    public static Size TextSize(string text, double fontSize, MarkupFont font = MarkupFont.Standard)
    {
        // Every '\n' starts a line, so a trailing newline adds an empty line of height. The width
        // never falls below half the font size, so empty text still has a box.
        var lines = text.Split('\n');
        return new Size(
            Math.Max(lines.Max(l => MarkupFonts.LineWidth(l, font)) * fontSize / 1000, fontSize * 0.5),
            lines.Length * MarkupFonts.Get(font).LineHeight * fontSize);
    }
}
