/*
 * Nested types that hold the main window's per-document state. Each open document keeps its
 * session, bytes, page layout, markups, page scales and undo/redo stacks, along with the saved
 * copies used to detect unsaved changes. The remaining records carry page controls, markup list
 * rows, text selections and search hits.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering;
using Avalonia.Threading;
using PdfTool.Pdf;
using SkiaSharp;
using System.Collections.Immutable;

namespace PdfTool;

public partial class MainWindow : Window
{
    /// <summary>
    /// One undo or redo snapshot: the layout, markups and scales to restore, plus a label for the
    /// step.
    /// </summary>
    sealed record UndoState(List<PageEntry> Layout, ImmutableDictionary<int, ImmutableList<Markup>> Markups, ImmutableDictionary<int, double> Scales, string Label);

    sealed class DocumentTab
    {
        public PdfSession? Session;
        public byte[]? Bytes;
        public string? Password;
        public string? Path;
        public bool OverwriteConfirmed;
        public List<PageEntry> Layout = NoPages;
        public List<PageEntry> SavedLayout = NoPages;
        /// <summary>
        /// Page controls keyed by layout position together with source page, so one source page
        /// placed twice gets two slots.
        /// </summary>
        public readonly Dictionary<(int LayoutIndex, int Source), Slot> Slots = new();
        public readonly Stack<UndoState> Undo = new();
        public readonly Stack<UndoState> Redo = new();
        public ImmutableDictionary<int, ImmutableList<Markup>> Markups = ImmutableDictionary<int, ImmutableList<Markup>>.Empty;
        public ImmutableDictionary<int, ImmutableList<Markup>> SavedMarkups = ImmutableDictionary<int, ImmutableList<Markup>>.Empty;
        public ImmutableDictionary<int, double> Scales = ImmutableDictionary<int, double>.Empty;
        public ImmutableDictionary<int, double> SavedScales = ImmutableDictionary<int, double>.Empty;
        public ImmutableDictionary<int, double> FileScales = ImmutableDictionary<int, double>.Empty;
        public double Zoom = 1;
        public FitMode Fit = FitMode.Width;
        public int CurrentPage;
        public Vector Offset;
        public List<ImageInfo>? Images;
        /// <summary>
        /// The comparisons are by reference, so any newly assigned list or dictionary marks the tab
        /// dirty even when its contents match the saved copy; a tab with no session is never dirty.
        /// </summary>
        public bool IsDirty => Session is not null && (Layout != SavedLayout || Markups != SavedMarkups || Scales != SavedScales);
        /// <summary>
        /// Empty when the tab has no file path.
        /// </summary>
        public string Name => Path is not null ? System.IO.Path.GetFileName(Path) : "";
    }

    sealed record Slot(PdfTool.Controls.PageView View, Border Frame, PdfTool.Controls.ThumbItem Thumb);
    sealed record MarkupRow(int LayoutIndex, int Source, Markup Markup, int Number) { }

    sealed record TextSelection(int Source, Pdf.PageText Text, int Anchor, int Caret)
    {
        /// <summary>
        /// Orders the anchor and caret, so anchor 8 with caret 3 gives Start 3 and End 8; equal
        /// values make the selection empty.
        /// </summary>
        public int Start => Math.Min(Anchor, Caret);
        public int End => Math.Max(Anchor, Caret);
        public bool IsEmpty => Start == End;
    }

    sealed record FindHit(int LayoutIndex, int Source, List<Rect> Boxes);
}
