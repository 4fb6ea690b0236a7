/*
 * Previews a fill style by building a temporary rectangle markup and passing it to the shared
 * markup painter, then outlining it in the same colour; setting Style or Color redraws it.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using PdfTool.Pdf;

namespace PdfTool.Controls;

/// Draws a fill style as a small box, painted the same way markup is.
public sealed class FillSwatch : Control
{
    public FillStyle Style { get => _style; set { _style = value; InvalidateVisual(); } }
    FillStyle _style;
    public Color Color { get => _color; set { _color = value; InvalidateVisual(); } }
    Color _color = Colors.Red;

    public FillSwatch() { Width = 18; Height = 18; }

    public override void Render(DrawingContext context)
    {
        // A 1.5 inset keeps the 1.4-wide outline inside the control: on 18×18 the box spans 1.5 to
        // 16.5.
        var bounds = new Rect(Bounds.Size).Deflate(1.5);
        var geometry = new RectangleGeometry(bounds);
        var m = new Markup(0, MarkupKind.Rectangle, bounds.TopLeft, bounds.BottomRight, _color,
                           1.4, "", 12, null, null, _style);
        MarkupPainter.DrawFill(context, m, geometry);
        // The outline is drawn after the fill so it sits on top.
        context.DrawGeometry(null, new Pen(new SolidColorBrush(_color), 1.4), geometry);
    }
}
