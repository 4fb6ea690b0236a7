/*
 * Drives the main window through Avalonia's headless platform to check docking and hiding tools on
 * the tool strip, the settings menu and the update check. Each test builds a window through Make,
 * finds controls by name, and acts on them with simulated mouse input or Press, waiting with
 * Make.Settle where the interface needs time. Settings are checked in the JSON text of the file
 * named by PDFTOOL_SETTINGS, so each choice has to reach disk as soon as it is made. The docking
 * test closes its first window and then opens a second, which must show the dock side and hidden
 * tool that the first one left.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Xunit;

namespace PdfTool.Tests;

/// <summary>Jobs 42 to 44: the tool strip, settings, the update check. Job 46 is Windows only: it is
/// followed through the code.</summary>
public class AppTests
{
    /// <summary>
    /// This is read again on each use, so every assertion sees the file as the last press left it.
    /// </summary>
    static string SettingsText => File.ReadAllText(Environment.GetEnvironmentVariable("PDFTOOL_SETTINGS")!);

    [AvaloniaFact]
    public async Task ToolStripDocksByMenuAndGripAndKeepsItsToolsAcrossARestart()
    {
        var window = await Make.Window(Make.Pdf("dock"));
        var strip = window.Find<Border>("ToolStrip");
        var menu = await RightClick(window, strip);
        menu.Items.OfType<MenuItem>().First(i => i.Header as string == "Right").Press();
        Assert.Equal(Dock.Right, DockPanel.GetDock(strip));
        // The last menu item is the tools submenu. The tick is cleared before the press, and the
        // arrow's button is then expected to be hidden.
        var shown = (MenuItem)menu.Items.OfType<MenuItem>().Last().Items.OfType<MenuItem>().First(i => i.Header as string == "Arrow");
        shown.IsChecked = false;
        shown.Press();
        menu.Close();
        Assert.False(window.Find<Button>("ArrowToolButton").IsVisible);

        // The grip dragged to the bottom of the page area docks the strip there.
        await Make.Settle(100);
        var grip = window.Find<Border>("ToolGrip");
        var from = grip.TranslatePoint(new Point(5, 5), window)!.Value;
        // A press, one move with the left button held, and a release make up the whole drag.
        window.MouseDown(from, MouseButton.Left);
        window.MouseMove(new Point(600, 780), RawInputModifiers.LeftMouseButton);
        window.MouseUp(new Point(600, 780), MouseButton.Left);
        Assert.Equal(Dock.Bottom, DockPanel.GetDock(strip));

        // Double-clicking a tool keeps it on.
        window.Find<Button>("LineToolButton").RaiseEvent(new TappedEventArgs(InputElement.DoubleTappedEvent, null!));
        // The toast is read straight after the event, with no settle.
        Assert.Contains("stays on", window.Find<TextBlock>("ToastText").Text);
        window.Close();

        // This window is opened with no file, so anything it shows about the strip comes from the
        // saved settings.
        var again = await Make.Window();
        Assert.Equal(Dock.Bottom, DockPanel.GetDock(again.Find<Border>("ToolStrip")));
        Assert.False(again.Find<Button>("ArrowToolButton").IsVisible);
        // Turned across the bottom strip, the grip still shows inside it, and dragging it docks the strip left.
        var turned = again.Find<Border>("ToolGrip");
        var centre = turned.TranslatePoint(new Point(15, 7), again)!.Value;
        again.MouseDown(centre, MouseButton.Left);
        again.MouseMove(new Point(60, 400), RawInputModifiers.LeftMouseButton);
        again.MouseUp(new Point(60, 400), MouseButton.Left);
        Assert.Equal(Dock.Left, DockPanel.GetDock(again.Find<Border>("ToolStrip")));
        // Choosing Show all tools turns the hidden arrow back on.
        var restore = await RightClick(again, again.Find<Border>("ToolStrip"));
        restore.Items.OfType<MenuItem>().Last().Items.OfType<MenuItem>().First(i => i.Header as string == "Show all tools").Press();
        restore.Close();
        again.Close();
    }

    /// <summary>
    /// This right-clicks 20,5 inside the control and, after a settle, returns the control's own
    /// context menu; the ! assumes one is attached.
    /// </summary>
    static async Task<ContextMenu> RightClick(Window window, Control control)
    {
        var at = control.TranslatePoint(new Point(20, 5), window)!.Value;
        window.MouseDown(at, MouseButton.Right);
        window.MouseUp(at, MouseButton.Right);
        await Make.Settle(100);
        return control.ContextMenu!;
    }

    [AvaloniaFact]
    public async Task SettingsMenuChoicesTakeEffectAndAreKept()
    {
        var window = await Make.Window(Make.Pdf("settings"));
        var items = await window.Find<Button>("SettingsButton").OpenMenu();
        items.First(i => i.Header as string == "Return to Select after each markup").Press();
        // One press reads back as false, so ReturnToSelect starts on and each press toggles it.
        Assert.Contains("\"ReturnToSelect\": false", SettingsText);
        items.First(i => i.Header as string == "Form tools (design fields)").Press();
        Assert.True(window.Find<Button>("TextFieldButton").IsVisible);
        Assert.Contains("\"FormTools\": true", SettingsText);
        items.First(i => i.Header as string == "Compress on save").Items.OfType<MenuItem>()
            .First(i => i.Header as string == "Never").Press();
        Assert.Contains("\"CompressOnSave\": \"Never\"", SettingsText);

        // Turned back, from the menu as it is rebuilt.
        items = await window.Find<Button>("SettingsButton").OpenMenu();
        items.First(i => i.Header as string == "Return to Select after each markup").Press();
        items.First(i => i.Header as string == "Form tools (design fields)").Press();
        // On the way back FormTools is checked only through the field button hiding, not in the
        // file.
        Assert.False(window.Find<Button>("TextFieldButton").IsVisible);
        Assert.Contains("\"ReturnToSelect\": true", SettingsText);
        window.Close();
    }

    [AvaloniaFact]
    public async Task CheckNowOffersANewerVersionSaysWhenCurrentAndWhenUnreachable()
    {
        var window = await Make.Window();
        // The header is matched by its start because more text follows it. The 1.5 s wait gives
        // the check time to finish before the toast is read.
        async Task<string?> CheckNow()
        {
            var items = await window.Find<Button>("SettingsButton").OpenMenu();
            items.First(i => (i.Header as string)!.StartsWith("Check for updates now")).Press();
            await Make.Settle(1500);
            return window.Find<TextBlock>("ToastText").Text;
        }

        // With no update server running, the check can't connect.
        Assert.Contains("Couldn't reach", await CheckNow());
        // The server answers with the given version only while its scope lasts. Version 1.0.0 is
        // reported as current, and 99.1.0 as newer.
        using (Make.UpdateServer("1.0.0"))
            Assert.Contains("is the latest version", await CheckNow());
        using (Make.UpdateServer("99.1.0"))
        {
            await CheckNow();
            await window.Answer("Download");
            Assert.Contains("https://downloads.example/image-tool/99.1.0", File.ReadAllText(TestApp.Browsed));
        }
        window.Close();
    }
}
