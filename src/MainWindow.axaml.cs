using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Threading;
using SkiaSharp;
using System.Runtime.InteropServices;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Rendering.Composition;
using Avalonia.VisualTree;
using PdfSharp.Pdf;
using PdfSharpDoc = PdfSharp.Pdf.PdfDocument;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

public partial class MainWindow : Window
{
    // Everything above the page region: title bar, file controls, navigation,
    // zoom, page operations. In reading mode this whole block collapses, so that
    // the one thing the user came to do - reading the drawing - gets the window.
    private bool _viewing;
    private Button _editButton;
    private Button _prevButton;
    private Button _nextButton;
    private Border _counter;
    private TextBlock _counterText;
    private Border _cropBar;
    private TextBlock _cropText;
    // The folder listing, keyed by folder. Opening a drawing in the same folder as
    // the last one - the normal way through engineering plans - then needs no
    // directory scan, which on a busy network share is most of the wait.
    private (string FolderKey, List<string> Files)? _folderCache;

    // Floors on how far out and in anyone zooms. Without them "zoom in" is a
    // one-way street and nothing gets back to fit-to-width.
    private const double MinZoom = 0.05;
    /// <summary>
    /// 16 is 1600%, and MinZoom is 5%. ZoomSteps stays inside both bounds, so stepping never walks
    /// past a limit.
    /// </summary>
    private const double MaxZoom = 16;

    private bool _syncingThumbs;     // a scroll-spy update in flight, so that it doesn't
                                     // feed back into SelectThumbs and scroll the page

    private bool _updateQueued;
    /// <summary>
    /// True while reading mode has the toolbars collapsed.
    /// </summary>
    private bool _reader;
    /// <summary>
    /// Reading mode records the window state, fit mode and zoom on entry, so leaving it restores
    /// all three to what the user had.
    /// </summary>
    private WindowState _stateBeforeReader;
    private FitMode _fitBeforeReader;
    private double _zoomBeforeReader;

    // A click on a bookmark (or a thumbnail) names a page, and then the viewer
    // scrolls there smoothly - and does not finish at the named page: it finishes
    // wherever the scroll came to rest, and the scroll is the one thing the
    // viewer cannot know in advance, because it depends on every page. So a step
    // that lands on page p merely almost-reaches its target, the scroll-spy
    // writes back the page it actually arrived at, and the title contradicts the
    // button: a position three or four pages out when you clicked once, and a
    // different one each time you click again. So a click pins its target
    // outright - the step goes where it was asked to go, whatever the scroll
    // says - for long enough that no second update lands before the first has
    // done its work, at which point the viewer follows the scroll again. A
    // newer pin - the next click - always supersedes the older one; the generation
    // is only a safety net for a check that is somehow still in flight.
    private int? _pinnedPage;
    /// <summary>
    /// Each new pin takes the next generation, and a delayed check releases the pin only if the
    /// generation it captured is still current.
    /// </summary>
    private int _pinGeneration;

    private Point? _panStart;
    /// <summary>
    /// Panning sets the scroll offset from this start value plus the pointer's travel since
    /// _panStart, so drift cannot build up over a long drag.
    /// </summary>
    private Vector _panOffsetStart;      // the scroll position, where the stroke began

    /// <summary>
    /// Bookmark destinations are only valid for this session. After another document opens they
    /// have to be rebuilt, not followed.
    /// </summary>
    private PdfSession _bookmarkSession; // the session the bookmark destinations belong to



    private bool _gripDragging;
    private Dock _gripTarget;
    private bool _closeConfirmed;
    private (Point Start, int Index)? _thumbPress; // arms a thumbnail drag
    private bool _thumbDragging;
    /// <summary>
    /// A click that might turn into a thumbnail drag holds its selection here and applies it only
    /// if no drag follows.
    /// </summary>
    private int? _deferredSelect;

    /// <summary>
    /// The slot a dragged thumbnail will land in. With n pages it runs from 0 to n, where n means
    /// after the last page.
    /// </summary>
    private int _dropIndex;             // the caret's position
    private FieldType _fieldType = FieldType.Text;  // what the field button draws
    private string _lastRadioGroup;     // a group this session

    private PageView _inkPage;            // the page the stroke has to stay on
    private bool _inkFromPen;             // the pointer that drew it
    private bool _inkErasing;             // the stroke didn't draw, it erased
    private int _inkErased;               // how much, for the status bar
    /// <summary>
    /// Same scheme for ink: only the stroke with the current id may commit its draft.
    /// </summary>
    private int _inkDraftId;              // the stroke under way

