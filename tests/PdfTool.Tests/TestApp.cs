using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using System.Reflection;
using Avalonia.Controls.Platform;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using BitMiracle.LibTiff.Classic;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using SkiaSharp;

[assembly: AvaloniaTestApplication(typeof(PdfTool.Tests.TestApp))]
// One window at a time: the tests share the UI thread and the settings file.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PdfTool.Tests;

/// <summary>The program's own App on Avalonia's headless platform, drawing with Skia, with its
/// settings in a throwaway file.</summary>
public static class TestApp
{
    public static readonly string Folder = Directory.CreateTempSubdirectory("pdftool-tests-").FullName;
    public static readonly int UpdatePort = 20000 + Environment.ProcessId % 20000;
    public static string Opened => Path.Combine(Folder, "opened");
    public static string Browsed => Path.Combine(Folder, "browsed.txt");

    public static AppBuilder BuildAvaloniaApp()
    {
        PdfSharp.Fonts.GlobalFontSettings.FontResolver ??= new TestFonts();
        // The settings file is named without a folder, as a user may name it: it goes in the working folder.
        Environment.CurrentDirectory = Folder;
        Environment.SetEnvironmentVariable("PDFTOOL_SETTINGS", "settings.json");
        // The stand-ins for the host programs (open, xdg-open) come first on PATH, as in the README's start.
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        Environment.SetEnvironmentVariable("PATH", Path.Combine(root, "stubs", "bin") + ":" + Environment.GetEnvironmentVariable("PATH"));
        Environment.SetEnvironmentVariable("PDFTOOL_OPENED", Path.Combine(Folder, "opened"));
        Environment.SetEnvironmentVariable("PDFTOOL_BROWSED", Path.Combine(Folder, "browsed.txt"));
        Environment.SetEnvironmentVariable("PDFTOOL_UPDATE_URL", $"http://127.0.0.1:{UpdatePort}/latest");
        return AppBuilder.Configure<App>()
            .UseSkia()
            .UseHeadless(new AvaloniaHeadlessPlatformOptions { UseHeadlessDrawing = false })
            .WithInterFont();
    }
}

/// <summary>PDFsharp has no fonts of its own off Windows: every face is the program's Liberation Sans.</summary>
sealed class TestFonts : PdfSharp.Fonts.IFontResolver
{
    public PdfSharp.Fonts.FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new("Sans");
    public byte[] GetFont(string faceName) => PdfTool.Pdf.MarkupFonts.Read("LiberationSans-Regular.ttf");
}

/// <summary>Test inputs the tests make themselves, and ways to drive the real window.</summary>
public static class Make
{
    static int _count;

    public static string NewPath(string extension) =>
        Path.Combine(TestApp.Folder, $"file{Interlocked.Increment(ref _count)}{extension}");

    /// <summary>A PDF with the given text on each page, a line under it, and real text to find.</summary>
    public static string Pdf(params string[] pages)
    {
        var path = NewPath(".pdf");
        using var doc = new PdfDocument();
        var font = new XFont("Arial", 20);
        foreach (var text in pages)
        {
            var page = doc.AddPage();
            using var g = XGraphics.FromPdfPage(page);
            g.DrawString(text, font, XBrushes.Black, new XPoint(72, 100));
            g.DrawLine(XPens.Black, 72, 200, 400, 200);
        }
        doc.Save(path);
        return path;
    }

    /// <summary>A picture of the given size and format, a colour gradient so pixels differ.</summary>
    public static string Picture(int width = 300, int height = 200, string extension = ".png")
    {
        var path = NewPath(extension);
        using var bitmap = new SKBitmap(width, height);
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            bitmap.SetPixel(x, y, new SKColor((byte)(x * 255 / width), (byte)(y * 255 / height), 128));
        var format = extension switch { ".jpg" => SKEncodedImageFormat.Jpeg, ".webp" => SKEncodedImageFormat.Webp, _ => SKEncodedImageFormat.Png };
        using var data = bitmap.Encode(format, 90);
        File.WriteAllBytes(path, data.ToArray());
        return path;
    }

    /// <summary>A TIFF of the given number of pages, written with LibTiff.</summary>
    public static string Tiff(int pages)
    {
        var path = NewPath(".tif");
        using var tif = BitMiracle.LibTiff.Classic.Tiff.Open(path, "w");
        for (var p = 0; p < pages; p++)
        {
            tif.SetField(TiffTag.IMAGEWIDTH, 40); tif.SetField(TiffTag.IMAGELENGTH, 30);
            tif.SetField(TiffTag.SAMPLESPERPIXEL, 3); tif.SetField(TiffTag.BITSPERSAMPLE, 8);
            tif.SetField(TiffTag.PHOTOMETRIC, Photometric.RGB); tif.SetField(TiffTag.PLANARCONFIG, PlanarConfig.CONTIG);
            for (var y = 0; y < 30; y++) tif.WriteScanline(Enumerable.Repeat((byte)(y * 8), 120).ToArray(), y);
            tif.WriteDirectory();
        }
        return path;
    }

    /// <summary>A HEIC picture, made by Debian's heif-enc from a PNG.</summary>
    public static string Heic()
    {
        var path = NewPath(".heic");
        System.Diagnostics.Process.Start("heif-enc", ["-o", path, Picture(64, 48)])!.WaitForExit();
        return path;
    }

