/*
 * Handles how the main window views a document: which page is shown, zoom and fit modes, hand
 * panning, full-screen reader mode, toast and badge overlays, the bookmarks sidebar, and docking
 * of the tool strip and toolbar. _currentPage, _zoom, _fit, _reader and _pinnedPage are shared by
 * nearly every method here. Steps that depend on the new layout are posted at Loaded priority so
 * they run after the layout pass. Sidebar and docking choices are written to _settings so they are
 * restored on the next run.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Documents;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using Avalonia.VisualTree;
using PdfSharp.Pdf;
using PdfTool.Controls;
using PdfTool.Pdf;
using System;
using System.Collections.Generic;
using System.Linq;

namespace PdfTool;

public partial class MainWindow : Window
{
  /// <summary>
  /// Keeps the view steady through a resize. An active fit mode recomputes the zoom for the new
  /// viewport. A pinned page, or any page in reader mode, is scrolled back into place after layout
  /// settles, because the resize shifts every page rectangle.
  /// </summary>
  private void OnViewportResized()
  {
    if (_fit != FitMode.None)
      ApplyFit();
    if (_pinnedPage != null || _reader)
      Avalonia.Threading.Dispatcher.UIThread.Post(() => GoToPage(_pinnedPage ?? _currentPage), Avalonia.Threading.DispatcherPriority.Loaded);
    QueueUpdate();
  }

  /// <summary>
  /// Holds a target page for 800 ms so resizes in that window return to it. Each pin bumps the
  /// generation so only the latest timer clears it: pin at 0 ms (gen 1), re-pin at 500 ms (gen 2);
  /// timer 1 fires at 800, sees gen 2 and leaves the pin; timer 2 clears it at 1300.
  /// </summary>
  private void PinPage(int index)
  {
    _pinnedPage = index;
    var generation = ++_pinGeneration;
    DispatcherTimer.RunOnce(() => { if (_pinGeneration == generation) _pinnedPage = null; }, TimeSpan.FromMilliseconds(800));
  }

  private void RequestThumb(ThumbItem thumb, int priority)
  {
    // A thumbnail already requested at an equal or higher priority is skipped. A request at a
    // higher priority enqueues a second job.
    if (_session == null || thumb.Image != null || thumb.RequestedPriority >= priority) return;
    thumb.RequestedPriority = priority;
    // The session is captured so the job's IsWanted check turns false once the thumbnail has an
    // image or no tab holds this session any more.
    var session = _session;
    var scaling = RenderScaling;
    session.Enqueue(new RenderJob
    {
      PageIndex = thumb.Source,
      Rotation = thumb.Rotation,
      PageSize = new PixelSize((int)Math.Round(thumb.Width * scaling), (int)Math.Round(thumb.Height * scaling)),
      Priority = priority,
      IsWanted = () => thumb.Image == null && _tabs.Any(t => t.Session == session),
      Completed = bitmap => thumb.Image = bitmap,
    });
  }

  private void GoToPage(int index)
  {
    if (_frames.Count == 0) return;
    // Out-of-range indexes clamp, so 999 in a 10-page document goes to the last page.
    index = System.Math.Clamp(index, 0, _frames.Count - 1);
    var origin = PanelOrigin();
    var rect = PageRect(index, origin);
    var view = ViewportRect;
    // A page whose height plus MaxZoom fits in the viewport is centred vertically. Otherwise its
    // top edge goes half a spacing below the viewport top. The offset is kept at 0 or more.
    var snap = rect.Height + MaxZoom <= view.Height ? rect.Center.Y - view.Height / 2 : rect.Y - Pages.Spacing / 2;
    Scroller.Offset = new Vector(Scroller.Offset.X, System.Math.Max(0, snap));
    _currentPage = index;
    UpdatePageUi();
    QueueUpdate();
  }

  private void ToggleSidebar()
  {
    // Ignored in reader mode. _sidebarWanted keeps the user's choice so SetReader can restore it
    // on exit.
    if (_reader) return;
    _sidebarWanted = !_sidebarWanted;
    Sidebar.IsVisible = _sidebarWanted;
  }

  private void UpdatePageUi()
  {
    UpdateScaleUi();
    UpdateImageChrome();
    var count = _frames.Count;
    // Left alone while focused so the number being typed isn't overwritten.
    if (!PageBox.IsFocused)
      PageBox.Text = count == 0 ? "" : $"{_currentPage + 1}";
    PageBox.IsEnabled = count > 0;
    PageCountText.Text = count == 0 ? "/ –" : $"/ {count}";
    PrevButton.IsEnabled = count > 0 && _currentPage > 0;
    NextButton.IsEnabled = count > 0 && _currentPage < count - 1;
    ZoomOutButton.IsEnabled = ZoomButton.IsEnabled = ZoomInButton.IsEnabled = count > 0;
    FitWidthButton.IsEnabled = FitPageButton.IsEnabled = ReaderButton.IsEnabled = FindButton.IsEnabled = count > 0;
    // Only syncs when at most one thumbnail is selected, so a multi-selection isn't collapsed.
    // _syncingThumbs marks this selection change as coming from code rather than the user.
    if (count > 0 && Thumbs.Selection.Count <= 1 && Thumbs.SelectedIndex != _currentPage)
    {
      _syncingThumbs = true;
      Thumbs.SelectedIndex = _currentPage;
      Thumbs.ScrollIntoView(_currentPage);
      _syncingThumbs = false;
    }
    if (_reader && count > 0)
    {
      ReaderBadgeText.Text = $"Page {_currentPage + 1} of {count}   ·   Esc to exit";
      ShowOverlay(ReaderBadge);
      // Restarting the timer lets each page change keep the badge up for the timer's full interval
      // again.
      _badgeTimer.Stop();
      _badgeTimer.Start();
    }
  }

  private void OnPageBoxKeyDown(object? sender, KeyEventArgs e)
  {
    if (e.Key == Key.Enter)
    {
      // The box is 1-based, so typing 3 goes to index 2. Text that isn't a number is ignored, and
      // GoToPage clamps out-of-range values.
      if (int.TryParse(PageBox.Text, out var n))
        GoToPage(n - 1);
      Scroller.Focus();
      e.Handled = true;
    }
    else if (e.Key == Key.Escape)
    {
      Scroller.Focus();
      // Escape drops the edit. UpdatePageUi rewrites the box because it no longer has focus.
      UpdatePageUi();
      e.Handled = true;
    }
  }

  // -- Zoom. The viewport scrolls relative to wherever the anchor point is, so zooming in on the cursor keeps the thing under the cursor under the cursor.

  private void SetZoom(double zoom, Point? anchor = null, bool keepFit = false)
  {
    // Any zoom not from a fit mode leaves fit mode, so later resizes stop rescaling.
    zoom = System.Math.Clamp(zoom, MinZoom, MaxZoom);
    if (!keepFit)
      _fit = FitMode.None;
    if (_pages.Count == 0 || System.Math.Abs(zoom - _zoom) < 1e-6)
    {
      _zoom = zoom;
      UpdateZoomText();
      return;
    }
    var view = ViewportRect;
    var mouse = anchor ?? new Point(view.Width / 2, view.Height / 2);
    var origin = PanelOrigin();
    // The anchor is in viewport coordinates. Adding the viewport's position gives a content point.
    // Its fractional position on the page under it is kept in ratio.
    var point = new Point(view.X + mouse.X, view.Y + mouse.Y);
    var page = PageAtY(point.Y, origin);
    var rect = PageRect(page, origin);
    var ratio = new Point((point.X - rect.X) / rect.Width, (point.Y - rect.Y) / rect.Height);

    _zoom = zoom;
    foreach (var view_ in _pages)
      view_.Zoom = zoom;
    // PageRect must see the new page sizes, so layout runs before the new offset is computed.
    UpdateLayout();
    var after = PageRect(page, PanelOrigin());
    // Puts the same page fraction back under the anchor. With ratio.X 0.4, a page at x=100 that
    // grows to 1000 wide puts the point at 500, so the offset is 500 − mouse.X.
    Scroller.Offset = new Vector(
      System.Math.Max(0, after.X + ratio.X * after.Width - mouse.X),
      System.Math.Max(0, after.Y + ratio.Y * after.Height - mouse.Y));
    UpdateZoomText();
    QueueUpdate();
  }

  private void StepZoom(int direction)
  {
    // The 1% tolerance stops a zoom just off a step, such as 1.0000001, from stepping to itself.
    // Past the last step it uses MaxZoom, and below the first it uses ZoomSteps[0].
    var next = direction > 0
      ? ZoomSteps.FirstOrDefault(z => z > _zoom * 1.01, MaxZoom)
      : ZoomSteps.LastOrDefault(z => z < _zoom * 0.99, ZoomSteps[0]);
    SetZoom(next);
  }

  private void SetFit(FitMode mode)
  {
    _fit = mode;
    ApplyFit();
    if (mode == FitMode.Page)
      GoToPage(_currentPage);
  }

  private void ApplyFit()
  {
    if (_pages.Count == 0 || _fit == FitMode.None) return;
    var view = Scroller.Viewport;
    // A viewport that hasn't been measured yet gives no fit. OnViewportResized calls this again
    // later.
    if (view.Width <= 0 || view.Height <= 0) return;
    var margin = Pages.Margin.Left;
    var availableWidth = view.Width - 2 * margin;
    var availableHeight = view.Height - 2 * margin;
    // Converts PDF points to DIPs: 612 pt becomes 816. Width fit uses the widest page in the
    // document, so no page overflows.
    var widest = _pages.Max(p => p.SizeInPoints.Width) * (96.0 / 72.0);
    double zoom;
    if (_fit == FitMode.Width)
      zoom = availableWidth / widest;
    else
    {
      var size = _pages[_currentPage].SizeInPoints;
      // The smaller ratio wins. A 900×700 viewport with margin 24 leaves 852×652. A 612×792 pt
      // page is 816×1056 DIPs, giving min(1.044, 0.617) = 0.617.
      zoom = System.Math.Min(availableWidth / (size.Width * (96.0 / 72.0)), availableHeight / (size.Height * (96.0 / 72.0)));
    }
    SetZoom(zoom, keepFit: true);
  }

  /// <summary>
  /// 1.25 shows as "125%".
  /// </summary>
  private void UpdateZoomText() => ZoomText.Text = $"{System.Math.Round(_zoom * 100)}%";

  private void BuildZoomMenu()
  {
    var menu = (MenuFlyout)ZoomButton.Flyout!;
    void add(string header, Action action)
    {
      var item = new MenuItem { Header = header };
      item.Click += (_, _) => action();
      menu.Items.Add(item);
    }
    add("Fit width", () => SetFit(FitMode.Width));
    add("Fit page", () => SetFit(FitMode.Page));
    menu.Items.Add(new Separator());
    foreach (var z in new[] { 0.5, 0.75, 1.0, 1.25, 1.5, 2.0, 4.0, 8.0 })
      add($"{z * 100:0}%", () => SetZoom(z));
  }

  /// <summary>
  /// Uses the platform's command modifier, or Control when no platform settings are available.
  /// </summary>
  private bool IsCommand(KeyModifiers modifiers) => (modifiers & (this.GetPlatformSettings()?.HotkeyConfiguration.CommandModifiers ?? KeyModifiers.Control)) != 0;

  private void OnWheel(object? sender, PointerWheelEventArgs e)
  {
    // Without the modifier the event is left unhandled so the scroller scrolls normally.
    if (!IsCommand(e.KeyModifiers) || _pages.Count == 0)
      return;
    e.Handled = true;
    // Wheel clicks are discrete and a trackpad's pinch fires constantly, so multiply rather than add a step.
    SetZoom(_zoom * System.Math.Pow(1.2, e.Delta.Y), anchor: e.GetPosition(Scroller));
  }

  private void OnMagnify(object? sender, PointerDeltaEventArgs e)
  {
    if (_pages.Count == 0)
      return;
    e.Handled = true;
    // The gesture delta is a fractional change: 0.1 zooms by ×1.1.
    SetZoom(_zoom * (1 + e.Delta.X), anchor: e.GetPosition(Scroller));
  }

  private void OnPanStart(object? sender, PointerPressedEventArgs e)
  {
    // Presses on a scroll bar pass through so the bar still works.
    if (_pages.Count == 0 || e.Source is Visual v && v.FindAncestorOfType<Avalonia.Controls.Primitives.ScrollBar>(true) != null)
      return;
    var properties = e.GetCurrentPoint(Scroller).Properties;
    if (!properties.IsLeftButtonPressed && !properties.IsMiddleButtonPressed)
      return;
    // Positions are measured against the window, not the scroller, so moving the content doesn't
    // shift the reference point.
    _panStart = e.GetPosition(this);
    _panOffsetStart = Scroller.Offset;
    // Capture keeps moves and the release coming here even when the pointer leaves the scroller.
    e.Pointer.Capture(Scroller);
    Scroller.Focus();
    e.Handled = true;
  }

  private void OnPanMove(object? sender, PointerEventArgs e)
  {
    if (_panStart is not { } start)
      return;
    var delta = e.GetPosition(this) - start;
    // Dragging 50 px right lowers the offset by 50, so the content follows the pointer.
    Scroller.Offset = _panOffsetStart - delta;
  }

  private void OnPanEnd(object? sender, PointerReleasedEventArgs e)
  {
    if (_panStart == null)
      return;
    _panStart = null;
    e.Pointer.Capture(null);
  }

  private void SetReader(bool on)
  {
    // No-op when the state is unchanged or when there is no page to read.
    if (on == _reader || (on && _pages.Count == 0))
      return;
    _reader = on;
    // Pins the page so the resizes caused by the window and chrome changes return to it.
    PinPage(_currentPage);
    if (on)
    {
      _stateBeforeReader = WindowState;
      _fitBeforeReader = _fit;
      _zoomBeforeReader = _zoom;
      WindowState = WindowState.FullScreen;
      _fit = FitMode.Page;
    }
    else
    {
      // If the window was already full screen before reader mode, it goes to Normal. Restoring
      // FullScreen would leave it full screen.
      WindowState = _stateBeforeReader == WindowState.FullScreen ? WindowState.Normal : _stateBeforeReader;
      _fit = _fitBeforeReader;
      HideOverlay(ReaderBadge);
    }
    Toolbar.IsVisible = ToolStrip.IsVisible = !on;
    TabStrip.IsVisible = !on && _tabs.Count > 0;
    Sidebar.IsVisible = !on && _sidebarWanted;
    MarkupPanel.IsVisible = !on && _settings.MarkupListOpen;
    UpdateImageChrome();
    ViewerHost.Classes.Set("reader", on);
    Pages.Margin = new Thickness(on ? 8 : 24);
    Pages.Spacing = on ? 48 : 16;
    // Runs after layout so the fit or zoom uses the viewport with the chrome shown or hidden.
    Dispatcher.UIThread.Post(() =>
    {
      // With no saved fit mode, the zoom saved on entry comes back.
      if (_fit == FitMode.None)
        SetZoom(_zoomBeforeReader);
      else
        ApplyFit();
      GoToPage(_pinnedPage ?? _currentPage);
      Scroller.Focus();
    }, DispatcherPriority.Loaded);
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
  {
    base.OnPropertyChanged(change);
    // Leaving full screen by other means, such as the OS, also ends reader mode so its state is
    // restored. Only a change from full screen counts: on X11 the state is granted later, and
    // asking for it reports the state the window still has.
    if (change.Property == WindowStateProperty && _reader && WindowState != WindowState.FullScreen
        && change.GetOldValue<WindowState>() == WindowState.FullScreen)
      SetReader(false);
  }

  private void ShowToast(string message, bool error = false)
  {
    ToastText.Text = message;
    // Error toasts are red and stay up for 6 s instead of 3.5 s.
    Toast.Background = new Avalonia.Media.SolidColorBrush(Avalonia.Media.Color.Parse(error ? "#B3261E" : "#256D3B"));
    ShowOverlay(Toast);
    _toastTimer.Stop();
    _toastTimer.Interval = TimeSpan.FromSeconds(error ? 6 : 3.5);
    _toastTimer.Start();
  }

  private static void ShowOverlay(Control overlay)
  {
    overlay.IsVisible = true;
    overlay.Opacity = 1;
  }

  private static void HideOverlay(Control overlay)
  {
    overlay.Opacity = 0;
    // Hides only if the opacity is still 0 after 300 ms, so a ShowOverlay in that time keeps the
    // overlay visible.
    DispatcherTimer.RunOnce(() => { if (overlay.Opacity == 0) overlay.IsVisible = false; }, TimeSpan.FromMilliseconds(300));
  }

  private void InitBookmarks()
  {
    PagesTab.Click += (_, _) => ShowBookmarks(false);
    BookmarksTab.Click += (_, _) => ShowBookmarks(true);
    BookmarkTree.AddHandler(TappedEvent, (_, e) =>
    {
      // Taps on the expander toggle only expand or collapse a node and don't navigate.
      if (e.Source is Visual { } source && source.FindAncestorOfType<Avalonia.Controls.Primitives.ToggleButton>(true) != null)
        return;
      GoToBookmark();
    }, RoutingStrategies.Direct | RoutingStrategies.Bubble);
    BookmarkTree.KeyDown += (_, e) =>
    {
      if (e.Key != Key.Enter)
        return;
      GoToBookmark();
      e.Handled = true;
    };
    BookmarkTree.ContainerPrepared += (_, e) =>
    {
      // Auto-expands top-level nodes only when the outline has 12 or fewer top-level items.
      if (e.Container is TreeViewItem item && item.Level == 0 && BookmarkTree.ItemCount <= 12)
        item.IsExpanded = true;
    };
    ShowBookmarks(_settings.SidebarBookmarks);
  }

  private void ShowBookmarks(bool on)
  {
    // Saves only on a real change.
    if (_settings.SidebarBookmarks != on)
    {
      _settings.SidebarBookmarks = on;
      _settings.Save();
    }
    PagesTab.IsChecked = !on;
    BookmarksTab.IsChecked = on;
    PagesPane.IsVisible = !on;
    BookmarksPane.IsVisible = on;
    Sidebar.Width = on ? 250 : 164;
    RefreshBookmarks();
  }

  private async void RefreshBookmarks()
  {
    var session = _session;
    // The same session's outline is already shown, so it isn't loaded again.
    if (session == _bookmarkSession)
      return;
    _bookmarkSession = session;
    BookmarkTree.ItemsSource = null;
    NoBookmarksText.IsVisible = false;
    BookmarksTab.Content = "Bookmarks";
    if (session == null)
      return;
    IReadOnlyList<PdfBookmark> top;
    // A failed load is shown as an empty outline.
    try { top = await session.BookmarksAsync(); } catch { top = Array.Empty<PdfBookmark>(); }
    // Another session may have been selected during the await. Its result wins, and this one is
    // dropped.
    if (_bookmarkSession != session)
      return;
    BookmarkTree.ItemsSource = top;
    NoBookmarksText.IsVisible = top.Count == 0;
    BookmarksTab.Content = top.Count == 0 ? "Bookmarks" : $"Bookmarks ({CountBookmarks(top)})";
  }

  private void GoToBookmark()
  {
    if (BookmarkTree.SelectedItem is not PdfBookmark node)
      return;
    if (node.Page is not { } source)
    {
      ShowToast($"“{node.Title}” doesn't go to a page in this document.", true);
      return;
    }
    // Bookmarks name a source page. _layout maps it to the page's current position, so a page that
    // was moved still resolves and a deleted one gives −1.
    if (_layout.FindIndex(e => e.Source == source) is var page && page >= 0)
    {
      GoToPage(page);
      // Posted so focus moves after the tree has handled the tap or key that triggered this.
      Dispatcher.UIThread.Post(() => Scroller.Focus());
    }
    else
      ShowToast($"The page “{node.Title}” goes to has been deleted.", true);
  }

  private void InitDocking()
  {
    // An unreadable saved value falls back to Left. The toolbar is Bottom only when saved as
    // "Bottom", otherwise Top.
    ApplyToolStripDock(Enum.TryParse<Dock>(_settings.ToolStripDock, out var saved) ? saved : Dock.Left);
    ApplyToolbarDock(_settings.ToolbarDock == "Bottom" ? Dock.Bottom : Dock.Top);
    ToolGrip.PointerPressed += OnGripPressed;
    ToolGrip.PointerMoved += OnGripMoved;
    ToolGrip.PointerReleased += OnGripReleased;
    ToolGrip.PointerCaptureLost += (_, _) => EndGripDrag();
    Tip(ToolGrip, "Move the tool strip", null, "Drag to any edge of the page area · right-click to move it or choose which tools show");
    ToolStrip.ContextMenu = DockMenu();
    Toolbar.ContextMenu = DockMenu();
    // Right-clicking the stamp tool opens its flyout instead of the dock menu.
    StampToolButton.ContextRequested += (_, e) => { e.Handled = true; StampToolButton.Flyout?.ShowAt(StampToolButton); };
    ApplyHiddenTools();
    foreach (var group in ToolGroups)
      foreach (var (name, control, mode) in group)
        if (mode is { } tool and not Tool.Stamp)
          control.DoubleTapped += (_, _) => MakeSticky(tool, name);
  }

  private ContextMenu DockMenu()
  {
    var menu = new ContextMenu();
    // The items are rebuilt on each opening so the radio checks match the current docks.
    menu.Opening += (_, _) =>
    {
      menu.Items.Clear();
      menu.Items.Add(new MenuItem { Header = "Tool strip", IsEnabled = false });
      foreach (var dock in new[] { Dock.Left, Dock.Right, Dock.Top, Dock.Bottom })
        menu.Items.Add(DockItem(dock.ToString(), DockPanel.GetDock(ToolStrip) == dock, () => MoveToolStrip(dock)));
      menu.Items.Add(new Separator());
      menu.Items.Add(new MenuItem { Header = "Main toolbar", IsEnabled = false });
      foreach (var dock in new[] { Dock.Top, Dock.Bottom })
        menu.Items.Add(DockItem(dock.ToString(), DockPanel.GetDock(Toolbar) == dock, () => MoveToolbar(dock)));
      menu.Items.Add(new Separator());
      menu.Items.Add(ShowToolsMenu());
    };
    // A single placeholder item, replaced when the menu opens.
    menu.Items.Add(new MenuItem { Header = "Tool strip" });
    return menu;
  }

  private static MenuItem DockItem(string header, bool isChecked, Action action)
  {
    var item = new MenuItem { Header = header, ToggleType = Avalonia.Controls.MenuItemToggleType.Radio, IsChecked = isChecked };
    item.Click += (_, _) => action();
    return item;
  }

  private void MoveToolStrip(Dock dock)
  {
    // Applied first, then saved so the dock is restored on the next start.
    ApplyToolStripDock(dock);
    _settings.ToolStripDock = dock.ToString();
    _settings.Save();
  }

  private void MoveToolbar(Dock dock)
  {
    ApplyToolbarDock(dock);
    _settings.ToolbarDock = dock.ToString();
    _settings.Save();
  }
}