    private Tool _tool;
    private (int Page, int Index)? _selected;
    private DragMode _drag;
    /// <summary>
    /// Stays on the page where the drag began, so moving over a neighbouring page does not hand the
    /// marking to that page.
    /// </summary>
    private PageView _dragPage; // the page the drag began on; unchanged while it lasts
    private Point _dragStart;
    private Markup _dragOriginal;        // markings are records; the drag edits a copy
                                        // and swaps it in, so the register sees it change
    private TextBox _textEditor;         // the text box while one is being typed
    private PageView _textPage;          // the page it's being typed on
    /// <summary>
    /// Committing with this null adds a new box; otherwise the edit replaces this record.
    /// </summary>
    private Markup _textOriginal;        // null when typing a brand-new box
    private Markup _textPending;         // the new box, before the rest of its record comes
                                        // from the text box
    private Point _textAt;


    // A tool picked once goes away afterwards - the way Word's format painter does,
    // and the way everyone expects. Double-click a tool to keep drawing with it:
    // engineers mark up one sheet many times over, and finishing with the pointer
    // after every rectangle would be the punishment for doing it properly. The ink
    // eraser is the other sticky tool - a drag of a pen can be eight separate
    // strokes, and fetching the tool again between them would be unusable.
    //
    // The pen's side button erases the same way engineers' tablets do: it holds
    // time, not a setting, and lets go when the Pointer returns to the page -
    // because a tablet's button does not mean "keep erasing" the way double-clicking
    // the eraser does, it means erase while I have the pen on its end.
    private bool _stickyTool;
    /// <summary>
    /// Null until a picture is chosen. _stampPixels only means something once this is set.
    /// </summary>
    private byte[] _stamp;                 // the picture, normalised to PNG
    private PixelSize _stampPixels;        // and its size, for keeping the aspect ratio

    // The markings the list is showing; the selection is wired once for the
    // window's life, so they need to be findable from it. The key is the list
    // that was built, not the sheet it came from.
    private object _listedKey;
    /// <summary>
    /// Set while the list is filled from code, so the selection handler does not treat that as a
    /// user choice.
    /// </summary>
    private bool _syncingMarkupList;

    /// <summary>
    /// Raised once, so the paper-size warning does not come back on every later measurement in this
    /// window.
    /// </summary>
    private bool _paperWarned;

    // One drag-in-progress turned into a background render; the key is its identity
    // ((session, page) reference compare), so a finished render that's no longer
    // the active area's draft can be ignored.
    private PageView _areaPage;
    /// <summary>
    /// Bumped with each new area drag. A render that finishes under an older id is dropped.
    /// </summary>
    private int _areaDraftId;

    // Re-entrancy guard: cleared the instant the dispatcher simulates Ctrl+P, so the
    // MenuFlyout's own OpenItemAsSimulatedTap can't pick the same entry a second time.
    private bool _printing;

    // How close, in on-sheet points, a browser click must land to an endpoint to
    // jump to that measurement rather than start a new one - half a point is about
    // the width of a hand-drawn callout line, far tighter than the 4pt tolerance
    // the measurements suite calls "the same point", and loose enough that it
    // doesn't need a microscope to use.
    private const double SnapRadiusPixels = 8;
    /// <summary>
    /// The page that currently shows the snap marker, so that one page can be cleared when the
    /// pointer moves to another.
    /// </summary>
    private PageView _snapMarkerPage;

    private string _stampEntryId;

    // A session with no text at all isn't an error, and isn't worth refusing the
    // drag over - the page is almost certainly a scan, or AutoCAD surveying its
    // text as polylines, which no viewer can select either.
    private const string NoTextMessage =
        "This page has no selectable text: it's a scan, or the CAD program exported its text as linework.";

    private TextSelection _textSelection;
    private PageView _selectingPage;     // the page the drag began on

    // One search under way and its cancellation source.
    private bool _findDone;
    /// <summary>
    /// Each new search replaces this source; the old one has to be cancelled first so its results
    /// stop arriving for a search that no longer exists.
    /// </summary>
    private CancellationTokenSource _findCts;

    private PdfSession _findSession;
    /// <summary>
    /// Search hits are placed with the page heights from this layout, so it must belong to the same
    /// session as _findSession.
    /// </summary>
    private List<PageEntry> _findLayout;    // the page heights FitTo computed, not 11in each

    /// <summary>A non-empty PDFTOOL_UPDATE_URL points the check elsewhere, as PDFTOOL_SETTINGS does the settings.</summary>
    private static readonly string UpdateUrl = Environment.GetEnvironmentVariable("PDFTOOL_UPDATE_URL") is { Length: > 0 } custom
        ? custom : "https://software.example/api/software/latest?tool=image-tool";

    /// <summary>
    /// Set while a check is under way, so a second trigger does not start an overlapping request.
    /// </summary>
    private bool _checkingForUpdates;

    /// <summary>
    /// Windows' natural string comparison, so "Sheet 2" sorts before "Sheet 10". It returns a
    /// negative, zero or positive result like any comparer, and it is resolved only when first
    /// called, so a platform without shlwapi.dll fails at that call with DllNotFoundException
    /// rather than at startup.
    /// </summary>
    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
    private static extern int StrCmpLogicalW(string a, string b);

}
