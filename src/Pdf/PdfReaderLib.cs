using Avalonia;
using Avalonia.Media.Imaging;
namespace PdfTool.Pdf;
/// <summary>Документ не открывается; при необходимости пароля — NeedsPassword.</summary>
public sealed class PdfOpenException : Exception
{
public PdfOpenException(string message, bool needsPassword = false) : base(message)
{
NeedsPassword = needsPassword;
}
public bool NeedsPassword { get; }
}
/// <summary>Задача рендеринга. Может отбрасываться, пока стоит в очереди.</summary>
public sealed class RenderJob
{
/// <summary>Только для внутреннего учёта стабильности очереди.</summary>
internal long Sequence;
public required int PageIndex { get; init; }
public required PixelSize PageSize { get; init; }
public int Rotation { get; init; }
public PixelRect? Clip { get; init; }
public int Priority { get; init; }
/// <summary>
/// Checked before rendering, so a job no longer needed is skipped.
/// </summary>
public required Func<bool> IsWanted { get; init; }
public required Action<Bitmap> Completed { get; init; }
}
/// <summary>Ссылка на странице: прямоугольник и куда ведёт.</summary>
public sealed record PdfLink(Rect Area, int? Page, string? Url);
/// <summary>
/// Запись оглавления. Страница задана не всегда: действие может вести в
/// файл, сеть или вообще не иметь назначения.
/// </summary>
public sealed record PdfBookmark(string Title, int? Page, IReadOnlyList<PdfBookmark> Children);
/// <summary>
/// Слово текста со страницы: прямоугольники его символов и размер шрифта.
/// </summary>
public sealed record PdfWord(string Text, Rect[] Boxes, double Size)
{
/// <summary>Охват прямоугольников символов с start по start + length - 1.</summary>
public Rect BoxOf(int start, int length)
{
// Requires length ≥ 1 and start + length ≤ Boxes.Length; with length 1 it returns Boxes[start]
// unchanged.
var r = Boxes[start];
for (int i = start + 1; i < start + length; i++)
r = r.Union(Boxes[i]);
return r;
}
}
