using Avalonia;

namespace PdfTool.Pdf;

/// <summary>
/// All path anchor points and line segments of a page, grid-bucketed for
/// neighbourhood queries during snapping.
/// </summary>
public sealed class SnapIndex
{
    const double Cell = 8; // page points
    readonly float[] _x, _y;
    readonly SnapKind[] _kind;

    public int Count => _x.Length;
    public int SegmentCount => _segments.Length / 4;
    public TimeSpan ReadTime { get; init; }
    public TimeSpan LongestHold { get; init; }

    // cell -> (start, length) into the sorted arrays
    readonly Dictionary<long, (int Start, int Len)> _cells = new();
    // Every individual line of the page's paths, for line-line intersection and
    // nearest-point snapping. Segments are bucketed in their own grid.
    readonly float[] _segments; // 4 per segment: x1 y1 x2 y2
    readonly int[] _segmentIds; // key -> segment index, sorted alongside _segmentCells
    readonly Dictionary<long, (int Start, int Len)> _segmentCells = new();

    /// <param name="segments">Every flattened path line of the page (x1,y1,x2,y2, page points).</param>
    public SnapIndex(List<(float X, float Y, SnapKind Kind)> points,
                     List<(float X, float Y, float X2, float Y2)> segments)
    {
        // Merge points that coincide; an endpoint replaces anything already at
        // the same spot.
        var seen = new Dictionary<(int X, int Y), int>(); // 1/20 pt quantization
        var pts = new List<(float X, float Y, SnapKind Kind)>();
        foreach (var p in points)
        {
            // Quantizing to 1/20 pt makes points within about 0.05 pt of each other share a key,
            // e.g. 10.02 and 10.04 both round to 200 and 201 respectively, while 10.01 and 10.02
            // both give 200.
            var key = ((int)Math.Round(p.X * 20), (int)Math.Round(p.Y * 20));
            if (seen.TryGetValue(key, out var at))
            {
                // Only an End overwrites the stored point, so the last End at a spot wins and a
                // Mid never replaces an End already there.
                if (p.Kind == SnapKind.End) pts[at] = p; // endpoints outrank midpoints
                continue;
            }
            seen[key] = pts.Count;
            pts.Add(p);
        }
        var keys = new long[pts.Count];
        var ids = new int[pts.Count];
        for (int i = 0; i < pts.Count; i++)
        {
            keys[i] = Key(CellOf(pts[i].X), CellOf(pts[i].Y));
            ids[i] = i;
        }
        // Sorting the ids by cell key lays each cell's points out contiguously, so a cell is one
        // (start, length) run into _x, _y and _kind.
        Array.Sort(keys, ids);
        _x = new float[pts.Count]; _y = new float[pts.Count]; _kind = new SnapKind[pts.Count];
        for (int i = 0; i < ids.Length; i++)
        {
            var p = pts[ids[i]];
            (_x[i], _y[i], _kind[i]) = (p.X, p.Y, p.Kind);
        }

        Group(keys, _cells);

        // Register each segment in every cell it passes through, sampled at half a
        // cell apart - or a pick in the middle of a long diagonal falls in cells
        // that miss the diagonal entirely.
        _segments = new float[segments.Count * 4];
        var skeys = new List<long>();
        var sids = new List<int>();
        for (int s = 0; s < segments.Count; s++)
        {
            var (x1, y1, x2, y2) = segments[s];
            _segments[s * 4] = x1; _segments[s * 4 + 1] = y1; _segments[s * 4 + 2] = x2; _segments[s * 4 + 3] = y2;
            // Steps are half a cell of length, e.g. a 20 pt line gives ceil(20/4) = 5 steps and 6
            // samples; zero length still gets one step so both ends register.
            int steps = Math.Max(1, (int)Math.Ceiling(Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1)) / (Cell / 2)));
            long prev = long.MinValue;
            for (int i = 0; i <= steps; i++)
            {
                long key = Key(CellOf(x1 + (double)((x2 - x1) * i) / steps), CellOf(y1 + (double)((y2 - y1) * i) / steps));
                // Consecutive samples in the same cell are skipped, but a segment that leaves and
                // re-enters a cell could be listed twice; the query dedups through seenSeg.
                if (key != prev) { prev = key; skeys.Add(key); sids.Add(s); }
            }
        }
        var skeysArr = skeys.ToArray();
        _segmentIds = sids.ToArray();
        Array.Sort(skeysArr, _segmentIds);

        Group(skeysArr, _segmentCells);
    }

    /// <summary>
    /// Expects keys already sorted; each run of equal keys becomes one (start, length) entry, and
    /// an empty array adds nothing.
    /// </summary>
    static void Group(long[] sortedKeys, Dictionary<long, (int Start, int Len)> cells)
    {
        int end = 0;
        while (end < sortedKeys.Length)
        {
            int start = end;
            while (end < sortedKeys.Length && sortedKeys[end] == sortedKeys[start]) end++;
            cells[sortedKeys[start]] = (start, end - start);
        }
    }

    /// <summary>Distance discount per kind: a nearby end beats a slightly nearer mid beats a nearest point.</summary>
    public static double Weight(SnapKind kind) => kind switch
    {
        SnapKind.End => 1.0,
        SnapKind.Intersection => 1.1,
        SnapKind.Mid => 1.4,
        _ => 2.5,
    };

    /// <summary>
    /// Nearest snap point within the radius, scored by distance times the kind's
    /// weight: an endpoint 9px away beats a midpoint 8px away, and a nearby corner
    /// beats the nearest point on a line.
    /// </summary>
    public (Point At, SnapKind Kind)? Nearest(Point p, double radius,
        SnapKinds kinds = SnapKinds.Ends | SnapKinds.Midpoints)
    {
        (Point At, SnapKind Kind)? best = null;
        double bestScore = double.MaxValue;
        void Consider(double x, double y, SnapKind kind)
        {
            // The radius applies to the raw distance, not the weighted score.
            if (Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y)) > radius) return;
            var score = Math.Sqrt((x - p.X) * (x - p.X) + (y - p.Y) * (y - p.Y)) * Weight(kind);
            if (score < bestScore) { bestScore = score; best = (new Point(x, y), kind); }
        }

        // The cell range covers the square around the radius, so corners farther than the radius
        // are still visited and then rejected in Consider.
        int cx0 = CellOf(p.X - radius), cx1 = CellOf(p.X + radius);
        int cy0 = CellOf(p.Y - radius), cy1 = CellOf(p.Y + radius);
        if ((kinds & (SnapKinds.Ends | SnapKinds.Midpoints)) != 0)
            for (int cx = cx0; cx <= cx1; cx++)
                for (int cy = cy0; cy <= cy1; cy++)
                    if (_cells.TryGetValue(Key(cx, cy), out var c))
                        for (int i = c.Start; i < c.Start + c.Len; i++)
                            if (kinds.HasFlag(_kind[i] == SnapKind.End ? SnapKinds.Ends : SnapKinds.Midpoints))
                                Consider(_x[i], _y[i], _kind[i]);

        // Gather the nearby segments once, capped at MaxNearbySegments.
        if ((kinds & (SnapKinds.Intersections | SnapKinds.Nearest)) != 0)
        {
            var nearby = new List<int>();
            var seenSeg = new HashSet<int>();
            // Stopping at MaxNearbySegments bounds the pairwise crossing test below, which is
            // quadratic: 250 segments give about 31,000 pairs.
            for (int cx = cx0; cx <= cx1 && nearby.Count < MaxNearbySegments; cx++)
                for (int cy = cy0; cy <= cy1 && nearby.Count < MaxNearbySegments; cy++)
                    if (_segmentCells.TryGetValue(Key(cx, cy), out var c))
                        for (int i = c.Start; i < c.Start + c.Len && nearby.Count < MaxNearbySegments; i++)
                            if (seenSeg.Add(_segmentIds[i])) nearby.Add(_segmentIds[i]);

            if (kinds.HasFlag(SnapKinds.Nearest))
                foreach (var seg in nearby)
                {
                    var (ax, ay, bx, by) = Segment(seg);
                    var (ex, ey) = (bx - ax, by - ay);
                    var len2 = ex * ex + ey * ey;
                    // A zero-length segment would divide by zero in the projection; its point is
                    // already covered by the point index.
                    if (len2 == 0) continue;
                    // Clamping t to 0..1 projects onto the segment rather than the infinite line,
                    // so past an end the end itself is offered.
                    var t = Math.Clamp(((p.X - ax) * ex + (p.Y - ay) * ey) / len2, 0, 1);
                    Consider(ax + ex * t, ay + ey * t, SnapKind.OnLine);
                }

            if (kinds.HasFlag(SnapKinds.Intersections))
                for (int i = 0; i < nearby.Count; i++)
                    for (int j = i + 1; j < nearby.Count; j++)
                        if (Cross(Segment(nearby[i]), Segment(nearby[j])) is var (ix, iy))
                            Consider(ix, iy, SnapKind.Intersection);
        }
        return best;
    }

    (double X, double Y, double X2, double Y2) Segment(int s) =>
        (_segments[s * 4], _segments[s * 4 + 1], _segments[s * 4 + 2], _segments[s * 4 + 3]);

    static (double, double)? Cross((double X, double Y, double X2, double Y2) a,
                                   (double X, double Y, double X2, double Y2) b)
    {
        var (ax, ay, bx, by) = a;
        var (cx, cy, dx, dy) = b;
        var r = (bx - ax) * (dy - cy) - (by - ay) * (dx - cx);
        // A near-zero cross product means parallel or collinear lines, which have no single
        // crossing to offer.
        if (Math.Abs(r) < 1e-9) return null; // parallel or collinear: no single point
        var t = ((cx - ax) * (dy - cy) - (cy - ay) * (dx - cx)) / r;
        var u = ((cx - ax) * (by - ay) - (cy - ay) * (bx - ax)) / r;
        const double J = 1e-4;
        // The small tolerance J admits crossings right at a segment's end despite rounding, e.g. t
        // = -0.00005 still counts.
        if (t < -J || t > 1 + J || u < -J || u > 1 + J) return null;
        // Where both lines end at the crossing, their endpoints already snap there.
        if ((t < J || t > 1 - J) && (u < J || u > 1 - J)) return null;
        return (ax + (bx - ax) * t, ay + (by - ay) * t);
    }
    const int MaxNearbySegments = 250;

    /// <summary>Enumerate every indexed point with its kind.</summary>
    public IEnumerable<(Point At, SnapKind Kind)> All()
    {
        for (int i = 0; i < _x.Length; i++) yield return (new Point(_x[i], _y[i]), _kind[i]);
    }

    /// <summary>
    /// Floor rather than truncation keeps negative coordinates in their own cell, e.g. -1 maps to
    /// cell -1, not 0.
    /// </summary>
    static int CellOf(double v) => (int)Math.Floor(v / Cell);
    /// <summary>
    /// Shifting x into the high 32 bits and taking y as unsigned keeps negative cell numbers
    /// distinct, e.g. cy = -1 fills only the low word.
    /// </summary>
    static long Key(int cx, int cy) => ((long)cx << 32) ^ (uint)cy;
}
