using Avalonia;
using PdfTool.Pdf;

namespace PdfTool;

// Hit testing: how near a point in view coordinates lies to a markup's outline.
public partial class MainWindow
{
    static double Distance(Point a, Point b) => Measurement.Length(a, b);

    /// <summary>Is the point within <paramref name="reach"/> of some segment of the path? A single
    /// point counts by its distance; an empty path is never near.</summary>
    static bool NearPath(IReadOnlyList<Point> path, Point p, double reach)
    {
        if (path.Count == 1) return Distance(path[0], p) <= reach;
        for (var i = 0; i + 1 < path.Count; i++)
            if (SegmentDistance(path[i], path[i + 1], p) <= reach) return true;
        return false;
    }

    /// <summary>As NearPath, with the closing edge from the last vertex back to the first.</summary>
    static bool NearPolygonEdge(IReadOnlyList<Point> vertices, Point p, double reach) =>
        NearPath(vertices, p, reach)
        || vertices.Count > 1 && SegmentDistance(vertices[^1], vertices[0], p) <= reach;

    /// <summary>Is the point on the band of <paramref name="reach"/> either side of the rectangle's
    /// edges? A side no longer than twice the reach leaves no inside, so it is all band.</summary>
    static bool NearRectangleEdge(Rect r, Point p, double reach)
    {
        if (!r.Inflate(reach).Contains(p)) return false;
        if (r.Width <= 2 * reach || r.Height <= 2 * reach) return true;
        return !r.Deflate(reach).Contains(p);
    }

    /// <summary>Even-odd test: a ray from the point to the right crosses the outline an odd number of times.</summary>
    static bool InsidePolygon(IReadOnlyList<Point> vertices, Point p)
    {
        if (vertices.Count < 3) return false;
        var inside = false;
        for (int i = 0, j = vertices.Count - 1; i < vertices.Count; j = i++)
        {
            var (a, b) = (vertices[i], vertices[j]);
            if ((a.Y > p.Y) != (b.Y > p.Y) && p.X < (b.X - a.X) * (p.Y - a.Y) / (b.Y - a.Y) + a.X)
                inside = !inside;
        }
        return inside;
    }

    /// <summary>Distance from the point to the segment a–b, the projection clamped to the segment;
    /// a zero-length segment is its one point.</summary>
    static double SegmentDistance(Point a, Point b, Point p)
    {
        var d = b - a;
        var length = d.X * d.X + d.Y * d.Y;
        var t = length == 0 ? 0 : Math.Clamp(((p.X - a.X) * d.X + (p.Y - a.Y) * d.Y) / length, 0, 1);
        return Distance(a + d * t, p);
    }
}
