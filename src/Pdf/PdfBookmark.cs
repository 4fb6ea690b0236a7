using System.Collections.Generic;

namespace PdfTool.Pdf
{
    public class PdfBookmark
    {
        /// <summary>The children, or null when the node has none.</summary>
        public IReadOnlyList<PdfBookmark>? Children { get; set; }

        /// <summary>The text shown for the bookmark.</summary>
        public string? Title { get; set; }
    }
}
