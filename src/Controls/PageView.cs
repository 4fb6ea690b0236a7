using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using PdfTool.Pdf;
namespace PdfTool.Controls;
/// <summary>Text selection and search highlight rectangles in view coordinates.</summary>
public sealed record TextMarks(
    IReadOnlyList<Rect> Selection,
    IReadOnlyList<Rect> Matches,
    IReadOnlyList<Rect> Current);

/// <summary>
/// One output page as tiles: a fit-to-page base image plus a detailed slice of what is visibly on
/// screen, rendered again when the zoom or the scroll position changes. The size is known before any
/// rendering happens, so Avalonia can arrange the column of thousands of pages while only a few of them
/// have pixels behind them.
/// </summary>
public sealed partial class PageView : Control
{
    /// <summary>
    /// 72 postscript points make an inch and 96 device-independent pixels make an inch, so one
    /// point is 4/3 of a DIP at zoom 1.
    /// </summary>
    public const double PointsToDip = 96.0 / 72.0;
    /// <summary>Upper limit on the pixel count of the base image.</summary>
    private const double MaxBasePixels = 8_000_000;

    // Render queue priorities: a page near the viewport, a page on screen, and its detail tile.
    private const int NearPriority = 2;
    /// <summary>
    /// Higher numbers are meant to come first, so a detail tile outranks any base image and an
    /// on-screen base outranks a near one.
    /// </summary>
    private const int VisiblePriority = 3;
    private const int DetailPriority = 4;

    private PdfSession _session;
    public int Source { get; }
    public int Rotation { get; }
    private readonly Size _sizePt;
    private readonly Size _baseSizePt;
    private bool _active;

    private Bitmap? _base;
    private double _baseScale;
    private double _pendingBaseScale;
    private int _pendingBasePriority;
    /// <summary>
    /// Bumped on every new base request and on release, so a job finishing late for an older
    /// request sees IsWanted false and is dropped.
    /// </summary>
    private int _baseGeneration;

    private Bitmap? _detail;
    private Rect _detailFraction;
    /// <summary>
    /// Bumped whenever the detail tile goes stale (zoom change, drop, release, session switch), so
    /// late detail results can be ignored by generation.
    /// </summary>
    private int _detailGeneration;

    public int HiddenId { get; set; } = -1;

    /// <summary>The markup that is selected right now. Outlined in the screen editor, and the only
    /// one that may be deleted with the Delete key.</summary>
    public int SelectedId { get; set; } = -1;

    public PageView(PdfSession session, int source, int rotation)
    {
        _session = session;
        Source = source;
        Rotation = rotation;
        // Page sizes come from the session in points, before any rotation.
        _baseSizePt = session.PageSizes[source];
        // Odd quarter turns swap width and height, for example a 612 x 792 page at rotation 1
        // becomes 792 x 612.
        _sizePt = RotatedSize(_baseSizePt, rotation);
        ClipToBounds = true;
    }

    private IReadOnlyList<Markup> _markups = Array.Empty<Markup>();

    /// <summary>The saved markups that are visible on this page, in view coordinates.</summary>
    public IReadOnlyList<Markup> Markups
    {
        get => _markups;
        set
        {
            _markups = value;
            InvalidateVisual();
        }
    }

    /// <summary>What is being drawn right now but not saved yet, in view coordinates.</summary>
    public Markup? Draft { get; set; }

    /// <summary>Millimetres per postscript point of the document, to give lengths and areas in the
    /// document's own unit alongside the point reading.</summary>
    public double? MmPerPoint { get; set; }
    public DistanceUnit Unit { get; set; }
    public TextMarks? TextMarks { get; set; }
    /// <summary>Where a gesture in progress has snapped to, in view coordinates, and what it snapped to.</summary>
    public (Point Where, SnapKind Kind)? SnapMarker { get; set; }
    /// <summary>
    /// DIPs per document point on screen, for example 4/3 at 100% zoom or 2.67 at 200%.
    /// </summary>
    public double DisplayScale => PointsToDip * _zoom;
    public Point ToView(Point display) => ViewToDisplay.Invert().Transform(display);
    public Point ToDisplay(Point view) => ViewToDisplay.Transform(view);

    public static Size RotatedSize(Size size, int rotation) =>
        rotation % 2 != 0 ? new Size(size.Height, size.Width) : size;

    public Size SizeInPoints => _sizePt;

    public Func<Bitmap?>? Placeholder { get; init; }

