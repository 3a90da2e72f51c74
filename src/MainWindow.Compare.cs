/*
 * Opens side-by-side comparisons of two texts as extra tabs beside the documents. ShowComparison
 * builds a ComparisonView over two TextDocuments and records it in comparisons, and
 * CurrentComparison and CloseComparison find it again by its tab. The view diffs both sources with
 * LineComparison and projects each side, with gap rows added, into its own editor through
 * CompareEditing. After edits it diffs again once a 300 ms timer has run out. ShowProposal and
 * CompareFirstTwo choose the two texts, and a proposal can be taken over into its document, which
 * closes the comparison.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Rendering;
using DiffPlex.DiffBuilder.Model;

namespace ElriTra;

public sealed partial class MainWindow
{
    /// <summary>A side-by-side comparison in a tab of its own; <see cref="Source"/> is the document that saving acts on.</summary>
    private sealed record Comparison(TabItem Tab, ComparisonView View, Document? Source);

    /// <summary>
    /// Holds each comparison from ShowComparison until CloseComparison; lookups match on the tab
    /// object.
    /// </summary>
    private readonly List<Comparison> comparisons = [];

    /// <summary>
    /// Null while a document tab is selected.
    /// </summary>
    private Comparison? CurrentComparison => comparisons.FirstOrDefault(c => ReferenceEquals(c.Tab, tabs.SelectedItem));

    /// <summary>
    /// Two texts line by line: equal lines face each other, gaps stand where a line exists on one side only. Edits in a
    /// pane go straight into its source text; the row under the caret is shown character by character below.
    /// </summary>
    private sealed class ComparisonView : DockPanel, IDisposable
    {
        private static readonly IBrush OnlyLeft = new SolidColorBrush(Color.FromRgb(255, 228, 228));
        private static readonly IBrush OnlyRight = new SolidColorBrush(Color.FromRgb(222, 245, 224));
        private static readonly IBrush Changed = new SolidColorBrush(Color.FromRgb(255, 244, 204));
        /// <summary>
        /// Gap rows are hatched rather than filled, so a gap looks different from an empty line.
        /// </summary>
        private static readonly IBrush Gap = LineDetailPanel.Hatch(Color.FromRgb(246, 247, 248), Color.FromRgb(221, 225, 229), 8, 1);

        /// <summary>
        /// The real texts. The panes show projections of them with gap rows added, and edits flow
        /// back into these documents.
        /// </summary>
        private readonly TextDocument leftSource;
        private readonly TextDocument rightSource;
        private readonly TextEditor left;
        private readonly TextEditor right;
        private readonly CompareEditing leftEditing;
        private readonly CompareEditing rightEditing;
        private readonly TextBlock leftCaption = new() { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        private readonly TextBlock rightCaption = new() { FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis };
        /// <summary>
        /// Full path and bare file name; UseShortNames picks which one the caption shows.
        /// </summary>
        private readonly (string Long, string Short) leftName;
        private readonly (string Long, string Short) rightName;
        /// <summary>
        /// Debounce timer: each Schedule restarts it, so a burst of edits causes one diff 300 ms
        /// after the last change.
        /// </summary>
        private readonly DispatcherTimer refresh = new() { Interval = TimeSpan.FromMilliseconds(300) };
        /// <summary>
        /// Row i of the list is line i + 1 in both panes, since each pane is filled with one piece
        /// per row.
        /// </summary>
        private IReadOnlyList<(DiffPiece Left, DiffPiece Right)> rows = [];
        /// <summary>
        /// The pane whose caret the user moved last; after a refresh the detail panel shows this
        /// pane's caret row.
        /// </summary>
        private TextEditor focused;
        /// <summary>
        /// 1-based row shown in the Detail panel; edits made there are written back to this line of
        /// a pane.
        /// </summary>
        private int detailRow = 1;
        /// <summary>
        /// Guards Follow against re-entry: scrolling the other pane raises its own
        /// ScrollOffsetChanged, which would otherwise scroll the first pane back.
        /// </summary>
        private bool following;
        /// <summary>
        /// True while code moves carets or replaces a line, so the caret handlers neither change
        /// focused nor reload the detail panel.
        /// </summary>
        private bool keepDetail;

        internal LineDetailPanel Detail { get; } = new();

        internal event Action<string>? Notice;

        /// <summary>
        /// readOnlyLeft locks the left pane, takeRight adds the take-over button only when it is
        /// given, and newPane creates each editor.
        /// </summary>
        internal ComparisonView(TextDocument leftSource, string leftPath, TextDocument rightSource, string rightPath, string language,
            bool readOnlyLeft, Action? takeRight, Func<TextEditor> newPane)
        {
            this.leftSource = leftSource;
            this.rightSource = rightSource;
            leftName = (leftPath, Path.GetFileName(leftPath));
            rightName = (rightPath, Path.GetFileName(rightPath));
            left = Pane(newPane, language, readOnlyLeft);
            right = Pane(newPane, language, false);
            // The right pane counts as focused at first, so the first detail row comes from its
            // caret.
            focused = right;
            leftEditing = new CompareEditing(left, leftSource);
            rightEditing = new CompareEditing(right, rightSource);
            left.TextArea.TextView.BackgroundRenderers.Add(new RowBackground(this, true));
            right.TextArea.TextView.BackgroundRenderers.Add(new RowBackground(this, false));
            UseShortNames(false);

            var header = new Grid { ColumnDefinitions = new("*,*"), Margin = new Thickness(8, 4) };
            var rightHead = new DockPanel();
            Grid.SetColumn(rightHead, 1);
            if (takeRight is not null)
            {
                var take = new Button { Content = "Rechte Fassung übernehmen", Padding = new Thickness(10, 2) };
                take.Click += (_, _) => takeRight();
                DockPanel.SetDock(take, Dock.Right);
                rightHead.Children.Add(take);
            }
            rightHead.Children.Add(rightCaption);
            header.Children.Add(leftCaption);
            header.Children.Add(rightHead);

            var panes = new Grid { ColumnDefinitions = new("*,4,*") };
            // Each pane is wrapped with an overview strip that takes its marks from Markers for
            // its own side.
            var leftPane = MarkerOverview.Wrap(left, () => Markers(true), out var leftOverview);
            var rightPane = MarkerOverview.Wrap(right, () => Markers(false), out var rightOverview);
            Grid.SetColumn(rightPane, 2);
            var splitter = new GridSplitter { Background = EditorAppearance.Gutter, ResizeDirection = GridResizeDirection.Columns };
            Grid.SetColumn(splitter, 1);
            panes.Children.Add(leftPane);
            panes.Children.Add(splitter);
            panes.Children.Add(rightPane);

            SetDock(header, Dock.Top);
            SetDock(Detail, Dock.Bottom);
            Children.Add(header);
            Children.Add(Detail);
            // Header and Detail are docked first; panes, added last, fill the rest of the
            // DockPanel.
            Children.Add(panes);

            foreach (var (pane, editing, source, overview) in new[] { (left, leftEditing, leftSource, leftOverview), (right, rightEditing, rightSource, rightOverview) })
            {
                // Typing in a pane only restarts the timer, so the diff does not run on every
                // keystroke.
                editing.Edited += Schedule;
                source.Changed += SourceChanged;
                pane.TextArea.Caret.PositionChanged += (_, _) =>
                {
                    // Carets moved by a write-back from the detail row or by a refresh leave the detail rows alone; the
                    // refresh shows the caret's row once the panes are in step.
                    if (keepDetail)
                        return;
                    focused = pane;
                    ShowDetail(pane.TextArea.Caret.Line);
                };
                // Scrolling one pane scrolls the other, so facing rows stay level.
                pane.TextArea.TextView.ScrollOffsetChanged += (_, _) => Follow(pane);
                // The strips are invalidated on each tick so they repaint with the rows of the new
                // diff.
                refresh.Tick += (_, _) => overview.InvalidateVisual();
            }
            refresh.Tick += (_, _) => Refresh();
            // A line edited in the detail panel replaces the whole line at detailRow in that pane.
            // A read-only pane or a row past the end is ignored. keepDetail stops the caret move
            // from reloading the panel over the user's typing.
            Detail.Edited += (isLeft, text) =>
            {
                var pane = isLeft ? left : right;
                if (pane.IsReadOnly || detailRow > pane.Document.LineCount)
                    return;
                var line = pane.Document.GetLineByNumber(detailRow);
                keepDetail = true;
                pane.Document.Replace(line.Offset, line.Length, text);
                keepDetail = false;
            };
            // On return from the detail panel, the column is clamped to the line: for example,
            // column 12 on a 5-character line puts the caret at offset line.Offset + 5.
            Detail.ReturnToEditor += (isLeft, column) =>
            {
                var pane = isLeft ? left : right;
                var line = pane.Document.GetLineByNumber(Math.Min(detailRow, pane.Document.LineCount));
                pane.TextArea.Focus();
                pane.CaretOffset = line.Offset + Math.Min(column, line.Length);
            };
            Detail.Notice += text => Notice?.Invoke(text);
            // The first diff runs at once instead of waiting for the timer.
            Refresh();
        }

        private static TextEditor Pane(Func<TextEditor> create, string language, bool readOnly)
        {
            var pane = create();
            pane.IsReadOnly = readOnly;
            // Projected rows include gaps, so the numbers would not be the file's line numbers.
            pane.ShowLineNumbers = false;
            // HighlightingName turns the picker's names into highlighting definition names; Text
            // has no definition name.
            pane.SyntaxHighlighting = HighlightingManager.Instance.GetDefinition(HighlightingName(language) ?? "");
            return pane;
        }

        private void SourceChanged(object? sender, DocumentChangeEventArgs e)
        {
            // A pane's own write-back is already in its projection; only edits made elsewhere need a new diff.
            if (!leftEditing.IsApplying && !rightEditing.IsApplying)
                Schedule();
        }

        private void Schedule()
        {
            // Stop followed by Start restarts the interval, so the 300 ms count from the latest
            // call.
            refresh.Stop();
            refresh.Start();
        }

        /// <summary>Diffs the two sources again and projects them into the panes, keeping each caret on its character.</summary>
        private void Refresh()
        {
            // Refresh also runs from the constructor, and the timer may be pending then; stopping
            // it here avoids a second diff for the same state.
            refresh.Stop();
            rows = LineComparison.Build(leftSource.Text, rightSource.Text);
            // Moving both carets below must not reload the detail panel once per pane; it is
            // reloaded once at the end.
            keepDetail = true;
            foreach (var (pane, editing, pieces) in new[] { (left, leftEditing, rows.Select(r => r.Left).ToList()), (right, rightEditing, rows.Select(r => r.Right).ToList()) })
            {
                // The caret is turned into a source offset before the projection changes and back
                // afterwards. That keeps it on the same character even when gap rows above it
                // appear or disappear.
                var caret = editing.SourceOffset(pane.CaretOffset);
                editing.SetProjection(pieces);
                pane.CaretOffset = editing.ProjectionOffset(caret, pieces);
            }
            keepDetail = false;
            ShowDetail(focused.TextArea.Caret.Line);
        }

        private void ShowDetail(int row)
        {
            // A caret row beyond the diff, possible before the next refresh, keeps the previous
            // detail row.
            if (row > rows.Count)
                return;
            detailRow = row;
            // Rows are 1-based and the list is 0-based.
            var (l, r) = rows[row - 1];
            // Gap pieces carry no text and are passed as empty strings; font size and indentation
            // come from the right pane for both sides.
            Detail.ShowLines(l.Text ?? "", r.Text ?? "", l.Position, r.Position, right.FontSize, right.Options.IndentationSize);
        }

        private void Follow(TextEditor from)
        {
            if (following)
                return;
            following = true;
            var other = from == left ? right : left;
            // Both offsets are copied, so the same projected rows and columns stay side by side.
            other.ScrollToVerticalOffset(from.VerticalOffset);
            other.ScrollToHorizontalOffset(from.HorizontalOffset);
            following = false;
        }

        /// <summary>Lines only this side has, lines only the other side has, and changed lines, for the overview strip.</summary>
        private IReadOnlyList<ChangeMarker> Markers(bool isLeft)
            => rows.Select((row, i) => ((isLeft ? row.Left : row.Right).Type, i + 1))
                .Where(m => m.Type != ChangeType.Unchanged)
                .Select(m => new ChangeMarker(m.Item2, m.Type switch
                {
                    ChangeType.Modified => MarkerKind.Modified,
                    ChangeType.Imaginary => MarkerKind.Deleted,
                    _ => MarkerKind.OnlyHere,
                })).ToList();

        /// <summary>
        /// Changes only the two captions; the tab title stays as it is.
        /// </summary>
        internal void UseShortNames(bool shortNames)
        {
            leftCaption.Text = "Links: " + (shortNames ? leftName.Short : leftName.Long);
            rightCaption.Text = "Rechts: " + (shortNames ? rightName.Short : rightName.Long);
        }

        /// <summary>
        /// The row is clamped to the right pane, so 0 goes to the first row and a number past the
        /// end goes to the last row. The right pane then takes the focus.
        /// </summary>
        internal void GoToRow(int row)
        {
            var line = Math.Clamp(row, 1, right.Document.LineCount);
            right.TextArea.Focus();
            right.CaretOffset = right.Document.GetLineByNumber(line).Offset;
            right.ScrollTo(line, 0);
        }

        /// <summary>
        /// Acts on whichever pane had the caret last.
        /// </summary>
        internal void JoinSelectedLines() => MainWindow.JoinSelectedLines(focused);

        /// <summary>
        /// Unhooks from the source documents. They can belong to open documents that outlive this
        /// tab, and while hooked they would keep the view alive and keep scheduling refreshes.
        /// </summary>
        public void Dispose()
        {
            refresh.Stop();
            leftSource.Changed -= SourceChanged;
            rightSource.Changed -= SourceChanged;
            leftEditing.Dispose();
            rightEditing.Dispose();
        }

        /// <summary>Colours each row by what the diff says of it on this side.</summary>
        private sealed class RowBackground(ComparisonView view, bool isLeft) : IBackgroundRenderer
        {
            /// <summary>
            /// Drawn on the background layer, beneath text and selection.
            /// </summary>
            public KnownLayer Layer => KnownLayer.Background;

            public void Draw(TextView textView, DrawingContext drawingContext)
            {
                foreach (var line in textView.VisualLines)
                {
                    // Only the first document line of each visual line is looked up, so a wrapped
                    // line is coloured over its full height.
                    var number = line.FirstDocumentLine.LineNumber;
                    // Lines past rows, possible between an edit and the next refresh, stay
                    // uncoloured.
                    if (number > view.rows.Count)
                        continue;
                    var piece = isLeft ? view.rows[number - 1].Left : view.rows[number - 1].Right;
                    // Deleted and Inserted both mean the line exists only on this side, so the
                    // colour depends on the side and not on the type.
                    var brush = piece.Type switch
                    {
                        ChangeType.Deleted or ChangeType.Inserted => isLeft ? OnlyLeft : OnlyRight,
                        ChangeType.Modified => Changed,
                        ChangeType.Imaginary => Gap,
                        _ => null,
                    };
                    if (brush is not null)
                        drawingContext.FillRectangle(brush, new Rect(0, line.VisualTop - textView.ScrollOffset.Y, textView.Bounds.Width, line.Height));
                }
            }
        }
    }

    /// <summary>
    /// Maps picker names to highlighting definition names where they differ; any other name passes
    /// through unchanged.
    /// </summary>
    private static string? HighlightingName(string language) => language switch
    {
        "Text" => null,
        "VB.NET" or "VBA" => "VB",
        "SQL" => "TSQL",
        "ASP.NET" => "ASP/XHTML",
        "Markdown" => "MarkDown",
        var other => other,
    };

    /// <summary>Opens a comparison of two texts in a new tab and selects it.</summary>
    private Comparison ShowComparison(TextDocument leftSource, string leftName, TextDocument rightSource, string rightName, string language,
        string title, bool readOnlyLeft = false, Action<Comparison>? takeRight = null, Document? source = null)
    {
        // Declared before the view so the take-over lambda can capture it; it is assigned before
        // the tab is shown.
        Comparison? comparison = null;
        var view = new ComparisonView(leftSource, leftName, rightSource, rightName, language, readOnlyLeft,
            takeRight is null ? null : () => takeRight(comparison!), CreateEditor);
        // The view's notices appear in the window's status text.
        view.Notice += text => messageStatus.Text = text;
        // Not focusable, so a click on × leaves the keyboard focus where it was.
        var close = new Button { Content = "×", Padding = new Thickness(5, 0), Background = Brushes.Transparent, Focusable = false };
        var tab = new TabItem
        {
            Header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { new TextBlock { Text = title, FontSize = 14, VerticalAlignment = VerticalAlignment.Center }, close } },
            Content = view,
        };
        comparison = new Comparison(tab, view, source);
        close.Click += (_, _) => CloseComparison(comparison);
        comparisons.Add(comparison);
        tabs.Items.Add(tab);
        // Selecting the new tab makes CurrentComparison return this comparison.
        tabs.SelectedItem = tab;
        return comparison;
    }

    private void CloseComparison(Comparison comparison)
    {
        // The view is disposed only after its tab has left the tab control.
        comparisons.Remove(comparison);
        tabs.Items.Remove(comparison.Tab);
        comparison.View.Dispose();
    }

    /// <summary>
    /// Shows a proposed text beside the part of <paramref name="d"/> it was made for (<paramref name="start"/>,
    /// <paramref name="length"/>); "Rechte Fassung übernehmen" puts it into the document. The whole document is edited in
    /// place on the left; a part is shown as a copy.
    /// </summary>
    private void ShowProposal(Document d, string text, int start, int length, string proposal, string name, string language, string label)
    {
        var document = d.Editor.Document;
        // True only when the part is the document's full, unchanged text, for example start 0 and
        // length 120 on a 120-character text. The left pane then edits the document itself;
        // otherwise it shows a read-only copy of the part.
        var whole = start == 0 && length == document.TextLength && text == document.Text;
        var proposed = new TextDocument(proposal);
        ShowComparison(whole ? document : new TextDocument(text), whole ? d.Path ?? d.Name : d.Name + " (Auswahl)", proposed, label, language, name,
            readOnlyLeft: !whole, takeRight: comparison =>
            {
                // The document may have been closed while the comparison stayed open.
                if (!documents.Contains(d))
                    return;
                // For a part, the document must still hold the original text at start. For
                // example, if text was inserted before start, the offsets point elsewhere and the
                // take-over is refused.
                if (!whole && (start + length > document.TextLength || document.GetText(start, length) != text))
                {
                    messageStatus.Text = "Der Text wurde inzwischen geändert – bitte den Vorschlag von Hand übernehmen.";
                    return;
                }
                // A whole-text comparison replaces everything, since its left side is the document
                // itself and may have been edited there.
                document.Replace(whole ? 0 : start, whole ? document.TextLength : length, proposed.Text);
                CloseComparison(comparison);
                tabs.SelectedItem = d.Tab;
                messageStatus.Text = label + " übernommen.";
            }, source: d);
    }

    /// <summary>
    /// Compares the first two open documents, with the second as the source, and moves to line. The
    /// optional detail caret and report path drive the detail panel and append its caret report to
    /// that file.
    /// </summary>
    internal async Task CompareFirstTwo(int line, (bool Left, int Caret)? detailCaret, string? report)
    {
        if (documents.Count < 2)
        {
            messageStatus.Text = "Zum Vergleichen braucht es zwei offene Dokumente.";
            return;
        }
        var (a, b) = (documents[0], documents[1]);
        var view = ShowComparison(a.Editor.Document, a.Path ?? a.Name, b.Editor.Document, b.Path ?? b.Name, b.EditorLanguage, $"{a.Name} ↔ {b.Name}", source: b).View;
        await Task.Delay(300);
        view.GoToRow(line);
        if (detailCaret is { } caret)
            view.Detail.PlaceCaretForCheck(caret.Left, caret.Caret);
        if (report is not null)
        {
            view.Detail.MoveRowForCheck(detailCaret?.Left ?? true);
            await Task.Delay(200);
            // The report is appended, so several runs can write into one file.
            File.AppendAllText(report, view.Detail.CaretReportForCheck() + Environment.NewLine);
        }
    }

    internal void ShowShortComparisonNamesForCheck() => CurrentComparison?.View.UseShortNames(true);

    internal void CompareVersionForCheck(int index)
    {
        // ElementAtOrDefault gives null for an index out of range, so such an index does nothing.
        FileHistory.FileVersion? version = history.All().ElementAtOrDefault(index);
        if (version != null)
            CompareWithVersion(version);
    }
}
