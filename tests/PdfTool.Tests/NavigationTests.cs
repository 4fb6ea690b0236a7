/*
 * Drives a headless MainWindow through clicks, keys, drops, the clipboard and dialogs, then reads
 * the page box, zoom text, title, toasts and thumbnail list to check the outcome. The small
 * helpers find those controls by name, so a renamed control breaks every test that reads it. Each
 * test opens its own window on files from Make, queues file-picker answers through Picker and
 * answers dialogs by button text. A test that leaves edits behind closes through Discard, so the
 * unsaved-changes prompt is answered. The reader test also runs the built program under Xvfb and
 * checks two screenshots.
 */
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Raw;
using Avalonia.LogicalTree;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using PdfSharp.Pdf.IO;
using PdfTool.Controls;
using Xunit;

namespace PdfTool.Tests;

/// <summary>Opening, pasting, view/edit, pages, zoom, reader, thumbnails, rotate, delete, undo.</summary>
public class NavigationTests
{
    /// <summary>
    /// Press is used for any named control, so this works for toolbar buttons and menu items alike.
    /// </summary>
    static void Click(Window w, string name) => w.Find<Control>(name).Press();
    static string? Toast(Window w) => w.Find<TextBlock>("ToastText").Text;
    /// <summary>
    /// The assertions expect strings such as "2 / 3", so the box text "2" and the count text "/ 3"
    /// are joined with one space.
    /// </summary>
    static string Page(Window w) => w.Find<TextBox>("PageBox").Text + " " + w.Find<TextBlock>("PageCountText").Text;
    static string Zoom(Window w) => w.Find<TextBlock>("ZoomText").Text!;
    static List<ThumbItem> Thumbs(Window w) => w.Find<ListBox>("Thumbs").Items.Cast<ThumbItem>().ToList();
    /// <summary>
    /// The edit toggle has no name of its own; it is taken as the first child of the panel holding
    /// MarkupListButton, so reordering that panel changes which control this returns.
    /// </summary>
    static Button EditButton(Window w) => (Button)((Panel)w.Find<Button>("MarkupListButton").Parent!).Children[0];

    static void Key(Window w, PhysicalKey key, RawInputModifiers mods = RawInputModifiers.None)
    {
        // A full keystroke, press then release, with the same modifiers on both.
        w.KeyPressQwerty(key, mods);
        w.KeyReleaseQwerty(key, mods);
    }

    /// <summary>Closes a window with edits, not saving them.</summary>
    static async Task Discard(Window w)
    {
        // Closing a window with edits raises a prompt; answering it with Don't save lets the
        // window go without saving.
        w.Close();
        await w.Answer("Don't save");
    }

    /// <summary>Types into the open dialog's box and presses its button.</summary>
    static async Task Answer(Window w, string button, string text)
    {
        // Settling first lets the dialog open before its text box is looked up; the newest owned
        // window is taken as that dialog.
        await Make.Settle();
        w.OwnedWindows.Last().GetLogicalDescendants().OfType<TextBox>().First().Text = text;
        await w.Answer(button);
    }

    [AvaloniaFact] // Job 2
    public async Task OpenButtonOpensEveryPictureFormatAndAPdf()
    {
        var window = await Make.Window();
        var files = new[] { Make.Picture(), Make.Picture(extension: ".jpg"), Make.Picture(extension: ".webp"), Make.Tiff(2), Make.Heic(), Make.Pdf("a", "b", "c") };
        // Each file is paired with its expected page count: the two-frame TIFF gives 2 pages, the
        // three-page PDF gives 3, each plain picture gives 1.
        foreach (var (file, pages) in files.Zip([1, 1, 1, 2, 1, 3]))
        {
            // Queues the path that the next file-picker request returns.
            Picker.Queue(file);
            // The window starts empty, so the first file goes through the empty state's own button
            // and the later ones through the toolbar.
            Click(window, file == files[0] ? "EmptyOpenButton" : "OpenButton");   // the empty window's own button first
            await Make.Settle();
            Assert.StartsWith(Path.GetFileName(file), window.Title);
            Assert.Equal($"1 / {pages}", Page(window));
        }
        window.Close();
    }

