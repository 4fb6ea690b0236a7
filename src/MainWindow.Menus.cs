using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

// The fill and stamp menus, and the markup menu's actions.
public partial class MainWindow
{
    private void BuildFillMenu(MenuFlyout menu) { }
    private void BuildStampMenu(MenuFlyout menu) { }
    private void OpenLooksLike(int source, int id) => throw new NotImplementedException();
    private void OpenFieldSettings(FormField field) => throw new NotImplementedException();
    private void RenameMarkup(int source, int id) => throw new NotImplementedException();
}
