/*
 * Toggles line or block comments in an AvaloniaEdit editor for a named language and returns a
 * German status message for the user. Comment looks up the syntax with StyleFor, then uses
 * ToggleLines when the language has a line prefix and ToggleBlock otherwise; languages without
 * syntax get the text from Unsupported. ToggleLines works on whole lines found by SelectedLines
 * and Lines, while ToggleBlock works on the trimmed selection or the caret line. Each edit runs
 * inside one document update, and the changed range is selected again afterwards.
 */
using Avalonia.Controls;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Indentation.CSharp;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using Avalonia.Threading;
using System.Runtime.Versioning;

namespace ElriTra;

internal static class EditorComments
{
    /// <summary>
    /// Every Style built in StyleFor sets either Line alone or both BlockStart and BlockEnd, which
    /// Comment relies on when it applies the null-forgiving operator to the block markers.
    /// </summary>
    internal sealed record Style(
        string? Line,
        string? BlockStart,
        string? BlockEnd);

    /// <summary>
    /// The switch matches names exactly and case-sensitively, which is why both "Markdown" and
    /// "MarkDown" are listed; any unknown name yields null, just like JSON.
    /// </summary>
    internal static Style? StyleFor(string language)
    {
        return language switch
        {
            "C#" or "JavaScript" or "C++" => new Style("//", null, null),
            "SQL" => new Style("--", null, null),
            "VB" or "VBA" or "VB.NET" => new Style("'", null, null),
            "PowerShell" or "Python" => new Style("#", null, null),
            "MS-DOS / Batch" => new Style("REM", null, null),
            "XML" or "XmlDoc" or "Markdown" or "MarkDown" or "HTML" => new Style(null, "<!--", "-->"),
            "ASP.NET" => new Style(null, "<%--", "--%>"),
            "CSS" => new Style(null, "/*", "*/"),
            // JSON hat weder Zeilen- noch Blockkommentare.
            _ => null
        };
    }

    internal static string Unsupported(string language)
    {
        // JSON gets its own message; every other name falls through to the generic hint, which
        // shows "Text" when the name is null.
        if (language is "JSON" or "Json")
        {
            return "JSON kennt keine Kommentare.";
        }

        return "Für die Sprache „" + (language ?? "Text") +
               "“ gibt es keine Kommentarsyntax. Bitte oben rechts eine Programmiersprache wählen.";
    }

    /// <summary>
    /// When comment is true, markers are added; when it is false, they are removed. A read-only
    /// document or a language without syntax returns a message before anything is edited.
    /// </summary>
    internal static string Comment(TextEditor editor, string language, bool comment)
    {
        if (editor.IsReadOnly)
        {
            return "Dieses Dokument ist gerade schreibgeschützt.";
        }

        Style? style = StyleFor(language);
        if (style is null)
        {
            return Unsupported(language);
        }

        // A line prefix takes precedence; otherwise the Style rule guarantees that both block
        // markers are present.
        bool changed = style.Line is not null
            ? ToggleLines(editor, style.Line, comment)
            : ToggleBlock(editor, style.BlockStart!, style.BlockEnd!, comment);

        if (!changed)
        {
            return comment ? "Nichts zum Auskommentieren." : "Kein Kommentar zum Entfernen gefunden.";
        }

        return comment ? "Auskommentiert · Strg+Z macht es rückgängig." : "Kommentar entfernt · Strg+Z macht es rückgängig.";
    }

    // --- Zeilenkommentare ------------------------------------------------

    private static (DocumentLine First, DocumentLine Last) SelectedLines(TextEditor editor)
    {
        // The surrounding segment turns any selection into one continuous span of lines; with an
        // empty selection only the caret line is used.
        TextDocument document = editor.Document;
        ISegment? segment = editor.TextArea.Selection.SurroundingSegment;
        if (editor.TextArea.Selection.IsEmpty || segment is null)
        {
            DocumentLine only = document.GetLineByOffset(editor.CaretOffset);
            return (only, only);
        }

        DocumentLine first = document.GetLineByOffset(segment.Offset);
        DocumentLine last = document.GetLineByOffset(segment.EndOffset);
        // Eine Zeile, in der nur die unsichtbare Umbruchart markiert ist, gehört
        // nicht mehr zur Auswahl.
        if (last != first && segment.EndOffset == last.Offset)
        {
            // PreviousLine cannot be null here, because last differs from first and therefore is
            // not the document's first line.
            last = last.PreviousLine!;
        }

        return (first, last);
    }

    private static IEnumerable<DocumentLine> Lines(DocumentLine first, DocumentLine last)
    {
        // The walk moves forward from first and stops right after yielding last; if last is never
        // met, it runs on to the end of the document.
        for (DocumentLine? line = first; line is not null; line = line.NextLine)
        {
            yield return line;
            if (line == last)
            {
                break;
            }
        }
    }

    private static int Indentation(TextDocument document, DocumentLine line)
    {
        // This counts whitespace characters, not visual columns, so a tab counts as one.
        return TextUtilities.GetLeadingWhitespace(document, line).Length;
    }