    [AvaloniaFact] // Job 2: a dropped text file opens nothing.
    public async Task DroppedFilesOpenAndOthersAreLeft()
    {
        var window = await Make.Window();
        var text = Make.NewPath(".txt");
        File.WriteAllText(text, "not a picture");
        // One drop carries a text file and a two-page PDF; reading "1 / 2" afterwards shows the
        // PDF opened and the text file was passed over.
        var data = new DataTransfer();
        foreach (var f in new[] { text, Make.Pdf("x", "y") })
            data.Add(DataTransferItem.CreateFile((await window.StorageProvider.TryGetFileFromPathAsync(f))!));
        foreach (var type in new[] { RawDragEventType.DragEnter, RawDragEventType.Drop })
            window.DragDrop(new Point(600, 400), type, data, DragDropEffects.Copy, RawInputModifiers.None);
        await Make.Settle();
        Assert.Equal("1 / 2", Page(window));
        window.Close();
    }

    [AvaloniaFact] // Job 2: cancel opens nothing; a wrong password is said to be wrong.
    public async Task LockedPdfAsksForItsPassword()
    {
        var path = Make.NewPath(".pdf");
        using (var doc = PdfReader.Open(Make.Pdf("secret", "page")))
        {
            doc.SecuritySettings.UserPassword = "pw";
            doc.Save(path);
        }
        var window = await Make.Window();
        // Queued twice, once for each press of Open below.
        Picker.Queue(path, path);
        Click(window, "OpenButton");
        // Cancelling the password prompt leaves the window on its empty state.
        await window.Answer("Cancel");
        Assert.True(window.Find<StackPanel>("EmptyState").IsVisible);
        Click(window, "OpenButton");
        // After a wrong password the same dialog stays open, so its message is read from it and
        // the right password is typed into it next.
        await Answer(window, "Open", "wrong");
        var texts = window.OwnedWindows.Last().GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text);
        Assert.Contains(texts, t => t?.StartsWith("That password didn't work") == true);
        await Answer(window, "Open", "pw");
        Assert.Equal("1 / 2", Page(window));
        Assert.Empty(window.OwnedWindows);
        window.Close();
    }

    [AvaloniaFact] // Job 3: with no picture on the clipboard it says so.
    public async Task CtrlVPastesAPicture()
    {
        var window = await Make.Window();
        // Clearing first makes the first Ctrl+V find no picture and show the toast.
        await window.Clipboard!.ClearAsync();
        Key(window, PhysicalKey.V, RawInputModifiers.Control);
        await Make.Settle();
        Assert.StartsWith("There's no picture on the clipboard", Toast(window));

        var data = new DataTransfer();
        data.Add(DataTransferItem.Create(DataFormat.Bitmap, new Bitmap(Make.Picture())));
        await window.Clipboard.SetDataAsync(data);
        Key(window, PhysicalKey.V, RawInputModifiers.Control);
        await Make.Settle();
        Assert.StartsWith("Pasted image", window.Title);
        // A pasted picture comes up in edit mode, seen as the toggle reading Done.
        Assert.Equal("✓  Done", EditButton(window).Content);
        window.Close();
    }

    [AvaloniaFact] // Job 5: a picture opens for viewing, without the tool strip.
    public async Task EditButtonAndCtrlESwitchViewAndEdit()
    {
        var window = await Make.Window(Make.Picture());
        var tools = window.Find<Border>("ToolStrip");
        Assert.False(tools.IsVisible);
        EditButton(window).Press();
        Assert.True(tools.IsVisible);
        Assert.Equal("✓  Done", EditButton(window).Content);
        Key(window, PhysicalKey.E, RawInputModifiers.Control);
        Assert.False(tools.IsVisible);
        Assert.Equal("✎  Edit", EditButton(window).Content);
        window.Close();
    }

    [AvaloniaFact] // Job 7: a page number out of range stops at the end; one that isn't a number is left.
    public async Task PageButtonsBoxAndKeysGoToPages()
    {
        var window = await Make.Window(Make.Pdf("1", "2", "3", "4"));
        Assert.False(window.Find<Button>("PrevButton").IsEnabled);
        var box = window.Find<TextBox>("PageBox");
        // Focusing the box first sends Enter to it rather than to the page.
        void Type(string text) { box.Focus(); box.Text = text; Key(window, PhysicalKey.Enter); }
        // From page 1 of 4: typing 99 stops at the last page, 4, and typing "x" leaves the page at
        // 4.
        foreach (var (step, page) in new (Action, int)[] {
            (() => Click(window, "NextButton"), 2), (() => Click(window, "PrevButton"), 1),
            (() => Type("3"), 3), (() => Type("99"), 4), (() => Type("x"), 4),
            (() => Key(window, PhysicalKey.Home), 1), (() => Key(window, PhysicalKey.PageDown), 2),
            (() => Key(window, PhysicalKey.End), 4), (() => Key(window, PhysicalKey.PageUp), 3) })
        {
            step();
            Assert.Equal(page + " / 4", Page(window));
        }
        window.Close();
    }

    [AvaloniaFact] // Job 8: the wheel without Ctrl doesn't zoom; zoom stops at 1600%.
    public async Task ZoomAndFit()
    {
        var window = await Make.Window(Make.Pdf("1", "2"));
        var fitPage = Zoom(window);
        Click(window, "FitWidthButton");
        // Zoom text is compared as whole numbers after trimming the percent sign; fit width is
        // expected to zoom in further than fit page.
        Assert.True(int.Parse(Zoom(window).TrimEnd('%')) > int.Parse(fitPage.TrimEnd('%')));
        var menu = await window.Find<Button>("ZoomButton").OpenMenu();
        // From 200%, the buttons and Ctrl+= / Ctrl+- step between 200% and 300%; one Ctrl wheel
        // notch gives 240% and a plain wheel notch leaves it there.
        foreach (var (step, zoom) in new (Action, string)[] {
            (() => menu.First(i => i.Header as string == "200%").Press(), "200%"),
            (() => Click(window, "ZoomInButton"), "300%"), (() => Click(window, "ZoomOutButton"), "200%"),
            (() => Key(window, PhysicalKey.Equal, RawInputModifiers.Control), "300%"),
            (() => Key(window, PhysicalKey.Minus, RawInputModifiers.Control), "200%"),
            (() => window.MouseWheel(new Point(600, 400), new Vector(0, 1), RawInputModifiers.Control), "240%"),
            (() => window.MouseWheel(new Point(600, 400), new Vector(0, 1)), "240%") })
        {
            step();
            Assert.Equal(zoom, Zoom(window));
        }
        Click(window, "FitPageButton");
        Assert.Equal(fitPage, Zoom(window));
        // Twenty steps are more than enough to reach the 1600% ceiling and check it holds.
        for (var i = 0; i < 20; i++) Click(window, "ZoomInButton");
        Assert.Equal("1600%", Zoom(window));
        window.Close();
    }

    [AvaloniaFact] // Job 9
    public async Task ReaderButtonF11AndEsc()
    {
        var window = await Make.Window(Make.Pdf("1", "2"));
        var toolbar = window.Find<Border>("Toolbar");
        Click(window, "ReaderButton");
        Assert.False(toolbar.IsVisible);
        Assert.Equal(WindowState.FullScreen, window.WindowState);
        Key(window, PhysicalKey.Escape);
        Assert.True(toolbar.IsVisible);
        Assert.NotEqual(WindowState.FullScreen, window.WindowState);
        Key(window, PhysicalKey.F11);
        Assert.False(toolbar.IsVisible);
        window.Close();

        // On X11 full screen comes after it is asked for: in the built program under Xvfb, one F11
        // hides all the chrome (the left of the screen is the reader's black), and Esc brings it back.
        var (reader, left) = (Make.NewPath(".png"), Make.NewPath(".png"));
        // The script starts the app in the background, waits with xdotool for a window titled with
        // the PDF's file name, presses F11 and grabs the screen into the third argument, then
        // presses Escape and grabs the screen into the fourth, and kills the app through $!. The
        // "sh" after the script is its $0, so the DLL, PDF and two shot paths become $1 to $4.
        var run = Process.Start("xvfb-run", ["-a", "-s", "-screen 0 1200x800x24", "sh", "-c",
            "dotnet \"$1\" \"$2\" & xdotool search --sync --name \"$(basename \"$2\")\"; sleep 3; xdotool key F11; sleep 2; " +
            "import -window root \"$3\"; xdotool key Escape; sleep 2; import -window root \"$4\"; kill $!",
            "sh", Path.Combine(AppContext.BaseDirectory, "PdfTool.dll"), Make.Pdf("1", "2"), reader, left])!;
        // Fails the test if the script takes longer than sixty seconds.
        Assert.True(run.WaitForExit(60_000));
        // Any pixel in the leftmost 250 columns with red above 128 counts as chrome; in reader
        // mode that strip is expected to be all dark.
        static bool Chrome(string shot)
        {
            using var bitmap = SkiaSharp.SKBitmap.Decode(shot);
            return Enumerable.Range(0, bitmap.Height).Any(y => Enumerable.Range(0, 250).Any(x => bitmap.GetPixel(x, y).Red > 128));
        }
        Assert.False(Chrome(reader));
        Assert.True(Chrome(left));
    }

    [AvaloniaFact] // Jobs 10 and 7: a click on a thumbnail goes to its page; selected pages travel together.
    public async Task SidebarShowsThumbnailsAndDragMovesPages()
    {
        var window = await Make.Window(Make.Pdf("1", "2", "3"));
        Assert.False(window.Find<Border>("Sidebar").IsVisible);
        Click(window, "SidebarButton");
        await Make.Settle();
        Assert.True(window.Find<Border>("Sidebar").IsVisible);
        var list = window.Find<ListBox>("Thumbs");
        // A point 60 px across and y down inside thumbnail i's container, turned into window
        // coordinates for the mouse calls.
        Point At(int i, double y) => list.ContainerFromIndex(i)!.TranslatePoint(new Point(60, y), window)!.Value;
        async Task DragFirstBelowLast()
        {
            // Five pixels above the third container's bottom, so the drop lands below the last
            // page.
            var bottom = list.ContainerFromIndex(2)!.Bounds.Height - 5;
            window.MouseDown(At(0, 20), MouseButton.Left);
            window.MouseMove(At(1, 20));
            window.MouseMove(At(2, bottom));
            window.MouseUp(At(2, bottom), MouseButton.Left);
            await Make.Settle();
        }
        window.MouseDown(At(1, 20), MouseButton.Left);
        window.MouseUp(At(1, 20), MouseButton.Left);
        Assert.Equal("2 / 3", Page(window));
        await DragFirstBelowLast();
        // Source holds each thumbnail's original page index, so [1, 2, 0] means the first page
        // went to the end.
        Assert.Equal([1, 2, 0], Thumbs(window).Select(t => t.Source));
        Assert.Equal("Moved page 1 to position 3", Toast(window));
        // Selecting the first two thumbnails, sources 1 and 2, makes the next drag move both after
        // source 0, which restores [0, 1, 2].
        list.Selection.Clear();
        list.Selection.Select(0);
        list.Selection.Select(1);
        await DragFirstBelowLast();
        Assert.Equal([0, 1, 2], Thumbs(window).Select(t => t.Source));
        Assert.Equal("Moved 2 pages to position 2", Toast(window));
        await Discard(window);
    }

    [AvaloniaFact] // Jobs 12 and 17: a new edit drops the redo history.
    public async Task RotateThenUndoAndRedo()
    {
        var window = await Make.Window(Make.Pdf("1", "2", "3"));
        // Rotation counts quarter turns to the right, so one left turn reads 3; the undo, Ctrl+Z,
        // redo and Ctrl+Y steps walk back and forth through the two rotations.
        foreach (var (step, turns) in new (Action, int[])[] {
            (() => Click(window, "RotateRightButton"), [1, 0, 0]),
            (() => { window.Find<ListBox>("Thumbs").Selection.Select(1); Click(window, "MenuRotateLeft"); }, [0, 3, 0]),
            (() => Click(window, "UndoButton"), [1, 0, 0]), (() => Key(window, PhysicalKey.Z, RawInputModifiers.Control), [0, 0, 0]),
            (() => Click(window, "RedoButton"), [1, 0, 0]), (() => Key(window, PhysicalKey.Y, RawInputModifiers.Control), [0, 3, 0]) })
        {
            step();
            Assert.Equal(turns, Thumbs(window).Select(t => t.Rotation));
        }
        // Undoing one step and then rotating again must empty the redo history, leaving Redo
        // disabled.
        Click(window, "UndoButton");
        Click(window, "RotateRightButton");
        Assert.False(window.Find<Button>("RedoButton").IsEnabled);
        await Discard(window);
    }

    [AvaloniaFact] // Job 13: Cancel keeps the pages; the last page can't go.
    public async Task DeleteAsksFirstAndKeepsOnePage()
    {
        var window = await Make.Window(Make.Pdf("1", "2", "3"));
        Click(window, "MenuDelete");
        await window.Answer("Cancel");
        Assert.Equal(3, Thumbs(window).Count);
        window.Find<ListBox>("Thumbs").Selection.Select(1);
        Click(window, "MenuDelete");
        await window.Answer("Delete");
        // Only the page with source 2 is left, so the page box reads 1 / 1.
        Assert.Equal([2], Thumbs(window).Select(t => t.Source));
        Assert.Equal("1 / 1", Page(window));
        // With one page left, deleting is refused with a toast rather than a dialog.
        Click(window, "DeleteButton");
        await Make.Settle();
        Assert.Equal("Can't delete every page: a PDF needs at least one.", Toast(window));
        await Discard(window);
    }
}
