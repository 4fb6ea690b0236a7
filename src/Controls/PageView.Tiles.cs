using Avalonia;
using PdfTool.Pdf;
namespace PdfTool.Controls;

/// <summary>The geometry of a page on screen, and the detail tile's request.</summary>
public sealed partial class PageView
{
    /// <summary>View points to display DIPs: the page turned clockwise by Rotation, then scaled.</summary>
    public Matrix ViewToDisplay
    {
        get
        {
            var (w, h) = (_baseSizePt.Width, _baseSizePt.Height);
            var turn = ((Rotation % 4 + 4) % 4) switch
            {
                1 => new Matrix(0, 1, -1, 0, h, 0),
                2 => new Matrix(-1, 0, 0, -1, w, h),
                3 => new Matrix(0, -1, 1, 0, 0, w),
                _ => Matrix.Identity,
            };
            return turn * Matrix.CreateScale(DisplayScale, DisplayScale);
        }
    }

    public Size DisplaySize => new(_sizePt.Width * DisplayScale, _sizePt.Height * DisplayScale);

    /// <summary>The turned page in device pixels at <paramref name="scale"/> pixels per point.</summary>
    public PixelSize PixelsAt(double scale) => new(
        Math.Max(1, (int)Math.Round(_sizePt.Width * scale)),
        Math.Max(1, (int)Math.Round(_sizePt.Height * scale)));

    /// <summary>The base image's scale: the wanted one, capped at MaxBasePixels and quantised to
    /// 1/64 so repeated requests compare equal.</summary>
    private double BaseScaleFor(double wanted)
    {
        var cap = Math.Sqrt(MaxBasePixels / (_sizePt.Width * _sizePt.Height));
        return Math.Min(Math.Round(wanted * 64) / 64, cap);
    }

    /// <summary>Renders the visible slice <paramref name="view"/> (in this control's DIPs) at the
    /// target scale, replacing the detail tile when it arrives.</summary>
    private void RequestDetail(Rect view, double scale)
    {
        var generation = ++_detailGeneration;
        var page = PixelsAt(scale);
        var size = DisplaySize;
        var left = Math.Clamp((int)Math.Floor(view.X / size.Width * page.Width), 0, page.Width - 1);
        var top = Math.Clamp((int)Math.Floor(view.Y / size.Height * page.Height), 0, page.Height - 1);
        var right = Math.Clamp((int)Math.Ceiling(view.Right / size.Width * page.Width), left + 1, page.Width);
        var bottom = Math.Clamp((int)Math.Ceiling(view.Bottom / size.Height * page.Height), top + 1, page.Height);
        var rect = new PixelRect(left, top, right - left, bottom - top);
        _session.Enqueue(new RenderJob
        {
            PageIndex = Source,
            Rotation = Rotation,
            PageSize = page,
            Clip = rect,
            Priority = DetailPriority,
            IsWanted = () => _active && _detailGeneration == generation,
            Completed = bitmap =>
            {
                _detail?.Dispose();
                _detail = bitmap;
                _detailFraction = new Rect((double)rect.X / page.Width, (double)rect.Y / page.Height,
                    (double)rect.Width / page.Width, (double)rect.Height / page.Height);
                InvalidateVisual();
            },
        });
    }
}
