namespace PdfTool;

/// <summary>One thing the Combine pane can build a PDF from: a PDF already on
/// disk, or an image / the whole sheet.</summary>
public sealed record CombineSource(
    string Name,         // file name or "Image of sheet"
    string Detail,       // what kind (e.g. "PDF")
    int Pages,
    Func<byte[]> GetBytes,
    string? Password = null)       // set when the source PDF is encrypted
{
    /// <summary>The line the list shows for this source.</summary>
    public string Label => $"{Name}   ·   {Pages} page{(Pages == 1 ? "" : "s")}   ·   {Detail}";
}
