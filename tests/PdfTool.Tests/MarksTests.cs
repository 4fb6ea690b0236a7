using System.Collections.Immutable;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.VisualTree;
using PdfSharp.Drawing;
using PdfTool.Controls;
using PdfTool.Pdf;
using SkiaSharp;
using Xunit;

namespace PdfTool.Tests;

/// <summary>Jobs 24, 25, 28, 29 and 33: crop, redact, ink, highlight and links, from the window.</summary>
public class MarksTests
{
    static List<Markup> Marks(MainWindow w, MarkupKind? kind = null) =>
        ((ImmutableDictionary<int, ImmutableList<Markup>>)typeof(MainWindow)
            .GetProperty("_markups", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!)
            .OrderBy(p => p.Key).SelectMany(p => p.Value).Where(m => kind == null || m.Kind == kind).ToList();

    static string Toast(MainWindow w) => w.Find<TextBlock>("ToastText").Text ?? "";

    /// <summary>A point in PDF points on page <paramref name="source"/>, in window coordinates.</summary>
    static Point At(MainWindow w, double x, double y, int? source = null)
    {
        var page = w.GetVisualDescendants().OfType<PageView>().First(p => source == null || p.Source == source);
        return page.TranslatePoint(page.ToDisplay(new Point(x, y)), w)!.Value;
    }

    static async Task Click(MainWindow w, Point p, int clicks = 1, RawInputModifiers mods = RawInputModifiers.None)
    {
        for (var i = 0; i < clicks; i++) { w.MouseDown(p, MouseButton.Left, mods); w.MouseUp(p, MouseButton.Left, mods); }
        await Make.Settle();
    }

    static async Task Drag(MainWindow w, Point from, Point to)
    {
        w.MouseDown(from, MouseButton.Left);
        for (var i = 1; i <= 4; i++)
            w.MouseMove(from + (to - from) * i / 4, RawInputModifiers.LeftMouseButton);
        w.MouseUp(to, MouseButton.Left);
        await Make.Settle();
    }

    static async Task Key(MainWindow w, PhysicalKey key, RawInputModifiers mods = RawInputModifiers.None)
    {
        w.KeyPressQwerty(key, mods);
        await Make.Settle();
    }

    /// <summary>Ctrl+S, answering the overwrite, compression and redaction questions.</summary>
    static async Task Save(MainWindow w)
    {
        w.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        for (var i = 0; i < 4; i++)
        {
            await Make.Settle();
            if (w.OwnedWindows.LastOrDefault()?.GetVisualDescendants().OfType<Button>()
                    .FirstOrDefault(b => b.Content is "Save" or "Save without compressing" or "Apply and save") is { } b)
                b.Press();
        }
        await Make.Settle(400);
    }

    /// <summary>The file reopened in a new window: its markups, as read back.</summary>
    static async Task<List<Markup>> Reopened(string path, MarkupKind kind)
    {
        var again = await Make.Window(path);
        var marks = Marks(again, kind);
        // Each shows on the page: the pixel under it is not the paper's white.
        foreach (var m in marks.Where(m => m.Kind != MarkupKind.Link))
            Assert.NotEqual(Colors.White, Pixel(again, m.Kind == MarkupKind.Ink ? m.Vertices[m.Vertices.Count / 2] : m.Bounds.Center));
        again.Close();
        return marks;
    }

    static void SameShape(List<Markup> drawn, List<Markup> read)
    {
        Assert.Equal(drawn.Count, read.Count);
        foreach (var (a, b) in drawn.Zip(read))
        {
            Assert.Equal(a.Text, b.Text);
            Assert.Equal(a.LinkPage, b.LinkPage);
            Assert.Equal(a.Vertices.Count, b.Vertices.Count);
            Assert.True(Math.Abs(a.Bounds.X - b.Bounds.X) + Math.Abs(a.Bounds.Bottom - b.Bounds.Bottom) < 1, $"{a.Bounds} vs {b.Bounds}");
        }
    }

    /// <summary>A PDF whose pages hold the given words at the given places (points from the top left).</summary>
    static string Pdf(params (string Text, double X, double Y)[][] pages)
    {
        var path = Make.NewPath(".pdf");
        using var doc = new PdfSharp.Pdf.PdfDocument();
        foreach (var words in pages)
        {
            using var g = XGraphics.FromPdfPage(doc.AddPage());
            foreach (var (text, x, y) in words) g.DrawString(text, new XFont("Arial", 20), XBrushes.Black, x, y);
        }
        doc.Save(path);
        return path;
    }

    static string Words(string path, int page)
    {
        using var session = new PdfSession(File.ReadAllBytes(path));
        return string.Join(" ", session.ReadWords(page).Select(w => w.Text));
    }

    static Button Bar(MainWindow w, string text) =>
        w.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text);

