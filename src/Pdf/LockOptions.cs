/*
 * Carries three settings: two flags and an optional password, which may be null.
 */
namespace PdfTool.Pdf;

public sealed record LockOptions(
    bool Flatten,
    bool BlockEditing,
    string? OpenPassword);