    private double _zoom = 1;
    public double Zoom
    {
        get => _zoom;
        set
        {
            // Exact equality is enough here because it only avoids a needless remeasure and a
            // detail invalidation for the same value.
            if (value == _zoom) return;
            _zoom = value;
            // The old detail tile was cut for the previous zoom and can't be reused at the new
            // one.
            _detailGeneration++;
            InvalidateMeasure();
            InvalidateVisual();
        }
    }

    private double RenderScaling =>
        TopLevel.GetTopLevel(this)?.RenderScaling ?? 1;

    /// <summary>
    /// Device pixels per point, so a 2x display asks for twice the pixels of a 1x display at the
    /// same zoom.
    /// </summary>
    private double TargetScale => PointsToDip * _zoom * RenderScaling;

    protected override Size MeasureOverride(Size availableSize) => DisplaySize;

    /// <summary>Called by the grid when the page becomes (or stops being) visible, and when the
    /// visible part of the viewport changes.</summary>
    public void UpdateView(Rect? visible, bool allowDetail)
    {
        // A null slice means the page left the neighbourhood of the viewport, so its pixels are
        // freed.
        if (visible is not { } view) { Release(); return; }
        _active = true;

        var wanted = TargetScale;
        var baseScale = BaseScaleFor(wanted);
        // A page with a non-empty visible slice is on screen; one that is only near the viewport
        // asks at a lower priority.
        var onScreen = view.Width > 0 && view.Height > 0;
        var priority = onScreen ? VisiblePriority : NearPriority;

        // Scales within 1% are treated as equal, so small float drift doesn't request the same
        // base image again.
        var haveBase = _base is not null && Math.Abs(_baseScale - baseScale) / baseScale < 0.01;
        // A pending request is reused only if it asked at the same scale and at least this
        // priority; a page that moves on screen asks again at the higher priority.
        var pending = _pendingBaseScale > 0
                      && Math.Abs(_pendingBaseScale - baseScale) / baseScale < 0.01
                      && _pendingBasePriority >= priority;
        if (!haveBase && !pending)
            RequestBase(baseScale, priority);

        // The detail tile covers the visible slice at the target scale. It is not needed when the
        // base image already reaches that scale.
        if (baseScale >= wanted * 0.99) { DropDetail(); return; }
        if (allowDetail && onScreen)
            RequestDetail(view, wanted);
    }

    private void RequestBase(double scale, int priority)
    {
        // Captured by the IsWanted closure; any later request or release makes this job unwanted.
        var generation = ++_baseGeneration;
        _pendingBaseScale = scale;
        _pendingBasePriority = priority;
        _session.Enqueue(new RenderJob
        {
            PageIndex = Source,
            Rotation = Rotation,
            PageSize = PixelsAt(scale),
            Priority = priority,
            IsWanted = () => _active && _baseGeneration == generation,
            Completed = bitmap =>
            {
                // The old base is disposed only when its replacement arrives, so the page never
                // goes blank in between.
                _base?.Dispose();
                _base = bitmap;
                _baseScale = scale;
                // Clearing the pending scale lets the next UpdateView decide afresh whether
                // another request is needed.
                _pendingBaseScale = 0;
                InvalidateVisual();
            },
        });
    }

    private void DropDetail()
    {
        // Bumped even when there is no tile, so a detail render still in flight is not applied.
        _detailGeneration++;
        if (_detail is null) return;
        _detail.Dispose();
        _detail = null;
        InvalidateVisual();
    }

    /// <summary>
    /// The cached base stays on screen, but pending jobs from the old session are cancelled through
    /// the generation counters.
    /// </summary>
    public void SwitchSession(PdfSession session)
    {
        _session = session;
        _pendingBaseScale = 0;
        _baseGeneration++;
        _detailGeneration++;
    }

    public void Release()
    {
        // Idempotent: a page that is already released keeps its counters and does nothing.
        if (!_active) return;
        _active = false;
        _pendingBaseScale = 0;
        _baseGeneration++;
        _detailGeneration++;
        _base?.Dispose();
        _base = null;
        _detail?.Dispose();
        _detail = null;
    }