    [AvaloniaFact]
    public async Task CropFramesAPictureAndCropsByButtonOrEnter()
    {
        var w = await Make.Window(Make.Picture(300, 200));
        await Key(w, PhysicalKey.E, RawInputModifiers.Control);   // from Viewing to Edit
        var crop = w.Find<Button>("CropToolButton");
        var bar = Bar(w, "✓  Crop").FindAncestorOfType<Border>()!;
        crop.Press();
        await Drag(w, At(w, 30, 20), At(w, 180, 120));
        Assert.True(bar.IsVisible);
        await Key(w, PhysicalKey.Escape);
        Assert.False(bar.IsVisible);
        crop.Press();
        await Drag(w, At(w, 30, 20), At(w, 180, 120));
        Bar(w, "Cancel").Press();
        Assert.False(bar.IsVisible);
        Assert.Empty(Marks(w));

        crop.Press();
        await Drag(w, At(w, 30, 20), At(w, 180, 120));
        Bar(w, "✓  Crop").Press();
        await Make.Settle();
        var page = w.GetVisualDescendants().OfType<PageView>().Single();
        Assert.Equal(1.5, page.DisplaySize.Width / page.DisplaySize.Height, 1);

        // A second crop of the cropped picture, by Enter this time.
        crop.Press();
        await Drag(w, At(w, 10, 10), At(w, 60, 50));
        await Key(w, PhysicalKey.Enter);
        page = w.GetVisualDescendants().OfType<PageView>().Single();
        Assert.Equal(1.25, page.DisplaySize.Width / page.DisplaySize.Height, 1);
        // A click without a drag is no frame: it says what to do.
        crop.Press();
        await Click(w, At(w, 10, 10));
        Assert.Contains("Drag a frame", Toast(w));
        Assert.False(bar.IsVisible);
        // Ctrl+Z puts the last crop back.
        await Key(w, PhysicalKey.Z, RawInputModifiers.Control);
        page = w.GetVisualDescendants().OfType<PageView>().Single();
        Assert.Equal(1.5, page.DisplaySize.Width / page.DisplaySize.Height, 1);
        // A frame dragged off the picture keeps only what is on it: one pixel is too small.
        crop.Press();
        await Drag(w, At(w, 0.5, 50), At(w, -50, 100));
        await Key(w, PhysicalKey.Enter);
        Assert.Contains("too small", Toast(w));

        // A page whose content list is an array object of its own crops too.
        var listed = Make.Pdf("listed");
        using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(listed, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            var contents = new PdfSharp.Pdf.PdfArray(doc, doc.Pages[0].Elements["/Contents"]!);
            doc.Internals.AddObject(contents);
            doc.Pages[0].Elements["/Contents"] = contents.Reference!;
            doc.Save(listed);
        }
        using var cropped = new PdfSession(ImageCrop.AppendCroppedPage(File.ReadAllBytes(listed), 0, new Rect(0, 0, 300, 300)));
        Assert.Equal("listed", (await cropped.TextAsync(1)).Text.Trim());
    }

    /// <summary>The colour drawn at a point on the first page, in PDF points.</summary>
    static Color Pixel(MainWindow w, Point p)
    {
        var at = At(w, p.X, p.Y);
        using var frame = w.CaptureRenderedFrame()!;
        using var buffer = frame.Lock();
        return Color.FromUInt32((uint)System.Runtime.InteropServices.Marshal.ReadInt32(
            buffer.Address + (int)at.Y * buffer.RowBytes + (int)at.X * 4));
    }

