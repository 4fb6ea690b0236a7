// All dialogs are built in code, so the project needs no .axaml for them.

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Styling;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using VAlign = Avalonia.Layout.VerticalAlignment;
using HAlign = Avalonia.Layout.HorizontalAlignment;

namespace PdfTool;

/// <summary>
/// Builds the app's modal prompts in code and turns what the user picks into typed results, or null
/// when cancelled. Each Ask and Choose method creates its controls, hands them to Build, adds
/// buttons with AddButton, and awaits Show, which opens the window modally over the owner. Buttons
/// close the window with a string: null means cancel, and any other string means go ahead or names
/// the chosen action. Many dialogs share one local Validate between live checks, which enable OK
/// and show a red problem line, and the final read after the window closes. That final read
/// rebuilds the return value from the controls' last state.
/// </summary>
internal static class Dialogs
{
    /// <summary>
    /// Save Picture: keep it, or carry it into another file. Where it goes and its
    /// name were chosen on the toolbar; this dialog only decides the kind of file,
    /// and can resize and recompress on the way out.
    /// </summary>
    public static async Task<ImageSaveChoice?> AskImageSaveAsync(
        Window owner, Pdf.ImageInfo info, Pdf.ImageFormat start, int quality)
    {
        // `desc` is the PNG choice. It is also the fallback: the format read back after closing is
        // PNG whenever neither JPEG nor WebP is checked, and that includes the PDF case. When no
        // start format matches any of the three, no radio starts checked.
        var desc = new RadioButton
        { Content = "PNG: exact, keeps transparency (screenshots, drawings)", GroupName = "format",
          IsChecked = start == Pdf.ImageFormat.Png };
        var jpeg = new RadioButton { Content = "JPEG: smaller, for photos", GroupName = "format",
                                     IsChecked = start == Pdf.ImageFormat.Jpeg };
        var webp = new RadioButton { Content = "WebP: smaller still, for the web", GroupName = "format",
                                     IsChecked = start == Pdf.ImageFormat.Webp };
        // The PDF radio never starts checked. Its state travels separately as the first field of
        // ImageSaveChoice, alongside whatever picture format is read back.
        var pdf = new RadioButton { Content = "PDF: markups stay editable (reopen it in Image Tool)", GroupName = "format" };

        var sizes = new ComboBox { HorizontalAlignment = HorizontalAlignment.Left, MinWidth = 260 };
        // Each entry's index in `scales` matches its item in the size list, so the chosen scale is
        // read back by SelectedIndex. For example, a 2000 × 1500 picture lists "50%  (1000 × 750
        // px)" third, which maps back to 0.5.
        double[] scales = [1.0, 0.75, 0.5, 0.25];
        foreach (double scale in scales)
            sizes.Items.Add($"{scale * 100:0}%  ({Math.Round(info.Width * scale):0} × {Math.Round(info.Height * scale):0} px)");
        sizes.SelectedIndex = 0;

        var qualityLabel = new TextBlock { VerticalAlignment = VAlign.Center, Width = 40 };
        // The slider snaps to steps of 5 between 50 and 100. A starting quality outside that range
        // is kept in the slider's range by the control, so the quality returned is always one of
        // those steps.
        var qualitySlider = new Slider { Minimum = 50, Maximum = 100, Value = quality, Width = 200,
                                         TickFrequency = 5, IsSnapToTickEnabled = true };
        var qualityRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 10,
            Children = { new TextBlock { Text = "Quality", VerticalAlignment = VAlign.Center }, qualitySlider, qualityLabel }
        };

        var note = new TextBlock
        {
            FontSize = 12, Opacity = 0.75, TextWrapping = TextWrapping.Wrap,
            Text = "Markups, the crop frame and redactions are burnt into the picture. " +
                   "The original file is kept unless you choose its name."
        };

        // A single refresh handles every change. It rewrites the quality number, shows the quality
        // row only for JPEG or WebP, disables the size list for PDF, and swaps the note between
        // the burnt-in wording and the editable-PDF wording.
        void RefreshVisibility()
        {
            qualityLabel.Text = $"{qualitySlider.Value:0}";
            bool asPdf = pdf.IsChecked == true;
            qualityRow.IsVisible = (jpeg.IsChecked == true || webp.IsChecked == true);
            sizes.IsEnabled = !asPdf;
            note.Text = asPdf
                ? "A PDF keeps the picture and every markup separate, so you can open it in Image Tool " +
                  "and carry on. Redactions are applied."
                : "Markups, the crop frame and redactions are burnt into the picture. " +
                  "The original file is kept unless you choose its name.";
        }
        // Every radio in the group triggers a refresh. The unchecked radio and the newly checked
        // one each raise the event, which is harmless because the refresh only reads state.
        foreach (var r in new[] { desc, jpeg, webp, pdf }) r.IsCheckedChanged += (_, _) => RefreshVisibility();
        // PropertyChanged fires for every slider property, so the handler filters to Value before
        // refreshing the label.
        qualitySlider.PropertyChanged += (_, e) => { if (e.Property == RangeBase.ValueProperty) RefreshVisibility(); };
        // The first refresh sets the controls to match the starting format before the window is
        // shown.
        RefreshVisibility();

