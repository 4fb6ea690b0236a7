using Avalonia;

namespace PdfTool.Pdf;

/// <summary>The fill patterns a closed shape can carry: the spacings offered, the angles of each
/// pattern's lines and the lines that cover a shape's bounds.</summary>
public static class Hatch
{
    public static readonly (string Name, double Spacing)[] Spacings = [("Fine", 4), ("Medium", 8), ("Coarse", 14)];

    /// <summary>Solid is a tint, not ink - drawn at a quarter of its colour's own alpha over
    /// whatever is already there.</summary>
    public const double SolidOpacity = 0.25;

    /// <summary>The area tints: lighter still than the solid fill.</summary>
    public const double AreaTintOpacity = 0.15;

    /// <summary>Only the closed shapes take a fill.</summary>
    public static bool CanFill(MarkupKind kind) => kind is MarkupKind.Rectangle or >= MarkupKind.Ellipse and <= MarkupKind.Cube;

    /// <summary>
    /// Any style not named above, Grid included, falls through to the last arm.
    /// </summary>
    public static string Describe(FillStyle style) => style switch
    {
        FillStyle.None => "No fill",
        FillStyle.Solid => "Solid (tinted)",
        FillStyle.Diagonal => "Diagonal  ////",
        FillStyle.BackDiagonal => "Back diagonal  \\\\\\\\",
        FillStyle.Cross => "Cross-hatch  ××",
        FillStyle.Horizontal => "Horizontal lines",
        FillStyle.Vertical => "Vertical lines",
        _ => "Grid"
    };

    /// <summary>One set of lines per angle, in degrees (screen orientation). Solid and None have no
    /// lines at all.</summary>
    public static double[] Angles(FillStyle style) => style switch
    {
        FillStyle.Diagonal => [-45.0],
        FillStyle.BackDiagonal => [45.0],
        FillStyle.Cross => [-45.0, 45.0],
        FillStyle.Horizontal => [0.0],
        FillStyle.Vertical => [90.0],
        FillStyle.Grid => [0.0, 90.0],
        _ => []
    };

    /// <summary>A hatch line carries 40% of the shape's own stroke width, never thinner than 0.35.</summary>
    public static double LineWidth(double width) => Math.Max(0.35, width * 0.4);

    /// <summary>Every line of the pattern that carries any of the bounds's interior, each spanning
    /// the bounds's whole extent so the clip is only a cut-off: lines perpendicular to it at
    /// `spacing`, in absolute page coordinates.</summary>
    public static IEnumerable<(Point A, Point B)> Lines(Rect bounds, FillStyle style, double spacing)
    {
        // Floored at 1 so that a zero or negative spacing can't stall the sweep loop below.
        spacing = Math.Max(1, spacing);
        // This is half the length of every line: the bounds' diagonal plus one spacing, so a line
        // centred anywhere in the sweep crosses the whole bounds at any angle. A 30 by 40 box at
        // spacing 8 gives 58.
        var reach = Math.Sqrt(bounds.Width * bounds.Width + bounds.Height * bounds.Height) + spacing;
        Point[] corners = [bounds.TopLeft, bounds.TopRight, bounds.BottomLeft, bounds.BottomRight];
        foreach (var degrees in Angles(style))
        {
            var radians = degrees * Math.PI / 180;
            var (dx, dy) = (Math.Cos(radians), Math.Sin(radians)); // along the line - screen coordinates, y down
            var (nx, ny) = (-dy, dx); // across it
            // Each corner's offset across the lines; the smallest and largest bound the sweep.
            var across = corners.Select(c => c.X * nx + c.Y * ny).ToArray();
            // For offsets from -13 to 27 at spacing 8, the sweep runs -16, -8, 0, 8, 16, 24.
            var first = Math.Floor(across.Min() / spacing) * spacing; // snapped, so the sweep is the same wherever the shape is
            var last = across.Max();
            var along = bounds.Center.X * dx + bounds.Center.Y * dy; // each line centred over the shape
            for (var t = first; t <= last; t += spacing)
            {
                var c = new Point(nx * t + dx * along, ny * t + dy * along);
                yield return (new Point(c.X - dx * reach, c.Y - dy * reach), new Point(c.X + dx * reach, c.Y + dy * reach));
            }
        }
    }
}
