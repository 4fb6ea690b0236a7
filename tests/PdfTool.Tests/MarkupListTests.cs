/*
 * Drives a headless MainWindow with simulated mouse and key input to check shape and polygon
 * drawing, deleting, the snap and right-angle toggles, the last stamp, and the markup list panel.
 * The helpers map first-page coordinates to window points and replay drags, clicks and key
 * presses. The assertions read the window's private markup dictionary by reflection and flatten
 * the lists of every page. ThreeMarkups builds the rectangle, count and line that the list and
 * export tests share. The stamp test writes to the stored stamp library and settings, and its
 * finally block puts them back.
 */
using System.Collections.Immutable;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using PdfTool.Controls;
using PdfTool.Pdf;
using Xunit;

namespace PdfTool.Tests;

public class MarkupListTests
{
    /// <summary>
    /// Takes the first PageView in the visual tree, so every coordinate in this class is on the
    /// first page.
    /// </summary>
    static PageView Page(MainWindow w) => w.GetVisualDescendants().OfType<PageView>().First();

    // A point of the first page, in the window.
    static Point At(MainWindow w, double x, double y) => Page(w).TranslatePoint(new Point(x, y), w)!.Value;

    /// <summary>
    /// Presses, moves to the midpoint, moves to the end, then releases, so the tool sees movement
    /// between down and up rather than a plain click. Dragging from 100,300 to 200,360 passes
    /// 150,330.
    /// </summary>
    static void Drag(MainWindow w, double x1, double y1, double x2, double y2)
    {
        w.MouseDown(At(w, x1, y1), MouseButton.Left);
        w.MouseMove(At(w, (x1 + x2) / 2, (y1 + y2) / 2));
        w.MouseMove(At(w, x2, y2));
        w.MouseUp(At(w, x2, y2), MouseButton.Left);
    }

    /// <summary>
    /// Press and release at one point with no move between them.
    /// </summary>
    static void Click(MainWindow w, double x, double y)
    {
        w.MouseDown(At(w, x, y), MouseButton.Left);
        w.MouseUp(At(w, x, y), MouseButton.Left);
    }

    /// <summary>
    /// Sends the key with no modifiers and null as the last argument.
    /// </summary>
    static void Hit(MainWindow w, Key key, PhysicalKey physical) => w.KeyPress(key, RawInputModifiers.None, physical, null);

