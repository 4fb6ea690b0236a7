/*
 * Lets the user drag the tool strip to another edge by its grip. A press with the left button
 * starts the drag and captures the pointer. Each move picks the edge of ViewerHost nearest the
 * pointer and shows DockPreview as a ghost there. On release the ghost is cleared, and the strip
 * moves only if the ghost was shown and the edge differs from the current dock. _gripDragging and
 * _gripTarget carry the state between the three handlers.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;

namespace PdfTool;

public partial class MainWindow : Window
{
    // ---- Dragging the whole tool strip to another edge --------------------------------------

    private void OnGripPressed(object? sender, PointerPressedEventArgs e)
    {
        if (!e.GetCurrentPoint(ToolGrip).Properties.IsLeftButtonPressed)
            return;
        _gripDragging = true;
        _gripTarget = DockPanel.GetDock(ToolStrip);
        // Capture keeps moves and the release coming to the grip after the pointer leaves it.
        e.Pointer.Capture(ToolGrip);
        e.Handled = true;
    }

    // The strip follows the pointer to the nearest edge of the viewer area, with a ghost showing the drop spot.
    private void OnGripMoved(object? sender, PointerEventArgs e)
    {
        if (!_gripDragging)
            return;
        var p = e.GetPosition(ViewerHost);
        var area = ViewerHost.Bounds.Size;
        var distances = new[]
        {
            (Dock.Left, p.X), (Dock.Right, area.Width - p.X),
            (Dock.Top, p.Y), (Dock.Bottom, area.Height - p.Y),
        };
        // Picks the edge with the least distance, and MinBy keeps the first entry on a tie. For a
        // 800×600 area and pointer (100, 500), Left and Bottom both measure 100, so Left wins.
        _gripTarget = distances.MinBy(d => d.Item2).Item1;

        // Ghost: the strip's cross-size, stretched along the edge it would land on.
        var horizontal = _gripTarget is Dock.Top or Dock.Bottom;
        // 46 matches the strip's cross-size in ApplyToolStripDock, and NaN lets the ghost stretch
        // along the edge.
        DockPreview.Width = horizontal ? double.NaN : 46;
        DockPreview.Height = horizontal ? 46 : double.NaN;
        DockPreview.HorizontalAlignment = _gripTarget switch
        {
            Dock.Left => HorizontalAlignment.Left,
            Dock.Right => HorizontalAlignment.Right,
            _ => HorizontalAlignment.Stretch,
        };
        DockPreview.VerticalAlignment = _gripTarget switch
        {
            Dock.Top => VerticalAlignment.Top,
            Dock.Bottom => VerticalAlignment.Bottom,
            _ => VerticalAlignment.Stretch,
        };
        DockPreview.IsVisible = true;
    }

    private void OnGripReleased(object? sender, PointerReleasedEventArgs e)
    {
        if (!_gripDragging)
            return;
        var drop = _gripTarget;
        // A press with no movement never shows the ghost, so a plain click on the grip moves
        // nothing.
        var moved = DockPreview.IsVisible;
        // Capture is released before the drag state is cleared.
        e.Pointer.Capture(null);
        EndGripDrag();
        if (moved && drop != DockPanel.GetDock(ToolStrip))
            MoveToolStrip(drop);
    }

    private void EndGripDrag()
    {
        _gripDragging = false;
        DockPreview.IsVisible = false;
    }
}
