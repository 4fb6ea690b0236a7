using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PdfTool.Controls;
using PdfTool.Pdf;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.Advanced;
using PdfSharp.Pdf.IO;
using Xunit;

namespace PdfTool.Tests;

/// <summary>Measuring, page scale, snapping, bookmarks and form fields, through the window.</summary>
public class MeasureTests
{
    const double Mm = 72 / 25.4;   // PDF points in a millimetre of paper

    static PageView Page(MainWindow w) => w.GetVisualDescendants().OfType<PageView>().First();

    // A place on the first page, in PDF points, as a place in the window.
    static Point At(MainWindow w, double x, double y) =>
        Page(w).TranslatePoint(Page(w).ToDisplay(new Point(x, y)), w)!.Value;

    static async Task Drag(MainWindow w, Point a, Point b)
    {
        w.MouseDown(a, MouseButton.Left);
        w.MouseMove(b);
        w.MouseUp(b, MouseButton.Left);
        await Make.Settle(40);
    }

    static async Task Tap(MainWindow w, Point p) => await Drag(w, p, p);


    // The menu item of that header, at any depth.
    static MenuItem? Item(IEnumerable<object?> items, string header) =>
        items.OfType<MenuItem>().Select(i => i.Header as string == header ? i : Item(i.Items, header)).FirstOrDefault(i => i != null);
    static void Choose(IEnumerable<object?> items, string header) => Item(items, header)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    static IEnumerable<object?> Menu(MainWindow w, string button) => ((MenuFlyout)w.Find<Button>(button).Flyout!).Items;

    // Types into the text box that has the focus, and Enter.
    static async Task Type(MainWindow w, string text)
    {
        await Make.Settle(60);
        w.KeyTextInput(text);
        w.KeyPress(Key.Enter, RawInputModifiers.None, PhysicalKey.Enter, null);
        await Make.Settle(60);
    }

    static string[] Labels(PageView page, MarkupKind kind) =>
        page.Markups.Where(m => m.Kind == kind).Select(m => Measurement.Label(m, page.MmPerPoint, page.Unit)!).ToArray();

    [AvaloniaFact]
    public async Task MeasuresDistancesAreasAndCounts()
    {
        var w = await Make.Window(Make.Pdf("plan"));
        var page = Page(w);
        w.Find<Button>("DistanceToolButton").Press();
        await Drag(w, At(w, 100, 360), At(w, 100 + 100 * Mm, 360));
        Assert.Equal(["100 mm (paper)"], Labels(page, MarkupKind.Distance));

        w.Find<Button>("AreaToolButton").Press();
        foreach (var (x, y) in new[] { (100, 400), (100 + 100 * Mm, 400), (100 + 100 * Mm, 400 + 100 * Mm), (100, 400 + 100 * Mm), (100, 400) })
            await Tap(w, At(w, x, y));
        await Type(w, "Kitchen");                    // an area asks for its name
        Assert.Equal(["Kitchen\n0.01 m²  ·  P 0.400 m (paper)"], Labels(page, MarkupKind.Area));

        w.Find<Button>("CountToolButton").Press();
        await Tap(w, At(w, 450, 300));
        await Tap(w, At(w, 500, 300));
        // A double-click names what's counted; the next marker takes the name.
        w.Find<Button>("SelectToolButton").Press();
        await Make.Settle(800);                      // past the double-click time of the placing click
        await Tap(w, At(w, 500, 300));
        await Tap(w, At(w, 500, 300));
        await Type(w, "Socket");
        w.Find<Button>("CountToolButton").Press();
        await Tap(w, At(w, 550, 300));
        Assert.Equal(["", "Socket", "Socket"], page.Markups.Where(m => m.Kind == MarkupKind.Count).Select(m => m.Text));
    }

    // Saves over the opened file: Ctrl+S and its confirm, with ⋯ › Compress on save › Never for the while.
    static async Task Save(MainWindow w)
    {
        Choose(Menu(w, "SettingsButton"), "Never");
        w.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        await w.Answer("Save");
        await Make.Settle(300);
        Choose(Menu(w, "SettingsButton"), "Ask each time");
    }