    public override void Render(DrawingContext context)
    {
        var bounds = Bounds;
        var full = new Rect(bounds.Size);
        // The paper itself under PDF's transparent background.
        context.FillRectangle(Brushes.White, full);

        using (context.PushRenderOptions(new RenderOptions
            { BitmapInterpolationMode = BitmapInterpolationMode.HighQuality }))
        {
            // The placeholder only shows until the first base image has arrived.
            var image = _base ?? Placeholder?.Invoke();
            if (image is not null)
                context.DrawImage(image, new Rect(0, 0, image.PixelSize.Width, image.PixelSize.Height), full);
            if (_detail is not null)
            {
                // The detail rectangle is kept as fractions of the page, so it lines up at any
                // control size, for example X 0.5 on a 800 DIP wide page starts at 400.
                var rect = new Rect(
                    _detailFraction.X * full.Width,
                    _detailFraction.Y * full.Height,
                    _detailFraction.Width * full.Width,
                    _detailFraction.Height * full.Height);
                context.DrawImage(_detail, new Rect(0, 0, _detail.PixelSize.Width, _detail.PixelSize.Height), rect);
            }
        }

        if (TextMarks is { } marks)
            DrawTextMarks(context, marks);

        if (_markups.Count > 0 || Draft is not null)
            DrawMarkups(context);
        if (SnapMarker is { } snap)
        {
            var p = ToDisplay(snap.Where);
            switch (snap.Kind)
            {
                case SnapKind.End:
                    context.DrawRectangle(null, SnapPen, new Rect(p.X - 5, p.Y - 5, 10, 10));
                    break;
                case SnapKind.Intersection:
                    context.DrawLine(SnapPen, new Point(p.X - 5, p.Y - 5), new Point(p.X + 5, p.Y + 5));
                    context.DrawLine(SnapPen, new Point(p.X - 5, p.Y + 5), new Point(p.X + 5, p.Y - 5));
                    break;
                case SnapKind.OnLine:
                    context.DrawEllipse(null, SnapPen, p, 5, 5);
                    break;
                default:
                    var triangle = new StreamGeometry();
                    using (var c = triangle.Open())
                    {
                        c.BeginFigure(new Point(p.X, p.Y - 6), false);
                        c.LineTo(new Point(p.X + 5.5, p.Y + 4));
                        c.LineTo(new Point(p.X - 5.5, p.Y + 4));
                        c.EndFigure(true);
                    }
                    context.DrawGeometry(null, SnapPen, triangle);
                    break;
            }
        }
    }

    private void DrawTextMarks(DrawingContext context, TextMarks marks)
    {
        // Normalize keeps the rectangle valid when the transform flips an axis and TopLeft maps
        // below or right of BottomRight.
        Rect OnScreen(Rect r) => new Rect(ToDisplay(r.TopLeft), ToDisplay(r.BottomRight)).Normalize();
        foreach (var r in marks.Matches)
            context.FillRectangle(MatchBrush, OnScreen(r));
        foreach (var r in marks.Current)
            context.DrawRectangle(CurrentMatchBrush, CurrentMatchPen, OnScreen(r).Inflate(1));
        foreach (var r in marks.Selection)
            context.FillRectangle(SelectionBrush, OnScreen(r));
    }

    private static readonly IBrush SelectionBrush = new SolidColorBrush(Color.Parse("#593B82F6"));
    private static readonly IBrush MatchBrush = new SolidColorBrush(Color.Parse("#66FFD400"));
    private static readonly IBrush CurrentMatchBrush = new SolidColorBrush(Color.Parse("#99FF8A00"));
    private static readonly Pen CurrentMatchPen = new(new SolidColorBrush(Color.Parse("#E65100")), 1.5);
    private static readonly Pen SnapPen = new(new SolidColorBrush(Color.Parse("#E91E63")), 1.6);

    private void DrawMarkups(DrawingContext context)
    {
        // Drawn in display points scaled, while what is saved - and what hit testing uses - is in
        // postscript points. One transform does the rest, so the tools never see the zoom.
        using var _ = context.PushTransform(ViewToDisplay);
        var numbers = Markup.CountNumbers(_markups);
        string Note(Markup m)
        {
            if (m.Kind == MarkupKind.Count)
                return numbers.TryGetValue(m.Id, out var n) ? n.ToString() : (_markups.Count(x => x.Kind == MarkupKind.Count && x.Series == m.Series) + 1).ToString();
            return Measurement.Label(m, MmPerPoint, Unit);
        }

        foreach (var m in _markups)
            if (m.Id != HiddenId)
            {
                MarkupPainter.Draw(context, m, Note(m));
                // While something is being drawn, the selection outline stays off.
                if (m.Id == SelectedId && Draft is null)
                    MarkupPainter.DrawSelection(context, m, DisplayScale);
            }
        if (Draft is not null)
        {
            MarkupPainter.Draw(context, Draft, Note(Draft));
            // A draft that is itself the selected markup, for example one being edited, still gets
            // its outline.
            if (Draft.Id == SelectedId) MarkupPainter.DrawSelection(context, Draft, DisplayScale);
        }
    }
}