    // No control lists the markups by kind outside the list under test, so they are read directly.
    static List<Markup> Markups(MainWindow w) =>
        ((ImmutableDictionary<int, ImmutableList<Markup>>)typeof(MainWindow)
            .GetProperty("_markups", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!)
        .Values.SelectMany(l => l).ToList();

    /// <summary>
    /// Each of the five tools draws one shape from its toolbar button and one from its letter key,
    /// so two markups of that kind are expected. The count is per kind, so shapes left from earlier
    /// passes of the loop don't change it.
    /// </summary>
    [AvaloniaFact]
    public async Task DrawsShapesByButtonAndByLetter()
    {
        var w = await Make.Window(Make.Pdf("one"));
        var shapes = new (string Button, Key Key, PhysicalKey Physical, MarkupKind Kind)[]
        {
            ("LineToolButton", Key.L, PhysicalKey.L, MarkupKind.Line),
            ("ArrowToolButton", Key.A, PhysicalKey.A, MarkupKind.Arrow),
            ("RectToolButton", Key.R, PhysicalKey.R, MarkupKind.Rectangle),
            ("EllipseToolButton", Key.E, PhysicalKey.E, MarkupKind.Ellipse),
            ("CloudToolButton", Key.C, PhysicalKey.C, MarkupKind.Cloud),
        };
        foreach (var (button, key, physical, kind) in shapes)
        {
            w.Find<Button>(button).Press();
            Drag(w, 100, 300, 200, 360);
            w.Find<Button>("SelectToolButton").Press();    // ends a cloud's comment
            Hit(w, key, physical);
            Drag(w, 250, 400, 320, 480);
            w.Find<Button>("SelectToolButton").Press();
            // Lets pending UI work run before the markups are counted.
            await Make.Settle(40);
            Assert.Equal(2, Markups(w).Count(m => m.Kind == kind));
        }
    }

    [AvaloniaFact]
    public async Task PolygonTakesEnterBackspaceAndEsc()
    {
        var w = await Make.Window(Make.Pdf("one"));
        w.Find<Button>("PolygonToolButton").Press();
        // Corners at 100,300, 300,300 and 400,500; Backspace drops 400,500 and 200,450 takes its
        // place, so Enter closes a polygon of three vertices.
        Click(w, 100, 300); Click(w, 300, 300); Click(w, 400, 500);
        Hit(w, Key.Back, PhysicalKey.Backspace);          // takes back the last corner
        Click(w, 200, 450);
        Hit(w, Key.Enter, PhysicalKey.Enter);
        var polygon = Assert.Single(Markups(w));
        Assert.Equal(MarkupKind.Polygon, polygon.Kind);
        Assert.Equal(3, polygon.Vertices.Count);

        // P goes back to the polygon tool. The click after the two Escapes falls under the Select
        // tool and adds nothing, so the polygon stays the only markup.
        Hit(w, Key.P, PhysicalKey.P);
        Click(w, 100, 300); Click(w, 300, 300);
        Hit(w, Key.Escape, PhysicalKey.Escape);           // drops the one being drawn
        Hit(w, Key.Escape, PhysicalKey.Escape);           // then leaves the tool
        Click(w, 200, 450);
        Assert.Single(Markups(w));
        Assert.True(w.Find<Button>("SelectToolButton").Classes.Contains("active"));
    }

    [AvaloniaFact]
    public async Task DeleteRemovesTheSelectedMarkupOnly()
    {
        var w = await Make.Window(Make.Pdf("one"));
        Hit(w, Key.R, PhysicalKey.R);
        Drag(w, 100, 300, 200, 360);
        // The first rectangle's Id is kept, so the test can check that Delete removed the second
        // rectangle and not the first.
        var first = Assert.Single(Markups(w)).Id;
        Hit(w, Key.R, PhysicalKey.R);
        Drag(w, 250, 400, 320, 480);                        // the new one is selected
        Hit(w, Key.Delete, PhysicalKey.Delete);
        Assert.Equal(first, Assert.Single(Markups(w)).Id);
        Hit(w, Key.Delete, PhysicalKey.Delete);           // nothing selected: nothing goes
        Assert.Single(Markups(w));
    }

    [AvaloniaFact]
    public async Task F3AndF8ToggleSnapAndRightAngles()
    {
        var w = await Make.Window(Make.Pdf("one"));
        // The starting states are read rather than assumed, because they may differ from the
        // defaults. The second pair of presses puts both back before the window closes.
        var snap = w.Find<Button>("SnapButton").Classes.Contains("active");
        var right = w.Find<Button>("RightAnglesButton").Classes.Contains("active");
        Hit(w, Key.F3, PhysicalKey.F3);
        Hit(w, Key.F8, PhysicalKey.F8);
        Assert.Equal(!snap, w.Find<Button>("SnapButton").Classes.Contains("active"));
        Assert.Equal(!right, w.Find<Button>("RightAnglesButton").Classes.Contains("active"));
        Hit(w, Key.F3, PhysicalKey.F3);
        Hit(w, Key.F8, PhysicalKey.F8);
        w.Close();
    }

    [AvaloniaFact]
    public async Task SPlacesTheLastStampAfterARestart()
    {
        // The stamp and LastStampId are stored before the window is made, so the window has to
        // read them at start-up for S to choose that stamp.
        var library = StampLibrary.Load();
        var entry = library.AddText("CHECKED", "#E53935", false);
        var settings = AppSettings.Load();
        settings.LastStampId = entry.Id;
        settings.Save();
        try
        {
            var w = await Make.Window(Make.Pdf("one"));
            Hit(w, Key.S, PhysicalKey.S);
            Assert.True(w.Find<Button>("StampToolButton").Classes.Contains("active"));
            Click(w, 100, 300);
            Assert.NotNull(Assert.Single(Markups(w), m => m.Kind == MarkupKind.Stamp).Image);
        }
        finally
        {
            library.Remove(entry);
            // The settings are loaded again before LastStampId is cleared, so the edit applies to
            // the stored values as they stand after the window ran. The finally block clears them
            // even when an assertion fails.
            settings = AppSettings.Load();
            settings.LastStampId = null;
            settings.Save();
        }
    }

    // A rectangle, a count marker and a line, nothing selected, the list open (the settings
    // file may have left it open).
    static async Task<MainWindow> ThreeMarkups()
    {
        var w = await Make.Window(Make.Pdf("one"));
        Hit(w, Key.R, PhysicalKey.R);
        Drag(w, 100, 300, 200, 360);
        Hit(w, Key.N, PhysicalKey.N);
        Click(w, 300, 500);
        Hit(w, Key.Escape, PhysicalKey.Escape);
        Hit(w, Key.L, PhysicalKey.L);
        Drag(w, 100, 600, 300, 600);
        Hit(w, Key.Escape, PhysicalKey.Escape);
        // The button is pressed only when the panel is hidden, because pressing it while the panel
        // is shown would close it.
        if (!w.Find<Border>("MarkupPanel").IsVisible)
            w.Find<Button>("MarkupListButton").Press();
        return w;
    }

    [AvaloniaFact]
    public async Task ListSearchesFiltersTotalsAndGoesToAMarkup()
    {
        var w = await ThreeMarkups();
        var panel = w.Find<Border>("MarkupPanel");
        var list = w.Find<ListBox>("MarkupList");
        var totals = w.Find<TextBlock>("MarkupTotals");
        // The title and the unfiltered list both count all three markups.
        Assert.Equal("Markups (3)", w.Find<TextBlock>("MarkupListTitle").Text);
        Assert.Equal(3, list.ItemCount);

        w.Find<ComboBox>("MarkupFilter").SelectedIndex = 3;           // Counts
        Assert.Equal(1, list.ItemCount);
        Assert.Contains("Counts: 1", totals.Text);
        w.Find<ComboBox>("MarkupFilter").SelectedIndex = 4;           // Lines and shapes
        Assert.Equal(2, list.ItemCount);
        // The status filter set to Open matches none of the three, and the totals line then shows
        // the empty message.
        w.Find<ComboBox>("MarkupStatusFilter").SelectedIndex = 1;     // Open
        Assert.Equal("Nothing matches.", totals.Text);
        w.Find<ComboBox>("MarkupStatusFilter").SelectedIndex = 4;     // No status
        w.Find<TextBox>("MarkupSearch").Text = "rectangle";
        // Gives the search text time to apply before the rows are counted.
        await Make.Settle(40);
        Assert.Equal(1, list.ItemCount);

        // Choosing a row makes the page's SelectedId that markup's Id.
        list.SelectedIndex = 0;                                        // goes to it and selects it
        Assert.Equal(Markups(w).Single(m => m.Kind == MarkupKind.Rectangle).Id, Page(w).SelectedId);

        // Closes the panel with its close button, opens it with F6, then closes it with the
        // toolbar button.
        w.Find<Button>("MarkupListCloseButton").Press();
        Assert.False(panel.IsVisible);
        Hit(w, Key.F6, PhysicalKey.F6);
        Assert.True(panel.IsVisible);
        w.Find<Button>("MarkupListButton").Press();
        Assert.False(panel.IsVisible);
    }

    [AvaloniaFact]
    public async Task ExportWritesTheRowsShown()
    {
        var w = await ThreeMarkups();
        w.Find<ComboBox>("MarkupFilter").SelectedIndex = 4;           // Lines and shapes
        // The queued path is what the save picker returns, so the export writes there without a
        // dialog.
        var path = Make.NewPath(".csv");
        Picker.Queue(path);
        w.Find<Button>("MarkupExportButton").Press();
        await Make.Settle();
        Assert.Equal($"Exported 2 markups to {Path.GetFileName(path)}", w.Find<TextBlock>("ToastText").Text);
        var lines = File.ReadAllLines(path);
        Assert.StartsWith("Page,Type,", lines[0]);
        // The first two fields of each row give the page and the type, in list order: the
        // rectangle, then the line. The count drawn between them is filtered out.
        Assert.Equal(["1,rectangle", "1,line"], lines.Skip(1).Select(l => string.Join(",", l.Split(',').Take(2))));
        w.Find<Button>("MarkupListCloseButton").Press();
    }
}
