/*
 * Lays the tool strip out for the edge it is docked to. Top and bottom docks make it a 46-high
 * horizontal row that scrolls sideways. Left and right docks make it a 46-wide column that scrolls
 * vertically. The border, the grip's rotation and margin, the divider shapes, and the flyout
 * placement of four buttons are all switched to match.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace PdfTool;

public partial class MainWindow : Window
{
    // The strip's width/height and grip layout on its docked edge — top/bottom docks lay it out horizontally and turn the grip 90°.
    private void ApplyToolStripDock(Dock dock)
    {
        var horizontal = dock is Dock.Top or Dock.Bottom;
        DockPanel.SetDock(ToolStrip, dock);
        // NaN leaves the long side unset, so the strip fills the length of its edge.
        ToolStrip.Width = horizontal ? double.NaN : 46;
        ToolStrip.Height = horizontal ? 46 : double.NaN;
        ToolStrip.Padding = horizontal ? new Thickness(6, 0) : new Thickness(0, 8);
        // The border goes on the side facing the document: a right-docked strip gets it on its
        // left.
        ToolStrip.BorderThickness = dock switch
        {
            Dock.Right  => new Thickness(1, 0, 0, 0),
            Dock.Top    => new Thickness(0, 0, 0, 1),
            Dock.Bottom => new Thickness(0, 1, 0, 0),
            _           => new Thickness(0, 0, 1, 0),
        };
        ToolStripPanel.Orientation = horizontal ? Orientation.Horizontal : Orientation.Vertical;
        // Only the strip's long direction scrolls, so buttons that overflow it stay reachable.
        ToolStripScroll.VerticalScrollBarVisibility = horizontal
            ? Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled
            : Avalonia.Controls.Primitives.ScrollBarVisibility.Auto;
        ToolStripScroll.HorizontalScrollBarVisibility = horizontal
            ? Avalonia.Controls.Primitives.ScrollBarVisibility.Auto
            : Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled;
        ToolStripPanel.HorizontalAlignment = horizontal ? HorizontalAlignment.Left : HorizontalAlignment.Center;
        ToolStripPanel.VerticalAlignment = horizontal ? VerticalAlignment.Center : VerticalAlignment.Top;

        // Grip and dividers follow the layout (a horizontal strip's grip is turned to run across it).
        ToolGrip.RenderTransform = horizontal ? new RotateTransform(90) : null;
        // The negative left margin is for the grip, which is turned 90° when the strip is
        // horizontal.
        ToolGrip.Margin = horizontal ? new Thickness(-6, 0, 2, 0) : new Thickness(0, 0, 0, 4);
        foreach (var divider in ToolStripPanel.Children.OfType<Avalonia.Controls.Shapes.Rectangle>())
        {
            // Dividers run across the strip: a 1×24 upright bar in a horizontal strip, a 24×1 bar
            // in a vertical one.
            divider.Width = horizontal ? 1 : 24;
            divider.Height = horizontal ? 24 : 1;
            divider.Margin = horizontal ? new Thickness(5, 0) : new Thickness(0, 5);
        }

        // Child menus open outward from an edge, not below a (possibly rotated) button.
        var placement = dock switch
        {
            Dock.Left => PlacementMode.RightEdgeAlignedTop,
            Dock.Right => PlacementMode.LeftEdgeAlignedTop,
            Dock.Bottom => PlacementMode.TopEdgeAlignedLeft,
            _ => PlacementMode.BottomEdgeAlignedLeft,
        };
        // Only these four buttons are repositioned, and a flyout that is not a PopupFlyoutBase is
        // left as it is.
        foreach (var button in new[] { ColourButton, WeightButton, FillButton, StampToolButton })
            if (button.Flyout is Avalonia.Controls.Primitives.PopupFlyoutBase popup)
                popup.Placement = placement;
    }
}
