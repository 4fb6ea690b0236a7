using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

// Document tabs: each open file keeps its own document, zoom and place.
public partial class MainWindow
{
    private DocumentTab? FindTab(string path) => _tabs.FirstOrDefault(t => t.Path is { } p && SamePath(p, path));
    private void LeaveActiveTab() { }
    private void SwitchTo(DocumentTab tab) => throw new NotImplementedException();
    private void RemoveTab(DocumentTab tab) => throw new NotImplementedException();
    private void UpdateTabs() { }
    private bool HandleTabKey(KeyEventArgs e) => false;

    private static async Task<(PdfSession Session, byte[] Bytes, ImmutableDictionary<int, ImmutableList<Markup>> Markups)> LoadDocumentAsync(string path, string? password)
        => OpenWithMarkups(await File.ReadAllBytesAsync(path), password);
}