    [AvaloniaFact]
    public async Task RedactsInBlackWhiteAndBlurAndTheTextIsGoneFromTheSavedPdf()
    {
        var w = await Make.Window(Make.Picture(800, 600));
        await Key(w, PhysicalKey.E, RawInputModifiers.Control);
        var tool = w.Find<Button>("RedactToolButton");
        var button = tool.TranslatePoint(new Point(10, 10), w)!.Value;
        foreach (var (style, x) in new[] { ("Black box", 20), ("White box", 100), ("Blurred (pixelated)", 200) })
        {
            await w.RightClick(button, style);
            tool.Press();
            await Drag(w, At(w, x, 20), At(w, x + 60, 80));
        }
        tool.Press();
        await Click(w, At(w, 150, 150));   // a click is no box: nothing is added
        Assert.Equal(["Black", "White", "Blur"], Marks(w, MarkupKind.Redact).Select(m => m.Text));
        Assert.Equal(Colors.Black, Pixel(w, new(50, 50)));
        Assert.Equal(Colors.White, Pixel(w, new(130, 50)));
        // Saved as a PDF the picture stays, its pixels under the boxes painted out of its own data.
        var saved = Make.NewPath(".pdf");
        Picker.Queue(saved);
        w.Find<Button>("SaveButton").Press();
        await Make.Settle();
        w.OwnedWindows.Last().GetVisualDescendants().OfType<RadioButton>().First(r => $"{r.Content}".StartsWith("PDF")).IsChecked = true;
        await w.Answer("Save…");
        for (var i = 0; i < 50 && !File.Exists(saved); i++) await Make.Settle(100);
        System.Diagnostics.Process.Start("pdfimages", ["-png", saved, saved])!.WaitForExit();
        using var picture = SKBitmap.Decode(saved + "-000.png");
        Assert.Equal((800, 600), (picture.Width, picture.Height));
        // At 96 dpi a point is 4/3 of a pixel.
        Assert.Equal([SKColors.Black, SKColors.Black, SKColors.Black, new(127, 127, 128)],
            new[] { (50, 50), (130, 50), (230, 50), (300, 225) }.Select(p => picture.GetPixel(p.Item1 * 4 / 3, p.Item2 * 4 / 3)));

        // On a PDF: selected text on page 1 (still blurred), its line's other word kept; a black box on page 2.
        var path = Pdf([("keep", 72, 100), ("secret kept", 72, 300)], [("keep", 72, 100), ("secret", 72, 300)]);
        var pdf = await Make.Window(path);
        pdf.MouseMove(At(pdf, 75, 293, 0));   // the page's text is read when first pointed at
        await Make.Settle();
        await Drag(pdf, At(pdf, 70, 293, 0), At(pdf, 125, 293, 0));
        await pdf.RightClick(At(pdf, 100, 293, 0), "Redact selected text");
        await Key(pdf, PhysicalKey.PageDown);
        tool = pdf.Find<Button>("RedactToolButton");
        await pdf.RightClick(tool.TranslatePoint(new Point(10, 10), pdf)!.Value, "Black box");
        await Key(pdf, PhysicalKey.X);
        await Drag(pdf, At(pdf, 65, 275, 1), At(pdf, 150, 310, 1));
        Assert.Equal(["Blur", "Black"], Marks(pdf, MarkupKind.Redact).Select(m => m.Text));
        await Save(pdf);
        Assert.Contains("redactions applied", Toast(pdf));
        // The reloaded page is drawn from the new file at once, not left on its stretched thumbnail.
        Assert.NotNull(typeof(PageView).GetField("_base", BindingFlags.NonPublic | BindingFlags.Instance)!
            .GetValue(pdf.GetVisualDescendants().OfType<PageView>().First()));
        Assert.Equal(["keep kept", "keep"], new[] { Words(path, 0), Words(path, 1) });
        pdf.Close();
    }

