using Avalonia;
using Avalonia.Controls;

namespace PdfTool;

public partial class MainWindow : Window
{
    // A bottom-docked toolbar gets its border on top, otherwise underneath.
    private void ApplyToolbarDock(Dock dock)
    {
        DockPanel.SetDock(Toolbar, dock);
        // The border faces the viewer, so any dock other than Bottom gets it underneath.
        Toolbar.BorderThickness = dock == Dock.Bottom
            ? new Thickness(0, 1, 0, 0)
            : new Thickness(0, 0, 0, 1);
    }
}