        var body = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                desc, jpeg, webp, pdf,
                new TextBlock { Text = "Size", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 8, 0, 0) },
                sizes, qualityRow, note
            }
        };

        // The message line reports the source picture's format and pixel size. The sizes in the
        // list are derived from the same width and height.
        var dialog = Build("Save picture", $"{info.Format}, {info.Width} × {info.Height} px. Save it as:", body, out var buttons);
        dialog.Width = 460;
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, "Save…", isDefault: true);
        cancel.Click += (_, _) => dialog.Close(null);
        ok.Click += (_, _) => dialog.Close("ok");

        // A null result means Cancel or Escape. Only after "ok" are the controls read.
        if (await Show(dialog, owner) == null) return null;
        var chosen = jpeg.IsChecked == true ? Pdf.ImageFormat.Jpeg : webp.IsChecked == true ? Pdf.ImageFormat.Webp : Pdf.ImageFormat.Png;
        // Math.Max guards against an unselected size list, where SelectedIndex is -1, by falling
        // back to 100%.
        return new ImageSaveChoice(pdf.IsChecked == true, chosen, scales[Math.Max(0, sizes.SelectedIndex)], (int)qualitySlider.Value);
    }

    public static Task<string?> AskPasswordAsync(Window owner, string fileName, bool retry)
    {
        var box = new TextBox { PasswordChar = '•', PlaceholderText = "Password" };
        // The `retry` flag only changes the wording, so the caller can re-ask after a wrong
        // password with the same dialog.
        var message = retry
            ? "That password didn't work. Try again for " + fileName + "."
            : fileName + " is password protected.";
        var dialog = Build("Password required", message, box, out var buttons);
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        // Open returns the typed text, or "" when empty. An empty password therefore comes back as
        // a non-null answer, distinct from the null that Cancel returns.
        AddButton(buttons, "Open", isDefault: true).Click += (_, _) => dialog.Close(box.Text ?? "");
        cancel.Click += (_, _) => dialog.Close((string?)null);
        // The focus is set when the window opens, so the user can type straight away.
        dialog.Opened += (_, _) => box.Focus(NavigationMethod.Tab);
        return Show(dialog, owner);
    }

    /// <summary>Ask a question with explicit choices, e.g. "Skip this page" / "Try again".</summary>
    public static Task<string?> ChooseAsync(Window owner, string title, string message, params string[] choices)
    {
        // Passing null as the body gives a message-only dialog with just the button row.
        var dialog = Build(title, message, null, out var buttons);
        for (int i = 0; i < choices.Length; i++)
        {
            var choice = choices[i];
            // The last choice becomes the Enter button. A choice spelt exactly "Cancel" also
            // answers Escape and returns null rather than its own text, so callers test for null,
            // not for "Cancel".
            AddButton(buttons, choice, isDefault: i == choices.Length - 1, isCancel: choice == "Cancel")
                .Click += (_, _) => dialog.Close(choice == "Cancel" ? null : choice);
        }
        return Show(dialog, owner);
    }

    public static async Task<(string? Choice, bool Checked)> ChooseWithCheckAsync(
        Window owner, string title, string message, string checkText, params string[] choices)
    {
        // This checkbox is typically something like a "don't ask again" option. Its state is
        // returned even when the dialog is cancelled.
        var check = new CheckBox { Content = checkText, FontSize = 13 };
        var dialog = Build(title, message, check, out var buttons);
        for (int i = 0; i < choices.Length; i++)
        {
            var choice = choices[i];
            AddButton(buttons, choice, isDefault: i == choices.Length - 1, isCancel: choice == "Cancel")
                .Click += (_, _) => dialog.Close(choice == "Cancel" ? null : choice);
        }
        var result = await Show(dialog, owner);
        // The checkbox state is read after closing and paired with the choice, which is null for
        // Cancel.
        return (result, check.IsChecked == true);
    }

    /// <summary>
    /// Asks what real-world length a calibration line is, in millimetres, and
    /// whether to spread that scale to the other pages of the same size.
    /// </summary>
    public static async Task<(double Millimetres, bool AllPages)?> AskLengthAsync(
        Window owner, int samePages)
    {
        var number = new TextBox { PlaceholderText = "e.g. 5400", Width = 180 };
        // Index 0 is millimetres and index 1 is metres. The conversion after closing relies on
        // this order.
        var unit = new ComboBox { ItemsSource = new[] { "mm", "m" }, SelectedIndex = 0, Width = 80 };
        // The option is hidden when no other page shares the size. Left unchecked, it then returns
        // false for AllPages.
        var all = new CheckBox { Content = $"Apply to all {samePages} pages of this size", IsVisible = samePages > 1 };
        var body = new StackPanel
        {
            Spacing = 10,
            Children = { new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { number, unit } }, all }
        };

        var dialog = Build("Calibrate scale", "How long is the line you drew, in real life?", body, out var buttons);
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, "Set scale", isDefault: true);
        // OK starts disabled. Only a positive parsed number enables it, so an empty box cannot set
        // a scale.
        ok.IsEnabled = false;

        // The parse returns 0 for anything unreadable, so zero doubles as "no valid number".
        // NumberStyles.Float allows no thousands separators. In a culture with a decimal comma,
        // "5.4" therefore fails the local parse and is then read invariantly as 5.4.
        double Value()
        {
            // Try the local number format first, then the invariant one.
            if (!double.TryParse(number.Text, NumberStyles.Float, CultureInfo.CurrentCulture, out var v)
                && !double.TryParse(number.Text, NumberStyles.Float, CultureInfo.InvariantCulture, out v))
                return 0;
            return v;
        }
        // Validity depends only on the number, so changing the unit doesn't need to re-check it.
        number.TextChanged += (_, _) => ok.IsEnabled = Value() > 0;
        cancel.Click += (_, _) => dialog.Close(null);
        ok.Click += (_, _) => dialog.Close("ok");
        dialog.Opened += (_, _) => number.Focus(NavigationMethod.Tab);

        if (await Show(dialog, owner) == null) return null;
        // The result is in millimetres: metres are multiplied by 1000. For example, "5.4" with "m"
        // gives 5400, and "5400" with "mm" gives 5400.
        double decimetres = Value() * (unit.SelectedIndex == 1 ? 1000 : 1);
        return (decimetres, all.IsChecked == true);
    }

    /// <summary>Asks which pages to bring across and where to put them.</summary>
    public static async Task<(List<int> Pages, int At)?> AskInsertAsync(
        Window owner, string fileName, int filePages, int docPages, int currentIndex, bool before)
    {
        // "All" starts checked. For a one-page file the range row is hidden, so this is the only
        // choice offered.
        var all = new RadioButton
        { Content = filePages == 1 ? "The page" : $"All {filePages} pages", IsChecked = true, GroupName = "which" };
        var some = new RadioButton { Content = "Pages:", GroupName = "which", VerticalAlignment = VAlign.Center };
        var range = new TextBox { PlaceholderText = "e.g. 1-3, 5, 8-", Width = 200 };
        var whichRow = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children = { some, range }
        };
        whichRow.IsVisible = filePages > 1;

        var where = new ComboBox { ItemsSource = new[] { "Before", "After" }, SelectedIndex = before ? 0 : 1, Width = 100 };
        // The anchor page box shows the current page in 1-based form. The zero-based currentIndex
        // 4 appears as "5".
        var page = new TextBox { Text = (currentIndex + 1).ToString(CultureInfo.CurrentCulture), Width = 64 };
        var anchor = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 8,
            Children =
            {
                where,
                new TextBlock { Text = "page", VerticalAlignment = VAlign.Center },
                page,
                new TextBlock { Text = $"of {docPages}", VerticalAlignment = VAlign.Center, Opacity = 0.7 }
            }
        };

        var problem = new TextBlock { Foreground = (IBrush)Avalonia.Media.Brushes.IndianRed, IsVisible = false, TextWrapping = TextWrapping.Wrap };
        var body = new StackPanel
        {
            Spacing = 10,
            Children = { all, whichRow, new TextBlock { Text = "Put them", Margin = new Thickness(0, 6, 0, 0) }, anchor, problem }
        };

        var dialog = Build("Insert pages", $"Insert pages from {fileName} ({filePages} page{(filePages == 1 ? "" : "s")}).", body, out var buttons);
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, "Insert", isDefault: true);

        // The red text is held back while "Pages:" is chosen with an empty range, so a fresh
        // dialog doesn't open with an error. OK still follows the real validity.
        void Revalidate()
        {
            string? error = Validate().Error;
            problem.Text = error;
            problem.IsVisible = error != null && (all.IsChecked == true || (range.Text ?? "").Length > 0);
            ok.IsEnabled = error == null;
        }
        // Typing a range selects the "Pages:" radio automatically. That switch unchecks "All" and
        // also triggers a revalidation through the handler on `all`.
        range.TextChanged += (_, _) => { if ((range.Text ?? "").Length > 0) some.IsChecked = true; Revalidate(); };
        page.TextChanged += (_, _) => Revalidate();
        where.SelectionChanged += (_, _) => Revalidate();
        all.IsCheckedChanged += (_, _) => Revalidate();
        Revalidate();
        cancel.Click += (_, _) => dialog.Close(null);
        ok.Click += (_, _) => dialog.Close("ok");
        // Focus goes to the Insert button, so Enter accepts the defaults of all pages next to the
        // current page.
        dialog.Opened += (_, _) => ok.Focus();

        if (await Show(dialog, owner) == null) return null;
        // The same Validate runs again on the final control state. A null page list still returns
        // null, even though OK was enabled.
        var result = Validate();
        return result.Pages is null ? null : ((List<int> P, int At)?)(result.Pages, result.At);

        (List<int>? Pages, int At, string? Error) Validate()
        {
            // "All" yields zero-based indexes 0 to filePages-1. Otherwise the typed text goes to
            // PageRanges.Parse with the file's page count as its limit, and a null or empty result
            // counts as invalid.
            var pages = all.IsChecked == true
                ? Enumerable.Range(0, filePages).ToList()
                : PageRanges.Parse(range.Text, filePages);
            if (pages is null || pages.Count == 0)
                return (null, 0, $"Type pages between 1 and {filePages}, like 1-3, 5.");
            // The anchor page must be a whole number between 1 and docPages, parsed in the user's
            // culture.
            if (!int.TryParse(page.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int p) || p < 1 || p > docPages)
                return (null, 0, $"Choose a page between 1 and {docPages}.");
            // At is a zero-based insertion position in the document. Before page p gives p-1 and
            // after page p gives p. In a 10-page document, "After page 10" gives 10, the end, and
            // "Before page 1" gives 0.
            return (pages, where.SelectedIndex == 0 ? p - 1 : p, null);
        }
    }

    /// <summary>
    /// Asks what a link does and what its target is. Called both when making a link
    /// from a dragged rectangle and when editing one already there.
    /// </summary>
    public static async Task<(int? Page, string? Url, bool Visible)?> AskLinkAsync(
        Window owner, int docPages, int? page, string? url, bool visible)
    {
        // An existing mailto: target opens on the Email option. Any other non-null URL opens on
        // Web address, and a null URL opens on Page.
        bool isEmail = url?.StartsWith("mailto:", StringComparison.OrdinalIgnoreCase) == true;

        var toPage = new RadioButton
        { Content = "Page", GroupName = "target", IsChecked = url == null, VerticalAlignment = VAlign.Center };
        // Without a given page, the box starts at 1.
        var pageBox = new TextBox { Text = (page ?? 1).ToString(CultureInfo.CurrentCulture), Width = 64 };
        var toWeb = new RadioButton
        { Content = "Web address", GroupName = "target", IsChecked = url != null && !isEmail,
          VerticalAlignment = VAlign.Center, MinWidth = 120 };
        var webBox = new TextBox
        { Text = isEmail ? "" : url ?? "", PlaceholderText = "e.g. yoursite.example/book", Width = 240 };
        var toEmail = new RadioButton
        { Content = "Email", GroupName = "target", IsChecked = isEmail, VerticalAlignment = VAlign.Center, MinWidth = 120 };
        var emailBox = new TextBox
        { Text = isEmail ? url!["mailto:".Length..] : "", PlaceholderText = "e.g. hello@yoursite.example", Width = 240 };
        var show = new CheckBox
        { Content = "Show a box around it in the PDF (otherwise invisible)", IsChecked = visible };

        var problem = new TextBlock { Foreground = (IBrush)Avalonia.Media.Brushes.IndianRed, IsVisible = false, TextWrapping = TextWrapping.Wrap };

        var pageRow = Row(toPage, pageBox, new TextBlock { Text = $"of {docPages}", VerticalAlignment = VAlign.Center, Opacity = 0.7 });
        toPage.MinWidth = 120;
        var body = new StackPanel
        {
            Spacing = 10,
            Children = { pageRow, Row(toWeb, webBox), Row(toEmail, emailBox), show, problem }
        };

        // The title is "New link" only when neither a page nor a URL was passed in.
        var dialog = Build(url == null && page == null ? "New link" : "Link",
                           "When someone clicks this link, go to:", body, out var buttons);
        dialog.Width = 460;
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, "Save link", isDefault: true);

        (int? Page, string? Url, string? Error) Validate()
        {
            // Only the target kind that is checked is validated and returned. Text left in the
            // other boxes is ignored.
            if (toPage.IsChecked == true)
                return int.TryParse(pageBox.Text, NumberStyles.Integer, CultureInfo.CurrentCulture, out int p)
                    && p >= 1 && p <= docPages
                    ? (p, null, null)
                    : (null, null, $"Choose a page between 1 and {docPages}.");
            if (toEmail.IsChecked == true)
            {
                string address = (emailBox.Text ?? "").Trim();
                // The address check is deliberately loose: one '@' anywhere and no spaces. The
                // stored target is "mailto:" plus the trimmed address.
                return address.Contains('@') && !address.Contains(' ')
                    ? (null, "mailto:" + address, null)
                    : (null, null, "Type an email address.");
            }
            string web = (webBox.Text ?? "").Trim();
            if (!web.Contains("://")) web = "https://" + web;
            bool valid = Uri.TryCreate(web, UriKind.Absolute, out var parsed)
                && parsed.Scheme is "http" or "https" && parsed.Host.Contains('.');
            return valid ? (null, parsed!.AbsoluteUri, null)
                         : (null, null, "Type a web address, e.g. yoursite.example/book.");
        }
        void Revalidate()
        {
            string? error = Validate().Error;
            ok.IsEnabled = error == null;
            problem.Text = error;
            problem.IsVisible = error != null;
        }
        // Editing the page box always switches to the Page option, even when the box is cleared.
        // The web and email boxes switch only once they hold text.
        pageBox.TextChanged += (_, _) => { toPage.IsChecked = true; Revalidate(); };
        webBox.TextChanged += (_, _) => { if ((webBox.Text ?? "").Length > 0) toWeb.IsChecked = true; Revalidate(); };
        emailBox.TextChanged += (_, _) => { if ((emailBox.Text ?? "").Length > 0) toEmail.IsChecked = true; Revalidate(); };
        foreach (var radio in new[] { toPage, toWeb, toEmail }) radio.IsCheckedChanged += (_, _) => Revalidate();
        Revalidate();
        cancel.Click += (_, _) => dialog.Close(null);
        ok.Click += (_, _) => dialog.Close("ok");
        // The focus goes to the box of whichever target kind the dialog opened with.
        dialog.Opened += (_, _) => (toPage.IsChecked == true ? (Control)pageBox : toWeb.IsChecked == true ? webBox : emailBox).Focus(NavigationMethod.Tab);

        if (await Show(dialog, owner) == null) return null;
        var result = Validate();
        // The result is read from a fresh validation after closing. Page and Url are mutually
        // exclusive, and one of them is always null.
        return result.Error == null ? (result.Page, result.Url, show.IsChecked == true) : null;
    }

    /// <summary>
    /// The numbers found on each sheet are shown, editable, before links are made,
    /// so a title-block number misread by the text recogniser can be fixed.
    /// </summary>
    public static async Task<(List<string?> Numbers, bool Visible)?> AskSheetNumbersAsync(
        Window owner, IReadOnlyList<string?> detected)
    {
        // Each box matches the entry at the same index of `detected`, which is page i+1. The
        // result list keeps that order and count.
        var boxes = new List<TextBox>();
        var stack = new StackPanel { Spacing = 4 };
        for (int i = 0; i < detected.Count; i++)
        {
            // A page with no detected number starts blank, which means "skip this page" unless the
            // user types one.
            var box = new TextBox { Text = detected[i] ?? "", PlaceholderText = "none: skip this page", Width = 200 };
            boxes.Add(box);
            stack.Children.Add(new StackPanel
            {
                Orientation = Orientation.Horizontal,
                Spacing = 10,
                Children =
                {
                    new TextBlock { Text = $"Page {i + 1}", Width = 70, VerticalAlignment = VAlign.Center },
                    box
                }
            });
        }
        // The count of pages where a number was found is shown to the user as "Found N of M".
        int found = detected.Count(d => d != null);
        var show = new CheckBox { Content = "Show a box around each link in the PDF (otherwise invisible)" };
        var body = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = $"Found {found} of {detected.Count} sheet numbers in the title blocks. " +
                           "Correct any that are wrong; leave a page blank to skip it. " +
                           "Every mention of these numbers on other sheets (drawing list, section and detail markers, notes) becomes a link to its sheet.",
                    TextWrapping = TextWrapping.Wrap,
                    Opacity = 0.85
                },
                new ScrollViewer { Content = stack, MaxHeight = 380 },
                show
            }
        };

        var dialog = Build("Link sheet numbers", "Sheet numbers", body, out var buttons);
        dialog.Width = 440;
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, "Create links", isDefault: true);

        // Create links stays disabled until at least one page has a non-blank number. Otherwise
        // there would be nothing to link.
        void Revalidate() => ok.IsEnabled = boxes.Count(b => (b.Text ?? "").Trim().Length > 0) > 0;
        foreach (var box in boxes) box.TextChanged += (_, _) => Revalidate();
        Revalidate();
        cancel.Click += (_, _) => dialog.Close(null);
        ok.Click += (_, _) => dialog.Close("ok");
        dialog.Opened += (_, _) => ok.Focus();

        if (await Show(dialog, owner) == null) return null;
        // Each box is trimmed, and a blank box becomes null. The caller receives exactly one entry
        // per page, with null marking a page to skip.
        return (boxes.Select(b =>
        {
            string v = (b.Text ?? "").Trim();
            return v.Length > 0 ? v : null;
        }).ToList(), show.IsChecked == true);
    }

    /// <summary>What to print, decided in-app so every operating system gets the same choice.</summary>
    public static async Task<Pdf.PrintOptions?> AskPrintAsync(
        Window owner, int docPages, int currentIndex, bool fit, bool autoRotate, bool markups)
    {
        var all = new RadioButton { Content = $"All {docPages} page{(docPages == 1 ? "" : "s")}", GroupName = "pages", IsChecked = true };
        // The current-page and range choices are hidden for a one-page document, where "All"
        // already means the same thing.
        var current = new RadioButton { Content = $"Current page ({currentIndex + 1})", GroupName = "pages", IsVisible = docPages > 1 };
        var some = new RadioButton { Content = "Pages:", GroupName = "pages", VerticalAlignment = VAlign.Center, IsVisible = docPages > 1 };
        var range = new TextBox { PlaceholderText = "e.g. 1-3, 5, 8-", Width = 200, IsVisible = docPages > 1 };
        // The size radios form their own group. Only Fit to paper is read back, and "Actual size"
        // is simply its negation.
        var fitBox = new RadioButton { Content = "Fit to paper", GroupName = "size", IsChecked = fit };
        var actual = new RadioButton { Content = "Actual size (to scale, e.g. an A1 sheet on A1 paper)", GroupName = "size", IsChecked = !fit };
        var rotate = new CheckBox { Content = "Turn pages to suit the paper (portrait or landscape)", IsChecked = autoRotate };
        var withMarkups = new CheckBox { Content = "Print markups, stamps and measurements", IsChecked = markups };
        var problem = new TextBlock { Foreground = (IBrush)Avalonia.Media.Brushes.IndianRed, IsVisible = false, TextWrapping = TextWrapping.Wrap };

        var body = new StackPanel
        {
            Spacing = 8,
            Children =
            {
                all,
                current,
                new StackPanel
                {
                    Orientation = Orientation.Horizontal,
                    Spacing = 8,
                    Children = { some, range }
                },
                new Separator { Margin = new Thickness(0, 4, 0, 4) },
                fitBox,
                actual,
                new Separator { Margin = new Thickness(0, 4, 0, 4) },
                rotate,
                withMarkups,
                problem
            }
        };

        // The wording and the OK label depend on the operating system. On Windows a printer dialog
        // follows; elsewhere the document is opened in Preview.
        var dialog = Build("Print",
            OperatingSystem.IsWindows()
                ? "Choose what to print. The printer, paper size and copies come next."
                : "The document opens in Preview to print from there (\u2318P).",
            body, out var buttons);
        dialog.Width = 440;
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, OperatingSystem.IsWindows() ? "Choose printer…" : "Open in Preview", isDefault: true);

        // The pages are returned as zero-based indexes. All gives 0 to docPages-1, Current gives
        // just currentIndex, and otherwise the range text is parsed, with an empty result treated
        // as null, meaning invalid.
        List<int>? Pages()
        {
            if (all.IsChecked == true) return Enumerable.Range(0, docPages).ToList();
            if (current.IsChecked == true) return [currentIndex];
            var parsed = PageRanges.Parse(range.Text, docPages);
            return parsed is { Count: > 0 } ? parsed : null;
        }
        void Revalidate()
        {
            bool valid = Pages() != null;
            ok.IsEnabled = valid;
            problem.Text = $"Type pages between 1 and {docPages}, like 1-3, 5.";
            // The error line appears only when a range has been typed and is invalid. Choosing
            // "Pages:" with an empty box just disables the button.
            problem.IsVisible = !valid && (range.Text ?? "").Length > 0;
        }
        // Typing into the range selects the "Pages:" radio, in the same way as in the insert
        // dialog.
        range.TextChanged += (_, _) => { if ((range.Text ?? "").Length > 0) some.IsChecked = true; Revalidate(); };
        foreach (var r in new[] { all, current, some }) r.IsCheckedChanged += (_, _) => Revalidate();
        Revalidate();
        cancel.Click += (_, _) => dialog.Close(null);
        ok.Click += (_, _) => dialog.Close("ok");
        dialog.Opened += (_, _) => ok.Focus();

        if (await Show(dialog, owner) == null) return null;
        // The pages are computed again from the final state, and a null here returns null rather
        // than empty options.
        var pages = Pages();
        if (pages is null) return null;
        return new Pdf.PrintOptions(pages, fitBox.IsChecked == true, rotate.IsChecked == true, withMarkups.IsChecked == true);
    }

    public static async Task<Color?> AskColourAsync(Window owner, Color initial)
    {
        // Alpha is both disabled and hidden, so the picker only edits RGB.
        var picker = new ColorView { Color = initial, IsAlphaEnabled = false, IsAlphaVisible = false, Width = 360 };
        var dialog = Build("Custom colour", "Pick a colour, or type its hex code (e.g. #E53935).", picker, out var buttons);
        dialog.Width = 420;
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, "Use colour", isDefault: true);
        cancel.Click += (_, _) => dialog.Close((string?)null);
        ok.Click += (_, _) => dialog.Close("ok");
        if (await Show(dialog, owner) == null) return null;
        var c = picker.Color;
        // The result is rebuilt from RGB alone, so it is always fully opaque, whatever alpha the
        // initial colour had.
        return Color.FromRgb(c.R, c.G, c.B);
    }

    /// <summary>Single-line text entry, selected and focused on open so the value type can be replaced at once.</summary>
    public static Task<string?> AskTextAsync(Window owner, string title, string message, string initial, string okText)
    {
        var box = new TextBox { Text = initial };
        var dialog = Build(title, message, box, out var buttons);
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, okText, isDefault: true);
        // OK starts enabled only if the initial text is non-blank, and each edit re-checks it.
        ok.IsEnabled = initial.Trim().Length > 0;
        box.TextChanged += (_, _) => ok.IsEnabled = (box.Text ?? "").Trim().Length > 0;
        // The answer is trimmed, so "  Rev B " comes back as "Rev B". Cancel returns null.
        ok.Click += (_, _) => dialog.Close((box.Text ?? "").Trim());
        cancel.Click += (_, _) => dialog.Close((string?)null);
        // Everything is selected on open, so the first keystroke replaces the initial value.
        dialog.Opened += (_, _) => { box.Focus(NavigationMethod.Tab); box.SelectAll(); };
        return Show(dialog, owner);
    }

    /// <summary>New-stamp entry: the words, a row of colour swatches, and an optional date.</summary>
    public static async Task<(string Text, string Colour, bool WithDate)?> AskTextStampAsync(
        Window owner, IReadOnlyList<string> palette, string colour)
    {
        var text = new TextBox { PlaceholderText = "e.g. APPROVED, FOR CONSTRUCTION, REVIEWED" };
        var withDate = new CheckBox { Content = "Add the date it's placed (today: " + StampLibrary.Today + ")" };
        var preview = new Image { Height = 64, Stretch = Avalonia.Media.Stretch.Uniform, HorizontalAlignment = HAlign.Left };
        var swatches = new WrapPanel();
        // An unknown starting colour falls back to the first palette entry. The palette therefore
        // needs at least one entry.
        string chosen = palette.Contains(colour) ? colour : palette[0];
        var body = new StackPanel
        {
            Spacing = 10,
            Children = { text, swatches, withDate, preview }
        };

        var dialog = Build("New text stamp", "What should the stamp say?", body, out var buttons);
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, "Save stamp", isDefault: true);

        void Refresh()
        {
            string value = (text.Text ?? "").Trim();
            ok.IsEnabled = value.Length > 0;
            // Each swatch's Tag holds its hex string. The chosen one gets a blue ring and the
            // others a transparent border, so their sizes stay the same.
            foreach (var swatch in swatches.Children.OfType<Button>())
                swatch.BorderBrush = (string?)swatch.Tag == chosen
                    ? (IBrush)Avalonia.Media.Brushes.DodgerBlue
                    : Avalonia.Media.Brushes.Transparent;
            // The preview is rendered again on every keystroke and swatch click, and the one it
            // replaces is disposed. It uses the same date string that the checkbox label shows.
            var replaced = preview.Source as Bitmap;
            // A blank text clears the preview. Otherwise the rendered stamp bytes from
            // StampLibrary.RenderText are loaded as a new bitmap.
            preview.Source = value.Length == 0 ? null
                : new Bitmap(new MemoryStream(StampLibrary.RenderText(
                    value, chosen, withDate.IsChecked == true ? StampLibrary.Today : null)));
            replaced?.Dispose();
        }
        foreach (string hex in palette)
        {
            // Each swatch is a round button with an inner dot in its colour. Color.Parse requires
            // every palette entry to be a colour string that Avalonia can parse.
            var dot = new Button
            {
                Tag = hex, Width = 30, Height = 30, Padding = new Thickness(0),
                CornerRadius = new CornerRadius(15), Margin = new Thickness(0, 0, 6, 6),
                BorderThickness = new Thickness(2), Background = Avalonia.Media.Brushes.Transparent,
                Content = new Border
                {
                    Width = 20, Height = 20, CornerRadius = new CornerRadius(10),
                    Background = new SolidColorBrush(Avalonia.Media.Color.Parse(hex))
                }
            };
            // The closure captures `chosen` itself, so a click changes the same variable that
            // Refresh and the final result read.
            dot.Click += (_, _) => { chosen = hex; Refresh(); };
            swatches.Children.Add(dot);
        }
        text.TextChanged += (_, _) => Refresh();
        withDate.IsCheckedChanged += (_, _) => Refresh();
        // The first Refresh sets the ring on the starting colour and disables Save until text is
        // typed.
        Refresh();
        cancel.Click += (_, _) => dialog.Close((string?)null);
        ok.Click += (_, _) => dialog.Close("ok");
        dialog.Opened += (_, _) => text.Focus(NavigationMethod.Tab);

        if (await Show(dialog, owner) == null) return null;
        // The text is trimmed, and the colour is returned as the palette's hex string.
        return ((text.Text ?? "").Trim(), chosen, withDate.IsChecked == true);
    }

    /// <summary>Per-field settings. Options and the export value only make sense for some types.</summary>
    public static async Task<Pdf.FormField?> AskFieldAsync(
        Window owner, Pdf.FormField field, Func<string, Pdf.FieldType, bool> nameTaken)
    {
        var name = new TextBox { Text = field.Name };
        // Dropdown choices are edited one per line. AcceptsReturn lets Enter add a line instead of
        // pressing OK.
        var options = new TextBox { Text = string.Join("\n", field.Options), AcceptsReturn = true, Height = 110,
                                    TextWrapping = TextWrapping.NoWrap };
        var export = new TextBox { Text = field.Export };
        var multiline = new CheckBox { Content = "Allow several lines", IsChecked = field.Type == Pdf.FieldType.MultilineText };
        var required = new CheckBox { Content = "Must be filled in (required)", IsChecked = field.Required };
        var tooltip = new TextBox { Text = field.Tooltip, PlaceholderText = "Shown when the pointer is over the field (optional)" };
        var problem = new TextBlock { Foreground = (IBrush)Avalonia.Media.Brushes.IndianRed, IsVisible = false,
                                      TextWrapping = TextWrapping.Wrap };

        var body = new StackPanel
        {
            Spacing = 10,
            Children =
            {
                Label(field.Type == Pdf.FieldType.Radio
                    ? "Group name (option buttons with the same name are one choice)"
                    : "Name (what the answer is called when the form is read)"),
                name
            }
        };
        if (field.Type == Pdf.FieldType.Dropdown)
        {
            body.Children.Add(Label("Choices, one per line"));
            body.Children.Add(options);
        }
        if (field.Type == Pdf.FieldType.Radio)
        {
            body.Children.Add(Label("This button's answer (e.g. Yes, No, N/A)"));
            body.Children.Add(export);
        }
        // Only the two text kinds get the multi-line switch. The resulting type is decided from it
        // after closing.
        if (field.Type is Pdf.FieldType.Text or Pdf.FieldType.MultilineText) body.Children.Add(multiline);
        // Signature fields never show Required. Their starting value still passes through
        // unchanged, because the hidden checkbox keeps field.Required.
        if (field.Type != Pdf.FieldType.Signature) body.Children.Add(required);
        body.Children.Add(Label("Hint"));
        body.Children.Add(tooltip);
        body.Children.Add(problem);

        var dialog = Build("Field settings", "Settings for this " + FieldTypeLabel(field.Type) + " field.",
                           body, out var buttons);
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, "OK", isDefault: true);

        void Revalidate()
        {
            string trimmed = (name.Text ?? "").Trim();
            string? error = null;
            // The checks run in order, and the first failure is the message shown. The order is: a
            // blank name, a full stop, a clash reported by the caller's nameTaken for this type, a
            // dropdown with no choices, then a radio with no answer.
            if (trimmed.Length == 0) error = "Give the field a name.";
            else if (trimmed.Contains('.')) error = "Names can't contain a full stop (PDF forms use it to group fields).";
            else if (nameTaken(trimmed, field.Type)) error = "Another field is already called “" + trimmed + "”.";
            else if (field.Type == Pdf.FieldType.Dropdown && Options().Length == 0) error = "Add at least one choice.";
            else if (field.Type == Pdf.FieldType.Radio && (export.Text ?? "").Trim().Length == 0) error = "Give this button an answer.";
            problem.Text = error ?? "";
            problem.IsVisible = error != null;
            ok.IsEnabled = error == null;
        }
        // Choices are split on newlines after stripping carriage returns, then trimmed, blanks are
        // dropped and duplicates removed. For example, "Yes\r\n No\n\nYes" gives ["Yes", "No"].
        string[] Options() => (options.Text ?? "").Replace("\r", "").Split('\n')
            .Select(o => o.Trim()).Where(o => o.Length > 0).Distinct().ToArray();

        // Only the name, choices and answer boxes feed validation. The hint and checkboxes cannot
        // make the field invalid.
        foreach (var box in new[] { name, options, export }) box.TextChanged += (_, _) => Revalidate();
        Revalidate();
        cancel.Click += (_, _) => dialog.Close((string?)null);
        ok.Click += (_, _) => dialog.Close("ok");
        dialog.Opened += (_, _) => { name.Focus(NavigationMethod.Tab); name.SelectAll(); };

        if (await Show(dialog, owner) == null) return null;
        // The text and multi-line kinds swap according to the checkbox. Every other kind keeps its
        // type.
        var type = field.Type is Pdf.FieldType.Text or Pdf.FieldType.MultilineText
            ? multiline.IsChecked == true ? Pdf.FieldType.MultilineText : Pdf.FieldType.Text
            : field.Type;
        // The result is a copy of the field with the edited values. Options are replaced only for
        // dropdowns, and the name, answer and hint are trimmed.
        return field with
        {
            Type = type,
            Name = (name.Text ?? "").Trim(),
            Options = field.Type == Pdf.FieldType.Dropdown ? Options() : field.Options,
            Export = (export.Text ?? "").Trim(),
            Required = required.IsChecked == true,
            Tooltip = (tooltip.Text ?? "").Trim()
        };
    }

    /// <summary>The plain-English name for a kind of field, for dialogs and messages that quote it.</summary>
    public static string FieldTypeLabel(Pdf.FieldType type) => type switch
    {
        Pdf.FieldType.Text => "text",
        Pdf.FieldType.MultilineText => "multi-line text",
        Pdf.FieldType.Checkbox => "checkbox",
        Pdf.FieldType.Radio => "option button",
        Pdf.FieldType.Dropdown => "dropdown",
        Pdf.FieldType.Date => "date",
        _ => "signature"
    };

    public static async Task<Pdf.LockOptions?> AskLockAsync(Window owner, string fileName)
    {
        // Both protections start on. The password is optional and starts off.
        var flatten = new CheckBox { IsChecked = true, Content = new TextBlock { Text =
            "Flatten markups into the page, so they can't be moved, edited or deleted", TextWrapping = TextWrapping.Wrap } };
        var block = new CheckBox { IsChecked = true, Content = new TextBlock { Text =
            "Block editing, copying and adding comments (printing is still allowed)", TextWrapping = TextWrapping.Wrap } };
        var needPassword = new CheckBox { Content = "Require a password to open" };
        var password = new TextBox { PasswordChar = '•', PlaceholderText = "Password", Width = 200 };
        var confirm = new TextBox { PasswordChar = '•', PlaceholderText = "Type it again", Width = 200 };
        var mismatch = new TextBlock { Foreground = new SolidColorBrush(Avalonia.Media.Color.Parse("#E5484D")), FontSize = 12 };
        // The password fields are indented under their checkbox and hidden until it is ticked.
        var passwordRow = new StackPanel { Margin = new Thickness(28, 0, 0, 0), Spacing = 6, IsVisible = false, Children =
        {
            new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, Children = { password, confirm } },
            new TextBlock { Text = "Send the password separately (e.g. by text), not in the same email. It can't be recovered if lost, but your working file stays unlocked.",
                            TextWrapping = TextWrapping.Wrap, FontSize = 12, Opacity = 0.75 },
            mismatch
        } };
        var body = new StackPanel
        {
            Spacing = 10,
            Children = { flatten, block, needPassword, passwordRow }
        };

        var dialog = Build("Lock for sending", "Saves a locked copy of " + fileName + " to send. This file stays as it is, so you can keep editing it.", body, out var buttons);
        dialog.Width = 520;
        var cancel = AddButton(buttons, "Cancel", isCancel: true);
        var ok = AddButton(buttons, "Save locked copy…", isDefault: true);

        // OK needs at least one protection chosen. When a password is required, it must be
        // non-empty and match the confirmation.
        void Revalidate()
        {
            passwordRow.IsVisible = needPassword.IsChecked == true;
            string p = password.Text ?? "";
            string error = "";
            if (needPassword.IsChecked == true)
                error = p.Length == 0 ? "Enter a password." : p != (confirm.Text ?? "") ? "The passwords don't match." : "";
            // The error text stays empty until something has been typed in either box, so ticking
            // the option doesn't show an error at once.
            mismatch.Text = (confirm.Text ?? "").Length > 0 || p.Length > 0 ? error : "";
            ok.IsEnabled = (flatten.IsChecked == true || block.IsChecked == true || needPassword.IsChecked == true)
                           && error.Length == 0;
        }
        flatten.IsCheckedChanged += (_, _) => Revalidate();
        block.IsCheckedChanged += (_, _) => Revalidate();
        // Ticking the password option reveals the fields first, then moves focus to the password
        // box.
        needPassword.IsCheckedChanged += (_, _) => { Revalidate(); if (needPassword.IsChecked == true) password.Focus(NavigationMethod.Tab); };
        password.TextChanged += (_, _) => Revalidate();
        confirm.TextChanged += (_, _) => Revalidate();
        Revalidate();
        cancel.Click += (_, _) => dialog.Close((string?)null);
        ok.Click += (_, _) => dialog.Close("ok");

        if (await Show(dialog, owner) == null) return null;
        // The password is passed only when one is required; otherwise it is null.
        return new Pdf.LockOptions(flatten.IsChecked == true, block.IsChecked == true, needPassword.IsChecked == true ? password.Text : null);
    }

    /// <summary>
    /// Picks a compression level for a PDF. Each action the caller offers becomes a
    /// button, the last one the default; the chosen action is returned with the level.
    /// </summary>
    public static async Task<(Pdf.CompressionLevel Level, string Action)?> ChooseCompressionAsync(
        Window owner, Pdf.CompressionLevel current, params string[] actions)
    {
        var stack = new StackPanel { Spacing = 6 };
        // The dictionary maps each radio back to its level, so the checked radio can be turned
        // into the result after closing.
        var radios = new Dictionary<RadioButton, Pdf.CompressionLevel>();
        // There is one radio per compression level in enum order. The caller's current level
        // starts checked.
        foreach (var level in Enum.GetValues<Pdf.CompressionLevel>())
        {
            var radio = new RadioButton
            {
                GroupName = "level",
                IsChecked = level == current,
                Content = new TextBlock { Text = Pdf.PdfCompressor.Describe(level), TextWrapping = TextWrapping.Wrap }
            };
            radios[radio] = level;
            stack.Children.Add(radio);
        }

        var dialog = Build("Compress PDF", "Linework stays sharp at every level; savings come from photos, renders and scans.", stack, out var buttons);
        dialog.Width = 460;
        // Cancel is added first, so it sits at the left of the button row.
        AddButton(buttons, "Cancel", isCancel: true).Click += (_, _) => dialog.Close((string?)null);
        for (int i = 0; i < actions.Length; i++)
        {
            var target = actions[i];
            // Each action button closes the window with its own text, which comes back as Action.
            // The last action added is the Enter default.
            AddButton(buttons, target, isDefault: i == actions.Length - 1)
                .Click += (_, _) => dialog.Close(target);
        }

        var result = await Show(dialog, owner);
        if (result is null) return null;
        // The level comes from whichever radio is checked when the window closes.
        var chosen = radios.First(r => r.Key.IsChecked == true).Value;
        return (chosen, result);
    }

    /// <summary>
    /// The dialog copies the owner's background and icon, then opens modally. The task completes
    /// with the string passed to Close.
    /// </summary>
    static Task<string?> Show(Window dialog, Window owner)
    {
        dialog.Background = owner.Background;   // match the owner's background
        dialog.Icon = owner.Icon;
        return dialog.ShowDialog<string?>(owner);
    }

    /// <summary>
    /// A modal window with the standard content margin, message and a right-aligned
    /// button row. Callers add buttons with <see cref="AddButton"/> and close the
    /// window with a result string, or null for cancel.
    /// </summary>
    static Window Build(string title, string message, Control? body, out StackPanel buttons)
    {
        // The caller receives this row through `buttons` and fills it with AddButton. Buttons
        // appear in the order they are added, aligned to the right.
        buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HAlign.Right,
            Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0)
        };
        var content = new StackPanel
        {
            Margin = new Thickness(20),
            Spacing = 12,
            Children = { new TextBlock { Text = message, TextWrapping = TextWrapping.Wrap } }
        };
        // The layout is the message, then the optional body, then the button row.
        if (body != null) content.Children.Add(body);
        content.Children.Add(buttons);

        // The width defaults to 400, and some callers widen it after building. The height follows
        // the content, and the window cannot be resized.
        return new Window
        {
            Title = title,
            Width = 400,
            SizeToContent = SizeToContent.Height,
            CanResize = false,
            ShowInTaskbar = false,
            WindowStartupLocation = WindowStartupLocation.CenterOwner,
            Content = content
        };
    }

    /// <summary>
    /// IsDefault makes the button respond to Enter and IsCancel to Escape. The default button also
    /// gets the "accent" style class.
    /// </summary>
    static Button AddButton(StackPanel row, string text, bool isDefault = false, bool isCancel = false)
    {
        var button = new Button
        {
            Content = text,
            IsDefault = isDefault,
            IsCancel = isCancel,
            MinWidth = 84,
            HorizontalContentAlignment = HAlign.Center
        };
        if (isDefault) button.Classes.Add("accent");
        row.Children.Add(button);
        return button;
    }

    /// <summary>
    /// The items are laid out left to right, with 8 units between them.
    /// </summary>
    internal static StackPanel Row(params Control[] items)
    {
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        foreach (var item in items) row.Children.Add(item);
        return row;
    }

    internal static TextBlock Label(string text) => new()
    {
        Text = text,
        FontSize = 12,
        Opacity = 0.75,
        Margin = new Thickness(0, 4, 0, -6)   // sit just above the box it labels
    };
}

/// <summary>What the picture save dialog chose: a PDF, or a picture format at a size and quality.</summary>
public sealed record ImageSaveChoice(bool Pdf, Pdf.ImageFormat Format, double Scale, int Quality);
