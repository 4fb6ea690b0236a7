using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

// The text editor over the page, and the find bar's wiring.
public partial class MainWindow
{
    private void BeginTextEdit(PageView page, Point at, Markup? original, Markup? pending = null) => throw new NotImplementedException();
    private void EndTextEdit(bool commit) { }
    private void PositionTextEditor() { }
    private void InitText() { }
    private string FindQuery => FindBox.Text ?? "";
}
