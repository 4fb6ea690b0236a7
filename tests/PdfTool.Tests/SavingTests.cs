/*
 * Headless UI tests that drive the real MainWindow with key presses, button clicks, simulated
 * mouse drags and queued file-picker answers, then read back the files it writes. Drag draws a
 * markup with a tool, and Until polls the disk because saves finish off the UI thread. Pages and
 * MarkupCount reopen a saved file to list its page texts and count its markups, while InDialog and
 * Radio reach into the newest dialog and Layout reads the window's private page list. Picker.Queue
 * must run before the action that opens a picker, and each Answer call must match the dialog that
 * is open at that moment. The compress-on-save setting lives in one shared settings file, so tests
 * that change it set it explicitly first.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using Avalonia.VisualTree;
using System.Reflection;
using PdfTool.Controls;
using PdfTool.Pdf;
using SkiaSharp;
using Xunit;

namespace PdfTool.Tests;

/// <summary>Jobs 14 to 16 and 18 to 23: extract, insert, combine, save, compress, lock, print, export.</summary>
public class SavingTests
{
    /// <summary>
    /// Control is held unless other modifiers are given, and both the logical and the physical key
    /// are sent, so a shortcut bound to either one fires.
    /// </summary>
    static void Keys(MainWindow window, Key key, PhysicalKey physical, RawInputModifiers mods = RawInputModifiers.Control) =>
        window.KeyPress(key, mods, physical, null);

    /// <summary>
    /// An absent toast reads as an empty string, so this can be passed directly as an assertion
    /// message.
    /// </summary>
    static string Toast(MainWindow window) => window.Find<TextBlock>("ToastText").Text ?? "";

    /// <summary>Drags the current tool across the first page shown, between fractions of its size.</summary>
    static async Task Drag(MainWindow window, string tool, double x0, double y0, double x1, double y1)
    {
        // The tool button is pressed first so that the drag below goes to that tool.
        window.Find<Button>(tool).Press();
        // The first PageView in the visual tree is the first page on screen, so every fraction
        // below is taken against that page.
        var page = window.GetVisualDescendants().OfType<PageView>().First();
        // This maps fractions of the page to window coordinates: on a page 600 by 800 in size,
        // (.2, .3) becomes (120, 240) on the page before being translated into the window.
        Point At(double x, double y) => page.TranslatePoint(new Point(x * page.Bounds.Width, y * page.Bounds.Height), window)!.Value;
        window.MouseDown(At(x0, y0), MouseButton.Left);
        // The move to the midpoint lets the tool see a drag between press and release rather than
        // a plain click.
        window.MouseMove(At((x0 + x1) / 2, (y0 + y1) / 2));
        window.MouseMove(At(x1, y1));
        window.MouseUp(At(x1, y1), MouseButton.Left);
        await Make.Settle();
    }

    /// <summary>Each page's text, comma-joined: which pages a file holds, in order.</summary>
    static async Task<string> Pages(string path, string? password = null)
    {
        using var session = new PdfSession(File.ReadAllBytes(path), password);
        var texts = new List<string>();
        // Trim strips the whitespace around each page's extracted text, so a page drawn with "one"
        // compares as exactly "one".
        for (var i = 0; i < session.PageCount; i++) texts.Add((await session.TextAsync(i)).Text.Trim());
        return string.Join(",", texts);
    }

    /// <summary>
    /// Strip splits the markups out of a file's bytes, and a page that has no entry counts as zero.
    /// </summary>
    static int MarkupCount(string path, int page = 0) =>
        MarkupPdf.Strip(File.ReadAllBytes(path), null).Markup.GetValueOrDefault(page)?.Count ?? 0;

    /// <summary>Lets the window work until the condition holds (a file written off the UI thread).</summary>
    static async Task Until(Func<bool> done, MainWindow? window = null)
    {
        // Settle(50) runs two 20 ms rounds, so the whole wait tops out at about 4 seconds.
        for (var i = 0; i < 100 && !done(); i++) await Make.Settle(50);
        // A failure shows the window's toast, which usually says why nothing was written.
        Assert.True(done(), window == null ? null : Toast(window));
    }

    /// <summary>The newest dialog's first control of a kind that passes the test.</summary>
    static async Task<T> InDialog<T>(MainWindow window, Func<T, bool>? which = null) where T : Control
    {
        // Settling first lets a dialog opened by the previous step appear, and the last owned
        // window is the newest dialog; First throws if nothing matches.
        await Make.Settle();
        return window.OwnedWindows.Last().GetLogicalDescendants().OfType<T>().First(which ?? (_ => true));
    }

    /// <summary>
    /// The match is on the start of the label, so "JPEG" also finds a longer caption that begins
    /// with it.
    /// </summary>
    static Task<RadioButton> Radio(MainWindow window, string starts) =>
        InDialog<RadioButton>(window, r => (r.Content as string ?? "").StartsWith(starts));

    /// <summary>The markups on the first page shown: kind and corners.</summary>
    static List<(MarkupKind, Point, Point)> Shapes(MainWindow window) =>
        [.. window.GetVisualDescendants().OfType<PageView>().First().Markups.Select(m => (m.Kind, m.A, m.B))];

    /// <summary>
    /// Each entry's Source identifies the page it came from. In the insert test the first file's
    /// pages are 0 and 1 and the inserted pages get 2 to 4, so inserting before the second page
    /// gives [0, 2, 3, 4, 1].
    /// </summary>
    static List<int> Layout(MainWindow window) => ((List<PageEntry>)typeof(MainWindow)
        .GetProperty("_layout", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(window)!).Select(e => e.Source).ToList();

    [AvaloniaFact]
    public async Task SaveAsKeepsMarkupsScalesAndBookmarksAndSaveWritesInPlace()
    {
        var original = Make.Pdf("one", "two");
        // Two bookmarks are written with PDFsharp before the program opens the file, so the test
        // can check that a save carries them over.
        using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(original, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            doc.Outlines.Add("First", doc.Pages[0]);
            doc.Outlines.Add("Second", doc.Pages[1]);
            doc.Save(original);
        }
        var window = await Make.Window(original);
        // "Ask each time" makes every save raise the compression dialog that the Answer calls
        // below expect.
        await window.CompressOnSave("Ask each time");
        await Drag(window, "RectToolButton", .2, .2, .4, .3);
        await Drag(window, "EllipseToolButton", .5, .5, .7, .6);
        // The scale is picked from a submenu of the scale button's flyout, and the reopened window
        // must show it again.
        var scales = await window.Find<Button>("ScaleButton").OpenMenu();
        scales.First(i => i.Header as string == "Drawing scale (PDF at true paper size)").Items.OfType<MenuItem>()
            .First(i => i.Header as string == "1:100").Press();

        // Save asks before replacing the original; Cancel keeps it.
        window.Find<Button>("SaveButton").Press();
        // Saving over the file that was opened asks first, so Cancel must leave the original file
        // without any markups.
        await window.Answer("Cancel");
        Assert.Equal(0, MarkupCount(original));
        var path = Make.NewPath(".pdf");
        // The answer is queued before Ctrl+Shift+S opens the save picker.
        Picker.Queue(path);
        Keys(window, Key.S, PhysicalKey.S, RawInputModifiers.Control | RawInputModifiers.Shift);
        await window.Answer("Save without compressing");
        await Until(() => File.Exists(path), window);
        Assert.Equal(2, MarkupCount(path));
        Assert.Equal(["First", "Second"], PdfSession.ReadBookmarks(File.ReadAllBytes(path), null).Select(b => b.Title));

        // Ctrl+S then writes to the new name without asking to overwrite.
        await Drag(window, "LineToolButton", .2, .7, .6, .7);
        // The shapes are captured before saving so they can be compared exactly after the file is
        // reopened.
        var shapes = Shapes(window);
        Keys(window, Key.S, PhysicalKey.S);
        await window.Answer("Save without compressing");
        // The in-place save adds the line to the two earlier markups.
        await Until(() => MarkupCount(path) == 3);
        Keys(window, Key.S, PhysicalKey.S);
        // With nothing changed since the last save, Ctrl+S only shows this toast.
        Assert.Equal("No changes to save.", Toast(window));
        window.Close();

        var reopened = await Make.Window(path);
        Assert.Equal("1:100", reopened.Find<TextBlock>("ScaleText").Text);
        Assert.Equal(shapes, Shapes(reopened));
        Assert.Equal("one,two", await Pages(path));
        // A deleted page takes its bookmark with it and is gone from the file; the other bookmark follows its page.
        reopened.Find<ListBox>("Thumbs").SelectedIndex = 0;
        // Page one is selected, and it is the page that holds all three markups.
        reopened.Find<MenuItem>("MenuDelete").Press();
        await reopened.Answer("Delete");
        Keys(reopened, Key.S, PhysicalKey.S);
        // In the reopened window, saving over the opened file asks again, and then comes the
        // compression question.
        await reopened.Answer("Save");
        await reopened.Answer("Save without compressing");
        // The page that carried the markups is gone, so the new first page has none.
        await Until(() => MarkupCount(path) == 0, reopened);
        Assert.Equal("two", await Pages(path));
        var kept = Assert.Single(PdfSession.ReadBookmarks(File.ReadAllBytes(path), null));
        // The remaining bookmark now points at page index 0, where "two" has moved.
        Assert.Equal(("Second", (int?)0), (kept.Title, kept.Page));
        // Latin1 maps each byte to one character so the raw bytes can be searched, and \b keeps
        // /Pages from matching. A single page object means the deleted page was not left behind in
        // the file.
        Assert.Single(System.Text.RegularExpressions.Regex.Matches(System.Text.Encoding.Latin1.GetString(File.ReadAllBytes(path)), @"/Type\s*/Page\b"));
        reopened.Close();
    }

    [AvaloniaFact]
    public async Task SavesAPictureWithItsMarkupsAsEachFormatAtTheChosenSizeAndAsAPdf()
    {
        var window = await Make.Window(Make.Picture(300, 200));
        Keys(window, Key.E, PhysicalKey.E);
        await Drag(window, "RectToolButton", .1, .1, .9, .9);
        // A cancelled dialog saves nothing and leaves the picture unsaved.
        window.Find<Button>("SaveButton").Press();
        await window.Answer("Cancel");
        foreach (var (radio, extension, format) in new[] { ("JPEG", ".jpg", SKEncodedImageFormat.Jpeg),
                     ("WebP", ".webp", SKEncodedImageFormat.Webp), ("PNG", ".png", SKEncodedImageFormat.Png) })
        {
            var path = Make.NewPath(extension);
            Picker.Queue(path);
            window.Find<Button>("SaveButton").Press();
            (await Radio(window, radio)).IsChecked = true;
            (await InDialog<ComboBox>(window)).SelectedIndex = 2;
            await window.Answer("Save…");
            await Until(() => File.Exists(path), window);
            using var codec = SKCodec.Create(path);
            Assert.Equal((format, 150, 100), (codec.EncodedFormat, codec.Info.Width, codec.Info.Height));
            // The rectangle's red edge is burnt in at x = 15, where the picture itself is green-blue.
            using var picture = SKBitmap.Decode(path);
            // The rectangle's edge at .1 of the width is x = 30 in the original and x = 15 at half
            // size. There the gradient's red is 30·255/300 = 25 and its green at y = 100 is 127,
            // so red can only exceed green where the stroke is. Scanning x = 12 to 18 allows for
            // the edge spreading when the picture is resized.
            Assert.True(Enumerable.Range(12, 7).Max(x => picture.GetPixel(x, 50).Red - picture.GetPixel(x, 50).Green) > 0, extension);
        }

        var pdf = Make.NewPath(".pdf");
        Picker.Queue(pdf);
        window.Find<Button>("SaveButton").Press();
        (await Radio(window, "PDF")).IsChecked = true;
        await window.Answer("Save…");
        await Until(() => File.Exists(pdf));
        // As a PDF the rectangle stays a markup instead of being burnt into the picture.
        Assert.Equal(1, MarkupCount(pdf));

        // Half-transparent red keeps its colour through the import and the save.
        var faded = Make.NewPath(".png");
        // Unpremultiplied alpha keeps the stored red at 255 at 50% opacity.
        using (var red = new SKBitmap(new SKImageInfo(40, 40, SKColorType.Rgba8888, SKAlphaType.Unpremul)))
        {
            red.Erase(new SKColor(255, 0, 0, 128));
            File.WriteAllBytes(faded, red.Encode(SKEncodedImageFormat.Png, 100).ToArray());
        }
        await window.OpenFileAsync(faded);
        var saved = Make.NewPath(".png");
        Picker.Queue(saved);
        window.Find<Button>("SaveButton").Press();
        (await Radio(window, "PNG")).IsChecked = true;
        await window.Answer("Save…");
        await Until(() => File.Exists(saved), window);
        // The centre must stay near full red, which rules out the half alpha being multiplied into
        // the colour on the way in or out.
        using (var again = SKBitmap.Decode(saved)) Assert.True(again.GetPixel(again.Width / 2, again.Height / 2).Red > 240);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ExportsTheCropFrameOfAPicture()
    {
        var window = await Make.Window(Make.Picture(300, 200));
        Keys(window, Key.E, PhysicalKey.E);
        // Cropping from .25 to .75 of a 300 by 200 picture keeps x = 75 to 225 and y = 50 to 150,
        // which is 150 by 100.
        await Drag(window, "CropToolButton", .25, .25, .75, .75);
        var path = Make.NewPath(".png");
        Picker.Queue(path);
        window.Find<Button>("SaveButton").Press();
        await window.Answer("Save…");
        await Until(() => File.Exists(path), window);
        using var picture = SKBitmap.Decode(path);
        Assert.Equal((150, 100), (picture.Width, picture.Height));
        // The kept part is the middle: its left edge has the gradient's colour at x = 75.
        Assert.InRange(picture.GetPixel(0, 50).Red, 55, 75);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ExtractsTheChosenPagesWithTheirMarkupsToANewPdf()
    {
        var window = await Make.Window(Make.Pdf("one", "two", "three"));
        await Drag(window, "RectToolButton", .2, .2, .4, .3);
        var thumbs = window.Find<ListBox>("Thumbs");
        thumbs.SelectedIndex = 0;
        // Selection.Select adds page three to the selection, so pages one and three are both
        // chosen.
        thumbs.Selection.Select(2);
        var path = Make.NewPath(".pdf");
        Picker.Queue(path);
        window.Find<MenuItem>("MenuExtract").Press();
        await Until(() => File.Exists(path), window);
        Assert.Equal("one,three", await Pages(path));
        // Only the rectangle on page one comes along with the extracted pages.
        Assert.Equal(1, MarkupCount(path));
        // Extracting copies the pages out and leaves the open document's three pages in place.
        Assert.Equal(3, Layout(window).Count);

        // The hidden Extract button, with nothing selected, takes the current page.
        thumbs.Selection.Clear();
        // With no selection, moving to page two makes it the current page that Extract takes.
        window.Find<Button>("NextButton").Press();
        var single = Make.NewPath(".pdf");
        Picker.Queue(single);
        window.Find<Button>("ExtractButton").Press();
        await Until(() => File.Exists(single), window);
        Assert.Equal("two", await Pages(single));
    }

    [AvaloniaFact]
    public async Task InsertsPagesBeforeOrAfterTheChosenPage()
    {
        var other = Make.Pdf("b1", "b2", "b3");
        var window = await Make.Window(Make.Pdf("a1", "a2"));
        var thumbs = window.Find<ListBox>("Thumbs");
        thumbs.SelectedIndex = 1;
        Picker.Queue(other);
        window.Find<MenuItem>("MenuInsertBefore").Press();
        await window.Answer("Insert");
        Assert.Equal([0, 2, 3, 4, 1], Layout(window));

        // After: just the typed pages, after the selected one, b1.
        thumbs.SelectedIndex = 1;
        Picker.Queue(other);
        window.Find<MenuItem>("MenuInsertAfter").Press();
        (await InDialog<TextBox>(window, t => t.PlaceholderText?.StartsWith("e.g.") == true)).Text = "3";
        await window.Answer("Insert");
        Assert.Equal([0, 2, 5, 3, 4, 1], Layout(window));
        Assert.Equal("/ 6", window.Find<TextBlock>("PageCountText").Text?.Trim());

        // A locked file asks for its password, says when it is wrong, and Cancel inserts nothing.
        var locked = Make.NewPath(".pdf");
        // The other file is locked with the password "secret" before it is inserted.
        File.WriteAllBytes(locked, PdfLock.Apply(File.ReadAllBytes(other), null!, new LockOptions(false, false, "secret")));
        Picker.Queue(locked);
        window.Find<Button>("InsertButton").Press();
        (await InDialog<TextBox>(window)).Text = "wrong";
        await window.Answer("Open");
        // A wrong password keeps the dialog open and shows this message in it.
        Assert.Contains("didn't work", (await InDialog<TextBlock>(window)).Text);
        await window.Answer("Cancel");

        // The pages asked for, in the file saved.
        await window.CompressOnSave("Never");
        var saved = Make.NewPath(".pdf");
        Picker.Queue(saved);
        Keys(window, Key.S, PhysicalKey.S, RawInputModifiers.Control | RawInputModifiers.Shift);
        await Until(() => File.Exists(saved), window);
        // The saved order follows the layout [0, 2, 5, 3, 4, 1].
        Assert.Equal("a1,b1,b3,b2,b3,a2", await Pages(saved));
    }

    [AvaloniaFact]
    public async Task CombinesOpenTabsWithTheirMarkupsAndFilesIntoOnePdf()
    {
        var file = Make.Pdf("c1");
        var first = Make.Pdf("a1", "a2");
        var window = await Make.Window(first, Make.Pdf("b1", "b2"));
        // The dialog counts the pages a tab gives as edited: b2 is deleted.
        window.Find<ListBox>("Thumbs").SelectedIndex = 1;
        window.Find<MenuItem>("MenuDelete").Press();
        await window.Answer("Delete");
        window.Find<Button>("CombineButton").Press();
        Assert.Equal("2 files, 3 pages", (await InDialog<TextBlock>(window, t => t.Text?.EndsWith(" pages") == true)).Text);
        await window.Answer("Cancel");

        await Drag(window, "RectToolButton", .2, .2, .4, .3);
        var path = Make.NewPath(".pdf");
        // There are three picker answers: the file to add, then the first tab's own file as the
        // output, which is refused, and then the real output.
        Picker.Queue(file, first, path);
        window.Find<Button>("CombineButton").Press();
        await window.Answer("Add files…");
        await window.Answer("Combine…");
        // A file open in a tab isn't overwritten.
        Assert.Contains("is open in a tab", Toast(window));
        window.Find<Button>("CombineButton").Press();
        // The reopened dialog no longer holds the file added before, so the result holds only the
        // tabs' pages.
        await window.Answer("Combine…");
        await Until(() => File.Exists(path), window);
        Assert.Equal("a1,a2,b1", await Pages(path));
        // The rectangle was drawn on b1, which is page index 2 of the combined file.
        Assert.Equal(1, MarkupCount(path, 2));
    }

    [AvaloniaFact]
    public async Task CompressesACopyOrOnSaveByTheSetting()
    {
        var original = Make.NewPath(".pdf");
        // Uncompressed content streams and a 1500 by 1000 picture on a 300 by 200 point page give
        // compression something to shrink.
        using (var doc = new PdfSharp.Pdf.PdfDocument { Options = { CompressContentStreams = false } })
        {
            var page = doc.AddPage();
            (page.Width, page.Height) = (PdfSharp.Drawing.XUnit.FromPoint(300), PdfSharp.Drawing.XUnit.FromPoint(200));
            using var g = PdfSharp.Drawing.XGraphics.FromPdfPage(page);
            g.DrawImage(PdfSharp.Drawing.XImage.FromFile(Make.Picture(1500, 1000)), 0, 0, 300, 200);
            for (var y = 10; y < 200; y += 10) g.DrawLine(PdfSharp.Drawing.XPens.Black, 0, y, 300, y);   // a content stream to deflate
            doc.Save(original);
        }
        var size = new FileInfo(original).Length;
        var window = await Make.Window(original);
        var copy = Make.NewPath(".pdf");
        Picker.Queue(copy);
        window.Find<Button>("CompressButton").Press();
        await window.Answer("Save compressed copy…");
        await Until(() => File.Exists(copy), window);
        // The copy must come out smaller than half of the original.
        Assert.True(new FileInfo(copy).Length < size / 2);
        Assert.Equal("", Check(copy));

        // "Compress on save: Always" saves compressed without asking; Cancel in the dialog saves nothing.
        await window.CompressOnSave("Ask each time");
        await Drag(window, "RectToolButton", .2, .2, .4, .3);
        window.Find<Button>("SaveButton").Press();
        await window.Answer("Save");
        // Here "Save" answers the overwrite question and Cancel refuses the compression question,
        // so the file keeps its size.
        await window.Answer("Cancel");
        Assert.Equal(size, new FileInfo(original).Length);
        await window.CompressOnSave("Always");
        Keys(window, Key.S, PhysicalKey.S);
        // With "Always" no dialog appears, and the in-place save comes out compressed.
        await Until(() => new FileInfo(original).Length < size / 2, window);
        Assert.Equal(1, MarkupCount(original));
        Assert.Equal("", Check(original));
        // The shared setting is restored for the tests that follow.
        await window.CompressOnSave("Ask each time");
        window.Close();
    }

    /// <summary>What qpdf finds wrong with a PDF's structure and streams: empty when it finds nothing.</summary>
    static string Check(string path)
    {
        using var qpdf = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("qpdf", ["--check", path]) { RedirectStandardOutput = true, RedirectStandardError = true })!;
        var found = qpdf.StandardError.ReadToEnd() + qpdf.StandardOutput.ReadToEnd();
        qpdf.WaitForExit();
        // Only a non-zero exit code counts as a finding, and the output of both streams is
        // returned as the message.
        return qpdf.ExitCode == 0 ? "" : found;
    }

    [AvaloniaFact]
    public async Task LocksACopyThatOpensOnlyWithItsPasswordAndCantBeEdited()
    {
        var window = await Make.Window(Make.Pdf("one", "two"));
        await Drag(window, "RectToolButton", .2, .2, .4, .3);
        var path = Make.NewPath(".pdf");
        Picker.Queue(path);
        window.Find<Button>("LockButton").Press();
        (await InDialog<CheckBox>(window, c => c.Content as string == "Require a password to open")).IsChecked = true;
        var boxes = window.OwnedWindows.Last().GetLogicalDescendants().OfType<TextBox>().ToList();
        boxes[0].Text = "secret";
        // A confirmation that does not match the password must keep the save button disabled.
        boxes[1].Text = "secrte";
        var save = await InDialog<Button>(window, b => b.Content as string == "Save locked copy…");
        Assert.False(save.IsEnabled);
        boxes[1].Text = "secret";
        save.Press();
        await Until(() => File.Exists(path), window);

        var bytes = File.ReadAllBytes(path);
        // Without a password the file cannot even be counted, and the exception says it needs one.
        Assert.True(Assert.Throws<PdfOpenException>(() => PdfEditor.CountPages(bytes, null)).NeedsPassword);
        // Even with the right password, PDFsharp refuses to open the file for modification.
        Assert.Throws<PdfSharp.Pdf.IO.PdfReaderException>(() =>
            PdfSharp.Pdf.IO.PdfReader.Open(path, "secret", PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify));
        // The program opens it with the password.
        var opening = window.OpenFileAsync(path);
        (await InDialog<TextBox>(window)).Text = "secret";
        await window.Answer("Open");
        await opening;
        Assert.StartsWith(Path.GetFileName(path), window.Title);
        Assert.Equal("one,two", await Pages(path, "secret"));

        // Pages that share one resources dictionary each keep their own markup when flattened.
        var shared = Make.Pdf("one", "two");
        using (var doc = PdfSharp.Pdf.IO.PdfReader.Open(shared, PdfSharp.Pdf.IO.PdfDocumentOpenMode.Modify))
        {
            var resources = doc.Pages[0].Resources;
            // The resources dictionary is made an indirect object first, so that both pages can
            // point at one reference.
            if (resources.Reference == null) doc.Internals.AddObject(resources);
            doc.Pages[0].Elements["/Resources"] = doc.Pages[1].Elements["/Resources"] = resources.Reference!;
            doc.Save(shared);
        }
        Markup Box(Avalonia.Media.Color colour) => new(1, MarkupKind.Rectangle, new Point(100, 100), new Point(200, 200), colour, 2, Fill: FillStyle.Solid);
        // Page one gets a red box and page two a blue one, and then the document is flattened by
        // the lock.
        var flat = PdfLock.Apply(PdfEditor.Build(File.ReadAllBytes(shared), null, [new(0, 0, 0), new(1, 1, 0)],
            new Dictionary<int, System.Collections.Immutable.ImmutableList<Markup>> { [0] = [Box(Avalonia.Media.Colors.Red)], [1] = [Box(Avalonia.Media.Colors.Blue)] },
            new Scales(new Dictionary<int, double>(), new Dictionary<int, double?>(), DistanceUnit.Millimetres)), null!, new LockOptions(true, false, null));
        using var first = SKBitmap.Decode(ImageExport.Render(flat, null, 0, new ImageInfo(595, 842, 72, "PDF"), null, [], 0, 1, ImageFormat.Png, 90));
        // The point (150, 150) lies inside the 100 to 200 box, so page one must show its own red
        // and not page two's blue.
        Assert.True(first.GetPixel(150, 150).Red > first.GetPixel(150, 150).Blue);
    }

    [AvaloniaFact]
    public async Task PrintsTheChosenPagesThroughTheSystemViewer()
    {
        var pdf = Make.Pdf("one", "two", "three");
        var window = await Make.Window(pdf);
        var printed = Path.Combine(TestApp.Opened, "Image Tool - " + Path.GetFileNameWithoutExtension(pdf) + ".pdf");
        window.Find<Button>("PrintButton").Press();
        await window.Answer("Cancel");
        Assert.False(File.Exists(printed));
        window.Find<Button>("PrintButton").Press();
        await window.Answer("Open in Preview");
        await Until(() => File.Exists(printed), window);
        Assert.Equal("one,two,three", await Pages(printed));

        window.Find<Button>("NextButton").Press();
        // The previous copy is deleted so that Until waits for the new one.
        File.Delete(printed);
        Keys(window, Key.P, PhysicalKey.P);
        (await Radio(window, "Current page")).IsChecked = true;
        await window.Answer("Open in Preview");
        await Until(() => File.Exists(printed), window);
        Assert.Equal("two", await Pages(printed));

        // Spaces around a dash are no range; a page typed twice is printed twice.
        File.Delete(printed);
        window.Find<Button>("PrintButton").Press();
        var range = await InDialog<TextBox>(window);
        // "1 - 3" is not read as a range, so the button stays disabled.
        range.Text = "1 - 3";
        Assert.False((await InDialog<Button>(window, b => b.Content as string == "Open in Preview")).IsEnabled);
        // Pages are printed in the order typed, repeats included: 3, then 1 to 2, then 1.
        range.Text = "3, 1-2, 1";
        await window.Answer("Open in Preview");
        await Until(() => File.Exists(printed), window);
        Assert.Equal("three,one,two,one", await Pages(printed));
        window.Close();
    }
}
