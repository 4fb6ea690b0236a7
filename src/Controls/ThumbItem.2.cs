using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Templates;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace PdfTool.Controls
{
    public class ThumbItem
    {
        /// <summary>The page's proportions before its image has been drawn.</summary>
        public double Width { get; init; }
        /// <summary>
        /// Defaults to 1, so the aspect ratio Width/Height never divides by zero before the real
        /// size is set.
        /// </summary>
        public double Height { get; init; } = 1;
        public Bitmap? Image { get; set; }
        /// <summary>Underneath the thumbnail — the page number, or nothing at all.</summary>
        public string? Label { get; set; }
    }
}
