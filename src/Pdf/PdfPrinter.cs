/*
 * Immutable records: a page list with three flags, and a printer name with two counts.
 */
namespace PdfTool.Pdf;

public sealed record PrintOptions(
    IReadOnlyList<int> Pages,
    bool FitToPaper,
    bool AutoRotate,
    bool Markups);

public sealed record PrintResult(string Printer, int Pages, int Clipped);
