using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using PdfTool.Controls;
using PdfTool.Pdf;
using SkiaSharp;

namespace PdfTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// Patterns follow the import extension list, each prefixed with a star, so the picker and the
    /// importer accept the same files.
    /// </summary>
    static readonly Avalonia.Platform.Storage.FilePickerFileType ImagesFileType = new("Images")
    {
        Patterns = PdfTool.Pdf.ImageImport.Extensions.Select(e => "*" + e).ToList(),
        AppleUniformTypeIdentifiers = ["public.image"],
        MimeTypes = ["image/*"],
    };

    /// <summary>
    /// Ends at MaxZoom, so stepping in past 12 lands on the cap itself; the steps stay ascending so
    /// stepping can walk the array in order.
    /// </summary>
    static double[] ZoomSteps = [0.1, 0.25, 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 3, 4, 6, 8, 12, MaxZoom];
    static readonly FilePickerFileType PdfFileType = new("PDF documents")
    {
        Patterns = ["*.pdf"],
        AppleUniformTypeIdentifiers = ["com.adobe.pdf"],
        MimeTypes = ["application/pdf"]
    };
    /// <summary>
    /// Shared empty list, so callers with no document get pages without allocating a new list each
    /// time.
    /// </summary>
    static readonly List<PageEntry> NoPages = [];

    static readonly string[] Palette =
    [
        "#E53935", "#F08C00", "#F2C200", "#2E9E44",
        "#00897B", "#1E63D6", "#0D2C6B", "#8E24AA",
        "#D81B60", "#795548", "#757575", "#000000",
    ];
    static readonly double[] LineWeights = [0.5, 1.0, 2.0, 3.0, 5.0];
    static readonly double[] TextSizes = [6.0, 7, 8, 9, 10, 11, 12, 14, 16, 18, 20, 24, 28, 32, 36, 48, 60, 72];
    static readonly FilePickerFileType ImageFileType = new("Images")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg"],
        AppleUniformTypeIdentifiers = ["public.png", "public.jpeg"],
        MimeTypes = ["image/png", "image/jpeg"]
    };
    // What we show in the picker. Groups, not individual kinds: people think in
    // "all the comments", not "just the sticky notes".

    static (MarkupGroup Group, string Label)[] MarkupGroups =
    [
        (MarkupGroup.All, "All types"),
        (MarkupGroup.Comments, "Text and comments"),
        (MarkupGroup.Measurements, "Measurements"),
        (MarkupGroup.Counts, "Counts"),
        (MarkupGroup.Shapes, "Lines and shapes"),
        (MarkupGroup.StampsAndLinks, "Stamps and links"),
        (MarkupGroup.Fields, "Form fields"),
        (MarkupGroup.Redactions, "Redactions"),
    ];
    // Null means any status, and that "no status" is itself a filter option.
    static (MarkupStatus?, string)[] StatusFilters =
    [
        (null, "Any status"),
        (MarkupStatus.Open, "Open"), (MarkupStatus.Done, "Done"),
        (MarkupStatus.Rejected, "Rejected"), (MarkupStatus.None, "No status"),
    ];
    // Review colours: distinct enough to tell apart at a glance, and they print
    // the same as they look.
    static readonly Dictionary<MarkupStatus, string> StatusColours = new()
    {
        [MarkupStatus.Open] = "#F08C00",
        [MarkupStatus.Done] = "#2E9E44",
        [MarkupStatus.Rejected] = "#757575",
    };

    static readonly FilePickerFileType StampFileType = new("Images and PDFs")
    {
        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.pdf"],
        AppleUniformTypeIdentifiers = ["public.png", "public.jpeg", "com.adobe.pdf"],
        MimeTypes = ["image/png", "image/jpeg", "application/pdf"],
    };
    /// <summary>
    /// Scale ratios offered as presets, each read as 1 to the value.
    /// </summary>
    static readonly int[] PresetRatios = [1, 2, 5, 10, 20, 25, 50, 100, 200, 250, 500, 1000, 2000];
    static readonly TimeSpan UpdateInterval = TimeSpan.FromDays(7);

    void FirstShown()
    {
        // Re-fit once the real viewport width is known: the initial fit ran before
        // layout and underestimated the page width with the sidebar own. Only
        // when the user had a fit active: if they had dragged to a manual zoom
        // before the PDF finished rendering, resizing must not yank it back.
        if (_fit != FitMode.None) ApplyFit();
        // Show the pinned page if there is one, otherwise the current page.
        GoToPage(_pinnedPage ?? _currentPage);
        // The mouse wheel needs keyboard focus to scroll with no button held.
        Scroller.Focus();
    }

    /// <summary>
    /// Counts every node at every depth: a parent with two children counts 3. An empty list counts
    /// 0, which also ends the recursion.
    /// </summary>
    internal static int CountBookmarks(IReadOnlyList<PdfBookmark> list) =>
        list.Sum(b => 1 + CountBookmarks(b.Children));

    internal static MenuItem Item(string header, Action action, bool? isChecked = null)
    {
        var item = new MenuItem { Header = header };
        // A flag makes the item a radio choice; with no flag it stays a plain command with no
        // check state.
        if (isChecked is { } flag) { item.ToggleType = MenuItemToggleType.Radio; item.IsChecked = flag; }
        item.Click += (_, _) => action();
        return item;
    }

    // Keeps the candidate when it lies within the radius of the point and scores
    // better than the best so far; the score is the distance weighted by the kind.
    static void Offer((Point, SnapKind) candidate, Point p, double radius, ref (Point, SnapKind)? best, ref double bestScore)
    {
        // Distance decides whether the candidate is in reach at all; the weighted score only ranks
        // candidates already in reach, so a heavily weighted kind can still win if it lies within
        // the radius.
        double distance = Measurement.Length(p, candidate.Item1);
        double score = distance * SnapIndex.Weight(candidate.Item2);
        // Strict less-than keeps the first candidate offered on a tie, so the order candidates are
        // offered in breaks ties.
        if (distance <= radius && score < bestScore) { bestScore = score; best = candidate; }
    }

    /// <summary>
    /// Scales normalised coordinates by the page size: (0.5, 0.25) on a 800 by 600 page gives (400,
    /// 150).
    /// </summary>
    static Point ToScreen(double x, double y, double w, double h)
        => new(x * w, y * h);
}
