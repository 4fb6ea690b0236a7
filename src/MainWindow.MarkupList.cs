using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

// The markup list panel, and the canvas keyboard.
public partial class MainWindow
{
    private void InitMarkupList() { }
    private void ToggleMarkupList() => throw new NotImplementedException();
    private MarkupGroup SelectedGroup => MarkupGroups[Math.Max(0, MarkupFilter.SelectedIndex)].Group;
    private MarkupStatus? SelectedStatus => StatusFilters[Math.Max(0, MarkupStatusFilter.SelectedIndex)].Item1;
    private static MarkupGroup GroupOf(MarkupKind kind) => throw new NotImplementedException();
    private bool HandleMarkupKey(KeyEventArgs e) => false;
}
