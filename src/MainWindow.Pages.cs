using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

// Page editing: compression on save, combining files, inserting pages from another PDF.
public partial class MainWindow
{
    private Task<(bool Cancelled, Pdf.CompressionLevel? Compression)> AskCompressionAsync() => throw new NotImplementedException();
    private Task CombineAsync() => throw new NotImplementedException();
    private static (byte[] Merged, IReadOnlyDictionary<int, ImmutableList<Markup>> Markups, IReadOnlyDictionary<int, double> Scales) MergeInsertedPages(
        byte[] bytes, string? password, byte[] other, string? otherPassword, List<int> pages, int baseCount) => throw new NotImplementedException();
    private static PdfSession OpenMergedSession(byte[] merged, string? password) => new(merged, password);
    private static PageEntry InsertedPageEntry(int page, int index, int baseCount, int nextId) => new(nextId + index, baseCount + index, 0);
}
