using System.Collections.Immutable;
using System.Diagnostics;
using Avalonia;
using Avalonia.Headless.XUnit;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PdfTool.Pdf;
using SkiaSharp;
using Xunit;

namespace PdfTool.Tests;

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
    public async Task PdfAndPicturesOpenAndRender()
    {
        foreach (var path in new[] { Make.Pdf("a"), Make.Picture(60, 40), Make.Picture(60, 40, ".jpg"), Make.Tiff(1), Make.Heic() })
        {
            var bytes = File.ReadAllBytes(path);
            using var session = new PdfSession(ImageImport.IsImage(path) ? ImageImport.ToPdf(bytes, path).Pdf : bytes);
            Bitmap? rendered = null;
            session.Enqueue(new RenderJob { PageIndex = 0, PageSize = new PixelSize(50, 30), IsWanted = () => true, Completed = b => rendered = b });
            await Make.Settle();
            Assert.Equal(new PixelSize(50, 30), rendered?.PixelSize);
        }
    }

    [AvaloniaFact]
    public void MarkupsAndScaleAreWrittenAndReadBack()
    {
        var box = new Markup(1, MarkupKind.Rectangle, new Point(50, 60), new Point(150, 120), Colors.Red, 2);
        var scales = NoScales with { Changed = new Dictionary<int, double?> { [0] = 2.5 } };
        var built = PdfEditor.Build(Pdf("a"), null, [new PageEntry(0, 0, 0)], new Dictionary<int, ImmutableList<Markup>> { [0] = [box] }, scales);
        var read = Assert.Single(MarkupPdf.Strip(built, null).Markup[0]);
        Assert.Equal((box.Kind, box.A, box.B), (read.Kind, read.A, read.B));
        Assert.Equal(2.5, ScalePdf.Read(built, null)[0], 6);
    }

    [AvaloniaFact]
    public async Task EditorGivesThePagesAsked()
    {
        var abc = Pdf("a", "b", "c");
        Assert.Equal(["c", "a"], await Texts(PdfEditor.Extract(abc, null, [new(0, 2, 0), new(1, 0, 0)], NoMarkups, NoScales)));
        Assert.Equal(["a", "b", "c", "d"], await Texts(PdfEditor.Combine([(abc, null, "abc.pdf"), (Pdf("d"), null, "d.pdf")])));
        Assert.Equal(["d", "b"], await Texts(PdfEditor.Append(Pdf("d"), null, abc, null, [1])));
        var picture = File.ReadAllBytes(Make.Picture(400, 300));
        var mixed = PdfEditor.Combine([(abc, null, "abc.pdf"), (ImageImport.ToPdf(picture, "p.png").Pdf, null, "p.png")]);
        var small = PdfEditor.Build(mixed, null, [.. Enumerable.Range(0, 4).Select(i => new PageEntry(i, i, 0))], NoMarkups, NoScales, CompressionLevel.Small);
        Assert.Equal(["a", "b", "c", ""], await Texts(small));
    }

    [AvaloniaFact]
    public async Task LockedFileNeedsItsPasswordAndRedactionKeepsIt()
    {
        // The first page is turned a three-quarter turn, so the view's areas must be mapped back to its own space.
        var turned = PdfEditor.Build(Pdf("secret", "blurred", "kept"), null, [new(0, 0, 3), new(1, 1, 0), new(2, 2, 0)], NoMarkups, NoScales);
        var locked = PdfLock.Apply(turned, null!, new LockOptions(false, false, "pw"));
        Assert.True(Assert.Throws<PdfOpenException>(() => new PdfSession(locked)).NeedsPassword);
        Assert.Same(locked, Redactor.Apply(locked, "pw", new Dictionary<int, List<Redaction>>()));
        using var session = new PdfSession(locked, "pw");
        var texts = new[] { await session.TextAsync(0), await session.TextAsync(1) };
        Rect Around(int page, string word)
        {
            var (start, end) = texts[page].Find(word)[0];
            return texts[page].Boxes(start, end)[0].Inflate(2);
        }
        var redacted = Redactor.Apply(locked, "pw", new Dictionary<int, List<Redaction>>
        {
            [0] = [new(Around(0, "secret"), RedactStyle.Black)], [1] = [new(Around(1, "blurred"), RedactStyle.Blur)],
        });
        Assert.Equal(["", "", "kept"], await Texts(redacted, "pw"));
    }

    [AvaloniaFact]
    public void RenderOfACropHasTheCropSize()
    {
        var info = new ImageInfo(300, 200, 144, "PNG", "p.png");
        var png = ImageExport.Render(File.ReadAllBytes(Make.Pdf("a")), null, 0, info, new Rect(10, 20, 100, 50), [], 1, 1, ImageFormat.Png, 90);
        using var bitmap = SKBitmap.Decode(png);
        Assert.Equal((100, 200), (bitmap.Width, bitmap.Height));
    }
}
