using System.Collections.Immutable;
using PdfTool.Pdf;

namespace PdfTool;

// Page editing: compression on save, combining files, inserting pages from another PDF.
public partial class MainWindow
{
    /// <summary>Whether a save compresses, by the "Compress on save" setting: never, always at the
    /// chosen level, or asked each time. A null level saves uncompressed.</summary>
    private async Task<(bool Cancelled, Pdf.CompressionLevel? Compression)> AskCompressionAsync()
    {
        if (_settings.CompressOnSave == CompressOnSave.Never) return (false, null);
        if (_settings.CompressOnSave == CompressOnSave.Always) return (false, _settings.CompressionLevel);
        var picked = await Dialogs.ChooseCompressionAsync(this, _settings.CompressionLevel,
            "Save without compressing", "Compress and save");
        if (picked is not { } choice) return (true, null);
        _settings.CompressionLevel = choice.Level;
        _settings.Save();
        return (false, choice.Action == "Compress and save" ? choice.Level : null);
    }

    /// <summary>Joins open tabs, as they are now, and files into one new PDF.</summary>
    private async Task CombineAsync()
    {
        EndTextEdit(true);
        var openTabs = _tabs.Where(t => t.Session != null).Select(t => new CombineSource(t.Name, "Open tab",
            t.Layout.Count, () => PdfEditor.Build(t.Bytes!, t.Password, t.Layout, t.Markups, SaveScales(t)))).ToList();
        var list = await CombineDialog.ShowAsync(this, openTabs, PdfFileType, m => ShowToast(m, true));
        if (list is not { Count: > 0 }) return;
        var destination = await PickSavePathAsync("Save combined PDF", "Combined.pdf");
        if (destination == null) return;
        if (IsOpenInTab(destination)) return;
        try
        {
            // The open tabs are built here, on the UI thread, as they are now.
            var sources = list.Select(s => (s.GetBytes(), s.Password, s.Name)).ToList();
            var data = await Task.Run(() => PdfEditor.Combine(sources));
            await WriteFileSafelyAsync(destination, data);
        }
        catch (Exception ex)
        {
            ShowToast("Couldn't combine: " + ex.Message, error: true);
            return;
        }
        ShowToast($"Combined {list.Count} files into {Path.GetFileName(destination)}", error: false);
        await OpenFileAsync(destination);
    }

    /// <summary>The document with the chosen pages of another appended, and their markups and
    /// scales keyed by the sources they get: appended page i becomes source baseCount + i.</summary>
    private static (byte[] Merged, IReadOnlyDictionary<int, ImmutableList<Markup>> Markups, IReadOnlyDictionary<int, double> Scales) MergeInsertedPages(
        byte[] bytes, string? password, byte[] other, string? otherPassword, List<int> pages, int baseCount)
    {
        var clean = other;
        var markups = new Dictionary<int, ImmutableList<Markup>>();
        if (MarkupPdf.MightContain(other))
        {
            (clean, var read) = MarkupPdf.Strip(other, otherPassword);
            for (var i = 0; i < pages.Count; i++)
                if (read.TryGetValue(pages[i], out var list)) markups[baseCount + i] = list.ToImmutableList();
        }
        var fileScales = ScalePdf.Read(other, otherPassword);
        var scales = new Dictionary<int, double>();
        for (var i = 0; i < pages.Count; i++)
            if (fileScales.TryGetValue(pages[i], out var scale)) scales[baseCount + i] = scale;
        return (PdfEditor.Append(bytes, password, clean, otherPassword, pages), markups, scales);
    }

    private static PdfSession OpenMergedSession(byte[] merged, string? password) => new(merged, password);
    private static PageEntry InsertedPageEntry(int page, int index, int baseCount, int nextId) => new(nextId + index, baseCount + index, 0);
}
