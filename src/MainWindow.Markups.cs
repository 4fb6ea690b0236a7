using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Reactive;
using Avalonia.Threading;
using PdfTool.Controls;
using PdfTool.Pdf;
using System.Globalization;

namespace PdfTool;

public partial class MainWindow
{
    /// <summary>A swatch for the colour popover: a flat, borderless button holding a coloured dot.</summary>
    private Button Swatch(string hex)
    {
        var button = new Button
        {
            Width = 36,
            Height = 36,
            Padding = new Avalonia.Thickness(0),
            Margin = new Avalonia.Thickness(4, 2),
            Background = Brushes.Transparent,
            BorderThickness = new Avalonia.Thickness(0),
            Content = new Border
            {
                Width = 22,
                Height = 22,
                CornerRadius = new CornerRadius(11),
                Background = new SolidColorBrush(Color.Parse(hex)),
                BorderBrush = new SolidColorBrush(Color.Parse("#40808080")),
                BorderThickness = new Avalonia.Thickness(1)
            }
        };
        ToolTip.SetTip(button, hex);
        // The flyout is hidden before the colour is applied, so the popover closes whether the
        // swatch came from the palette or the recent list.
        button.Click += (_, _) => { ColourButton.Flyout?.Hide(); SetColour(hex); };
        return button;
    }

    /// <summary>The wrap panel with the colours the user has picked before.</summary>
    private void ShowRecentColours()
    {
        // The panel is rebuilt from scratch each time, so it always matches the saved list in
        // order.
        RecentColourPanel.Children.Clear();
        foreach (var hex in _settings.CustomColours)
            RecentColourPanel.Children.Add(Swatch(hex));
        // The label and the panel are shown only when there is at least one recent colour, so an
        // empty list takes no room.
        RecentColoursLabel.IsVisible = RecentColourPanel.IsVisible = _settings.CustomColours.Count > 0;
    }

    /// <summary>More colours: asks for a colour, starting from the current one, and remembers it.</summary>
    private async Task PickCustomColourAsync()
    {
        // The dialog starts from the selected markup's colour, or from the drawing colour when
        // nothing is selected.
        var start = SelectedMarkup?.Color ?? MarkupColour;
        if (await Dialogs.AskColourAsync(this, start) is not { } chosen) return;
        var hex = $"#{chosen.R:X2}{chosen.G:X2}{chosen.B:X2}";
        // Removing the hex first and re-inserting it at the front moves a colour picked again to
        // the top instead of listing it twice. The hex is built as upper-case #RRGGBB with alpha
        // dropped, so the match only works against entries stored in that same form.
        _settings.CustomColours.Remove(hex);
        // Colours already in the palette aren't added to the recent list, since they already have
        // a swatch.
        if (!Palette.Contains(hex)) _settings.CustomColours.Insert(0, hex);
        // The recent list keeps at most eight colours; the oldest ones, at the end, are dropped.
        // With ten entries, RemoveRange(8, 2) removes the last two.
        if (_settings.CustomColours.Count > 8) _settings.CustomColours.RemoveRange(8, _settings.CustomColours.Count - 8);
        ShowRecentColours();
        SetColour(hex);
        ShowToast(SelectedMarkup is not null ? $"Colour changed to {hex}" : $"New markups will be {hex}");
    }

    /// <summary>Picking a colour recolours the selected markup, else it's what the tools draw with.</summary>
    private void SetColour(string hex)
    {
        // Highlights keep their own colour, separate from the other tools. The highlight colour is
        // the one set while the highlight tool is active or a highlight is selected.
        if (_tool is Tool.Highlight || SelectedMarkup?.Kind is MarkupKind.Highlight)
            _settings.HighlightColour = hex;
        else
            _settings.MarkupColour = hex;
        _settings.Save();
        // Settings are saved before the markup is replaced, so the choice still applies to new
        // markups when nothing is selected. Both SelectedMarkup and _selected must be set for the
        // markup itself to change.
        if (SelectedMarkup is { } m && _selected is (var p, var i))
            ReplaceMarkup(p, m with { Color = Color.Parse(hex) }, "change colour");
        UpdateToolUi();
    }

    // -- The line popover: widths, line type, text size and font ------------------------

