/*
 * Runs a scripted screenshot tour of the window and checks the website for a newer version.
 * RunTourAsync fixes the window size, then ImageTourAsync copies one picture three times into a
 * sibling folder and opens the middle copy. It steps next and previous, asserting the file name
 * and tab count, then swaps in markups, crops, and saves a PNG of the window after each step. It
 * finishes by re-rendering the cropped page and checking its pixel size. CheckForUpdatesLaterAsync
 * gates CheckForUpdatesAsync on settings and an interval, and Keys rewrites shortcut text for
 * macOS.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media.Imaging;
using PdfSharp.Pdf;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Collections.Immutable;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using PdfTool.Pdf;
using AvaColor = Avalonia.Media.Colors;
using SKColor = SkiaSharp.SKColor;
using Brush = Avalonia.Media.Brush;
using Color = Avalonia.Media.Color;
using FontFamily = Avalonia.Media.FontFamily;
using ImageFormat = PdfTool.Pdf.ImageFormat;
using Orientation = Avalonia.Layout.Orientation;

namespace PdfTool;

public partial class MainWindow : Window
{
    public async Task RunTourAsync(string folder, string picture)
    {
        Directory.CreateDirectory(folder);
        // Capture sizes its bitmap from ClientSize, so these values set the pixel size of every
        // PNG the tour writes.
        Width = 1440; Height = 900; Position = new Avalonia.PixelPoint(40, 40);
        await Settle(800);
        await ImageTourAsync(folder, picture);
    }

    /// <summary>Waits out the runloop and whatever the last command started, hides the status toast, then
    /// writes the frame to <paramref name="folder"/>/<paramref name="name"/>.png.</summary>
    private async Task Shot(string folder, string name, int settle = 1500)
    {
        await Settle(settle);
        // The toast is hidden so it stays out of the frame, and the short wait that follows gives
        // the window time to redraw before rendering.
        Toast.IsVisible = false;
        await Settle(100);
        Capture(this, Path.Combine(folder, name + ".png"));
    }

    private static Task Settle(int ms) => Task.Delay(ms);

    /// <summary>Renders the window's own surface to a PNG at the display scale.</summary>
    private static void Capture(TopLevel window, string path)
    {
        // The pixel size is the client size times RenderScaling, at 96 DPI times the same scale.
        // For example, a client width of 1440 at scale 2 gives 2880 pixels at 192 DPI.
        var scale = window.RenderScaling;
        using var bitmap = new RenderTargetBitmap(
            new Avalonia.PixelSize((int)(window.ClientSize.Width * scale), (int)(window.ClientSize.Height * scale)),
            new Avalonia.Vector(96 * scale, 96 * scale));
        bitmap.Render(window);
        bitmap.Save(path);
    }

    /// <summary>Replaces the open document's markup and refreshes the view.</summary>
    private void TourMarkups(params Markup[] markups)
    {
        // Clears the selection first, since the markup it may point at is about to be replaced.
        SelectMarkup(null);
        // With no arguments the whole collection is cleared; otherwise only entry 0 is replaced
        // and any other entries are kept.
        _markups = markups.Length == 0
            ? _markups.Clear()
            : _markups.SetItem(0, ImmutableList.CreateRange(markups));
        RefreshMarkups();
        UpdateTitle();
    }

    /// <summary>
    /// Each call takes a fresh id from _nextMarkupId. Color.Parse throws on colour text it can't
    /// read.
    /// </summary>
    private Markup TourMarkup(MarkupKind kind, Avalonia.Point a, Avalonia.Point b, string colour,
        double width = 2, string text = "", double fontSize = 12, Avalonia.Point[]? points = null)
        => new(_nextMarkupId++, kind, a, b, Color.Parse(colour), width, text, fontSize, null, points);

    private async Task ImageTourAsync(string folder, string? picture)
    {
        if (picture == null || !File.Exists(picture))
            throw new FileNotFoundException("The tour needs a picture to mark up", picture);

        // A folder of three pictures, so the tour can step through next/previous the way a user would.
        var doc = Path.Combine(folder, "..", "Site photos");
        // Any earlier run's folder is deleted first, because File.Copy without overwrite throws
        // when the target already exists.
        if (Directory.Exists(doc)) Directory.Delete(doc, true);
        Directory.CreateDirectory(doc);
        foreach (var n in new[] { 1, 2, 3 })
            File.Copy(picture, Path.Combine(doc, $"Plan screenshot {n}.png"));

        // doc is reassigned to the full path of the middle copy, so there is a neighbour on each
        // side to browse to.
        await OpenFileAsync(doc = Path.GetFullPath(Path.Combine(doc, "Plan screenshot 2.png")));
        await Shot(folder, "01-open", 2500);

        await BrowseAsync(+1);
        await Settle(800);
        // Browsing must swap the file inside the one tab rather than open another, so both the
        // name and a tab count of 1 are checked.
        if (Path.GetFileName(_path) != "Plan screenshot 3.png" || _tabs.Count != 1)
            throw new InvalidOperationException($"Next went to {Path.GetFileName(_path)} with {_tabs.Count} tabs");
        await BrowseAsync(-1);
        await Settle(800);
        if (Path.GetFileName(_path) != "Plan screenshot 2.png" || _tabs.Count != 1)
            throw new InvalidOperationException($"Previous went to {Path.GetFileName(_path)} with {_tabs.Count} tabs");

        SetViewing(false);

        var i = _doc.Images[0];
        // Converts the image's pixel size to points at its DPI: 1920 pixels at 144 DPI gives 960
        // points.
        var (w, h) = (i.Width * 72 / i.Dpi, i.Height * 72 / i.Dpi);
        // Fractions run across the image, with fy measured up from the bottom: At(0, 0) is (0, h)
        // and At(1, 1) is (w, 0).
        Avalonia.Point At(double fx, double fy) => new(fx * w, (1 - fy) * h);

        var arrow = TourMarkup(MarkupKind.Arrow, At(0.24, 0.15), At(0.08, 0.075), "#E53935", 3);
        var text = TourMarkup(MarkupKind.Text, At(0.25, 0.125), At(0.25, 0.125), "#E53935",
            width: 0, text: "The file's tab", fontSize: 18);
        var callout = TourMarkup(MarkupKind.Callout, At(0.66, 0.27), At(0.76, 0.12), "#E53935", 2,
            "Bench to be\n900 mm high", fontSize: 16) with { Landing = 30 };
        var box = TourMarkup(MarkupKind.Rectangle, At(0.30, 0.25), At(0.555, 0.53), "#1E63D6", 3)
            with { LineType = LineType.Dashed };

        TourMarkups(arrow, text, callout, box);
        await Shot(folder, "02-markup");

        // A redaction over part of the picture.
        var redact = new Markup(_nextMarkupId++, MarkupKind.Redact, At(0.76, 0.635), At(0.93, 0.68), AvaColor.Black, 0, "Blur", 12);
        TourMarkups(arrow, text, callout, box, redact);
        await Shot(folder, "03-blur");

        var crop = TourMarkup(MarkupKind.Crop, At(0.20, 0.11), At(0.97, 0.96), "#000000", 1);
        // The crop goes through PlaceCrop on page 0, not through TourMarkups.
        PlaceCrop(0, crop);
        await Shot(folder, "04-crop");

        // The image and the crop rectangle are captured before ApplyCropAsync changes the
        // document. Normalize makes the rectangle independent of which corner A and B are.
        var expected = _doc.Images[0];
        var m = new Avalonia.Rect(crop.A, crop.B).Normalize();
        await ApplyCropAsync();
        await Shot(folder, "05-cropped", 2500);

        var sheet = _layout[0];
        var photo = _doc.Images[sheet.Source];
        var source = _doc.Bytes;
        // Rotation is zeroed so the exported width and height line up with the crop without a
        // swap.
        var squared = sheet with { Rotation = 0 };
        // Builds a PDF from the document bytes with just this sheet and no markups, then renders
        // it to PNG for checking.
        var shot = ImageExport.Render(PdfEditor.Build(source, null, [squared], new Dictionary<int, ImmutableList<Markup>>(), SaveScales(_doc), null),
            null, 0, photo, null, [], 0, 1, ImageFormat.Png, 90);
        using var exported = SKBitmap.Decode(shot);
        // Turns the crop's size in points back into pixels at the original DPI: 480 points at 144
        // DPI gives 960 pixels.
        var printed = (w: m.Width * expected.Dpi / 72.0, h: m.Height * expected.Dpi / 72.0);
        // The export must match the cropped image exactly and the crop's expected size to within 2
        // pixels.
        if (exported.Width != photo.Width || exported.Height != photo.Height
            || Math.Abs(exported.Width - printed.w) > 2 || Math.Abs(exported.Height - printed.h) > 2)
            throw new InvalidOperationException(
                $"Cropped export is {exported.Width}×{exported.Height}, expected about {printed.w:0}×{printed.h:0}");
        await File.WriteAllBytesAsync(Path.Combine(folder, "..", "cropped-export.png"), shot);
    }

    /// <summary>A little after launch, checks the website for a newer version, at most once a week and only
    /// when the setting allows it.</summary>
    public async Task CheckForUpdatesLaterAsync()
    {
        await Task.Delay(TimeSpan.FromSeconds(8));
        if (!_settings.CheckForUpdates) return;
        // Skips the check while the last recorded check is younger than UpdateInterval.
        if (_settings.LastUpdateCheck is { } last && DateTime.UtcNow - last < UpdateInterval) return;
        await CheckForUpdatesAsync(manual: false);
    }

    private async Task CheckForUpdatesAsync(bool manual)
    {
        // The flag stops a second check overlapping the first; the finally block resets it on
        // every way out.
        if (_checkingForUpdates) return;
        _checkingForUpdates = true;
        try
        {
            if (manual) ShowToast("Checking for a newer version…", error: false);
            string version, page;
            try
            {
                using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(10) };
                http.DefaultRequestHeaders.UserAgent.ParseAdd($"ImageTool/{Edition.Version}");
                using var doc = JsonDocument.Parse(await http.GetStringAsync(UpdateUrl));
                version = doc.RootElement.GetProperty("version").GetString() ?? "";
                page = doc.RootElement.GetProperty("page").GetString() ?? "";
            }
            catch (Exception ex)
            {
                // An automatic check fails silently, and no time is recorded, so the next launch
                // tries again.
                if (manual) ShowToast("Couldn't reach the website to check for updates: " + ex.Message, error: true);
                return;
            }

            // The time is saved only after a successful fetch, whether or not a newer version
            // turns up.
            _settings.LastUpdateCheck = DateTime.UtcNow;
            _settings.Save();

            // A version that can't be parsed is treated as up to date.
            if (!Version.TryParse(version, out var latest) || latest <= Edition.Version)
            {
                if (manual) ShowToast($"Image Tool {Edition.Version} is the latest version", error: false);
                return;
            }
            if (await Dialogs.ChooseAsync(this, "A newer version is out",
                    $"Image Tool {latest} is on the website (you have {Edition.Version}). Download it now? Installing it keeps your settings.",
                    "Later", "Download") != "Download")
                return;

            // The page from the response is used only if it is an absolute https address;
            // otherwise the built-in page is opened.
            if (!Uri.TryCreate(page, UriKind.Absolute, out var uri) || uri.Scheme != "https")
                uri = new Uri("https://downloads.example/image-tool");
            try
            {
                // UseShellExecute hands the address to the operating system, which opens it in the
                // default browser.
                Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
                ShowToast("Opening the Image Tool page in your browser", error: false);
            }
            catch (Exception ex) { ShowToast("Couldn't open " + uri.AbsoluteUri + ": " + ex.Message, error: true); }
        }
        finally { _checkingForUpdates = false; }
    }

    /// <summary>The platform's own name for a shortcut written with real modifier names ("Ctrl+Shift+S"):
    /// on macOS it's ⇧⌘S; elsewhere the text is left as it is.</summary>
    private static string Keys(string shortcut)
    {
        if (!OperatingSystem.IsMacOS()) return shortcut;
        // For example, "Ctrl+Shift+S" splits into Ctrl, Shift and S and becomes "⇧⌘S". "Ctrl++"
        // splits into just Ctrl, gets "+" added back, and becomes "⌘+".
        var parts = shortcut.Split('+', StringSplitOptions.RemoveEmptyEntries).ToList();
        if (shortcut.EndsWith("++")) parts.Add("+");        // a shortcut ending in "++" uses the plus key itself
        var modifiers = "";
        // Modifiers always come out in the order Shift, Alt, Ctrl whatever the input order, and
        // Remove drops only the first match.
        if (parts.Remove("Shift")) modifiers += "⇧";
        if (parts.Remove("Alt")) modifiers += "⌥";
        if (parts.Remove("Ctrl")) modifiers += "⌘";
        return modifiers + string.Join("", parts);
    }
}
