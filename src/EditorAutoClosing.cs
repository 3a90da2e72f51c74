using System.Text.RegularExpressions;
using Avalonia.Input;
using Avalonia.Interactivity;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;

namespace ElriTra;

/// <summary>
/// Closes what the user opens while typing, as the settings hint describes: in XML, HTML and ASP.NET
/// a start tag gets its end tag; in code and JSON { [ ( " get their partner, typing the partner
/// steps over it, and Backspace in an empty pair deletes both. Plain text, read-only editors and
/// rectangular selections are left alone.
/// </summary>
internal static class EditorAutoClosing
{
    /// <summary>Set from the editor settings; applies to every attached editor at once.</summary>
    internal static bool Enabled { get; set; } = true;

    private const string Openers = "{[(\"";
    private const string Closers = "}])\"";
    private static readonly Regex StartTag = new(@"^<([A-Za-z_][\w:.\-]*)(\s[^<>]*)?(?<!/)>$");

    private static bool IsMarkup(string language) => language is "XML" or "HTML" or "ASP.NET";

    /// <summary>Hooks one editor; language gives the document's current language name on each key.</summary>
    internal static void Attach(TextEditor editor, Func<string> language)
    {
        TextArea area = editor.TextArea;
        // Returns the current language while closing applies, otherwise null.
        string? Active()
        {
            if (!Enabled || editor.IsReadOnly || area.Selection is RectangleSelection) return null;
            string current = language();
            return current == "Text" ? null : current;
        }

        area.TextEntering += (_, e) =>
        {
            if (Active() is not { } current || IsMarkup(current) || e.Text is not { Length: 1 } typed ||
                Closers.IndexOf(typed[0]) < 0 || !area.Selection.IsEmpty) return;
            int caret = area.Caret.Offset;
            if (caret < area.Document.TextLength && area.Document.GetCharAt(caret) == typed[0])
            {
                area.Caret.Offset = caret + 1;
                e.Handled = true;
            }
        };
        area.TextEntered += (_, e) =>
        {
            if (Active() is not { } current || e.Text is not { Length: 1 } typed) return;
            int caret = area.Caret.Offset;
            string? partner = IsMarkup(current)
                ? typed == ">" ? EndTag(area.Document, caret, current) : null
                : Openers.IndexOf(typed[0]) is var index and >= 0 ? Closers[index].ToString() : null;
            if (partner is null) return;
            area.Document.Insert(caret, partner);
            area.Caret.Offset = caret;
        };
        // Tunnels through the editor so it runs before the text area's own Backspace handling.
        editor.AddHandler(InputElement.KeyDownEvent, (_, e) =>
        {
            if (e.Key != Key.Back || e.KeyModifiers != KeyModifiers.None || Active() is not { } current ||
                IsMarkup(current) || !area.Selection.IsEmpty) return;
            TextDocument document = area.Document;
            int caret = area.Caret.Offset;
            if (caret == 0 || caret >= document.TextLength) return;
            int index = Openers.IndexOf(document.GetCharAt(caret - 1));
            if (index >= 0 && document.GetCharAt(caret) == Closers[index])
            {
                document.Remove(caret - 1, 2);
                e.Handled = true;
            }
        }, RoutingStrategies.Tunnel);
    }

    /// <summary>The end tag for a start tag that ends right before caret; null for end, empty-element and void tags.</summary>
    private static string? EndTag(TextDocument document, int caret, string language)
    {
        int start = caret - 2;
        while (start >= 0 && document.GetCharAt(start) is not ('<' or '>')) start--;
        if (start < 0 || document.GetCharAt(start) != '<') return null;
        Match match = StartTag.Match(document.GetText(start, caret - start));
        if (!match.Success || (language != "XML" && PairMatching.VoidElements.Contains(match.Groups[1].Value)))
            return null;
        return "</" + match.Groups[1].Value + ">";
    }
}
