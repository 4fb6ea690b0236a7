/*
 * Tests markups that are moved, changed, styled and stamped through context menus, toolbar flyouts
 * and dialogs in a headless window. A static class handler stores each ContextMenu as it opens,
 * and Flyout stores the button's flyout. Pick can then raise a click on a MenuItem and close
 * whichever menu is current, as a real click would. Points are given in page coordinates for a
 * chosen page and mapped to window points. Marks reads one page's markups by reflection. The tests
 * that change the shared styles or the stamp library set them back or remove what they added.
 */
using System.Collections.Immutable;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PdfTool.Controls;
using PdfTool.Pdf;
using Xunit;

namespace PdfTool.Tests;

/// <summary>Jobs 30-32: markups selected, moved and changed from the menus, styled, and stamped.</summary>
public class MarkupMenuTests
{
    /// <summary>
    /// Static, because the class handler registered in the static constructor has no test instance
    /// to write to.
    /// </summary>
    static ContextMenu? _menu;   // the last context menu opened (MarkupMenu and the ones it opens)
    static MenuFlyout? _flyout;  // and the last flyout
    /// <summary>
    /// The static constructor runs once, so the handler is added once however many tests run. Every
    /// ContextMenu that opens replaces _menu, including one opened from an item of another menu.
    /// </summary>
    static MarkupMenuTests() => MenuBase.OpenedEvent.AddClassHandler<ContextMenu>((m, _) => _menu = m);

    static Point At(Window w, double x, double y, int source = 0)
    {
        // Picks the PageView whose Source equals the page index, maps the page point to display
        // coordinates with its ToDisplay, and then maps that into the window.
        var page = w.GetVisualDescendants().OfType<PageView>().First(p => p.Source == source);
        return page.TranslatePoint(page.ToDisplay(new Point(x, y)), w)!.Value;
    }

    static async Task Drag(Window w, Point a, Point b)
    {
        // A single move with the left button held, then a 100 ms settle so the UI finishes the
        // gesture before the next step.
        w.MouseDown(a, MouseButton.Left);
        w.MouseMove(b, RawInputModifiers.LeftMouseButton);
        w.MouseUp(b, MouseButton.Left);
        await Make.Settle(100);
    }

    static void Tap(Window w, double x, double y)
    {
        w.MouseDown(At(w, x, y), MouseButton.Left);
        w.MouseUp(At(w, x, y), MouseButton.Left);
    }

    static async Task RightClick(Window w, Point p)
    {
        w.MouseDown(p, MouseButton.Right);
        w.MouseUp(p, MouseButton.Right);
        // The settle lets the context menu open and set _menu before Pick reads it.
        await Make.Settle(100);
    }

