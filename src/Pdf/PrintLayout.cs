namespace PdfTool.Pdf;

/// <summary>One paper size, its DPI, and the window the printer may mark.</summary>
/// <param name="Width">The whole sheet's width.</param>
/// <param name="Height">The whole sheet's height.</param>
/// <param name="PrintableWidth">The part the printer may mark.</param>
/// <param name="PrintableHeight">The part the printer may mark.</param>
/// <param name="OffsetX">Where the window starts across the paper, left to right.</param>
/// <param name="OffsetY">Where the window starts down from the top of the paper.</param>
public sealed record Paper(int Width, int Height, int PrintableWidth, int PrintableHeight,
    int OffsetX, int OffsetY, double DpiX, double DpiY)
{
    /// <summary>The sheet's width in millimetres.</summary>
    public double WidthMm => Width / DpiX * 25.4;

    /// <summary>The sheet's height in millimetres.</summary>
    public double HeightMm => Height / DpiY * 25.4;

    /// <summary>The paper, named either as its standard size or as millimetres.</summary>
    public string Describe()
    {
        // Comparing the short and long sides finds the standard size in either orientation.
        var short_ = Math.Min(WidthMm, HeightMm);
        var long_ = Math.Max(WidthMm, HeightMm);
        var name = new[]
        {
            ("A0", 841.0, 1189.0), ("A1", 594.0, 841.0), ("A2", 420.0, 594.0), ("A3", 297.0, 420.0),
            ("A4", 210.0, 297.0), ("A5", 148.0, 210.0), ("Letter", 215.9, 279.4),
            ("Legal", 215.9, 355.6), ("Tabloid", 279.4, 431.8),
        }.FirstOrDefault(p => Math.Abs(p.Item2 - short_) < 3 && Math.Abs(p.Item3 - long_) < 3).Item1;
        var orientation = WidthMm > HeightMm ? "landscape" : "portrait";
        // A square sheet is called portrait; an unmatched sheet is given as whole millimetres.
        return name is null ? $"{WidthMm:0} × {HeightMm:0} mm" : $"{name} {orientation}";
    }
}

/// <summary>Where a page lands on a sheet being printed on, and whether it fits.</summary>
public static class PrintLayout
{
    /// <summary>The page's shape, and where it lands on the paper.</summary>
    /// <param name="Rotation">1 when the page was turned a quarter to match the paper's orientation, else 0.</param>
    /// <param name="X">An offset, in device pixels, across the paper.</param>
    /// <param name="Y">An offset, in device pixels, down from the top of the paper.</param>
    /// <param name="ContentWidth">The page's size once fitted, in device pixels.</param>
    /// <param name="ContentHeight">The page's size once fitted, in device pixels.</param>
    /// <param name="TooLarge">The page is larger than the window even on its own.</param>
    public static (int Rotation, double X, double Y, double ContentWidth, double ContentHeight, bool TooLarge)
        Place(double pageWidthPt, double pageHeightPt, Paper paper, bool fitToPaper, bool autoRotate)
    {
        // A quarter turn is made only when page and paper differ in orientation; square pages
        // count as portrait.
        var rotation = autoRotate && pageWidthPt > pageHeightPt != paper.Width > paper.Height ? 1 : 0;
        var width = rotation == 1 ? pageHeightPt : pageWidthPt;
        var height = rotation == 1 ? pageWidthPt : pageHeightPt;
        var w = width / 72 * paper.DpiX;
        var h = height / 72 * paper.DpiY;

        if (fitToPaper)
        {
            // Scaled to fill the printable window and centred within it.
            var scale = Math.Min(paper.PrintableWidth / w, paper.PrintableHeight / h);
            var w2 = w * scale;
            var h2 = h * scale;
            // These offsets are measured from the printable window's corner, unlike the offsets
            // from the whole sheet below.
            return (rotation, (paper.PrintableWidth - w2) / 2, (paper.PrintableHeight - h2) / 2, w2, h2, false);
        }

        // Centred on the whole sheet, then shifted by the printer's margin, since
        // drawing starts at the printable window's corner.
        var tooLarge = w > paper.PrintableWidth + 1 || h > paper.PrintableHeight + 1;
        return (rotation, (paper.Width - w) / 2 - paper.OffsetX, (paper.Height - h) / 2 - paper.OffsetY, w, h, tooLarge);
    }
}