    [AvaloniaFact]
    public async Task ScaleFromAPresetOrACalibrationIsSavedInThePdf()
    {
        var path = Make.Pdf("plan", "detail");
        var w = await Make.Window(path);
        var scale = w.Find<TextBlock>("ScaleText");
        w.Find<Button>("DistanceToolButton").Press();
        await Drag(w, At(w, 100, 300), At(w, 100 + 100 * Mm, 300));
        Choose(Menu(w, "ScaleButton"), "1:100");
        Assert.Equal("1:100", scale.Text);
        Assert.Equal("10,000 mm", Labels(Page(w), MarkupKind.Distance)[0]);
        Choose(Menu(w, "ScaleButton"), "Distances in m");
        Assert.Equal("10.000 m", Labels(Page(w), MarkupKind.Distance)[0]);
        Choose(Menu(w, "ScaleButton"), "Distances in mm");
        Choose(Menu(w, "ScaleButton"), "Clear scale");
        Assert.Equal("No scale", scale.Text);

        // 50 mm on paper that is 2.5 m for real: 1:50.
        Choose(Menu(w, "ScaleButton"), "Calibrate from a known length…");
        await Drag(w, At(w, 100, 500), At(w, 100 + 50 * Mm, 500));
        await Make.Settle(100);
        var dialog = w.OwnedWindows.Last();
        dialog.GetVisualDescendants().OfType<TextBox>().First().Text = "2.5";
        dialog.GetVisualDescendants().OfType<ComboBox>().First().SelectedIndex = 1;
        await w.Answer("Set scale");
        Assert.Equal("1:50", scale.Text);
        Assert.Equal("5,000 mm", Labels(Page(w), MarkupKind.Distance)[0]);

        await Save(w);
        var again = await Make.Window(path);
        await Make.Settle(300);
        Assert.Equal("1:50", again.Find<TextBlock>("ScaleText").Text);
        Assert.Equal("5,000 mm", Labels(Page(again), MarkupKind.Distance)[0]);
        // A scale cleared from the file is saved as cleared.
        Choose(Menu(again, "ScaleButton"), "Clear scale");
        await Save(again);
        var third = await Make.Window(path);
        await Make.Settle(300);
        Assert.Equal("No scale", third.Find<TextBlock>("ScaleText").Text);
    }

    // Two lines that cross at (300, 200); the first's midpoint is (236, 200).
    static string Drawing()
    {
        var path = Make.NewPath(".pdf");
        using var doc = new PdfDocument();
        using (var g = XGraphics.FromPdfPage(doc.AddPage()))
        {
            g.DrawLine(XPens.Black, 72, 200, 400, 200);
            g.DrawLine(XPens.Black, 300, 100, 300, 300);
        }
        doc.Save(path);
        return path;
    }

    // Draws a distance between two places given in PDF points and gives back its ends.
    static async Task<(Point, Point)> Measure(MainWindow w, double x1, double y1, double x2, double y2)
    {
        w.Find<Button>("DistanceToolButton").Press();
        w.MouseMove(At(w, x1, y1));
        await Make.Settle(100);      // the page's drawing is read for snapping as the pointer comes
        await Drag(w, At(w, x1, y1), At(w, x2, y2));
        var m = Page(w).Markups.Last();
        return (new Point(Math.Round(m.A.X, 1), Math.Round(m.A.Y, 1)), new Point(Math.Round(m.B.X, 1), Math.Round(m.B.Y, 1)));
    }

    [AvaloniaFact]
    public async Task SnapsToTheDrawingAndToMarkupsAndKeepsRightAngles()
    {
        var w = await Make.Window(Drawing());
        var snap = w.Find<Button>("SnapButton");
        // An end and an intersection of the drawing, then a markup's end and midpoint.
        Assert.Equal((new Point(72, 200), new Point(300, 200)), await Measure(w, 75, 203, 297, 197));
        await Measure(w, 100, 500, 200, 500);
        Assert.Equal((new Point(200, 500), new Point(150, 500)), await Measure(w, 203, 503, 152, 497));
        Assert.Equal(new Point(236, 200), (await Measure(w, 238, 203, 238, 400)).Item1);

        // The nearest point on a line, from the Snap button's menu.
        Choose(snap.ContextMenu!.Items, "Nearest point on a line  ○");
        Assert.Equal(new Point(150, 200), (await Measure(w, 150, 204, 150, 400)).Item1);
        Choose(snap.ContextMenu!.Items, "Nearest point on a line  ○");

        // Off from the button, back on from the menu.
        snap.Press();
        Assert.Equal(new Point(397, 203), (await Measure(w, 397, 203, 350, 400)).Item1);
        Choose(snap.ContextMenu!.Items, "Snapping on");
        Assert.Equal(new Point(72, 200), (await Measure(w, 75, 203, 150, 400)).Item1);

        // Right angles square a slanted line up, and come off again.
        w.Find<Button>("RightAnglesButton").Press();
        Assert.Equal(new Point(200, 650), (await Measure(w, 100, 650, 200, 670)).Item2);
        w.Find<Button>("RightAnglesButton").Press();
        Assert.Equal(new Point(200, 720), (await Measure(w, 100, 700, 200, 720)).Item2);
    }