    /// <summary>A pen's eraser end pressed, rubbed along and lifted over the page (the headless
    /// platform has no pen of its own).</summary>
    static async Task Rub(MainWindow w, Point from, Point to)
    {
        var scroller = w.Find<ScrollViewer>("Scroller");
        var pen = new Avalonia.Input.Pointer(Avalonia.Input.Pointer.GetNextFreeId(), PointerType.Pen, true);
        var eraser = new PointerPointProperties(RawInputModifiers.PenEraser | RawInputModifiers.LeftMouseButton, PointerUpdateKind.LeftButtonPressed);
        scroller.RaiseEvent(new PointerPressedEventArgs(scroller, pen, w, from, 0, eraser, KeyModifiers.None));
        for (var i = 1; i <= 4; i++)
            scroller.RaiseEvent(new PointerEventArgs(InputElement.PointerMovedEvent, scroller, pen, w, from + (to - from) * i / 4, 0, eraser, KeyModifiers.None));
        scroller.RaiseEvent(new PointerReleasedEventArgs(scroller, pen, w, to, 0,
            new PointerPointProperties(RawInputModifiers.PenEraser, PointerUpdateKind.LeftButtonReleased), KeyModifiers.None, MouseButton.Left));
        await Make.Settle();
    }

    [AvaloniaFact]
    public async Task InkWritesStrokesThatTheEraserRubsOutAndThatSurviveASave()
    {
        var path = Make.Pdf("ink", "more ink");
        var w = await Make.Window(path);
        w.Find<Button>("InkToolButton").Press();
        await Drag(w, At(w, 100, 400), At(w, 300, 450));
        await Drag(w, At(w, 100, 500), At(w, 300, 600));
        await Drag(w, At(w, 100, 650), At(w, 300, 640));
        Assert.Equal(3, Marks(w, MarkupKind.Ink).Count);

        await Rub(w, At(w, 200, 300), At(w, 200, 350));   // over no stroke: nothing goes
        Assert.Equal(3, Marks(w, MarkupKind.Ink).Count);
        await Rub(w, At(w, 200, 380), At(w, 200, 480));
        Assert.Equal("Erased 1 ink stroke · Ctrl+Z to undo", Toast(w));
        var kept = Marks(w, MarkupKind.Ink);
        Assert.Equal(2, kept.Count);
        await Save(w);
        SameShape(kept, await Reopened(path, MarkupKind.Ink));
        w.Close();
    }

    [AvaloniaFact]
    public async Task HighlightsWordsAreasAndSelectedText()
    {
        var path = Pdf([("quick brown fox", 72, 100)]);
        var w = await Make.Window(path);
        var tool = w.Find<Button>("HighlightToolButton");
        w.MouseMove(At(w, 75, 93));   // the page's text is read when first pointed at
        await Make.Settle();
        await Drag(w, At(w, 128, 93), At(w, 182, 93));
        await w.RightClick(At(w, 150, 93), "Highlight selected text");
        tool.Press();
        await Drag(w, At(w, 74, 88), At(w, 120, 96));
        await Click(w, At(w, 200, 93));
        await Drag(w, At(w, 100, 400), At(w, 200, 450));
        await Click(w, At(w, 300, 300));   // a click on no word only says how
        Assert.Contains("Drag over text", Toast(w));
        var drawn = Marks(w, MarkupKind.Highlight);
        Assert.Equal(["brown", "quick", "fox", ""], drawn.Select(m => m.Text));
        await Save(w);
        SameShape(drawn, await Reopened(path, MarkupKind.Highlight));
        w.Close();
    }

    /// <summary>What the xdg-open stand-in was handed, once it holds <paramref name="wanted"/> (or 5 s on).</summary>
    static async Task<string> Browsed(string wanted)
    {
        string Read() => File.Exists(TestApp.Browsed) ? File.ReadAllText(TestApp.Browsed) : "";
        for (var i = 0; i < 50 && !Read().Contains(wanted); i++) await Task.Delay(100);
        return Read();
    }

    /// <summary>The newest dialog's text box that shows <paramref name="placeholder"/> (or the first).</summary>
    static TextBox Box(MainWindow w, string? placeholder = null) => w.OwnedWindows.Last().GetVisualDescendants()
        .OfType<TextBox>().First(b => placeholder == null || b.PlaceholderText == placeholder);