    /// <summary>The shared menu: every setting every tool has, ticking the current ones.</summary>
    private void BuildWeightMenu(MenuFlyout menu)
    {
        // The menu is rebuilt on every opening, so its ticks show the markup selected now. Each
        // item's handler reads SelectedMarkup again when clicked rather than using this snapshot.
        var m = SelectedMarkup;
        menu.Items.Clear();

        // Line weight: every markup's line is this wide.
        menu.Items.Add(new MenuItem { Header = "Line weight", IsEnabled = false });
        foreach (var weight in LineWeights)
        {
            var item = new MenuItem
            {
                Header = $"{weight:0.#} pt",
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = Math.Abs((m is not null && m.Kind is not MarkupKind.Text ? m.Width : _settings.LineWidth) - weight) < 0.01
            };
            item.Click += (_, _) =>
            {
                _settings.LineWidth = weight;
                _settings.Save();
                // Text markups are skipped here, so picking a weight with text selected changes
                // only the setting.
                if (SelectedMarkup is { Kind: not MarkupKind.Text } sm && _selected is (var p, var i))
                    ReplaceMarkup(p, sm with { Width = weight }, "change line weight");
                UpdateToolUi();
            };
            menu.Items.Add(item);
        }

        // The line type: solid, or dashed and so on, for new markups and the selected one.
        var type = (m is not null && Markup.TakesLineType(m.Kind) ? m.LineType : (LineType?)null) ?? _settings.LineType;
        var typeMenu = new MenuItem { Header = $"Line type: {DescribeLineType(type)}" };
        foreach (var t in Enum.GetValues<LineType>())
        {
            var item = new MenuItem
            {
                Header = LineTypeSample(t),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = t == type
            };
            item.Click += (_, _) => SetLineType(t);
            typeMenu.Items.Add(item);
        }
        menu.Items.Add(typeMenu);

        menu.Items.Add(new Separator());

        // Text size: text and dimension callouts. The entry in the list at the
        // bottom is where the size can be typed in as a number.
        var hasText = m?.Kind is MarkupKind.Text or MarkupKind.Distance or MarkupKind.Area or MarkupKind.Callout or MarkupKind.Cloud or MarkupKind.Count;
        // The null-forgiving operator holds because hasText is only true when m is not null.
        var currentSize = hasText ? m!.FontSize : _settings.FontSize;
        var sizes = new MenuItem { Header = $"Text size: {currentSize:0.#} pt" };
        foreach (var size in TextSizes)
        {
            var item = new MenuItem { Header = $"{size:0} pt", ToggleType = MenuItemToggleType.Radio, IsChecked = Math.Abs(currentSize - size) < 0.01 };
            item.Click += (_, _) => SetTextSize(size);
            sizes.Items.Add(item);
        }
        sizes.Items.Add(new Separator());
        var custom = new MenuItem { Header = "Other size…" };
        // The typed-size dialog starts from the size captured when the menu was built.
        custom.Click += async (_, _) => await AskTextSizeAsync(currentSize);
        sizes.Items.Add(custom);
        menu.Items.Add(sizes);

        // Font: text and callouts.
        var hasFont = m?.Kind is MarkupKind.Text or MarkupKind.Callout or MarkupKind.Cloud;
        var font = hasFont ? m!.Font : _settings.MarkupFont;
        var fonts = new MenuItem { Header = $"Font: {MarkupFonts.Get(font).Label}" };
        foreach (var candidate in Enum.GetValues<MarkupFont>())
        {
            var item = new MenuItem
            {
                Header = new TextBlock { Text = MarkupFonts.Get(candidate).Label, FontFamily = MarkupPainter.FamilyFor(candidate), FontSize = 15 },
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = candidate == font
            };
            item.Click += (_, _) => SetFont(candidate);
            fonts.Items.Add(item);
        }
        menu.Items.Add(fonts);

        menu.Items.Add(new Separator());

        // The leader's end: arrow, tick, dot or none.
        var end = (m is { Kind: MarkupKind.Arrow or MarkupKind.Callout or MarkupKind.Cloud } ? m : null)?.End ?? _settings.ArrowEnd;
        var ends = new MenuItem { Header = $"Arrow end: {DescribeEnd(end)}" };
        foreach (var candidate in Enum.GetValues<LineEnd>())
        {
            var item = new MenuItem
            {
                Header = DescribeEnd(candidate),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = candidate == end
            };
            item.Click += (_, _) => SetEnd(candidate);
            ends.Items.Add(item);
        }
        ends.Items.Add(new Separator());
        var both = new MenuItem
        {
            Header = "Heads at both ends (arrows)",
            ToggleType = MenuItemToggleType.CheckBox,
            IsChecked = m is { Kind: MarkupKind.Arrow } ? m.BothEnds : _settings.ArrowBothEnds
        };
        // The checkbox flips the current state read at click time, so the new value is the
        // opposite of what is in effect now.
        both.Click += (_, _) => SetBothEnds(!(SelectedMarkup is { Kind: MarkupKind.Arrow } a ? a.BothEnds : _settings.ArrowBothEnds));
        ends.Items.Add(both);
        menu.Items.Add(ends);

        // The callout's landing: the horizontal stretch at the end of the leader.
        var landing = (m is { Kind: MarkupKind.Callout or MarkupKind.Cloud } ? m : null)?.Landing ?? _settings.Landing;
        var stretch = new MenuItem { Header = $"Landing: {DescribeLanding(landing)}" };
        foreach (var length in new[] { 0d, 6, 12, 24, 48 })
        {
            var item = new MenuItem
            {
                Header = DescribeLanding(length),
                ToggleType = MenuItemToggleType.Radio,
                IsChecked = Math.Abs(landing - length) < 0.5
            };
            item.Click += (_, _) => SetLanding(length);
            stretch.Items.Add(item);
        }
        stretch.Items.Add(new Separator());
        stretch.Items.Add(new MenuItem { Header = "Or drag the selected callout's knee", IsEnabled = false });
        menu.Items.Add(stretch);
    }

