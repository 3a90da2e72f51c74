/*
 * Provides find, find-all, replace and replace-all over the open editor documents, and a window
 * listing saved old versions of files. SearchRanges decides what is searched: the captured
 * selection, the current document, or all documents starting at the current one. Hits returns the
 * match offsets in one range, using ordinal comparison with or without case. The find and replace
 * commands all build on these two methods. Find-all results and the selection scope are held as
 * TextAnchors, so they follow later edits. The history window reads a version through FileHistory,
 * then compares it with its file's document or puts its text into that document.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using AvaloniaEdit.Document;

namespace ElriTra;

public sealed partial class MainWindow
{
    /// <summary>One hit of "Alle suchen"; the anchor follows later edits of its document.</summary>
    private sealed record SearchResult(Document Document, TextAnchor Start, int Length, string Text)
    {
        /// <summary>
        /// The list box displays items through ToString, so Text is the line shown for each hit.
        /// </summary>
        public override string ToString() => Text;
    }

    /// <summary>
    /// These two controls back the find-all list; the panel stays hidden until the first find-all.
    /// </summary>
    private readonly ListBox resultList = new() { MaxHeight = 180 };
    private readonly DockPanel resultPanel = new() { IsVisible = false };
    /// <summary>The selection captured when "Nur Auswahl" was chosen.</summary>
    private (Document Document, TextAnchor Start, TextAnchor End)? searchSelection;

    private void ShowSearch()
    {
        // A single-line selection fills the search field. A selection containing a line break is
        // not copied into it.
        if (Current is { } d && d.Editor.SelectionLength > 0 && d.Editor.SelectedText.IndexOfAny(['\r', '\n']) < 0)
            searchWindow.FindText.Text = d.Editor.SelectedText;
        if (!searchWindow.IsVisible)
            searchWindow.Show(this);
        searchWindow.Activate();
        searchWindow.FocusSearch();
    }

    private void CaptureSearchSelection()
    {
        if (Current is not { } d || d.Editor.SelectionLength == 0)
        {
            searchSelection = null;
            searchWindow.StatusText.Text = "Bitte zuerst im Dokument Text markieren.";
            return;
        }
        var document = d.Editor.Document;
        var start = document.CreateAnchor(d.Editor.SelectionStart);
        var end = document.CreateAnchor(d.Editor.SelectionStart + d.Editor.SelectionLength);
        // The end anchor moves past text inserted exactly at its position, so typing at the end of
        // the selection grows the range and stays inside it.
        end.MovementType = AnchorMovementType.AfterInsertion;
        searchSelection = (d, start, end);
        searchWindow.StatusText.Text = $"Gesucht wird in der Auswahl ({d.Editor.SelectionLength} Zeichen).";
    }

    /// <summary>The documents and ranges the search covers, in search order starting with the current document.</summary>
    private List<(Document Document, int Start, int End)> SearchRanges()
    {
        // With "selection only", the captured range is used only if its document is still open and
        // neither anchor was deleted; otherwise nothing is searched.
        if (searchWindow.SelectionOnly.IsChecked == true)
            return searchSelection is { } s && documents.Contains(s.Document) && !s.Start.IsDeleted && !s.End.IsDeleted
                ? [(s.Document, s.Start.Offset, s.End.Offset)]
                : [];
        if (Current is not { } current)
            return [];
        // All documents are rotated to start at the current one. With documents A, B, C and B
        // current, the order is B, C, A.
        var order = searchWindow.AllDocuments.IsChecked == true
            ? documents.Skip(documents.IndexOf(current)).Concat(documents.Take(documents.IndexOf(current)))
            : [current];
        return order.Select(d => (d, 0, d.Editor.Document.TextLength)).ToList();
    }

    /// <summary>
    /// Hits do not overlap, because the next search starts after the end of the previous hit: "aa"
    /// in "aaaa" gives 0 and 2. The returned offsets count from the start of the document, not the
    /// range.
    /// </summary>
    private List<int> Hits(Document d, int start, int end, string find)
    {
        var comparison = searchWindow.MatchCase.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        var text = d.Editor.Document.GetText(start, end - start);
        var hits = new List<int>();
        for (var at = text.IndexOf(find, comparison); at >= 0; at = text.IndexOf(find, at + find.Length, comparison))
            hits.Add(start + at);
        return hits;
    }

    private void FindNext()
    {
        var find = searchWindow.FindText.Text ?? "";
        var ranges = SearchRanges();
        if (find.Length == 0 || ranges.Count == 0)
            return;
        // After the current hit in the first range, then the other ranges, then around to the first range's start.
        var from = ranges[0].Document.Editor.SelectionStart + ranges[0].Document.Editor.SelectionLength;
        // In the first range, only hits at or after the end of the selection count; hits before it
        // are appended last, to wrap around. With hits at 5 and 20 and a selection ending at 10,
        // the order is 20, then the other ranges, then 5.
        var hit = ranges.SelectMany((r, i) => Hits(r.Document, r.Start, r.End, find).Where(h => i > 0 || h >= from).Select(h => (r.Document, h)))
            .Concat(Hits(ranges[0].Document, ranges[0].Start, ranges[0].End, find).Where(h => h < from).Select(h => (ranges[0].Document, h)))
            .Cast<(Document Document, int Offset)?>()
            .FirstOrDefault();
        // No hit in any range leaves the selection untouched and only reports it.
        if (hit is not { } found)
        {
            searchWindow.StatusText.Text = $"„{find}“ nicht gefunden.";
            return;
        }
        ShowHit(found.Document, found.Offset, find.Length);
        searchWindow.StatusText.Text = $"Gefunden in „{found.Document.Name}“, Zeile {found.Document.Editor.Document.GetLineByOffset(found.Offset).LineNumber}.";
    }

    private void ShowHit(Document d, int offset, int length)
    {
        tabs.SelectedItem = d.Tab;
        // A hit inside a folded region is unfolded before it is selected, then its line is
        // scrolled into view.
        d.Folding.Reveal(offset, length);
        d.Editor.Select(offset, length);
        d.Editor.ScrollTo(d.Editor.Document.GetLineByOffset(offset).LineNumber, 0);
    }

    private void FindAll()
    {
        var find = searchWindow.FindText.Text ?? "";
        if (find.Length == 0)
            return;
        var results = new List<SearchResult>();
        foreach (var (d, start, end) in SearchRanges())
            foreach (var hit in Hits(d, start, end, find))
            {
                var line = d.Editor.Document.GetLineByOffset(hit);
                // Each result anchors its start offset, so OpenResult still finds the spot after
                // edits. The list text shows the name, line number and trimmed line.
                results.Add(new SearchResult(d, d.Editor.Document.CreateAnchor(hit), find.Length,
                    $"{d.Name}:{line.LineNumber}:  {d.Editor.Document.GetText(line).Trim()}"));
            }
        resultList.ItemsSource = results;
        resultPanel.IsVisible = true;
        searchWindow.StatusText.Text = results.Count == 0 ? $"„{find}“ nicht gefunden." : $"{results.Count} Treffer – ein Klick in der Liste zeigt die Stelle.";
    }

    private void OpenResult()
    {
        // A result whose anchored text was deleted, or whose document was closed, is ignored.
        if (resultList.SelectedItem is SearchResult { Start.IsDeleted: false } result && documents.Contains(result.Document))
            ShowHit(result.Document, result.Start.Offset, result.Length);
    }

    private void Replace()
    {
        var find = searchWindow.FindText.Text ?? "";
        var comparison = searchWindow.MatchCase.IsChecked == true ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // The text is replaced only if the selection equals the search text under the chosen case
        // rule, that is, a found hit. FindNext then runs whether or not anything was replaced.
        if (Current is { } d && !d.Editor.IsReadOnly && find.Length > 0 && string.Equals(d.Editor.SelectedText, find, comparison))
            d.Editor.Document.Replace(d.Editor.SelectionStart, d.Editor.SelectionLength, searchWindow.ReplaceText.Text ?? "");
        FindNext();
    }

    private void ReplaceAll()
    {
        var find = searchWindow.FindText.Text ?? "";
        var replacement = searchWindow.ReplaceText.Text ?? "";
        if (find.Length == 0)
            return;
        var count = 0;
        // Read-only documents are skipped entirely and add nothing to the count.
        foreach (var (d, start, end) in SearchRanges().Where(r => !r.Document.Editor.IsReadOnly))
        {
            var hits = Hits(d, start, end, find);
            // RunUpdate groups all replacements in one document into a single undo step.
            using (d.Editor.Document.RunUpdate())
                // From the back, so the earlier offsets stay valid.
                foreach (var hit in Enumerable.Reverse(hits))
                    d.Editor.Document.Replace(hit, find.Length, replacement);
            count += hits.Count;
        }
        searchWindow.StatusText.Text = count == 0 ? $"„{find}“ nicht gefunden." : $"{count} Stellen ersetzt.";
    }

    /// <summary>The old versions of all files: compare one with its file or take it back into the document.</summary>
    private Window ShowHistory()
    {
        var list = new ListBox
        {
            ItemsSource = history.All(),
            ItemTemplate = new Avalonia.Controls.Templates.FuncDataTemplate<FileHistory.FileVersion>((v, _) => new TextBlock
            {
                Text = v is null ? "" : $"{Path.GetFileName(v.OriginalPath)} – ersetzt am {v.ReplacedAt:dd.MM.yyyy HH:mm:ss} – {v.Lines?.ToString() ?? "?"} Zeilen, {v.Size:N0} Bytes\n{v.OriginalPath}",
            }),
        };
        var window = new Window { Title = "Alte Versionen", Width = 720, Height = 480, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        var compare = new Button { Content = "Vergleichen", Padding = new Thickness(14, 5) };
        var restore = new Button { Content = "Wiederherstellen", Padding = new Thickness(14, 5) };
        var hint = new TextBlock
        {
            Text = history.RetentionDays > 0
                ? $"Beim Speichern wird die vorige Fassung jeder Datei {history.RetentionDays} Tage lang aufbewahrt (Einstellungen → Editor)."
                : "Es werden keine alten Versionen aufbewahrt (Einstellungen → Editor).",
            TextWrapping = TextWrapping.Wrap,
            Foreground = HintBrush,
        };
        compare.Click += (_, _) =>
        {
            if (list.SelectedItem is FileHistory.FileVersion version)
                CompareWithVersion(version);
        };
        restore.Click += (_, _) =>
        {
            if (list.SelectedItem is FileHistory.FileVersion version)
                RestoreVersion(version);
        };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right, Children = { compare, restore } };
        var layout = new DockPanel { Margin = new Thickness(12) };
        DockPanel.SetDock(hint, Dock.Top);
        DockPanel.SetDock(buttons, Dock.Bottom);
        layout.Children.Add(hint);
        layout.Children.Add(buttons);
        layout.Children.Add(list);
        window.Content = layout;
        window.Show(this);
        return window;
    }

    internal Window ShowHistoryForCheck() => ShowHistory();

    /// <summary>The document of a version's file, opened when it is not open yet; null when the file is gone.</summary>
    private Document? DocumentOf(FileHistory.FileVersion version)
    {
        // The file is opened only when no document has its path and the file still exists. The
        // lookup is then repeated to get the resulting document.
        if (!documents.Any(d => SamePath(d.Path, version.OriginalPath)) && File.Exists(version.OriginalPath))
            OpenFile(version.OriginalPath);
        return documents.FirstOrDefault(d => SamePath(d.Path, version.OriginalPath));
    }

    private static string? VersionText(FileHistory.FileVersion version, Action<Exception> failed)
    {
        try
        {
            // Read and decode errors of the three caught kinds go to the callback and give null;
            // any other exception propagates.
            return TextFileEncoding.Decode(FileHistory.Read(version)).Text;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or InvalidDataException)
        {
            failed(error);
            return null;
        }
    }

    private void CompareWithVersion(FileHistory.FileVersion version)
    {
        // The task returned by Error is discarded, so the message is shown without waiting for it.
        if (VersionText(version, error => _ = Error("Version nicht lesbar", error)) is not { } old)
            return;
        var label = $"Version vom {version.ReplacedAt:dd.MM.yyyy HH:mm}";
        // The old text goes on the left as a new read-only document; the right side is the live
        // editor document.
        if (DocumentOf(version) is { } d)
            ShowComparison(new TextDocument(old), label, d.Editor.Document, d.Name, d.EditorLanguage, $"{d.Name} ↔ {label}", readOnlyLeft: true);
        else
            messageStatus.Text = $"„{version.OriginalPath}“ gibt es nicht mehr; „Wiederherstellen“ legt sie neu an.";
    }

    /// <summary>Puts an old version's text into its document (one undo step); saving writes it to the file.</summary>
    private void RestoreVersion(FileHistory.FileVersion version)
    {
        if (VersionText(version, error => _ = Error("Version nicht lesbar", error)) is not { } old)
            return;
        var d = DocumentOf(version);
        if (d is null)
        {
            // When the file is gone, a new document takes its original path, name and a detected
            // language, so saving creates the file again.
            d = NewDocument();
            d.Path = version.OriginalPath;
            d.Name = Path.GetFileName(version.OriginalPath);
            d.EditorLanguage = LanguageDetector.LanguageOf(d.Path, old);
            SetHighlighting(d);
        }
        // The whole text, from offset 0 to TextLength, is replaced, so none of the current content
        // remains in the document.
        d.Editor.Document.Replace(0, d.Editor.Document.TextLength, old);
        tabs.SelectedItem = d.Tab;
        messageStatus.Text = $"Version vom {version.ReplacedAt:dd.MM.yyyy HH:mm} wiederhergestellt – Speichern schreibt sie in die Datei.";
    }
}
