using System.Text.Json;
using SkiaSharp;

namespace PdfTool;

/// <summary>A saved stamp: either a PNG or text - text with an optional
/// "Downloaded <today>" line. Images keep the DPI they were saved with.</summary>
public sealed class StampEntry
{
    public string Id { get; set; } = Guid.NewGuid().ToString("N");
    public string Name { get; set; } = "";
    /// <summary>
    /// Only nullness counts: an empty Text is still a text stamp.
    /// </summary>
    public string? Text { get; set; }                 // non-null => text stamp, rendered at stamp time
    public string Colour { get; set; } = "#E53935";   // text stamps only
    public bool WithDate { get; set; }                // text stamps only
    public string? File { get; set; }                 // png in the library folder; null for text
    public double? Dpi { get; set; }                  // image stamps only

    public bool IsText => Text != null;
}

public sealed class StampLibrary
{
    public const double TextDpi = 400;                // a chunky, legible stamp at its default size
    public const double ImageDpi = 150;

    public List<StampEntry> Entries { get; private set; } = new();

    static string Folder => Path.Combine(AppSettings.Folder, "stamps");
    static string IndexPath => Path.Combine(Folder, "stamps.json");
    static readonly JsonSerializerOptions Json = new() { WriteIndented = true };

    /// <summary>
    /// A missing or unreadable index gives an empty library; the next Save then overwrites the
    /// unreadable file.
    /// </summary>
    public static StampLibrary Load()
    {
        var lib = new StampLibrary();
        try
        {
            if (File.Exists(IndexPath))
                lib.Entries = JsonSerializer.Deserialize<List<StampEntry>>(File.ReadAllText(IndexPath)) ?? new();
        }
        catch { }
        return lib;
    }

    void Save()
    {
        Directory.CreateDirectory(Folder);
        // The whole index is rewritten on every change.
        File.WriteAllText(IndexPath, JsonSerializer.Serialize(Entries, Json));
    }

    public StampEntry AddImage(string name, byte[] image, double? dpi = null)
    {
        var e = new StampEntry { Name = name, Dpi = dpi };
        // Data starting FF D8 (JPEG) is stored as .jpg, and everything else as .png, including
        // data under two bytes.
        e.File = e.Id + (image is { Length: >= 2 } && image[0] == 0xFF && image[1] == 0xD8 ? ".jpg" : ".png");
        Directory.CreateDirectory(Folder);
        // The file is written before the entry is indexed, so a failed write leaves no entry
        // behind.
        File.WriteAllBytes(Path.Combine(Folder, e.File), image);
        Entries.Add(e);
        Save();
        return e;
    }

    public StampEntry AddText(string text, string colour, bool withDate)
    {
        var e = new StampEntry { Name = withDate ? text + " + date" : text, Text = text, Colour = colour, WithDate = withDate };
        Entries.Add(e);
        Save();
        return e;
    }

    public void Remove(StampEntry entry)
    {
        // The entry leaves the index before its file is deleted, so a failed delete leaves only an
        // orphan file.
        Entries.Remove(entry);
        Save();
        if (entry.File is string f) File.Delete(Path.Combine(Folder, f));
    }

    /// The image a stamp is drawn with - rendered on the spot for text stamps.
    public byte[] Image(StampEntry entry) => entry.Text is string text
        ? RenderText(text, entry.Colour, entry.WithDate ? Today : null)
        : File.ReadAllBytes(Path.Combine(Folder, entry.File!));

    /// <summary>
    /// Invariant culture keeps the slashes literal whatever the user's locale.
    /// </summary>
    public static string Today => DateTime.Today.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture);

    /// A rounded red (or whatever colour) box with the text in it and, optionally,
    /// the date underneath.
    public static byte[] RenderText(string text, string colour, string? date)
    {
        var color = SKColor.Parse(colour);
        using var bold = SKTypeface.FromFamilyName("Arial", SKFontStyle.Bold) ?? SKTypeface.Default;
        using var main = new SKFont(bold, 100, 1, 0);
        using var dateFont = new SKFont(bold, 54, 1, 0);
        main.GetFontMetrics(out var m); dateFont.GetFontMetrics(out var dm);
        // The fallbacks are about 0.72 of the font size: 100 × 0.72 = 72, 54 × 0.72 ≈ 39.
        float mainCap = m.CapHeight > 0 ? m.CapHeight : 72f, dateCap = dm.CapHeight > 0 ? dm.CapHeight : 39f;

        // The 81.6 adds 40.8 on each side: text 300 wide gives w = ceil(381.6) = 382.
        int w = (int)Math.Ceiling(Math.Max(main.MeasureText(text), date == null ? 0 : dateFont.MeasureText(date)) + 81.6f);
        float y1 = 34 + mainCap;                                  // baseline of the main line
        float y2 = date == null ? y1 : y1 + 40 + dateCap;         // baseline of the date line
        // Padding is 34 above and below, with a 40 gap before the date. With no date and a cap
        // height of 72, h = ceil(34 + 72 + 34) = 140.
        int h = (int)Math.Ceiling(y2 + 34);

        using var surface = SKSurface.Create(new SKImageInfo(w, h, SKColorType.Rgba8888, SKAlphaType.Premul));
        var c = surface.Canvas;
        c.Clear(SKColors.Transparent);
        // A stroke of 9 centred 4.5 in from the edge stays inside the bitmap without clipping.
        using (var box = new SKPaint { Color = color, IsAntialias = true, Style = SKPaintStyle.Stroke, StrokeWidth = 9 })
            c.DrawRoundRect(new SKRect(4.5f, 4.5f, w - 4.5f, h - 4.5f), 18, 18, box);
        using var ink = new SKPaint { Color = color, IsAntialias = true };
        c.DrawText(text, w / 2f, y1, SKTextAlign.Center, main, ink);
        if (date != null)
            c.DrawText(date, w / 2f, y2, SKTextAlign.Center, dateFont, ink);
        using var snap = surface.Snapshot();
        using var png = snap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }
}