    /// <summary>The real main window, shown, with the given files opened through OpenFileAsync.</summary>
    public static async Task<MainWindow> Window(params string[] files)
    {
        var window = new MainWindow { Width = 1200, Height = 800 };
        window.Show();
        foreach (var file in files) await window.OpenFileAsync(file);
        await Settle();
        return window;
    }

    /// <summary>Lets posted work and background renders finish.</summary>
    public static async Task Settle(int ms = 200)
    {
        for (var i = 0; i < ms / 20; i++)
        {
            Dispatcher.UIThread.RunJobs();
            await Task.Delay(20);
        }
        Dispatcher.UIThread.RunJobs();
    }

    public static T Find<T>(this Window window, string name) where T : Control =>
        window.FindControl<T>(name) ?? throw new InvalidOperationException($"No control named {name}");

    public static void Press(this Control control) =>
        control.RaiseEvent(new RoutedEventArgs(control is MenuItem ? MenuItem.ClickEvent : Button.ClickEvent));

    /// <summary>Clicks the button of the newest dialog the window has open that reads <paramref name="text"/>.</summary>
    public static async Task Answer(this Window owner, string text)
    {
        await Settle();
        var dialog = owner.OwnedWindows.Last();
        dialog.GetVisualDescendants().OfType<Button>().First(b => b.Content as string == text).Press();
        await Settle();
    }

    /// <summary>The update check's stand-in, stubs/update-server.py, answering with the given version
    /// on TestApp.UpdatePort until disposed.</summary>
    public static IDisposable UpdateServer(string version)
    {
        var root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs"))) root = Path.GetDirectoryName(root)!;
        var server = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("python3",
            [Path.Combine(root, "stubs", "update-server.py"), version, TestApp.UpdatePort.ToString()])
            { RedirectStandardOutput = true })!;
        server.StandardOutput.ReadLine();
        return new Stopper(server);
    }

    sealed class Stopper(System.Diagnostics.Process server) : IDisposable
    {
        public void Dispose() { server.Kill(); server.WaitForExit(); server.Dispose(); }
    }

    /// <summary>Right-clicks at <paramref name="p"/> and presses the menu item that opens.</summary>
    public static async Task RightClick(this Window w, Point p, string header)
    {
        var items = new List<MenuItem>();
        using (Control.LoadedEvent.AddClassHandler<MenuItem>((m, _) => items.Add(m)))
        {
            w.MouseDown(p, Avalonia.Input.MouseButton.Right);
            w.MouseUp(p, Avalonia.Input.MouseButton.Right);
            await Settle();
        }
        var item = items.Last(i => i.Header as string == header);
        item.Press();
        (item.Parent as ContextMenu)?.Close();
        await Settle();
    }

    /// <summary>Picks a mode in the ⋯ menu's "Compress on save" (the tests share one settings file).</summary>
    public static async Task CompressOnSave(this Window window, string mode) => (await window.Find<Button>("SettingsButton").OpenMenu())
        .First(i => i.Header as string == "Compress on save").Items.OfType<MenuItem>().First(i => i.Header as string == mode).Press();

    /// <summary>Opens a button's menu flyout and returns its items, built as the user would see them.</summary>
    public static async Task<List<MenuItem>> OpenMenu(this Button button)
    {
        var menu = (MenuFlyout)button.Flyout!;
        menu.ShowAt(button);
        await Settle(100);
        var items = menu.Items.OfType<MenuItem>().ToList();
        menu.Hide();
        return items;
    }
}

/// <summary>The headless platform has no file pickers: this stands in for the system's, handing
/// each picker the next answer queued (a path, several joined by '|' to open; null is Cancel). It is
/// registered the way Avalonia lets an app replace its storage provider, and built as a proxy
/// because Avalonia 12 lets no app class implement IStorageProvider.</summary>
public class Picker : DispatchProxy, IStorageProviderFactory
{
    static readonly Queue<string?> Answers = new();
    /// <summary>Sets the answers; call it before the window's first picker. Each test has its own
    /// locator, whose registering side is public at run time, not in the reference assembly.</summary>
    public static void Queue(params string?[] answers)
    {
        var locator = typeof(AvaloniaLocator).GetProperty("CurrentMutable")!.GetValue(null)!;
        locator.GetType().GetMethod("BindToSelf")!.MakeGenericMethod(typeof(IStorageProviderFactory)).Invoke(locator, [new Picker()]);
        Answers.Clear();
        foreach (var answer in answers) Answers.Enqueue(answer);
    }

    public IStorageProvider CreateProvider(TopLevel topLevel) => Create<IStorageProvider, Picker>();

    static IStorageFile File(string path) => (IStorageFile)Activator.CreateInstance(typeof(IStorageFile).Assembly
        .GetType("Avalonia.Platform.Storage.FileIO.BclStorageFile")!, new FileInfo(path))!;

    protected override object? Invoke(MethodInfo? method, object?[]? args) => method!.Name switch
    {
        "get_CanOpen" or "get_CanSave" => true,
        "SaveFilePickerAsync" => Task.FromResult(Answers.Dequeue() is { } path ? File(path) : null),
        "OpenFilePickerAsync" => Task.FromResult<IReadOnlyList<IStorageFile>>(
            Answers.Dequeue() is { } paths ? paths.Split('|').Select(File).ToList() : []),
        "TryGetFolderFromPathAsync" => Task.FromResult<IStorageFolder?>(null),
        "TryGetFileFromPathAsync" => Task.FromResult<IStorageFile?>(File(((Uri)args![0]!).LocalPath)),
        _ => throw new NotSupportedException(method.Name),
    };
}
