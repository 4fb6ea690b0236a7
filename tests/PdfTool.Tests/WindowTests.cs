using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using SkiaSharp;
using Xunit;

namespace PdfTool.Tests;

public class WindowTests
{
    static readonly RoutedEventArgs Click = new(Button.ClickEvent);

    static Border Tab(Window window, int i) => (Border)window.Find<StackPanel>("TabsPanel").Children[i];

    static string[] TabNames(Window window) => window.Find<StackPanel>("TabsPanel").Children
        .Select(t => t.GetLogicalDescendants().OfType<TextBlock>().First().Text ?? "").ToArray();

    static string? PageCount(Window window) => window.Find<TextBlock>("PageCountText").Text?.Trim();

    static async Task Keys(Window window, PhysicalKey key, RawInputModifiers modifiers = RawInputModifiers.None)
    {
        window.KeyPressQwerty(key, modifiers);
        await Make.Settle();
    }

    /// <summary>Pixels on the first page, as the window shows it, darker than the white paper: something drawn.</summary>
    static int DrawnPixels(Window window)
    {
        using var stream = new MemoryStream();
        window.CaptureRenderedFrame()!.Save(stream, new Avalonia.Media.Imaging.PngBitmapEncoderOptions());
        using var frame = SKBitmap.Decode(stream.ToArray());
        var page = window.Find<StackPanel>("Pages").Children[0];
        var at = page.TranslatePoint(new Point(), window)!.Value;
        var drawn = 0;
        for (var y = (int)at.Y + 2; y < Math.Min(frame.Height, at.Y + page.Bounds.Height - 2); y++)
        for (var x = (int)at.X + 2; x < at.X + page.Bounds.Width - 2; x++)
            if (frame.GetPixel(x, y) is var c && c.Red + c.Green + c.Blue < 450) drawn++;
        return drawn;
    }

    /// <summary>Clicks a choice in the dialog the window shows.</summary>
    static async Task Answer(Window window, string choice)
    {
        await Make.Settle();
        window.OwnedWindows.Single().GetLogicalDescendants().OfType<Button>()
            .First(b => b.Content as string == choice).RaiseEvent(Click);
        await Make.Settle();
    }

    /// <summary>Job 1, and job 44's check after start: the program starts as App.cs starts it, with
    /// the files of its command line, one of them gone; the update check finds the stand-in's newer version.</summary>
    [AvaloniaFact]
    public async Task StartsWithTheFilesOfItsCommandLineAndChecksForUpdates()
    {
        var picture = Make.Picture();
        var pdf = Make.Pdf("one", "two");
        var settings = AppSettings.Load();
        settings.LastUpdateCheck = null;     // the check runs at most once a week
        settings.Save();
        using var server = Make.UpdateServer("99.1.0");
        using var desktop = new ClassicDesktopStyleApplicationLifetime
        {
            Args = [picture, pdf, Make.NewPath(".pdf")], ShutdownMode = ShutdownMode.OnExplicitShutdown,
        };
        // A second App of the program's, in the test platform's: its start-up under that lifetime.
        new App { ApplicationLifetime = desktop }.OnFrameworkInitializationCompleted();
        var window = (MainWindow)desktop.MainWindow!;
        window.Show();
        await Make.Settle(1000);
        Assert.Equal("/ 2", PageCount(window));
        // One tab a file, the last opened active, and its pages drawn; the missing file is left out.
        Assert.Equal([Path.GetFileName(picture), Path.GetFileName(pdf)], TabNames(window));
        Assert.True(window.Find<Border>("TabStrip").IsVisible);
        Assert.Contains("active", Tab(window, 1).Classes);
        Assert.True(DrawnPixels(window) > 100);
        Assert.DoesNotContain("Couldn't", window.Find<TextBlock>("ToastText").Text ?? "");

        for (var i = 0; i < 60 && window.OwnedWindows.Count == 0; i++) await Make.Settle(200);
        Assert.Equal("A newer version is out", Assert.Single(window.OwnedWindows).Title);
        await Answer(window, "Later");
        window.Close();
    }