    [AvaloniaFact]
    public async Task LinksAreDrawnEditedAndFollowedToAPageOrTheBrowser()
    {
        var path = Make.Pdf("one", "two", "three");
        var w = await Make.Window(path);
        var tool = w.Find<Button>("LinkToolButton");   // hidden in this edition: its Click still works
        tool.Press();
        await Drag(w, At(w, 300, 300), At(w, 400, 340));
        await w.Answer("Save link");                     // proposes the next page
        await Key(w, PhysicalKey.H);
        await Drag(w, At(w, 300, 400), At(w, 400, 440));
        Box(w, "e.g. yoursite.example/book").Text = "example.org/plan";
        await w.Answer("Save link");
        tool.Press();
        await Click(w, At(w, 300, 500));   // a click is no box
        Assert.Contains("Drag a box", Toast(w));
        Assert.Equal([(1, ""), (null, "https://example.org/plan")], Marks(w, MarkupKind.Link).Select(m => (m.LinkPage, m.Text)));

        w.Find<Button>("SelectToolButton").Press();
        await Click(w, At(w, 350, 420), 1, RawInputModifiers.Control);
        Assert.Contains("https://example.org/plan", await Browsed("example.org"));
        await Click(w, At(w, 350, 320), 1, RawInputModifiers.Control);
        Assert.Equal("2", w.Find<TextBox>("PageBox").Text);

        // Double-click edits: a page past the end can't be saved, page 3 can.
        await Key(w, PhysicalKey.Home);
        await Click(w, At(w, 350, 320), 2);
        Box(w).Text = "9";
        await Make.Settle();
        Assert.False(w.OwnedWindows.Last().GetVisualDescendants().OfType<Button>().First(b => b.Content is "Save link").IsEnabled);
        Box(w).Text = "3";
        await w.Answer("Save link");
        var drawn = Marks(w, MarkupKind.Link);
        Assert.Equal(2, drawn[0].LinkPage);
        await Save(w);
        SameShape(drawn, await Reopened(path, MarkupKind.Link));
        w.Close();
    }

    [AvaloniaFact]
    public async Task SheetNumbersAreLinkedAutomatically()
    {
        var one = await Make.Window(Make.Pdf("single sheet"));
        await AutoLink(one);
        Assert.Contains("two or more sheets", Toast(one));
        one.Close();

        var w = await Make.Window(Pdf([("See A102", 72, 100), ("A101", 480, 800)], [("See A101", 72, 100), ("A102", 480, 800)]));
        await AutoLink(w);
        await w.Answer("Create links");
        Assert.Equal([1, 0], Marks(w, MarkupKind.Link).Select(m => m.LinkPage));
        await Click(w, At(w, 135, 93), 1, RawInputModifiers.Control);
        Assert.Equal("2", w.Find<TextBox>("PageBox").Text);
    }

    static async Task AutoLink(MainWindow w)
    {
        w.Find<Button>("LinkToolButton").ContextMenu!.Items.OfType<MenuItem>()
            .First(i => i.Header as string == "Link sheet numbers automatically…").Press();
        await Make.Settle();
    }

    [AvaloniaFact]
    public async Task OnlyWebAndEmailLinksReachTheSystem()
    {
        var path = Make.NewPath(".pdf");
        using (var doc = new PdfSharp.Pdf.PdfDocument())
        {
            var page = doc.AddPage();
            page.AddWebLink(new PdfSharp.Pdf.PdfRectangle(new XPoint(72, 700), new XPoint(300, 760)), "file:///etc/passwd");
            page.AddWebLink(new PdfSharp.Pdf.PdfRectangle(new XPoint(72, 500), new XPoint(300, 560)), "mailto:ann@site.example");
            doc.Save(path);
        }
        var w = await Make.Window(path);
        w.MouseMove(At(w, 100, 110));   // the page's links are read when first pointed at
        await Make.Settle();
        await Click(w, At(w, 100, 110));
        Assert.Contains("only opens web and email links", Toast(w));
        await Click(w, At(w, 100, 310));
        Assert.Contains("mailto:ann@site.example", await Browsed("mailto:"));
        Assert.DoesNotContain("passwd", await Browsed("mailto:"));
        w.Close();
    }

    [Theory]
    [InlineData("A101", false, true)]
    [InlineData("A3", false, false)]        // a paper size
    [InlineData("NSW2000", false, false)]   // a word joined to a number
    [InlineData("1.28", false, false)]      // a bare number counts only under a label
    [InlineData("1.28", true, true)]
    public void SheetNumbersHaveTheirShape(string token, bool labelled, bool sheet) =>
        Assert.Equal(sheet, SheetLinker.LooksLikeSheet(token, labelled));
}
