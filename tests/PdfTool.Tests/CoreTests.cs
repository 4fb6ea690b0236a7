using System.Collections.Immutable;
using Avalonia;
using Avalonia.Headless.XUnit;
using PdfTool.Pdf;
using SkiaSharp;
using Xunit;

namespace PdfTool.Tests;

/// <summary>Branches no window test takes: a locked file whose turned page is redacted, the export of a
/// crop on a turned picture.</summary>
public class CoreTests
{
    static readonly Scales NoScales = new(new Dictionary<int, double>(), new Dictionary<int, double?>(), DistanceUnit.Millimetres);
    static readonly Dictionary<int, ImmutableList<Markup>> NoMarkups = [];

    static byte[] Pdf(params string[] pages) => File.ReadAllBytes(Make.Pdf(pages));

    static async Task<List<string>> Texts(byte[] pdf, string? password = null)
    {
        using var session = new PdfSession(pdf, password);
        var texts = new List<string>();
        for (var i = 0; i < session.PageCount; i++) texts.Add((await session.TextAsync(i)).Text.Trim());
        return texts;
    }

    [AvaloniaFact]
    public async Task LockedFileNeedsItsPasswordAndRedactionKeepsIt()
    {
        // The first page is turned a three-quarter turn, so the view's areas must be mapped back to its own space.
        var turned = PdfEditor.Build(Pdf("secret", "blurred", "kept", "See sheet A-2 for details. Invoice total 1234."), null,
            [new(0, 0, 3), new(1, 1, 0), new(2, 2, 0), new(3, 3, 0)], NoMarkups, NoScales);
        var locked = PdfLock.Apply(turned, null!, new LockOptions(false, false, "pw"));
        Assert.True(Assert.Throws<PdfOpenException>(() => new PdfSession(locked)).NeedsPassword);
        Assert.Same(locked, Redactor.Apply(locked, "pw", new Dictionary<int, List<Redaction>>()));
        using var session = new PdfSession(locked, "pw");
        var texts = await Task.WhenAll(Enumerable.Range(0, 4).Select(session.TextAsync));
        Rect Around(int page, string word)
        {
            var (start, end) = texts[page].Find(word)[0];
            return texts[page].Boxes(start, end)[0].Inflate(2);
        }
        var redacted = Redactor.Apply(locked, "pw", new Dictionary<int, List<Redaction>>
        {
            [0] = [new(Around(0, "secret"), RedactStyle.Black)], [1] = [new(Around(1, "blurred"), RedactStyle.Blur)],
            // Only what lies under the area goes: the words before it stay.
            [3] = [new(Around(3, "Invoice total 1234."), RedactStyle.Black)],
        });
        Assert.Equal(["", "", "kept", "See sheet A-2 for details."], await Texts(redacted, "pw"));
    }

    [AvaloniaFact]
    public void RenderOfACropHasTheCropSize()
    {
        var info = new ImageInfo(300, 200, 144, "PNG");
        var png = ImageExport.Render(File.ReadAllBytes(Make.Pdf("a")), null, 0, info, new Rect(10, 20, 100, 50), [], 1, 1, ImageFormat.Png, 90);
        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal((100, 200), (bitmap.Width, bitmap.Height));
    }
}
