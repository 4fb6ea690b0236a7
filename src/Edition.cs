/*
 * Names this image edition of the app and reads its assembly name and version, keeping only three
 * parts of the version.
 */
using System;

namespace PdfTool;

// Constants describing the image edition of the app.
static class Edition
{
    public const bool IsImage = true;

    public const string Name = "Image Tool";
    public const string Id = "ImageTool";
    public const string Thing = "image"; // lowercase noun
    public const string Slug = "image-tool";
    public static string Assembly => typeof(Edition).Assembly.GetName().Name!;
    public static Version Version
    {
        // Build is -1 for a two-part version, so 2.1 becomes 2.1.0; no version at all gives 0.0.0.
        get { var v = typeof(Edition).Assembly.GetName().Version; return v is null ? new(0, 0, 0) : new(v.Major, v.Minor, Math.Max(v.Build, 0)); }
    }
}
