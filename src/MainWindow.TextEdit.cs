using System.Collections.Immutable;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using PdfTool.Controls;
using PdfTool.Pdf;

namespace PdfTool;

// The text editor over the page, and the find bar's wiring.
public partial class MainWindow
{
    /// <summary>
    /// Opens a text box at <paramref name="at"/> (the text's top-left in view points) for a new box,
    /// a pending callout or cloud, or the text of an existing markup.
    /// </summary>
    private void BeginTextEdit(PageView page, Point at, Markup? original, Markup? pending = null)
    {
        EndTextEdit(true);
        _textPage = page;
        _textAt = at;
        _textOriginal = original;
        _textPending = pending;
        // The new box shows as a draft while it's typed; a markup being edited is hidden under its
        // editor, as a drag does.
        page.Draft = pending;
        page.HiddenId = original?.Id ?? -1;
        page.InvalidateVisual();
        var box = _textEditor = new TextBox
        {
            Text = original?.Text ?? "",
            FontFamily = MarkupPainter.FamilyFor(EditingFont),
            AcceptsReturn = !EditingName,
        };
        // Esc, Ctrl+Enter, and Enter in a one-line name finish the edit. The handler tunnels so it
        // sees Enter before the box turns it into a new line.
        box.AddHandler(KeyDownEvent, (_, e) =>
        {
            if (e.Key == Key.Escape || e.Key == Key.Enter && (IsCommand(e.KeyModifiers) || !box.AcceptsReturn))
            {
                EndTextEdit(true);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
        EditLayer.Children.Add(box);
        PositionTextEditor();
        // Posted, so the press that opened the editor doesn't take the focus back.
        Dispatcher.UIThread.Post(() => { box.Focus(); box.SelectAll(); });
    }

    /// <summary>
    /// Closes the text box, keeping what was typed when <paramref name="commit"/> is set. Does
    /// nothing when no text is being edited.
    /// </summary>
    private void EndTextEdit(bool commit)
    {
        if (_textEditor is not { } box) return;
        var (page, at, original, pending, text) = (_textPage, _textAt, _textOriginal, _textPending, box.Text ?? "");
        // Torn down first, so anything the commit sets off sees no editor.
        EditLayer.Children.Remove(box);
        _textEditor = null;
        _textPage = null;
        _textOriginal = null;
        _textPending = null;
        page.Draft = null;
        page.HiddenId = -1;
        page.InvalidateVisual();
        Scroller.Focus();
        if (!commit) return;
        // A callout or cloud is added with its text, which may be empty.
        if (pending is not null) AddMarkup(page.Source, pending with { Text = text });
        // A new box with no text adds nothing.
        else if (original is null)
        {
            if (text.Length > 0)
                AddMarkup(page.Source, new Markup(_nextMarkupId++, MarkupKind.Text, at, at, MarkupColour, 0, text,
                    _settings.FontSize, Font: _settings.MarkupFont));
        }
        // Unchanged text adds no undo step.
        else if (text == original.Text) { }
        // A field of the PDF's own form is filled wherever it appears.
        else if (original.Field is { Foreign: true } field) FillEverywhere(field.Name, text);
        else ReplaceMarkup(page.Source, original with { Text = text },
            original.Kind == MarkupKind.Field ? "fill in field" : $"edit {MarkupName(original)}");
    }

    /// <summary>Keeps the text box over its text after a scroll or zoom.</summary>
    private void PositionTextEditor()
    {
        if (_textEditor is null || _textPage.TranslatePoint(_textPage.ToDisplay(_textAt), EditLayer) is not { } at) return;
        Canvas.SetLeft(_textEditor, at.X);
        Canvas.SetTop(_textEditor, at.Y);
        double scale = _textPage.DisplayScale;
        _textEditor.FontSize = ((_textOriginal ?? _textPending)?.FontSize ?? _settings.FontSize) * scale;
        // A field's editor is as wide as the field.
        if (_textOriginal is { Kind: MarkupKind.Field } f) _textEditor.Width = Math.Abs(f.B.X - f.A.X) * scale;
    }

    private void InitText()
    {
        FindButton.Click += (_, _) => OpenFind();
        // Searching as you type: each change restarts the wait, so the search runs once typing pauses.
        FindBox.TextChanged += (_, _) => { _findTimer.Stop(); _findTimer.Start(); };
        _findTimer.Tick += (_, _) => StartFind();
        FindBox.KeyDown += OnFindKeyDown;
        FindPrevButton.Click += (_, _) => StepFind(-1);
        FindNextButton.Click += (_, _) => StepFind(1);
        FindCloseButton.Click += (_, _) => CloseFind();
    }

    private string FindQuery => FindBox.Text ?? "";
}
