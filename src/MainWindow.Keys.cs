using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AvaloniaEdit;
using AvaloniaEdit.Editing;

namespace ElriTra;

public sealed partial class MainWindow
{
    /// <summary>True after Ctrl+K, while the second key of the comment chord is awaited.</summary>
    private bool commentChordPending;

    private void BindKeys()
    {
        AddHandler(KeyDownEvent, (_, e) =>
        {
            Action? command = (e.KeyModifiers, e.Key) switch
            {
                (KeyModifiers.Control, Key.N) => () => NewDocument(),
                (KeyModifiers.Control, Key.O) => () => _ = OpenFilesAsync(),
                (KeyModifiers.Control, Key.S) => () => _ = SaveAsync(ActiveSourceDocument, false),
                (KeyModifiers.Control | KeyModifiers.Shift, Key.S) => () => _ = SaveAsync(ActiveSourceDocument, true),
                (KeyModifiers.Control, Key.W) => CloseTab,
                (KeyModifiers.Control, Key.F) => ShowSearch,
                _ => null,
            };
            if (command is null || commentChordPending)
                return;
            e.Handled = true;
            command();
        }, RoutingStrategies.Tunnel);
        // Ctrl+wheel sets the font size of every editor, which the session keeps.
        AddHandler(PointerWheelChangedEvent, (_, e) =>
        {
            if (e.KeyModifiers != KeyModifiers.Control || e.Source is not Visual source || source.FindAncestorOfType<TextEditor>(true) is null)
                return;
            e.Handled = true;
            fontSize = Math.Clamp(fontSize + Math.Sign(e.Delta.Y), 8, 48);
            foreach (var editor in documents.SelectMany(d => d.Views))
                editor.FontSize = fontSize;
            SessionChanged();
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>Ctrl+K, Ctrl+C comments the selected lines out, Ctrl+K, Ctrl+U removes the comment.</summary>
    private void CommentChord_KeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key is Key.LeftCtrl or Key.RightCtrl)
            return;
        if (commentChordPending && e.KeyModifiers == KeyModifiers.Control && e.Key is Key.C or Key.U)
        {
            commentChordPending = false;
            e.Handled = true;
            ToggleComment(e.Key == Key.C);
            return;
        }
        commentChordPending = e.KeyModifiers == KeyModifiers.Control && e.Key == Key.K && Current is not null;
        if (commentChordPending)
        {
            e.Handled = true;
            messageStatus.Text = "Strg+K … (Strg+C: auskommentieren, Strg+U: Kommentar entfernen)";
        }
    }

    private void ToggleComment(bool comment)
    {
        if (Current is { } d)
            messageStatus.Text = EditorComments.Comment(d.Editor, d.EditorLanguage, comment);
    }

    /// <summary>Clipboard keys go through the window's own copy and paste; Alt+Left/Right moves a rectangular selection.</summary>
    private void Editor_KeyDown(object? sender, KeyEventArgs e)
    {
        if (sender is not TextEditor editor)
            return;
        switch (e.KeyModifiers, e.Key)
        {
            case (KeyModifiers.Control, Key.C):
                _ = CopyAsync(editor, false);
                break;
            case (KeyModifiers.Control, Key.X):
                _ = CopyAsync(editor, true);
                break;
            case (KeyModifiers.Control, Key.V):
                _ = PasteAsync(editor);
                break;
            // A shared document's own undo is off: the session undoes only this user's edits.
            case (KeyModifiers.Control, Key.Z) when documents.Find(d => d.Views.Contains(editor))?.Share is { } share:
                share.Undo();
                break;
            case (KeyModifiers.Control, Key.Y) when documents.Find(d => d.Views.Contains(editor))?.Share is { } share:
                share.Redo();
                break;
            case (KeyModifiers.Alt, Key.Left or Key.Right) when editor.TextArea.Selection is RectangleSelection box:
                EditorRectangle.Move(editor, box, e.Key == Key.Left ? -1 : 1);
                break;
            default:
                return;
        }
        e.Handled = true;
    }

    /// <summary>Copies the selection (a rectangular one with its marker format), or the caret's line when nothing is selected.</summary>
    internal static async Task CopyAsync(TextEditor editor, bool cut)
    {
        if (TopLevel.GetTopLevel(editor)?.Clipboard is not { } clipboard)
            return;
        var area = editor.TextArea;
        Avalonia.Input.DataTransfer data;
        AvaloniaEdit.Document.ISegment taken;
        if (area.Selection.IsEmpty)
        {
            var line = editor.Document.GetLineByOffset(editor.CaretOffset);
            taken = new AvaloniaEdit.Document.TextSegment { StartOffset = line.Offset, Length = line.TotalLength };
            data = new Avalonia.Input.DataTransfer();
            data.Add(Avalonia.Input.DataTransferItem.CreateText(editor.Document.GetText(taken)));
        }
        else
        {
            taken = area.Selection.SurroundingSegment;
            data = area.Selection.CreateDataObject(area);
        }
        await clipboard.SetDataAsync(data);
        if (!cut || editor.IsReadOnly)
            return;
        if (area.Selection.IsEmpty)
            editor.Document.Remove(taken);
        else
            area.Selection.ReplaceSelectionWithText("");
    }

    /// <summary>Pastes the clipboard's text; a rectangular copy is pasted as a rectangle at the caret.</summary>
    internal static async Task PasteAsync(TextEditor editor)
    {
        if (editor.IsReadOnly || TopLevel.GetTopLevel(editor) is not MainWindow window || window.Clipboard is not { } clipboard)
            return;
        var (text, rectangular, _) = await window.ReadClipboardTextAsync(clipboard);
        if (string.IsNullOrEmpty(text) || editor.IsReadOnly)
            return;
        var area = editor.TextArea;
        if (rectangular && area.Selection.IsEmpty && RectangleSelection.PerformRectangularPaste(area, area.Caret.Position, text, false))
            return;
        area.Selection.ReplaceSelectionWithText(text);
        area.Caret.BringCaretToView();
    }

    /// <summary>Joins the selected lines into one: each line break with the blanks around it becomes one space.</summary>
    internal static void JoinSelectedLines(TextEditor editor)
    {
        if (editor.IsReadOnly || editor.TextArea.Selection is RectangleSelection)
            return;
        var selected = editor.SelectedText;
        // A selection that ends with a line break keeps it, so the line after the selection stays on its own.
        var body = selected.TrimEnd('\r', '\n');
        var joined = Regex.Replace(body, @"[ \t]*(\r\n|\r|\n)[ \t]*", " ");
        if (joined == body)
            return;
        var start = editor.SelectionStart;
        editor.Document.Replace(start, body.Length, joined);
        editor.Select(start, joined.Length);
    }

    private void CleanUpHistory()
    {
        _ = Task.Run(history.CleanUp);
    }
}