    /// <summary>
    /// Returns false when nothing changed, so that Comment can report it. On success, the full
    /// lines from first to last are selected again, including blank lines in between.
    /// </summary>
    private static bool ToggleLines(TextEditor editor, string prefix, bool comment)
    {
        TextDocument document = editor.Document;
        (DocumentLine first, DocumentLine last) = SelectedLines(editor);

        // Leere Zeilen bleiben leer; sie bekommen kein einzelnes "//" als Rest.
        var lines = Lines(first, last)
            .Where(l => document.GetText(l).Trim().Length > 0)
            .ToList();
        // A selection made only of blank lines leaves the document untouched.
        if (lines.Count == 0)
        {
            return false;
        }

        using (document.RunUpdate())
        {
            if (comment)
            {
                // Alle Zeichen stehen in einer Änderungsgruppe, Strg+Z nimmt
                // den gesamten Block zurück.
                int column = lines.Min(l => Indentation(document, l));
                // The prefix is inserted at the smallest indentation among the non-blank lines, so
                // all markers line up. With lines indented by 4 and 8 characters, both get "// "
                // after their fourth character.
                foreach (DocumentLine line in lines.AsEnumerable().Reverse())
                {
                    document.Insert(line.Offset + column, prefix + " ");
                }
            }
            else
            {
                bool changed = false;
                foreach (DocumentLine line in lines.AsEnumerable().Reverse())
                {
                    // Only a prefix directly after the line's own indentation counts; a marker
                    // further inside the line is ignored.
                    int contentStart = line.Offset + Indentation(document, line);
                    string text = document.GetText(contentStart, line.EndOffset - contentStart);
                    // Matching ignores case, so "rem" and "Rem" are also removed for the REM
                    // prefix.
                    if (!text.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    // "REM" darf kein "REMark" oder "Remainder" zerlegen.
                    bool wordStart = text.Length <= prefix.Length
                        || char.IsWhiteSpace(text[prefix.Length]);
                    // The word check applies only to prefixes ending in a letter, so "//x" is
                    // still uncommented while "REMARK" is left alone.
                    if (char.IsLetter(prefix[^1]) && !wordStart)
                    {
                        continue;
                    }

                    // One space after the prefix is removed along with it, matching the space that
                    // commenting inserts: "// x" loses three characters and "//x" loses two.
                    int length = prefix.Length + (text.Length > prefix.Length && text[prefix.Length] == ' ' ? 1 : 0);
                    document.Remove(contentStart, length);
                    changed = true;
                }

                // Returning here still ends the document update, because the return leaves the
                // using block.
                if (!changed)
                {
                    return false;
                }
            }
        }

        // Selects from the start of the first line to the end of the last line, blank lines
        // included.
        editor.Select(first.Offset, last.EndOffset - first.Offset);
        return true;
    }

    // --- Blockkommentare -------------------------------------------------

    private static bool ToggleBlock(TextEditor editor, string open, string close, bool comment)
    {
        // Uses the selection, or the caret line when nothing is selected, trims whitespace at both
        // ends and replaces that span in one update.
        TextDocument document = editor.Document;
        int start, end;
        if (editor.SelectionLength > 0)
        {
            start = editor.SelectionStart;
            end = start + editor.SelectionLength;
        }
        else
        {
            // Ohne Auswahl wird die aktuelle Zeile eingepackt.
            DocumentLine line = document.GetLineByOffset(editor.CaretOffset);
            start = line.Offset;
            end = line.EndOffset;
        }

        // Trimming keeps the markers next to the content: a selected "  a{}  " is wrapped as
        // "a{}".
        while (start < end && char.IsWhiteSpace(document.GetCharAt(start)))
        {
            start++;
        }

        while (end > start && char.IsWhiteSpace(document.GetCharAt(end - 1)))
        {
            end--;
        }

        // A span that is only whitespace has nothing to wrap or unwrap.
        if (end <= start)
        {
            return false;
        }

        string text = document.GetText(start, end - start);
        string replacement;
        if (comment)
        {
            replacement = open + " " + text + " " + close;
        }
        else
        {
            // The trimmed span must start and end with the exact markers. The length test rejects
            // text like "<!-->", which matches both markers through shared characters but is too
            // short to slice.
            if (!text.StartsWith(open, StringComparison.Ordinal) ||
                !text.EndsWith(close, StringComparison.Ordinal) ||
                text.Length < open.Length + close.Length)
            {
                return false;
            }

            replacement = text[open.Length..^close.Length];
            if (replacement.StartsWith(' '))
            {
                replacement = replacement[1..];
            }

            if (replacement.EndsWith(' '))
            {
                replacement = replacement[..^1];
            }
        }

        using (document.RunUpdate())
        {
            document.Replace(start, end - start, replacement);
        }

        // Selecting the new text lets a second call toggle the same span back.
        editor.Select(start, replacement.Length);
        return true;
    }
}
