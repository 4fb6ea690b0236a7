using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Markup.Xaml;
using Avalonia.Platform.Storage;
using Avalonia.Threading;

namespace PdfTool;

/// <summary>
/// The Avalonia application entry (App.axaml). Boots the main window.
/// </summary>
public class App : Application
{
    public override void Initialize()
    {
        AvaloniaXamlLoader.Load(this);
        Name = "Image Tool";
    }

    public override void OnFrameworkInitializationCompleted()
    {
        if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime desktop)
        {
            var window = new MainWindow();
            desktop.MainWindow = window;

            var args = desktop.Args;
            // Tour mode needs at least a folder after the flag; a third argument is optional and
            // passed as null when absent.
            if (args != null && args.Length >= 2 && args[0] == "--tour")
            {
                // Tour mode: run the scripted walkthrough, then quit with its result.
                var folder = args[1];
                // The tour starts only after the window has opened, so it drives a visible,
                // laid-out window.
                window.Opened += async (_, _) =>
                {
                    try
                    {
                        await window.RunTourAsync(folder, args.Length > 2 ? args[2] : null);
                    }
                    catch (Exception ex)
                    {
                        Console.Error.WriteLine(ex);
                        // Any exception ends the process with exit code 1; a finished tour exits
                        // with 0, so a calling script can tell them apart.
                        desktop.Shutdown(1);
                        return;
                    }
                    desktop.Shutdown(0);
                };
                // Tour mode returns early, so command-line files, second-launch handoff, system
                // activation and the update check are never wired up.
                base.OnFrameworkInitializationCompleted();
                return;
            }

            // The update check runs without being awaited, so opening the window never waits on
            // it.
            window.Opened += (_, _) => { _ = window.CheckForUpdatesLaterAsync(); };
            // Explorer's thumbnail fix-up runs once, off the start-up path, on Windows only.
            if (OperatingSystem.IsWindows()) ExplorerThumbnails.Run();

            // Files named on the command line open once the window is up.
            var paths = (desktop.Args ?? Array.Empty<string>()).Where(File.Exists).ToList();
            if (paths.Count > 0)
            {
                // Files open one after another in command-line order; each open is awaited before
                // the next starts.
                window.Opened += async (_, _) =>
                {
                    foreach (var path in paths)
                        await window.OpenFileAsync(path);
                };
            }

            // Files handed over by a second launch.
            SingleInstance.OnFiles(files =>
            {
                // The handoff callback may arrive off the UI thread, so the work is posted to the
                // dispatcher before touching the window.
                Dispatcher.UIThread.Post(async () =>
                {
                    window.BringToFront();
                    // Paths from a second launch are checked again here, because a file may be
                    // gone by the time it arrives.
                    foreach (var file in files.Where(File.Exists))
                        await window.OpenFileAsync(file);
                });
            });

            // Files the system asks the running app to open.
            if (TryGetFeature(typeof(IActivatableLifetime)) is IActivatableLifetime activatable)
            {
                activatable.Activated += async (_, e) =>
                {
                    // Only file activations are handled; other activation kinds, and a null file
                    // list, are ignored.
                    if (e is not FileActivatedEventArgs { Files: { } items })
                        return;
                    foreach (var item in items)
                    {
                        // Items with no local path are skipped.
                        var path = item.TryGetLocalPath();
                        if (path != null)
                            await window.OpenFileAsync(path);
                    }
                };
            }
        }
        base.OnFrameworkInitializationCompleted();
    }
}
