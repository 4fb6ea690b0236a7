using System.Collections.Immutable;
using Avalonia;

namespace PdfTool.Pdf;

/// <summary>Takes what lies under the Redact markups out of a PDF for good.</summary>
public static class Redactor
{
    /// <summary>The redactions of each page that has any; the style is stored by name in Text.</summary>
    public static Dictionary<int, List<Redaction>> From(IReadOnlyDictionary<int, ImmutableList<Markup>> markups)
    {
        var result = new Dictionary<int, List<Redaction>>();
        foreach (var (page, marks) in markups)
        {
            var list = marks.Where(m => m.Kind == MarkupKind.Redact)
                .Select(m => new Redaction(new Rect(m.A, m.B).Normalize(),
                    Enum.TryParse<RedactStyle>(m.Text, out var style) ? style : RedactStyle.Black))
                .ToList();
            if (list.Count > 0) result[page] = list;
        }
        return result;
    }

    public static byte[] Apply(byte[] pdf, string? password, IReadOnlyDictionary<int, List<Redaction>> redactions)
    {
        if (redactions.Values.All(r => r.Count == 0)) return pdf;
        throw new NotImplementedException();
    }
}
