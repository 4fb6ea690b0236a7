namespace PdfTool.Pdf;

/// <summary>What a markup is. Saved by name; Ellipse to Cube are the closed shapes a fill applies to.</summary>
public enum MarkupKind
{
    Line, Arrow, Rectangle, Ellipse, Polygon, Area, Cube,
    Text, Stamp, Distance, Callout, Cloud, Link, Count, Ink, Redact, Field, Highlight, Crop,
    FilledBox, ObscureBox
}

/// <summary>How a closed shape is filled, in the order Hatch.Describe names them.</summary>
public enum FillStyle { None, Solid, Diagonal, BackDiagonal, Cross, Horizontal, Vertical, Grid }

/// <summary>The built in fonts, in the order MarkupFonts loads them.</summary>
public enum MarkupFont { Standard, Handwriting, Impact }

/// <summary>A reviewer's status for a markup; None until one is set.</summary>
public enum MarkupStatus { None, Open, Done, Rejected, Withdrawn }

/// <summary>How a line or leader ends; the zero value is the head a new arrow gets.</summary>
public enum LineEnd { ClosedArrow, None, OpenArrow, Tick, Dot }

/// <summary>How a line is dashed; Solid is the zero value a file without one reads as.</summary>
public enum LineType { Solid, Dashed, Dotted, DashDot, DashDotDot, Centre, Phantom }

/// <summary>The unit measurements are labelled in.</summary>
public enum DistanceUnit { Millimetres, Metres }

/// <summary>What a snap point lies on.</summary>
public enum SnapKind { End, Mid, Intersection, OnLine }

/// <summary>Which snap points are offered.</summary>
[Flags]
public enum SnapKinds { Ends = 1, Midpoints = 2, Intersections = 4, Nearest = 8 }

/// <summary>One- or two-sided printing; the values are the printer's duplex codes.</summary>
public enum PrintSides { One = 1, TwoSidedLongEdge = 2, TwoSidedShortEdge = 3 }

/// <summary>Which form control a field is.</summary>
public enum FieldType { Text, MultilineText, Checkbox, Radio, Dropdown, Date, Signature, Name }

/// <summary>How hard PdfCompressor works on a file.</summary>
public enum CompressionLevel { Lossless, Balanced, Small }

/// <summary>The picture formats a picture can be saved as.</summary>
public enum ImageFormat { Png, Jpeg, Webp }

/// <summary>Whether a save compresses the file.</summary>
public enum CompressOnSave { Ask, Always, Never }