    /// <summary>
    /// Falls back to an empty list when the page has no entry, so Assert.Empty holds after a page's
    /// last markup is deleted.
    /// </summary>
    static ImmutableList<Markup> Marks(MainWindow w, int source = 0) =>
        ((ImmutableDictionary<int, ImmutableList<Markup>>)typeof(MainWindow)
            .GetProperty("_markups", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!)
        .GetValueOrDefault(source, ImmutableList<Markup>.Empty);

    /// <summary>A stamp made from a file: the stamp menu's item, and the file picker answered.</summary>
    static async Task StampFrom(MainWindow w, string path, bool keep)
    {
        // The path is queued before the item is picked, so the picker that the item opens answers
        // with it. keep chooses between saving to the library and using the file once.
        Picker.Queue(path);
        Pick(Flyout(w, "StampToolButton"), keep ? "Save a picture or PDF page as a stamp…" : "Use a picture or PDF page once…");
        await Make.Settle(100);
    }

    /// <summary>
    /// Rounds to three decimals so comparisons ignore floating-point error from the display
    /// mapping.
    /// </summary>
    static Point Round(Point p) => new(Math.Round(p.X, 3), Math.Round(p.Y, 3));


    /// <summary>
    /// Matches string headers only, and returns null when none match; the tests use that to check
    /// that an entry is gone.
    /// </summary>
    static MenuItem? Item(System.Collections.IEnumerable items, string header) =>
        items.OfType<MenuItem>().FirstOrDefault(i => i.Header as string == header);

    /// <summary>Clicks a menu entry; the menu then closes, as a real click closes it.</summary>
    static void Pick(System.Collections.IEnumerable items, string header)
    {
        // Both menus are captured before the click, because the click's handler may open another
        // menu and replace _menu. Closing the captured ones closes the menu that was clicked.
        var (flyout, menu) = (_flyout, _menu);
        Item(items, header)!.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
        flyout?.Hide();
        menu?.Close();
    }

    static System.Collections.IEnumerable Flyout(Window w, string button)
    {
        var b = w.Find<Button>(button);
        // Shows the flyout so that its items can be clicked, and records it for Pick to hide.
        _flyout = (MenuFlyout)b.Flyout!;
        _flyout.ShowAt(b);
        return _flyout.Items;
    }

    [AvaloniaFact]
    public async Task SelectsMovesResizesAndActsFromTheMarkupMenu()   // job 30
    {
        var w = await Make.Window(Make.Pdf("one", "two"));
        w.Find<Button>("RectToolButton").Press();
        await Drag(w, At(w, 300, 400), At(w, 400, 480));
        // Back on Select with the rectangle chosen: its edge moves it, its corner resizes it.
        await Drag(w, At(w, 300, 440), At(w, 320, 450));
        await Drag(w, At(w, 420, 490), At(w, 440, 500));
        var m = Assert.Single(Marks(w));
        Assert.Equal((new Point(320, 410), new Point(440, 500)), (Round(m.A), Round(m.B)));

        // Each action opens the menu again, because Pick closes it. The copy on page 1 keeps the
        // Done status, and the delete empties page 0 only.
        await RightClick(w, At(w, 320, 450));
        Pick(_menu!.Items, "Done");
        await RightClick(w, At(w, 320, 450));
        Pick(_menu!.Items, "Copy to every page");
        Assert.Equal(MarkupStatus.Done, Assert.Single(Marks(w, 1)).Status);
        await RightClick(w, At(w, 320, 450));
        Pick(_menu!.Items, "Delete rectangle");
        Assert.Empty(Marks(w));
    }

    [AvaloniaFact]
    public async Task RedactionStyleFieldSettingsAndCountNameFromTheMenu()
    {
        var w = await Make.Window(Make.Pdf("one"));
        w.Find<Button>("RedactToolButton").Press();
        await Drag(w, At(w, 300, 500), At(w, 400, 560));
        w.Find<Button>("SelectToolButton").Press();
        await RightClick(w, At(w, 350, 530));
        // This item opens a second context menu, which the handler stores in _menu, so the next
        // Pick reads the new menu.
        Pick(_menu!.Items, "Looks like…");
        await Make.Settle(100);
        Pick(_menu!.Items, "White box");
        Assert.Equal("White", Assert.Single(Marks(w)).Text);

        w.Find<Button>("TextFieldButton").Press();
        Tap(w, 300, 400);
        await RightClick(w, At(w, 310, 410));
        // The field's settings dialog opens as an owned window and is cancelled.
        Pick(_menu!.Items, "Field settings…");
        await Make.Settle(100);
        var dialog = Assert.Single(w.OwnedWindows);
        dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Cancel").Press();
        await Make.Settle(100);

        w.Find<Button>("CountToolButton").Press();
        Tap(w, 300, 300);
        w.Find<Button>("SelectToolButton").Press();
        await RightClick(w, At(w, 300, 300));
        Pick(_menu!.Items, "Name what's counted…");
        await Make.Settle(100);
        // The count's name is typed into the TextBox shown on EditLayer.
        w.Find<Canvas>("EditLayer").Children.OfType<TextBox>().Single().Text = "Doors";
        w.Find<Button>("SelectToolButton").Press();   // a tool change commits the name
        Assert.Equal("Doors", Marks(w).Single(m => m.Kind == MarkupKind.Count).Text);
    }

    [AvaloniaFact]
    public async Task FillsAndHatchesTheSelectedShapeAndNewOnes()   // job 31
    {
        var w = await Make.Window(Make.Pdf("one"));
        w.Find<Button>("RectToolButton").Press();
        await Drag(w, At(w, 300, 400), At(w, 400, 480));
        // The fourth colour button, a 5 pt weight, a cross hatch and coarse spacing are all
        // applied to the rectangle just drawn, which the single assertion then reads back.
        w.Find<WrapPanel>("ColourPanel").Children.OfType<Button>().ElementAt(3).Press();
        Pick(Flyout(w, "WeightButton"), "5 pt");
        Pick(Flyout(w, "FillButton"), Hatch.Describe(FillStyle.Cross));
        Pick(Item(Flyout(w, "FillButton"), "Hatch spacing")!.Items, "Coarse");
        var m = Assert.Single(Marks(w));
        Assert.Equal((Avalonia.Media.Color.Parse("#2E9E44"), 5.0, FillStyle.Cross, 14.0), (m.Color, m.Width, m.Fill, m.HatchSpacing));
        // A colour clicked on the custom picker's spectrum recolours the shape and joins the recent colours.
        w.Find<Button>("CustomColourButton").Press();
        await Make.Settle();
        var picker = w.OwnedWindows.Last();
        var spectrum = picker.GetVisualDescendants().OfType<Avalonia.Controls.Primitives.ColorSpectrum>().First();
        // Clicks a quarter of the way into the spectrum, so the colour differs from the preset
        // one, and Answer presses Use colour.
        var p = spectrum.TranslatePoint(new Point(spectrum.Bounds.Width / 4, spectrum.Bounds.Height / 4), picker)!.Value;
        picker.MouseDown(p, MouseButton.Left);
        picker.MouseUp(p, MouseButton.Left);
        await w.Answer("Use colour");
        var custom = Marks(w)[0].Color;
        Assert.NotEqual(m.Color, custom);
        // The first recent colour's tooltip is the new colour written as #RRGGBB.
        Assert.Equal($"#{custom.R:X2}{custom.G:X2}{custom.B:X2}", ToolTip.GetTip(w.Find<WrapPanel>("RecentColourPanel").Children[0]));
        // The choice stays for new shapes, and the menu ticks it with nothing selected.
        w.Find<Button>("RectToolButton").Press();
        await Drag(w, At(w, 100, 300), At(w, 200, 380));
        // The new rectangle takes the cross fill and the custom colour, because these stay chosen
        // for new shapes.
        Assert.Equal((FillStyle.Cross, custom), (Marks(w)[1].Fill, Marks(w)[1].Color));
        w.Find<Button>("SelectToolButton").Press();
        Assert.True(Item(Flyout(w, "FillButton"), Hatch.Describe(FillStyle.Cross))!.IsChecked);
        // The settings are shared with the other tests: back to the defaults.
        Pick(Flyout(w, "FillButton"), Hatch.Describe(FillStyle.None));
        // Medium spacing, the 2 pt weight and the first colour are the defaults being restored
        // here.
        Pick(Item(Flyout(w, "FillButton"), "Hatch spacing")!.Items, "Medium");
        Pick(Flyout(w, "WeightButton"), "2 pt");
        w.Find<WrapPanel>("ColourPanel").Children.OfType<Button>().First().Press();
    }

    [AvaloniaFact]
    public async Task TextAndPictureStampsStayInTheLibraryAcrossARestart()   // job 32
    {
        var w = await Make.Window(Make.Pdf("one"));
        // The text stamp made here, with its box ticked, is the one the second window lists as
        // "CHECKED + date".
        Pick(Flyout(w, "StampToolButton"), "New text stamp…");
        await Make.Settle(100);
        var dialog = w.OwnedWindows.Single();
        dialog.GetVisualDescendants().OfType<TextBox>().Single().Text = "CHECKED";
        dialog.GetVisualDescendants().OfType<CheckBox>().Single().IsChecked = true;
        dialog.GetVisualDescendants().OfType<Button>().Single(b => b.Content as string == "Save stamp").Press();
        await Make.Settle(100);
        Tap(w, 300, 300);
        Assert.NotNull(Assert.Single(Marks(w)).Image);
        var picture = Make.Picture();
        await StampFrom(w, picture, true);

        // The second window reads the library again, and its menu ticks the picture stamp that was
        // saved last.
        var again = await Make.Window(Make.Pdf("one"));
        var menu = Flyout(again, "StampToolButton");
        var name = Path.GetFileNameWithoutExtension(picture);
        Assert.True(Item(menu, name)!.IsChecked);
        Pick(menu, "CHECKED + date");
        Tap(again, 300, 300);
        Assert.Equal(MarkupKind.Stamp, Assert.Single(Marks(again)).Kind);
        // After removal a fresh flyout no longer lists the picture stamp.
        Pick(Item(menu, "Remove a saved stamp")!.Items, name);
        Assert.Null(Item(Flyout(again, "StampToolButton"), name));
    }

    [AvaloniaFact]
    public async Task APdfPageServesOnceAndAFileThatIsNoPictureSaysSo()
    {
        var w = await Make.Window(Make.Pdf("one"));
        var pdf = Make.Pdf("SIGNED");
        // The PDF is used once: the stamp placed from it has an image, but the menu gets no entry
        // for it.
        await StampFrom(w, pdf, false);
        Tap(w, 300, 300);
        Assert.NotNull(Assert.Single(Marks(w)).Image);
        Assert.Null(Item(Flyout(w, "StampToolButton"), Path.GetFileNameWithoutExtension(pdf)));

        var junk = Make.NewPath(".png");
        File.WriteAllText(junk, "not a picture");
        // The text file is asked to be kept, yet the toast reports the failure and the menu gets
        // no entry for it.
        await StampFrom(w, junk, true);
        Assert.StartsWith("Couldn't use", w.Find<TextBlock>("ToastText").Text);
        Assert.Null(Item(Flyout(w, "StampToolButton"), Path.GetFileNameWithoutExtension(junk)));
    }
}
