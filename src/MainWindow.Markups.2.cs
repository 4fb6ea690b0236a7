using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using PdfTool.Controls;
using PdfTool.Pdf;
using System.Collections.Immutable;

namespace PdfTool;

public partial class MainWindow
{
    // ---- stamps --------------------------------------------------------------------

    private void InitStamps()
    {
        // The flyout has to be set on the button already; the ! means this throws if it isn't.
        var menu = (MenuFlyout)StampToolButton.Flyout!;
        // Built once now too, so the menu isn't empty before it first opens.
        BuildStampMenu(menu);
        // Rebuilt when it opens, so a stamp saved since the app started shows up at once.
        menu.Opening += (_, _) => BuildStampMenu(menu);
    }
}