    [AvaloniaFact]
    public async Task TabsSwitchByClickAndKeysKeepTheirZoomAndClose()
    {
        var window = await Make.Window(Make.Picture(), Make.Pdf("one", "two"));
        window.Find<Button>("ZoomInButton").RaiseEvent(Click);
        window.Find<Button>("NextButton").RaiseEvent(Click);
        await Make.Settle();
        var zoom = window.Find<TextBlock>("ZoomText").Text;

        var first = Tab(window, 0).TranslatePoint(new Point(10, 10), window)!.Value;
        window.MouseDown(first, MouseButton.Left);
        window.MouseUp(first, MouseButton.Left);
        await Make.Settle();
        Assert.Equal("/ 1", PageCount(window));
        Assert.Contains("active", Tab(window, 0).Classes);
        Assert.NotEqual(zoom, window.Find<TextBlock>("ZoomText").Text);
        Assert.True(DrawnPixels(window) > 100);

        await Keys(window, PhysicalKey.Tab, RawInputModifiers.Control);
        Assert.Equal("/ 2", PageCount(window));
        // The PDF comes back at its own zoom and place.
        Assert.Equal(zoom, window.Find<TextBlock>("ZoomText").Text);
        Assert.Equal("2", window.Find<TextBox>("PageBox").Text);
        // A fitted tab is fitted when shown: one opened while another was opening has had no fit
        // yet, and this one fits a window that shrank while it was away.
        window.Height = 600;
        await Make.Settle();
        await Keys(window, PhysicalKey.Tab, RawInputModifiers.Control | RawInputModifiers.Shift);
        Assert.Equal("/ 1", PageCount(window));
        var fitted = window.Find<TextBlock>("ZoomText").Text;
        window.Find<Button>("FitPageButton").RaiseEvent(Click);
        Assert.Equal(fitted, window.Find<TextBlock>("ZoomText").Text);

        // A clean tab closes without asking; the neighbour takes over, and the last leaves the empty state.
        Tab(window, 0).GetLogicalDescendants().OfType<Button>().Single().RaiseEvent(Click);
        await Make.Settle();
        Assert.Single(TabNames(window));
        Assert.Equal("/ 2", PageCount(window));
        await Keys(window, PhysicalKey.W, RawInputModifiers.Control);
        Assert.Empty(TabNames(window));
        Assert.False(window.Find<Border>("TabStrip").IsVisible);
        Assert.True(window.Find<Control>("EmptyState").IsVisible);
        window.Close();
    }

    [AvaloniaFact]
    public async Task BrowsesThePicturesOfTheFolderInTheSameTab()
    {
        var folder = Directory.CreateDirectory(Path.Combine(TestApp.Folder, "browse")).FullName;
        foreach (var name in new[] { "a", "b", "c" }) File.Copy(Make.Picture(), Path.Combine(folder, name + ".png"));
        var window = await Make.Window(Path.Combine(folder, "b.png"));
        await Keys(window, PhysicalKey.ArrowRight);
        Assert.Equal(["c.png"], TabNames(window));
        await Keys(window, PhysicalKey.Home);
        Assert.Equal(["a.png"], TabNames(window));
        await Keys(window, PhysicalKey.End);
        Assert.Equal(["c.png"], TabNames(window));
        await Keys(window, PhysicalKey.ArrowLeft);
        Assert.Equal(["b.png"], TabNames(window));
        // The ‹ button on the left of the picture.
        window.Find<Panel>("ViewerHost").Children.OfType<Button>()
            .Single(b => b.HorizontalAlignment == Avalonia.Layout.HorizontalAlignment.Left).RaiseEvent(Click);
        await Make.Settle();
        Assert.Equal(["a.png"], TabNames(window));
        Assert.StartsWith("a.png", window.Title);
        window.Close();
    }

    [AvaloniaFact]
    public async Task ClosingATabOrTheWindowWithEditsAsksFirst()
    {
        var window = await Make.Window(Make.Picture(), Make.Pdf("one"));
        window.Find<Button>("RotateRightButton").RaiseEvent(Click);
        Assert.StartsWith("● ", TabNames(window)[1]);
        var close = Tab(window, 1).GetLogicalDescendants().OfType<Button>().Single();

        close.RaiseEvent(Click);
        await Answer(window, "Cancel");
        Assert.Equal(2, TabNames(window).Length);
        window.Close();
        await Answer(window, "Cancel");
        Assert.True(window.IsVisible);

        close.RaiseEvent(Click);
        await Answer(window, "Don't save");
        Assert.Single(TabNames(window));
        window.Close();
        await Make.Settle();
        Assert.False(window.IsVisible);
    }
}