    // Three pages; "One" and "Two" go to pages 1 and 2, "Three" under "Two" to page 3.
    static string Outlined()
    {
        var path = Make.Pdf("one", "two", "three");
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        doc.Outlines.Add("One", doc.Pages[0]);
        doc.Outlines.Add("Two", doc.Pages[1], true).Outlines.Add("Three", doc.Pages[2]);
        doc.Save(path);
        return path;
    }

    /// <summary>Job 40; that they are kept on save is seen in SavingTests.SaveAsKeepsMarkupsScalesAndBookmarksAndSaveWritesInPlace.</summary>
    [AvaloniaFact]
    public async Task BookmarksGoToTheirPages()
    {
        var w = await Make.Window(Outlined());
        var tab = w.Find<ToggleButton>("BookmarksTab");
        tab.Press();
        w.Find<Button>("SidebarButton").Press();
        await Make.Settle(300);
        Assert.Equal("Bookmarks (3)", tab.Content);
        foreach (var (title, page) in new[] { ("Three", "3"), ("One", "1") })
        {
            var item = w.Find<TreeView>("BookmarkTree").GetVisualDescendants().OfType<TextBlock>().First(t => t.Text == title);
            await Tap(w, item.TranslatePoint(new Point(5, 5), w)!.Value);
            Assert.Equal(page, w.Find<TextBox>("PageBox").Text);
        }
        w.Find<ToggleButton>("PagesTab").Press();   // the tab is kept in the settings the tests share
    }

