/*
 * Briefly highlights, with a pale green background in the editor, the text that smart edits
 * inserted. Show converts the edits into document anchors, and ColorizeLine paints every anchor
 * range clipped to the line being drawn. A 1.4-second timer clears the ranges and redraws, and a
 * new Show call restarts it.
 */
using Avalonia.Media;
using Avalonia.Threading;
using ED = AvaloniaEdit.Document;
using AR = AvaloniaEdit.Rendering;

namespace ElriTra.Audio;

/// Markiert kurz, was ein intelligenter Befehl ersetzt hat — damit die Änderung
/// erkennbar ist, bevor sie gespeichert wird.
internal sealed class SmartChangeHighlight : AR.DocumentColorizingTransformer, IDisposable
{
    private readonly AvaloniaEdit.TextEditor editor;
    private readonly List<(ED.TextAnchor Start, ED.TextAnchor End)> ranges = new();
    /// <summary>
    /// Runs on the UI thread, so ranges is only changed there and needs no lock.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(1400) };

    internal SmartChangeHighlight(AvaloniaEdit.TextEditor editor)
    {
        this.editor = editor;
        editor.TextArea.TextView.LineTransformers.Add(this);
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            ranges.Clear();
            editor.TextArea.TextView.Redraw();
        };
    }

    /// <summary>
    /// A new call replaces earlier highlights and restarts the full display time.
    /// </summary>
    internal void Show(IReadOnlyList<SmartTextEdit> edits)
    {
        ranges.Clear();
        timer.Stop();
        int delta = 0;
        // Start values refer to the text before editing, so delta adds the length changes of
        // preceding edits: for "ab"→"xyz" at 5 and "c"→"" at 20, the first range is 5..8, and the
        // second starts at 21 and stays empty.
        foreach (SmartTextEdit edit in edits.OrderBy(static e => e.Start))
        {
            int start = Math.Clamp(edit.Start + delta, 0, editor.Document.TextLength);
            int end = Math.Min(editor.Document.TextLength, start + edit.NewText.Length);
            if (end > start)
            {
                // Anchors move with later document changes, so the range follows the inserted
                // text.
                ranges.Add((editor.Document.CreateAnchor(start), editor.Document.CreateAnchor(end)));
            }
            delta += edit.NewText.Length - edit.OldText.Length;
        }

        editor.TextArea.TextView.Redraw();
        timer.Start();
    }

    protected override void ColorizeLine(ED.DocumentLine line)
    {
        foreach ((ED.TextAnchor start, ED.TextAnchor end) in ranges)
        {
            // Ranges whose text was deleted in the meantime are skipped.
            if (start.IsDeleted || end.IsDeleted)
            {
                continue;
            }
            // Clipping to the line lets a range that spans several lines be painted piece by
            // piece.
            int localStart = Math.Max(line.Offset, start.Offset);
            int localEnd = Math.Min(line.EndOffset, end.Offset);
            if (localStart < localEnd)
            {
                ChangeLinePart(localStart, localEnd, e => e.TextRunProperties.SetBackgroundBrush(Brushes.PaleGreen));
            }
        }
    }

    /// <summary>
    /// Removing the transformer and redrawing leaves no highlight behind.
    /// </summary>
    public void Dispose()
    {
        timer.Stop();
        ranges.Clear();
        editor.TextArea.TextView.LineTransformers.Remove(this);
        editor.TextArea.TextView.Redraw();
    }
}
