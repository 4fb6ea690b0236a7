using System.Text.Json;
using PdfTool.Pdf;

namespace PdfTool;

/// <summary>
/// User preferences, remembered between sessions. Stored as JSON in the
/// user's profile (%APPDATA% on Windows, ~/.config elsewhere) — small, human-readable, editable.
/// Loading or saving failures never stop the app: you get the defaults.
/// </summary>
public sealed class AppSettings
{
    /// <summary>
    /// Properties without an initializer start at the enum's zero value, or null for LastPrinter,
    /// when the file does not set them.
    /// </summary>
    public CompressOnSave CompressOnSave { get; set; }
    public CompressionLevel CompressionLevel { get; set; } = CompressionLevel.Balanced;
    public string MarkupColour { get; set; } = "#E53935";
    public double LineWidth { get; set; } = 2;
    public double FontSize { get; set; } = 12;
    public MarkupFont MarkupFont { get; set; }
    public bool SnapEnabled { get; set; } = true;
    public SnapKinds SnapKinds { get; set; } =
        SnapKinds.Ends | SnapKinds.Midpoints | SnapKinds.Intersections;
    public bool RightAngles { get; set; } = false;
    public bool ReturnToSelect { get; set; } = true;
    public string HighlightColour { get; set; } = "#FFE500";
    public bool ConfirmDelete { get; set; } = true;
    public bool OpenInTabs { get; set; } = true;
    public bool NameAreas { get; set; } = true;
    public bool PrintFitToPaper { get; set; } = true;
    public bool PrintAutoRotate { get; set; } = true;
    public bool PrintMarkups { get; set; } = true;
    public PrintSides PrintSides { get; set; } = PrintSides.One;
    public LineEnd ArrowEnd { get; set; }
    public bool ArrowBothEnds { get; set; } = false;
    public LineType LineType { get; set; }
    /// <summary>
    /// Defaults to 0.
    /// </summary>
    public double Landing { get; set; }                // for landing and bend segments, pt
    public double HatchSpacing { get; set; } = 8;     // distance between hatch lines, image pixels
    public RedactStyle RedactStyle { get; set; }
    public int JpegQuality { get; set; } = 90;
    public bool CheckForUpdates { get; set; } = true;
    public FillStyle FillStyle { get; set; }
    public DistanceUnit DistanceUnit { get; set; }
    public List<string> CustomColours { get; set; } = [];   // extra colours added via the full picker
    public List<string> HiddenTools { get; set; } = [];     // tools the user has hidden from the ribbon/palette
    public bool FormTools { get; set; } = false;            // form-filling tools shown
    public bool MarkupListOpen { get; set; } = false;       // the markup panel's expanded/collapsed state
    public bool SidebarBookmarks { get; set; } = false;     // sidebar shows the outline (bookmarks)
    public string ToolStripDock { get; set; } = "Left";     // tool group: left | right | top | bottom
    public string ToolbarDock { get; set; } = "Top";        // toolbar: top | left | right | bottom (hidden when Hidden)
    public string LastPrinter { get; set; }                 // last printer used
    public string? LastStampId { get; set; }                // active rubber stamp (built-in, custom or dynamic)

    /// <summary>When the passive update check last ran (UTC).</summary>
    public DateTime? LastUpdateCheck { get; set; }

    /// <summary>
    /// The settings path may be relative when it comes from the environment variable, so it is made
    /// absolute before its folder is taken.
    /// </summary>
    public static string Folder
        => Path.GetDirectoryName(Path.GetFullPath(FilePath));
    /// <summary>
    /// A non-empty PDFTOOL_SETTINGS overrides the location; an empty variable is treated as unset.
    /// </summary>
    static readonly string FilePath = Environment.GetEnvironmentVariable("PDFTOOL_SETTINGS") is { Length: > 0 } custom
        ? custom
        : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                       "ImageTool", "settings.json");
    /// <summary>
    /// Enums are written by name, not number, so reordering enum members does not change what a
    /// saved file means.
    /// </summary>
    static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        Converters = { new System.Text.Json.Serialization.JsonStringEnumConverter() },
    };

    public static AppSettings Load()
    {
        try
        {
            // A file containing only JSON null deserializes to null, which is replaced with
            // defaults here.
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(FilePath), Json) ?? new AppSettings();
        }
        catch
        {
            // ignore: corrupt or unreadable settings — defaults are fine
        }
        // A missing, unreadable or malformed file all end up here with defaults; the file on disk
        // is left untouched.
        return new AppSettings();
    }

    public void Save()
    {
        try
        {
            // Creates the folder on first save; doing nothing if it already exists.
            Directory.CreateDirectory(Folder);
            // The whole file is rewritten on each save, so keys the current class does not know
            // are dropped.
            File.WriteAllText(FilePath, JsonSerializer.Serialize(this, Json));
        }
        catch
        {
            // ignore: can't persist settings is not worth an error dialog
        }
    }
}
