using Avalonia;
using Avalonia.Controls;
using Avalonia.Data;
using Avalonia.Layout;
using Avalonia.Media;

namespace PdfTool;

public partial class MainWindow : Window
{
    /// <summary>What a pointer drag on the sheet is doing.</summary>
    private enum DragMode
    {
        None,
        Draw,
        Move,
        HandleA,
        HandleB,
        MoveBox,
        Vertex,
        InsertVertex,
        Landing,
        Bend,
        InsertBend,
    }

    /// <summary>How the view keeps the page fitted.</summary>
    private enum FitMode
    {
        None,
        Width,
        Page,
    }

    /// <summary>The filter groups of the markup list.</summary>
    private enum MarkupGroup
    {
        All,
        Comments,
        Measurements,
        Counts,
        Shapes,
        StampsAndLinks,
        Fields,
        Redactions,
    }

    /// <summary>Where on the page something is anchored.</summary>
    private enum PageAnchor
    {
        TopLeft,
        TopRight,
        BottomLeft,
        BottomRight,
        Centre,
    }

    /// <summary>The active tool of the palette.</summary>
    private enum Tool
    {
        Select,
        Line,
        Arrow,
        Rectangle,
        Ellipse,
        Polygon,
        Text,
        Stamp,
        Distance,
        Area,
        Calibrate,
        Callout,
        Cloud,
        Link,
        Count,
        Ink,
        Redact,
        Field,
        Highlight,
        Crop,
    }

    /// <summary>
    /// The tile for one page preview: a white, shadowed frame sized from the
    /// item, its image, and a caption underneath.
    /// </summary>
    private static Control BuildPageTile()
    {
        // Image size comes from the item's ThumbWidth and ThumbHeight; with Stretch.Fill the
        // thumbnail is scaled to that box even if its aspect ratio differs.
        var frame = new Border
        {
            Background = Brushes.White,
            BoxShadow = BoxShadows.Parse("0 1 3 0 #40000000"),
            Child = new Avalonia.Controls.Image
            {
                Stretch = Stretch.Fill,
                [!Avalonia.Controls.Image.SourceProperty] = new Binding("Thumbnail"),
            },
            [!Layoutable.WidthProperty] = new Binding("ThumbWidth"),
            [!Layoutable.HeightProperty] = new Binding("ThumbHeight"),
        };

        var caption = new TextBlock
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            FontSize = 12,
            [!TextBlock.TextProperty] = new Binding("Label"),
        };
        // Bound through a resource observable so the caption colour follows the Light and Dark
        // theme dictionaries when the theme changes.
        caption.Bind(TextBlock.ForegroundProperty, caption.GetResourceObservable("MutedTextBrush"));

        // The tile builds no DataContext of its own; the bindings resolve against the item it is
        // templated for, which must supply Thumbnail, ThumbWidth, ThumbHeight and Label.
        return new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Spacing = 4,
            Margin = new Thickness(0, 4),
            Children = { frame, caption },
        };
    }
}
