/*
 * Decides which tool-strip buttons are shown. ToolGroups pairs each button with the name the user
 * sees and, for drawing tools, its Tool value, in three groups that line up with the strip's
 * dividers. The "Show tools" menu builds one checkbox per name from those groups. Each toggle goes
 * through SetToolShown, which edits and saves _settings.HiddenTools and then calls
 * ApplyHiddenTools to update the buttons and dividers. Hidden tools are stored by name, so
 * renaming an entry here drops its saved hidden state.
 */
using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;

namespace PdfTool;

public partial class MainWindow : Window
{
    // Every tool, named, grouped the same way as the strip's dividers — hide and restore from here.
    private (string name, Control button, Tool? tool)[][] ToolGroups => new (string, Control, Tool?)[][]
    {
        new (string, Control, Tool?)[]
        {
            ("Line", LineToolButton, Tool.Line), ("Arrow", ArrowToolButton, Tool.Arrow),
            ("Rectangle", RectToolButton, Tool.Rectangle), ("Ellipse", EllipseToolButton, Tool.Ellipse),
            ("Polygon", PolygonToolButton, Tool.Polygon), ("Text", TextToolButton, Tool.Text),
            ("Highlight", HighlightToolButton, Tool.Highlight), ("Free write", InkToolButton, Tool.Ink),
            ("Callout", CalloutToolButton, Tool.Callout), ("Revision cloud", CloudToolButton, Tool.Cloud),
            ("Link", LinkToolButton, Tool.Link), ("Stamp", StampToolButton, Tool.Stamp),
            ("Redact", RedactToolButton, Tool.Redact),
        },
        new (string, Control, Tool?)[]
        {
            ("Distance", DistanceToolButton, Tool.Distance), ("Area", AreaToolButton, Tool.Area),
            ("Count", CountToolButton, Tool.Count), ("Calibrate", CalibrateToolButton, Tool.Calibrate),
            ("Snap", SnapButton, null), ("Right angles", RightAnglesButton, null),
        },
        new (string, Control, Tool?)[]
        {
            ("Colour", ColourButton, null), ("Line weight and text size", WeightButton, null),
            ("Fill and hatch", FillButton, null),
        },
    };

    // The "Show tools" menu: a check item per tool to hide or show it, and one to bring them all back.
    private MenuItem ShowToolsMenu()
    {
        var menu = new MenuItem { Header = "Show tools" };
        foreach (var group in ToolGroups)
        {
            // Items are empty only for the first group, so separators fall between groups and
            // never at the top.
            if (menu.Items.Count > 0)
                menu.Items.Add(new Separator());
            foreach (var (name, _, _) in group)
            {
                var item = new MenuItem
                {
                    Header = name, ToggleType = MenuItemToggleType.CheckBox,
                    IsChecked = !_settings.HiddenTools.Contains(name), StaysOpenOnClick = true,
                };
                // The checkbox's IsChecked state is passed on as the tool's new shown state.
                item.Click += (_, _) => SetToolShown(name, item.IsChecked);
                menu.Items.Add(item);
            }
        }
        menu.Items.Add(new Separator());
        // Enabled is fixed when the menu is built, which is right because the menu is built afresh
        // each time.
        var restore = new MenuItem { Header = "Show all tools", IsEnabled = _settings.HiddenTools.Count > 0 };
        restore.Click += (_, _) =>
        {
            _settings.HiddenTools.Clear();
            _settings.Save();
            ApplyHiddenTools();
            ShowToast("All tools are showing again");
        };
        menu.Items.Add(restore);
        return menu;
    }

    private void SetToolShown(string name, bool shown)
    {
        // Removing first means a name is stored at most once, whatever its earlier state.
        _settings.HiddenTools.Remove(name);
        if (!shown)
            _settings.HiddenTools.Add(name);
        _settings.Save();
        ApplyHiddenTools();
        ShowToast(shown ? $"{name} is back on the tool strip"
                        : $"{name} hidden · right-click the tool strip to bring it back");
    }

    // Show or hide every tool from _settings; hiding the tool in use switches to Select, and a
    // divider hides when nothing in its group is showing.
    private void ApplyHiddenTools()
    {
        // ToolGroups builds new arrays on every read, so it is read once here and the same arrays
        // serve both loops.
        var groups = ToolGroups;
        foreach (var group in groups)
            foreach (var (name, button, tool) in group)
            {
                // The Link button stays hidden whatever the settings say.
                button.IsVisible = !_settings.HiddenTools.Contains(name) && tool != Tool.Link;
                if (!button.IsVisible && tool == _tool)
                    SetTool(Tool.Select);
            }
        // The i-th divider rectangle belongs to the i-th group, and the loop stops at whichever
        // count is shorter. For example, hiding all six measuring tools hides divider 1.
        var dividers = ToolStripPanel.Children.OfType<Rectangle>().ToList();
        for (var i = 0; i < dividers.Count && i < groups.Length; i++)
            dividers[i].IsVisible = groups[i].Any(t => t.button.IsVisible);
    }
}
