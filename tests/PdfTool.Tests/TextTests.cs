/*
 * Headless UI tests that drive the main window with simulated mouse and keyboard input and check
 * the notes it holds, the find bar and the clipboard. Positions are given in PDF points and mapped
 * to window coordinates through the first page view. Notes are read from the window's private
 * markup dictionary by reflection. Each input helper awaits Make.Settle, so the window has handled
 * the input before the next step or assertion. The chosen note font persists across windows, so
 * the test that changes it sets it back at the end.
 */
using System.Collections.Immutable;
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using PdfTool.Controls;
using PdfTool.Pdf;
using Xunit;

namespace PdfTool.Tests;

public class TextTests
{
    /// <summary>
    /// Reads the private "_markups" property, keyed by an int and holding a list per key, and
    /// flattens every list into one list; order within each list is kept. If the property is
    /// renamed, the null-forgiving access throws instead of returning an empty list.
    /// </summary>
    static List<Markup> Markups(MainWindow w) =>
        ((ImmutableDictionary<int, ImmutableList<Markup>>)typeof(MainWindow)
            .GetProperty("_markups", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(w)!).Values.SelectMany(l => l).ToList();

    /// <summary>A point given in PDF points on the first page, in window coordinates.</summary>
    static Point At(MainWindow w, double x, double y)
    {
        // The first PageView among the visual descendants is taken as page one.
        var page = w.GetVisualDescendants().OfType<PageView>().First();
        // ToDisplay turns PDF points into the page control's own coordinates, then TranslatePoint
        // moves them into window coordinates; .Value throws if the page is not in the window's
        // tree.
        return page.TranslatePoint(page.ToDisplay(new Point(x, y)), w)!.Value;
    }


    static async Task Press(MainWindow w, Point p, int clicks = 1)
    {
        // Each click is a full press and release at the same point, so clicks = 2 sends two
        // back-to-back clicks, which the double-click steps in the tests rely on.
        for (int i = 0; i < clicks; i++) { w.MouseDown(p, MouseButton.Left); w.MouseUp(p, MouseButton.Left); }
        await Make.Settle();
    }

    static async Task Drag(MainWindow w, Point from, Point to)
    {
        // Only one move is sent between press and release, so the drag jumps straight to its end
        // point with no positions in between.
        w.MouseDown(from, MouseButton.Left);
        w.MouseMove(to);
        w.MouseUp(to, MouseButton.Left);
        await Make.Settle();
    }

    /// <summary>Types into the focused box, then Esc.</summary>
    static async Task Type(MainWindow w, string text)
    {
        w.KeyTextInput(text);
        // Escape ends the edit, so each call leaves no text box open.
        w.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        await Make.Settle();
    }

    /// <summary>
    /// Returns null when no text box is open; SingleOrDefault throws if more than one is open at
    /// once.
    /// </summary>
    static string? Editing(MainWindow w) => w.Find<Canvas>("EditLayer").Children.OfType<TextBox>().SingleOrDefault()?.Text;

    [AvaloniaFact]
    public async Task TextCalloutAndCloudNotesAreTypedAndEditedAgain()
    {
        var w = await Make.Window(Make.Pdf("notes"));
        w.Find<Button>("TextToolButton").Press();
        // With the text tool, a single click at (300, 300) opens a box for a new note there.
        await Press(w, At(w, 300, 300));
        await Type(w, "Hello");
        // A double-click opens the text again, selected; a click away keeps the edit.
        await Press(w, At(w, 303, 305), 2);
        Assert.Equal("Hello", Editing(w));
        // The reopened text is selected, so this input replaces "Hello", and the note expected
        // later reads "Bye".
        w.KeyTextInput("Bye");
        await Press(w, At(w, 500, 100));
        Assert.Null(Editing(w));
        w.Find<Button>("CalloutToolButton").Press();
        // Callout and cloud notes are placed by dragging, not by clicking.
        await Drag(w, At(w, 100, 500), At(w, 200, 450));
        await Type(w, "Why?");
        w.Find<Button>("CloudToolButton").Press();
        await Drag(w, At(w, 100, 600), At(w, 200, 700));
        await Type(w, "Check");
        // Text is compared together with kind, in the order the notes were made.
        Assert.Equal([(MarkupKind.Text, "Bye"), (MarkupKind.Callout, "Why?"), (MarkupKind.Cloud, "Check")],
            Markups(w).Select(m => (m.Kind, m.Text)));
    }

    /// <summary>Picks a font in the weight button's menu, as new text takes it.</summary>
    static async Task Font(MainWindow w, string name) =>
        (await w.Find<Button>("WeightButton").OpenMenu()).First(i => (i.Header as string)?.StartsWith("Font:") == true)
            .Items.OfType<MenuItem>().First(i => (i.Header as TextBlock)?.Text == name).Press();

    /// <summary>Job 27: a note in a font the PDF must carry is saved, and reopens as that note.</summary>
    [AvaloniaFact]
    public async Task TextNoteIsSavedInItsFontAndReopens()
    {
        var path = Make.Pdf("notes");
        var w = await Make.Window(path);
        // The font is picked before the note is placed, so the new note takes it.
        await Font(w, "Handwriting");
        w.Find<Button>("TextToolButton").Press();
        await Press(w, At(w, 300, 300));
        await Type(w, "Hello");
        await w.CompressOnSave("Never");
        w.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        // Ctrl+S brings up a dialog, and "Save" is chosen in it.
        await w.Answer("Save");
        w.Close();

        // Reopening the same path shows the saved file, so the single note found comes from the
        // file.
        var again = await Make.Window(path);
        var note = Assert.Single(again.GetVisualDescendants().OfType<PageView>().First().Markups);
        Assert.Equal((MarkupKind.Text, "Hello", MarkupFont.Handwriting), (note.Kind, note.Text, note.Font));
        await Font(again, "Standard");               // the settings are shared with the other tests
        again.Close();
    }

    [AvaloniaFact]
    public async Task EmptyOrUnchangedTextAddsNothing()
    {
        var w = await Make.Window(Make.Pdf("notes"));
        var undo = w.Find<Button>("UndoButton");
        w.Find<Button>("TextToolButton").Press();
        await Press(w, At(w, 300, 300));
        // Escape on an empty box leaves no note.
        await Type(w, "");
        Assert.Empty(Markups(w));
        w.Find<Button>("TextToolButton").Press();
        await Press(w, At(w, 300, 300));
        await Type(w, "Same");
        // Opened and closed with its text unchanged: one undo still takes the box away.
        await Press(w, At(w, 303, 305), 2);
        Assert.Equal("Same", Editing(w));
        // The opened text is selected, so typing the same word replaces it with identical text.
        await Type(w, "Same");
        // A single undo removes the note entirely, which shows that the unchanged edit added no
        // undo step.
        undo.Press();
        Assert.Empty(Markups(w));
        w.Close();
    }

    [AvaloniaFact]
    public async Task FindSearchesAsYouTypeStepsAndCloses()
    {
        // "brown" is on both pages, once on each, so the count reads "1 of 2".
        var w = await Make.Window(Make.Pdf("quick brown fox", "brown again"));
        w.MouseMove(At(w, 130, 93));   // the page's text is read when first pointed at
        await Make.Settle();
        // Dragging from x 126 to 178 on the line's baseline height selects the word "brown".
        await Drag(w, At(w, 126, 93), At(w, 178, 93));
        await w.RightClick(At(w, 80, 93), "Find “brown”");
        Assert.True(w.Find<Border>("FindBar").IsVisible);
        // The longer settle gives the as-you-type search time to finish before the count is read.
        await Make.Settle(600);
        var count = w.Find<TextBlock>("FindCount");
        Assert.Equal("1 of 2", count.Text);
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        Assert.Equal("2 of 2", count.Text);
        // Shift+Enter steps back, and the Next button steps forward like Enter.
        w.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.Shift);
        Assert.Equal("1 of 2", count.Text);
        w.Find<Button>("FindNextButton").Press();
        Assert.Equal("2 of 2", count.Text);
        // This input goes into the find box, and whatever the box then holds contains "zebra", so
        // nothing matches.
        w.KeyTextInput("zebra");
        await Make.Settle(600);
        Assert.Equal("No matches", count.Text);
        w.KeyPressQwerty(PhysicalKey.Escape, RawInputModifiers.None);
        Assert.False(w.Find<Border>("FindBar").IsVisible);
        // Ctrl+G opens it again.
        w.KeyPressQwerty(PhysicalKey.G, RawInputModifiers.Control);
        Assert.True(w.Find<Border>("FindBar").IsVisible);
        w.Close();
    }

