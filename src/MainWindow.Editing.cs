/*
 * Forwards the document's state (bytes, password, path, page layouts, render cache, undo and redo
 * stacks, the overwrite flag) to properties on _doc. The editing code therefore reads and writes
 * that state through plain names. IsDirty compares the current layout, markups and scales with
 * their saved copies by reference. InitEditing connects the toolbar buttons and context-menu items
 * to the editing actions, adds the tunnelling handlers for thumbnail drag-reorder, and fills the
 * settings menu.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using PdfSharp.Drawing;
using PdfSharp.Pdf;
using PdfSharp.Pdf.IO;
using PdfTool.Pdf;

namespace PdfTool;

// Page editing: undo history, rotate / delete / extract / insert pages, the editing menu, and saving.
public partial class MainWindow
{
    /// <summary>
    /// Each property reads and writes through _doc, so replacing _doc switches all of this state at
    /// once.
    /// </summary>
    private byte[]? _bytes { get => _doc.Bytes; set => _doc.Bytes = value; }
    private string? _password { get => _doc.Password; set => _doc.Password = value; }
    private string? _path { get => _doc.Path; set => _doc.Path = value; }

    // The page layout in file order.
    private List<PageEntry> _layout { get => _doc.Layout; set => _doc.Layout = value; }
    // The same layout as last opened or saved — any change means a new list.
    private List<PageEntry> _savedLayout { get => _doc.SavedLayout; set => _doc.SavedLayout = value; }
    // Cached page renders.
    private Dictionary<(int, int), Slot> _slotCache => _doc.Slots;
    // Undo/redo history.
    private Stack<UndoState> _undo => _doc.Undo;
    private Stack<UndoState> _redo => _doc.Redo;
    private bool _overwriteConfirmed { get => _doc.OverwriteConfirmed; set => _doc.OverwriteConfirmed = value; }

    /// <summary>
    /// Dirtiness depends on which list is held, not on its contents. A new list with the same pages
    /// counts as a change, and an edit made in place to the saved list would not be seen. With no
    /// _session, nothing is dirty.
    /// </summary>
    private bool IsDirty => _session is not null
                            && (!ReferenceEquals(_layout, _savedLayout)
                                || !ReferenceEquals(_markups, _savedMarkups)
                                || !ReferenceEquals(_scales, _savedScales));
    /// <summary>
    /// With no path, the name is an empty string.
    /// </summary>
    private string FileName => _path is null ? "" : Path.GetFileName(_path);

    // ---- Wiring ------------------------------------------------------------------------------

    private void InitEditing()
    {
        SaveButton.Click += async (_, _) => await SaveAsync();
        UndoButton.Click += (_, _) => Undo();
        RedoButton.Click += (_, _) => Redo();
        RotateLeftButton.Click += (_, _) => Rotate(-1);
        RotateRightButton.Click += (_, _) => Rotate(1);
        DeleteButton.Click += async (_, _) => await DeletePagesAsync();
        ExtractButton.Click += async (_, _) => await ExtractAsync();
        CombineButton.Click += async (_, _) => await CombineAsync();
        InsertButton.Click += async (_, _) => await InsertPagesAsync(null, before: false);
        CompressButton.Click += async (_, _) => await CompressAsync();
        LockButton.Click += async (_, _) => await LockForSendingAsync();
        PrintButton.Click += async (_, _) => await PrintAsync();
        MenuRotateLeft.Click += (_, _) => Rotate(-1);
        MenuRotateRight.Click += (_, _) => Rotate(1);
        MenuDelete.Click += async (_, _) => await DeletePagesAsync();
        MenuExtract.Click += async (_, _) => await ExtractAsync();
        // Insert before goes at the first targeted page, and insert after goes at the last.
        MenuInsertBefore.Click += async (_, _) => await InsertPagesAsync(TargetIndices().FirstOrDefault(), before: true);
        MenuInsertAfter.Click += async (_, _) => await InsertPagesAsync(TargetIndices().LastOrDefault(), before: false);

        // Thumbnail drag-reorder: press and drag to move the selected pages to a new place.
        Thumbs.AddHandler(InputElement.PointerPressedEvent, OnThumbPressed, RoutingStrategies.Tunnel);
        // Tunnel routing lets Thumbs see the events before its children do. handledEventsToo keeps
        // moves and releases arriving even after a child has handled them.
        Thumbs.AddHandler(InputElement.PointerMovedEvent, OnThumbMoved, RoutingStrategies.Tunnel, handledEventsToo: true);
        Thumbs.AddHandler(InputElement.PointerReleasedEvent, OnThumbReleased, RoutingStrategies.Tunnel, handledEventsToo: true);
        // Only a capture loss raised by Thumbs itself ends the drag, not one bubbling up from a
        // child.
        Thumbs.PointerCaptureLost += (_, e) => { if (ReferenceEquals(e.Source, Thumbs)) EndThumbDrag(); };

        // The settings menu is rebuilt each time it opens, so it always reflects the stored settings.
        var settingsMenu = (MenuFlyout)SettingsButton.Flyout!;
        // The menu is filled once now so that it has items before it first opens.
        BuildSettingsMenu(settingsMenu);
        settingsMenu.Opening += (_, _) => BuildSettingsMenu(settingsMenu);
    }
}
