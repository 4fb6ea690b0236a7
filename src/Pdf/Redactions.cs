using Avalonia;

namespace PdfTool.Pdf;

/// <summary>How a redacted part of the page is filled in.</summary>
public enum RedactStyle { Black, White, Blur }

/// <summary>One area of one page the owner wants taken out of the produced copy.</summary>
/// <param name="Area">The area on the page.</param>
public sealed record Redaction(Rect Area, RedactStyle Style);
