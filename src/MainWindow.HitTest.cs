using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

// Hit testing: how near a point in view coordinates lies to a markup's outline.
public partial class MainWindow
{
    private static double Distance(Point a, Point b) => Measurement.Length(a, b);
    private static bool NearPath(IReadOnlyList<Point> path, Point p, double reach) => throw new NotImplementedException();
    private static bool NearPolygonEdge(IReadOnlyList<Point> vertices, Point p, double reach) => throw new NotImplementedException();
    private static bool NearRectangleEdge(Rect r, Point p, double reach) => throw new NotImplementedException();
    private static bool InsidePolygon(IReadOnlyList<Point> vertices, Point p) => throw new NotImplementedException();
}