    private static string DescribeEnd(LineEnd end) => end switch
    {
        LineEnd.ClosedArrow => "Arrow",
        LineEnd.OpenArrow => "Open arrow",
        LineEnd.Dot => "Dot",
        LineEnd.Tick => "Tick",
        _ => "None"
    };

    private static string DescribeLineType(LineType type) => type switch
    {
        LineType.Dashed => "Dashed",
        LineType.Dotted => "Dotted",
        LineType.DashDot => "Dash dot",
        LineType.DashDotDot => "Dash dot dot",
        LineType.Centre => "Centreline",
        LineType.Phantom => "Phantom",
        _ => "Solid"
    };

    /// <summary>A menu entry's picture of a line type: a bar of that type.</summary>
    private static Control LineTypeSample(LineType type)
    {
        // The pattern is built for a 1.5 stroke and then divided by 1.5. Avalonia scales
        // StrokeDashArray by the thickness, so the sample's dashes end up at the markup's true
        // lengths.
        var dashes = Markup.DashPattern(type, 1.5);
        var bar = new Avalonia.Controls.Shapes.Line
        {
            StartPoint = new Avalonia.Point(0, 7),
            EndPoint = new Avalonia.Point(64, 7),
            Width = 64,
            Height = 14,
            Stroke = Brushes.Gray,
            StrokeThickness = 1.5,
            StrokeLineCap = PenLineCap.Round,
            StrokeDashArray = dashes is null ? null : new Avalonia.Collections.AvaloniaList<double>(dashes.Select(d => d / 1.5)),
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        };
        var panel = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 10 };
        panel.Children.Add(bar);
        panel.Children.Add(new TextBlock { Text = DescribeLineType(type), VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center });
        return panel;
    }

    /// <summary>New markups take the line type; a selected one takes it too.</summary>
    private void SetLineType(LineType type)
    {
        _settings.LineType = type;
        _settings.Save();
        // The name is lower-cased to sit mid-sentence in the toast, as "dash dot".
        var name = DescribeLineType(type).ToLowerInvariant();
        if (SelectedMarkup is { } m && Markup.TakesLineType(m.Kind) && _selected is (var p, var i))
        {
            ReplaceMarkup(p, m with { LineType = type }, "change line type");
            ShowToast($"Changed the {MarkupName(m)} to {name} · Ctrl+Z to undo");
        }
        else ShowToast($"New lines, arrows and shapes will be {name}");
        UpdateToolUi();
    }

    /// <summary>Whether arrows take a head at each end: for new ones and for a selected one.</summary>
    private void SetBothEnds(bool both)
    {
        _settings.ArrowBothEnds = both;
        _settings.Save();
        if (SelectedMarkup is { Kind: MarkupKind.Arrow } m && _selected is (var p, var i))
            ReplaceMarkup(p, m with { BothEnds = both }, both ? "arrow heads at both ends" : "arrow head at one end");
        ShowToast(both ? "Arrows now have a head at each end" : "Arrows now have a head at one end");
        UpdateToolUi();
    }

    /// <summary>
    /// A zero or negative length means no landing at all.
    /// </summary>
    private static string DescribeLanding(double length) => length <= 0 ? "None" : $"{length:0} pt";

    /// <summary>New callouts take the landing; a selected one takes it too.</summary>
    private void SetLanding(double length)
    {
        _settings.Landing = length;
        _settings.Save();
        if (SelectedMarkup is { Kind: MarkupKind.Callout or MarkupKind.Cloud } m && _selected is (var p, var i))
            ReplaceMarkup(p, m with { Landing = length }, "change landing");
        ShowToast(length <= 0 ? "No landing: the leader goes straight to the comment box" : $"Landing set to {length:0} pt");
        UpdateToolUi();
    }

    /// <summary>New leads take the head; a selected markup takes it too.</summary>
    private void SetEnd(LineEnd end)
    {
        _settings.ArrowEnd = end;
        _settings.Save();
        if (SelectedMarkup is { Kind: MarkupKind.Arrow or MarkupKind.Callout or MarkupKind.Cloud } m && _selected is (var p, var i))
            ReplaceMarkup(p, m with { End = end }, "change arrow end");
        // The "changed" wording is only for a selected markup that takes an end.
        ShowToast(SelectedMarkup is { Kind: MarkupKind.Arrow or MarkupKind.Callout or MarkupKind.Cloud } ? $"Arrow end changed to {DescribeEnd(end).ToLowerInvariant()}" : $"New arrows and callouts will end with: {DescribeEnd(end).ToLowerInvariant()}");
        UpdateToolUi();
    }

    /// <summary>New text and callouts take the text size; a selected one takes it too.</summary>
    private void SetTextSize(double size)
    {
        _settings.FontSize = size;
        _settings.Save();
        if (SelectedMarkup is { Kind: MarkupKind.Text or MarkupKind.Distance or MarkupKind.Area or MarkupKind.Callout or MarkupKind.Cloud or MarkupKind.Count } m && _selected is (var p, var i))
            ReplaceMarkup(p, m with { FontSize = size }, "change text size");
        UpdateToolUi();
    }

    /// <summary>An exact size, in points, for the text and things built around it.</summary>
    private async Task AskTextSizeAsync(double current)
    {
        // The number is shown and parsed in the current culture, so a decimal comma round-trips
        // where that is the local style.
        var entered = await Dialogs.AskTextAsync(this, "Text size", "Text size in points (1 to 500):",
            current.ToString("0.#", CultureInfo.CurrentCulture), "Set size");
        if (entered is null) return;
        // Text that doesn't parse and sizes outside 1 to 500 both show an error toast and leave
        // the size unchanged. Cancelling the dialog returns before this check.
        if (!double.TryParse(entered, NumberStyles.Float, CultureInfo.CurrentCulture, out var size) || size is < 1 or > 500)
            ShowToast($"“{entered}” isn't a text size between 1 and 500 pt.", true);
        else
        {
            // The size is rounded to one decimal to match how sizes are shown; 12.34 becomes 12.3.
            // The toast formats the unrounded value with "0.#", so it shows the same number.
            SetTextSize(Math.Round(size, 1));
            ShowToast($"Text size set to {size:0.#} pt");
        }
    }

    /// <summary>New text and callouts take the font; a selected one takes it too.</summary>
    private void SetFont(MarkupFont font)
    {
        _settings.MarkupFont = font;
        _settings.Save();
        if (SelectedMarkup is { Kind: MarkupKind.Text or MarkupKind.Callout or MarkupKind.Cloud } m && _selected is (var p, var i))
            ReplaceMarkup(p, m with { Font = font }, "change font");
        UpdateToolUi();
    }

    /// <summary>
    /// The page under the pointer and the pointer's position in that page's view
    /// pixels.
    /// </summary>
    private (PageView View, Point At)? PageUnder(PointerEventArgs e)
    {
        // The first page whose bounds hold the pointer wins; between pages the method returns
        // null.
        foreach (var view in _pages)
        {
            var inView = e.GetPosition(view);
            // The rectangle starts at the origin because inView is already relative to the page.
            // ToView then turns that into the page's view pixels.
            if (new Rect(view.Bounds.Size).Contains(inView)) return (view, view.ToView(inView));
        }
        return null;
    }
}
