namespace PdfTool.Pdf;

/// <summary>Describes a form field in a PDF document: its type, name, options, and export value.</summary>
/// <param name="Type">The kind of field.</param>
/// <param name="Name">The field name (PDF field name / export name).</param>
/// <param name="Options">The available choice values.</param>
/// <param name="Required">Whether the field must be filled in.</param>
/// <param name="Export">The export value of the field.</param>
/// <param name="Tooltip">Short description of the field.</param>
/// <param name="Foreign">Whether the field was produced by another tool.</param>
public sealed record FormField(FieldType Type, string Name, string[] Options, bool Required = false, string Export = "", string Tooltip = "", bool Foreign = false);
