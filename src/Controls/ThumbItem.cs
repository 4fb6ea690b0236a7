using Avalonia;
using Avalonia.Media.Imaging;
using PdfTool.Pdf;
namespace PdfTool.Controls;
/// <summary>
/// One thumbnail in the page grid: the page, its rotation and its size on screen, plus the image and
/// label once they are known.
/// </summary>
public sealed class ThumbItem : System.ComponentModel.INotifyPropertyChanged
{
    public const double ThumbWidth = 116;
    private Avalonia.Media.Imaging.Bitmap? _image;
    private string _label = "";

    public ThumbItem(int source, int rotation, Avalonia.Size displaySizePt)
    {
        Source = source;
        Rotation = rotation;
        Width = ThumbWidth;
        // The height keeps the page's aspect ratio at a fixed 116 DIP width; a zero-width page
        // size would give an infinite or NaN height.
        Height = ThumbWidth * displaySizePt.Height / displaySizePt.Width;
        // Starts at -1 so the first real request is never mistaken for one already made.
        RequestedPriority = -1;
    }

    public int Source { get; }
    public int Rotation { get; }
    public double Width { get; }
    public double Height { get; }

    /// <summary>The priority this thumbnail is currently asking at; -1 while it asks for nothing.</summary>
    public int RequestedPriority { get; set; }

    public string Label
    {
        get => _label;
        set
        {
            // Setting the same text raises no change notification.
            if (_label == value) return;
            _label = value;
            PropertyChanged?.Invoke(this, new(nameof(Label)));
        }
    }

    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;

    public Bitmap? Image
    {
        get => _image;
        set
        {
            // Always notifies, even for the same bitmap, and never disposes the old one; ownership
            // stays with the caller.
            _image = value;
            PropertyChanged?.Invoke(this, new(nameof(Image)));
        }
    }
}
