/*
 * Deletes every line touched by the selection, or the caret line, in one undoable update and puts
 * the caret where the first deleted line began.
 */
using Avalonia.Controls;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Indentation.CSharp;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using System.Runtime.Versioning;

namespace ElriTra;

internal static class EditorLineCommands
{
    internal static void DeleteLines(TextEditor editor)
    {
        if (editor.IsReadOnly)
        {
            return;
        }

        TextDocument document = editor.Document;
        DocumentLine first = document.GetLineByOffset(editor.SelectionLength > 0 ? editor.SelectionStart : editor.CaretOffset);
        // Subtracting one keeps a selection that ends exactly at a line start from taking that
        // next line as well.
        DocumentLine last = document.GetLineByOffset(editor.SelectionLength > 0
            ? editor.SelectionStart + editor.SelectionLength - 1
            : editor.CaretOffset);
        int start = first.Offset;
        int selectionStart = start;
        int end = last.Offset + last.TotalLength;
        // The document's last line has no delimiter of its own, so the line break before the block
        // is removed instead; otherwise an empty last line would remain.
        if (last.NextLine is null && first.PreviousLine is { } previous)
        {
            start -= previous.DelimiterLength;
        }

        if (end <= start)
        {
            return;
        }

        using (document.RunUpdate())
        {
            document.Remove(start, end - start);
        }

        // Clamping keeps the caret inside the document when the block ran to its end.
        editor.Select(Math.Min(selectionStart, document.TextLength), 0);
    }
}
