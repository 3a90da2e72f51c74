/*
 * Exercises the editor helpers on AvaloniaEdit: language-dependent folding, line markers measured
 * against a baseline text, a character-level diff of two lines, closing of brackets and tags while
 * typing, and the search window's events. Most tests run on the headless Avalonia platform so that
 * real key and text input reaches the TextArea. The diff test needs no UI and is a plain Fact.
 * Folds and markers are computed on demand with RefreshNow, so no test waits for a deferred
 * update.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using AvaloniaEdit;
using AvaloniaEdit.Document;

namespace ElriTra.Tests;

public sealed class EditorHelperTests
{
    /// <summary>
    /// Sets the language, forces one refresh and returns each fold as the source slice it covers,
    /// in the manager's order, so tests compare plain strings.
    /// </summary>
    private static List<string> Folds(string text, string language)
    {
        var editor = new TextEditor { Text = text };
        using var folding = new EditorFolding(editor);
        folding.SetLanguage(language);
        folding.RefreshNow();
        return folding.Manager!.AllFoldings.Select(f => text[f.StartOffset..f.EndOffset]).ToList();
    }

    [AvaloniaFact]
    public void AnHtmlDocumentFoldsItsMultiLineElementPairs()
    {
        // The text holds cases that must not mislead the folder: a '>' inside a quoted attribute,
        // the void br, a closing tag in other case, a self-closing img, a closing div inside
        // script text and a ul inside a comment.
        const string html = "<HTML>\n<body>\n<div title=\"a>b\">\n<br>\n<p>x</P>\n<img src=x />\n</div>\n" +
            "<script>\nif (a < b) document.write('</div>');\n</script>\n<!-- <ul>\n -->\n</body>\n</html>";

        var folds = Folds(html, "HTML");

        // Only html, body, div and script span several lines as pairs. p opens and closes on one
        // line, and the commented ul is ignored.
        Assert.Equal(4, folds.Count);
        Assert.Equal(html, folds[0]);
        Assert.StartsWith("<body>", folds[1]);
        Assert.EndsWith("</body>", folds[1]);
        Assert.StartsWith("<div title=\"a>b\">", folds[2]);
        Assert.EndsWith("/>\n</div>", folds[2]);
        Assert.StartsWith("<script>", folds[3]);
        Assert.EndsWith("');\n</script>", folds[3]);
    }

    [AvaloniaFact]
    public void AspNetServerBlocksAreSkippedAndPrefixedControlsFold()
    {
        // The directive, the server code block containing '>' and '{', and the commented-out div
        // must all be skipped, leaving the prefixed control pair as the single fold.
        const string page = "<%@ Page Language=\"C#\" %>\n<asp:Panel runat=\"server\">\n<% if (a > b) { %>\n<%-- <div> --%>\n</asp:Panel>";

        var folds = Folds(page, "ASP.NET");

        Assert.Equal([page[page.IndexOf("<asp:Panel")..]], folds);
    }

    [AvaloniaFact]
    public void ACSharpDocumentFoldsItsBlocks()
    {
        const string code = "namespace N\n{\n    class C\n    {\n        void M() { }\n    }\n}";

        var folds = Folds(code, "C#");

        // Only brace pairs spanning lines fold, the namespace's and the class's; M's empty braces
        // share a line.
        Assert.Equal(["{\n    class C\n    {\n        void M() { }\n    }\n}", "{\n        void M() { }\n    }"], folds);
    }

    [AvaloniaFact]
    public void EditingLinesYieldsInsertedModifiedAndDeletedMarkers()
    {
        var document = new TextDocument("one\ntwo\nthree\nfour\n");
        using var tracker = new ChangeTracker(document);
        tracker.ResetBaseline(document.Text);

        document.Text = "one\nTWO\nthree\nnew\n";
        tracker.RefreshNow();
        Assert.Equal([new ChangeMarker(2, MarkerKind.Modified), new ChangeMarker(4, MarkerKind.Modified)], tracker.Markers);

        document.Text = "zero\none\ntwo\nfour\n";
        tracker.RefreshNow();
        Assert.Equal([new ChangeMarker(1, MarkerKind.Inserted), new ChangeMarker(3, MarkerKind.Deleted)], tracker.Markers);

        // A line-ending-only change has no changed line but still differs.
        document.Text = "one\r\ntwo\nthree\nfour\n";
        tracker.RefreshNow();
        Assert.Equal([new ChangeMarker(1, MarkerKind.Modified)], tracker.Markers);
    }

    [Fact]
    public void AChangedWordIsAChangedSpanOnBothSides()
    {
        var diff = LineCharacterDiff.Build("the quick fox", "the slow fox");

        // Spans are (start, length, changed). The shared "the " is 4 characters, the changed word
        // is "quick" at 4 with length 5 on the left and "slow" at 4 with length 4 on the right,
        // and " fox" keeps its leading space in the unchanged tail.
        Assert.Equal([new CharacterSpan(0, 4, false), new CharacterSpan(4, 5, true), new CharacterSpan(9, 4, false)], diff.Left);
        Assert.Equal([new CharacterSpan(0, 4, false), new CharacterSpan(4, 4, true), new CharacterSpan(8, 4, false)], diff.Right);
    }

    [AvaloniaFact]
    public void TypingClosesBracketsAndTagsAndStepsOverThePartner()
    {
        string language = "C#";
        var editor = new TextEditor();
        // The language is read through the delegate on each keystroke, so reassigning the local
        // variable later switches the rules without attaching again.
        EditorAutoClosing.Attach(editor, () => language);
        var window = new Window { Content = editor };
        window.Show();
        editor.TextArea.Focus();

        void Type(string text) { foreach (char c in text) window.KeyTextInput(c.ToString()); }

        Type("f(");
        Assert.Equal("f()", editor.Text);
        // The typed ')' steps over the one already inserted instead of adding a second, so the
        // caret ends at 4.
        Type("x)");
        Assert.Equal(("f(x)", 4), (editor.Text, editor.CaretOffset));
        Type("[");
        // Backspace straight after an auto-inserted '[' removes the whole pair, leaving f(x)
        // unchanged.
        window.KeyPressQwerty(PhysicalKey.Backspace, RawInputModifiers.None);
        Assert.Equal("f(x)", editor.Text);

        language = "HTML";
        Type("<b>");
        // In HTML, <b> gets its closing tag with the caret between them at 7. The void <br> gets
        // none, and '(' is not closed in this language.
        Assert.Equal(("f(x)<b></b>", 7), (editor.Text, editor.CaretOffset));
        Type("<br>(");
        Assert.Equal("f(x)<b><br>(</b>", editor.Text);

        language = "C#";
        editor.IsReadOnly = true;
        // A read-only editor takes no input. With the static Enabled switch off, '{' is inserted
        // alone, and the finally restores the switch for other tests.
        Type("{");
        editor.IsReadOnly = false;
        EditorAutoClosing.Enabled = false;
        try
        {
            Type("{");
            Assert.Equal("f(x)<b><br>({</b>", editor.Text);
        }
        finally { EditorAutoClosing.Enabled = true; }
    }

    [AvaloniaFact]
    public void TheSearchWindowRaisesItsRequestsAndClosingOnlyHidesIt()
    {
        var window = new SearchWindow();
        var requests = new List<string>();
        // Each handler records the event together with the field values at that moment, so the
        // list shows both order and content.
        window.FindNextRequested += () => requests.Add("next " + window.FindText.Text);
        window.ReplaceRequested += () => requests.Add("replace " + window.FindText.Text + " " + window.ReplaceText.Text);
        window.ReplaceAllRequested += () => requests.Add("all " + window.MatchCase.IsChecked);
        window.SelectionScopeRequested += () => requests.Add("scope");
        window.Show();
        window.FocusSearch();
        // Enter in the focused find box raises FindNextRequested with the text typed so far.
        window.KeyTextInput("alt");
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        window.ReplaceText.Focus();
        window.KeyTextInput("neu");
        Click(window, "Ersetzen");
        window.MatchCase.IsChecked = true;
        Click(window, "Alle ersetzen");
        window.SelectionOnly.IsChecked = true;
        // Changing the scope adds exactly one scope request, and choosing the current document
        // leaves SelectionOnly unchecked.
        window.CurrentDocument.IsChecked = true;

        Assert.Equal(["next alt", "replace alt neu", "all True", "scope"], requests);
        Assert.False(window.SelectionOnly.IsChecked);

        // While AllowClose is false, Close only hides the window, so it can be shown again.
        window.Close();
        Assert.False(window.IsVisible);
        window.Show();
        window.AllowClose = true;
        window.Close();
        Assert.False(window.IsVisible);
    }

    /// <summary>
    /// Single makes a missing or duplicated button label fail the test.
    /// </summary>
    private static void Click(Window window, string label) =>
        window.GetLogicalDescendants().OfType<Button>().Single(b => (string?)b.Content == label)
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
}
