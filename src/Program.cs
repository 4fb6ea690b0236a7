using Avalonia;
using System;

namespace PdfTool;

/// <summary>
/// Entry point. File associations / context menu pass the selected PDFs via args;
/// each one becomes a separate window (opening files must not close the others).
/// </summary>
internal static class Program
{
    [STAThread]
    public static void Main(string[] args)
    {
        // The tour run skips the single-instance check entirely, so it always opens its own window
        // even with tabs turned on.
        if (args is { Length: >= 1 } && args[0] == "--tour")
        {
            // hidden: run on fresh, throwaway settings
            var settings = Path.Combine(Path.GetTempPath(), "ImageTool-tour-settings.json");
            // File.Delete does not throw when the file is absent, so the first tour run starts the
            // same way as later ones.
            File.Delete(settings);
            Environment.SetEnvironmentVariable("PDFTOOL_SETTINGS", settings);
        }
        else if (!SingleInstance.ClaimOrForward(args))
            return;  // the files went to an already-running instance as tabs
        BuildAvaloniaApp().StartWithClassicDesktopLifetime(args);
    }

    public static AppBuilder BuildAvaloniaApp() => AppBuilder.Configure<App>()
        .UsePlatformDetect()
        .WithInterFont()
        .LogToTrace();
}

/// <summary>
/// With "open in tabs", one window serves the whole class: the first process
/// takes a named mutex and listens; later launches hand over their files and
/// exit, so the window raises itself with the files as tabs in it.
/// </summary>
internal static class SingleInstance
{
    // The file manager that launches us may itself run in the background, where
    // the foreground lock forbids raising a window - the forwarder lets the owner do it.
    [System.Runtime.InteropServices.DllImport("user32.dll")] static extern bool AllowSetForegroundWindow(int processId);

    /// <summary>
    /// User name and session id in the name give each user and each logon session its own owner
    /// window.
    /// </summary>
    static string Name => $"ImageTool-{Environment.UserName}-{System.Diagnostics.Process.GetCurrentProcess().SessionId}";
    static System.Threading.Mutex? _mutex;

    static readonly System.Collections.Generic.List<string> Waiting = new();   // Open calls with no window yet
    static System.Action<System.Collections.Generic.List<string>>? _deliver;

    public static bool ClaimOrForward(string[] args)
    {
        // Off Windows, or with tabs turned off, every launch opens its own window and no mutex or
        // pipe is created.
        if (!OperatingSystem.IsWindows() || !AppSettings.Load().OpenInTabs)
            return true;                                 // each launch its own window, as before
        // Kept in a static field so the claim is held for the whole life of the process.
        _mutex = new System.Threading.Mutex(true, @"Local\" + Name, out bool first);
        if (first)
        {
            Listen();
            return true;
        }
        // A later launch only closes its handle; it never owned the mutex.
        _mutex.Dispose();
        _mutex = null;
        // Paths are made absolute because the owner has its own working directory. With no
        // existing files, an empty message is still sent and this launch still ends without
        // opening a window.
        var files = args.Where(File.Exists).Select(Path.GetFullPath).ToList();
        try
        {
            using var client = new System.IO.Pipes.NamedPipeClientStream(".", Name, System.IO.Pipes.PipeDirection.Out);
            // Throws after 5 seconds if no owner answers; the catch then opens a window here
            // instead.
            client.Connect(5000);
            // -1 lets any process take the foreground, not just the owner.
            AllowSetForegroundWindow(-1);            // permit the owner (Windows only honours a forwarder that allows it)
            using var w = new System.IO.StreamWriter(client, new System.Text.UTF8Encoding(false));
            w.Write(string.Join("\n", files));
            w.Flush();
            return false;                                    // delivered; this process is done
        }
        catch
        {
            return true;                                     // owner gone: open normally
        }
    }

    /// The app calls this once its window exists; files that arrived earlier are
    /// delivered then, later ones straight away.
    public static void OnFiles(Action<System.Collections.Generic.List<string>> deliver)
    {
        // Shared with the listener thread so a batch can't slip in between the check and the
        // assignment and be lost.
        lock (Waiting)
        {
            _deliver = deliver;
            if (Waiting.Count == 0) return;
            // Runs on the caller's thread here but on the listener thread for later batches, and
            // always inside the lock, so deliver must be thread-safe and quick.
            deliver(Waiting.ToList());
            Waiting.Clear();
        }
    }

    static void Listen() => new System.Threading.Thread(() =>
    {
        while (true)
            try
            {
                // A new server is created per connection, so clients are served one at a time.
                using var server = new System.IO.Pipes.NamedPipeServerStream(Name, System.IO.Pipes.PipeDirection.In, -1);
                server.WaitForConnection();
                using var r = new System.IO.StreamReader(server, System.Text.Encoding.UTF8);
                // TrimEntries also drops a stray trailing '\r'.
                var files = r.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                lock (Waiting)
                    if (_deliver is { } d) d(files);
                    else Waiting.AddRange(files);
            }
            catch { System.Threading.Thread.Sleep(200); }   // never let the listener die for good
    })
    { IsBackground = true, Name = "Open in tabs" }.Start();
}
