/*
 * Current scale per source, the changed entries, which may be null, and a unit; For returns null
 * when a source has no entry.
 */
using System.Collections.Generic;

namespace PdfTool.Pdf;

public sealed record Scales(
    IReadOnlyDictionary<int, double> Current,
    IReadOnlyDictionary<int, double?> Changed,
    DistanceUnit Unit)
{
    public double? For(int source) =>
        Current.TryGetValue(source, out double scale) ? scale : null;
}