    // Another app's form: a text field "Name" at the top, a checkbox "Agree", a radio group "Size" (S, L), a dropdown "Colour",
    // and a text field "Ref" shown in two places, its value kept on the field.
    static string Form()
    {
        var path = Make.Pdf("form");
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Modify);
        var page = doc.Pages[0];
        var fields = new PdfArray(doc);
        var annots = new PdfArray(doc);
        doc.Internals.Catalog.Elements["/AcroForm"] = new PdfDictionary(doc) { Elements = { ["/Fields"] = fields } };
        page.Elements["/Annots"] = annots;
        PdfDictionary Widget(double top, double left, params (string Key, PdfItem Value)[] entries)
        {
            var d = new PdfDictionary(doc);
            doc.Internals.AddObject(d);
            d.Elements.SetName("/Subtype", "/Widget");
            d.Elements["/Rect"] = new PdfRectangle(new XPoint(left, 842 - top - 20), new XPoint(left + 100, 842 - top));
            foreach (var (key, value) in entries) d.Elements[key] = value;
            annots.Elements.Add(d.Reference!);
            return d;
        }
        PdfItem States(string on) => new PdfDictionary(doc) { Elements = { ["/N"] = new PdfDictionary(doc) { Elements = { [on] = new PdfDictionary(doc), ["/Off"] = new PdfDictionary(doc) } } } };
        var size = new PdfDictionary(doc) { Elements = { ["/FT"] = new PdfName("/Btn"), ["/T"] = new PdfString("Size"), ["/Ff"] = new PdfInteger(49152) } };
        doc.Internals.AddObject(size);
        size.Elements["/Kids"] = new PdfArray(doc, Widget(300, 72, ("/Parent", size.Reference!), ("/AP", States("/S"))).Reference!,
            Widget(300, 250, ("/Parent", size.Reference!), ("/AP", States("/L"))).Reference!);
        var reference = new PdfDictionary(doc) { Elements = { ["/FT"] = new PdfName("/Tx"), ["/T"] = new PdfString("Ref"), ["/V"] = new PdfString("R-7") } };
        doc.Internals.AddObject(reference);
        reference.Elements["/Kids"] = new PdfArray(doc, Widget(700, 72, ("/Parent", reference.Reference!)).Reference!,
            Widget(700, 250, ("/Parent", reference.Reference!)).Reference!);
        foreach (var field in new[]
        {
            Widget(150, 72, ("/FT", new PdfName("/Tx")), ("/T", new PdfString("Name"))),
            Widget(250, 72, ("/FT", new PdfName("/Btn")), ("/T", new PdfString("Agree")), ("/AP", States("/Yes"))),
            size,
            reference,
            Widget(350, 72, ("/FT", new PdfName("/Ch")), ("/T", new PdfString("Colour")), ("/Ff", new PdfInteger(131072)),
                ("/Opt", new PdfArray(doc, new PdfString("Red"), new PdfString("Blue")))),
        }) fields.Elements.Add(field.Reference!);
        doc.Save(path);
        return path;
    }

    // The saved form's fields, by name, with their values.
    static Dictionary<string, string> Values(string path)
    {
        using var doc = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var fields = doc.Internals.Catalog.Elements.GetDictionary("/AcroForm")!.Elements.GetArray("/Fields")!;
        return fields.Elements.Select(f => (PdfDictionary)((PdfReference)f).Value).ToDictionary(
            f => f.Elements.GetString("/T"), f => f.Elements["/V"] switch { PdfString s => s.Value, PdfName n => n.Value, _ => "" });
    }

    [AvaloniaFact]
    public async Task FillsAFormsFieldsAndDesignsNewOnes()
    {
        var path = Form();
        var w = await Make.Window(path);
        ContextMenu? opened = null;
        using var _ = Control.LoadedEvent.AddClassHandler<ContextMenu>((menu, _) => opened = menu);
        Assert.Equal(["R-7", "R-7"], Page(w).Markups.Where(m => m.Field?.Name == "Ref").Select(m => m.Text));

        await Tap(w, At(w, 80, 160));                // the text field, then a click away
        w.KeyTextInput("Ann");
        await Tap(w, At(w, 80, 260));                // tick the checkbox
        await Tap(w, At(w, 300, 310));               // choose L
        await Tap(w, At(w, 80, 360));                // the dropdown's choices
        Choose(opened!.Items, "Blue");

        // Form tools from the ⋯ menu: a date field, and a signature field whose settings open at once (cancelled).
        Choose(Menu(w, "SettingsButton"), "Form tools (design fields)");
        w.Find<Button>("DateFieldButton").Press();
        await Tap(w, At(w, 300, 500));
        w.Find<Button>("SignatureFieldButton").Press();
        await Tap(w, At(w, 300, 600));
        await w.Answer("Cancel");
        Choose(Menu(w, "SettingsButton"), "Form tools (design fields)");
        await Tap(w, At(w, 350, 620));               // a signature is signed elsewhere: nothing changes
        await Tap(w, At(w, 310, 505));               // fill the new date field
        await Type(w, "01/02/2025");

        await Save(w);
        var values = Values(path);
        Assert.Equal("/Yes", values["Agree"]);
        Assert.Equal("/L", values["Size"]);
        Assert.Equal("Blue", values["Colour"]);
        Assert.Equal("", values["Signature 1"]);
        Assert.Equal("Ann", values["Name"]);
        Assert.Equal("01/02/2025", values["Date 1"]);
        Assert.Equal("R-7", values["Ref"]);
    }

    [AvaloniaFact]
    public async Task CalibrationSkipsAStrayClickAndACancelAndCanScaleEveryPageOfTheSize()
    {
        var w = await Make.Window(Make.Pdf("one", "two"));
        var scale = w.Find<TextBlock>("ScaleText");
        Choose(Menu(w, "ScaleButton"), "Calibrate from a known length…");
        await Tap(w, At(w, 100, 500));
        Assert.Empty(w.OwnedWindows);
        await Drag(w, At(w, 100, 500), At(w, 100 + 50 * Mm, 500));
        await w.Answer("Cancel");
        Assert.Equal("No scale", scale.Text);

        await Drag(w, At(w, 100, 500), At(w, 100 + 50 * Mm, 500));
        await Make.Settle(100);
        var dialog = w.OwnedWindows.Last();
        dialog.GetVisualDescendants().OfType<TextBox>().First().Text = "2500";
        dialog.GetVisualDescendants().OfType<CheckBox>().First().IsChecked = true;   // all 2 pages of this size
        await w.Answer("Set scale");
        Assert.Equal("1:50", scale.Text);
        w.Find<Button>("NextButton").Press();
        Assert.Equal("1:50", scale.Text);
        w.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        Assert.Null(Page(w).MmPerPoint);
        Assert.Equal("No scale", scale.Text);
    }

    [Fact]
    public void MeasurementsReadInTheScaleAndUnit()
    {
        Point[] square = [new(0, 0), new(100, 0), new(100, 100), new(0, 100)];
        var area = new Markup(1, MarkupKind.Area, default, default, default, 1, "Hall", 12, Points: square);
        // At 1:1000 100 pt is 35.28 m; either way round; the perimeter in m whatever the unit.
        Assert.Equal("Hall\n1,244.52 m²  ·  P 141.111 m", Measurement.Label(area with { Points = [.. square.Reverse()] }, 1000 * Measurement.PaperMmPerPoint, DistanceUnit.Millimetres));
        Assert.Null(Measurement.Label(area with { Points = square[..2] }, null, DistanceUnit.Metres));   // encloses nothing
        // A polyline distance adds its legs.
        var path = new Markup(2, MarkupKind.Distance, default, default, default, 1, "", 12, Points: square[..3]);
        Assert.Equal("0.200 m", Measurement.Label(path, 1, DistanceUnit.Metres));
        Assert.Equal("1:7.5", Measurement.DescribeScale(7.5 * Measurement.PaperMmPerPoint));
    }
}