    [AvaloniaFact]
    public async Task SelectedTextIsCopied()
    {
        var w = await Make.Window(Make.Pdf("quick brown fox"));
        // Trimming drops the whitespace around the copied text, so the checks compare just the
        // words.
        async Task<string?> Copied() => (await w.Clipboard!.TryGetTextAsync())?.Trim();
        w.MouseMove(At(w, 70, 93));   // the page's text is read when first pointed at
        await Make.Settle();
        await w.RightClick(At(w, 80, 93), "Select all text on this page");
        await w.RightClick(At(w, 80, 93), "Copy");
        Assert.Equal("quick brown fox", await Copied());
        // Dragging from x 70 to 128 covers only "quick".
        await Drag(w, At(w, 70, 93), At(w, 128, 93));
        w.KeyPressQwerty(PhysicalKey.C, RawInputModifiers.Control);
        await Make.Settle();
        Assert.Equal("quick", await Copied());
        // Ctrl+A selects all the text again, so the next copy gives the whole line.
        w.KeyPressQwerty(PhysicalKey.A, RawInputModifiers.Control);
        await Make.Settle();
        w.KeyPressQwerty(PhysicalKey.C, RawInputModifiers.Control);
        await Make.Settle();
        Assert.Equal("quick brown fox", await Copied());
        w.Close();
    }
}
