/*
 * Keeps the editor's code folding in step with its text for the current language and computes fold
 * regions off the UI thread. SetLanguage installs or removes the FoldingManager according to
 * BlockFolding.Supports, and each text change restarts a timer whose tick runs RefreshAsync. A
 * revision counter and a cancellation source are shared by all paths: edits, language switches and
 * synchronous refreshes bump the revision and cancel the pending run, so a background result is
 * applied only if nothing changed in the meantime. The fold and toggle commands call RefreshNow
 * first so they work on current folds.
 */
using Avalonia.Controls;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Indentation.CSharp;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using Avalonia.Threading;
using System.Runtime.Versioning;

namespace ElriTra;

internal sealed class EditorFolding : IDisposable
{
    /// <summary>
    /// Null while the language has no folding support and after Dispose.
    /// </summary>
    internal FoldingManager? Manager { get; private set; }
    private readonly TextEditor editor;
    /// <summary>
    /// Debounces edits: each change restarts the timer, so a recompute runs once typing pauses for
    /// 400 ms.
    /// </summary>
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(400) };
    private CancellationTokenSource? pending;
    private string language = "Text";
    /// <summary>
    /// Incremented by every edit, language switch and RefreshNow; RefreshAsync compares it to
    /// detect stale background results.
    /// </summary>
    private long revision;
    private bool disposed;

    internal EditorFolding(TextEditor editor)
    {
        this.editor = editor;
        editor.TextChanged += TextChanged;
        // Stopping the timer first means one tick triggers exactly one refresh.
        timer.Tick += async (_, _) =>
        {
            timer.Stop();
            await RefreshAsync();
        };
    }

    internal void SetLanguage(string value)
    {
        if (language == value)
        {
            return;
        }

        language = value;
        // Any computation still running for the old language is now stale.
        revision++;
        pending?.Cancel();
        if (Manager is not null)
        {
            FoldingManager.Uninstall(Manager);
            Manager = null;
        }

        if (BlockFolding.Supports(value))
        {
            Manager = FoldingManager.Install(editor.TextArea);
            // The margin that comes with the new manager is coloured like the gutter.
            foreach (FoldingMargin margin in editor.TextArea.LeftMargins.OfType<FoldingMargin>())
            {
                margin.FoldingMarkerBackgroundBrush = EditorAppearance.Gutter;
            }

            // Restarting the timer makes the first folds appear after the delay.
            timer.Stop();
            timer.Start();
        }
        else
        {
            timer.Stop();
        }
    }

    private void TextChanged(object? sender, EventArgs e)
    {
        revision++;
        pending?.Cancel();
        // Without a manager, the revision still advances, but no refresh is scheduled.
        if (Manager is null || disposed)
        {
            return;
        }

        timer.Stop();
        timer.Start();
    }

    private async Task RefreshAsync()
    {
        if (Manager is null || disposed)
        {
            return;
        }

        pending?.Cancel();
        var cancellation = new CancellationTokenSource();
        pending = cancellation;
        // Text, language and revision are captured on the UI thread before the background work
        // starts.
        long expectedRevision = revision;
        string text = editor.Text;
        string currentLanguage = language;
        try
        {
            FoldingResult result = await Task.Run(() =>
                BlockFolding.Create(text, currentLanguage, cancellation.Token));
            // The result is dropped if an edit, a language switch or a newer refresh happened in
            // the meantime, or if the instance was disposed.
            if (!disposed && revision == expectedRevision && !cancellation.IsCancellationRequested)
            {
                Manager?.UpdateFoldings(result.Foldings, result.FirstErrorOffset);
            }
        }
        catch (OperationCanceledException)
        {
            // Der alte Stand wird weiter genutzt; ein neuerer Lauf ist unterwegs.
        }
        finally
        {
            // Only the run that still owns pending clears it; a newer run may already have
            // replaced it.
            if (ReferenceEquals(pending, cancellation))
            {
                pending = null;
            }

            cancellation.Dispose();
        }
    }

    internal void RefreshNow()
    {
        timer.Stop();
        pending?.Cancel();
        // Bumping the revision makes any background result that finishes later count as stale, so
        // it cannot overwrite this synchronous one.
        revision++;
        if (Manager is null || disposed)
        {
            return;
        }

        FoldingResult result = BlockFolding.Create(editor.Text, language);
        Manager.UpdateFoldings(result.Foldings, result.FirstErrorOffset);
    }

    internal void Reveal(int offset, int length)
    {
        if (Manager is null)
        {
            return;
        }

        // Ein Treffer in eingeklapptem Code soll sichtbar werden.
        int end = offset + Math.Max(1, length);
        // A length of 0 is widened to 1 so that a caret-sized match still intersects a fold; every
        // folded section that overlaps the range from offset to end is opened.
        foreach (FoldingSection fold in Manager.AllFoldings.Where(f =>
            f.IsFolded && f.StartOffset < end && f.EndOffset > offset))
        {
            fold.IsFolded = false;
        }
    }

    internal void FoldAll(bool folded)
    {
        RefreshNow();
        if (Manager is null)
        {
            return;
        }

        int caret = editor.CaretOffset;
        // The enclosing fold with the earliest start is the outermost one; when everything is
        // folded, the caret moves to its start so it stays visible.
        FoldingSection? hidden = Manager.AllFoldings
            .Where(f => f.StartOffset < caret && caret < f.EndOffset)
            .OrderBy(f => f.StartOffset)
            .FirstOrDefault();
        if (folded && hidden is not null)
        {
            editor.CaretOffset = hidden.StartOffset;
        }

        foreach (FoldingSection fold in Manager.AllFoldings)
        {
            fold.IsFolded = folded;
        }
    }

    internal void ToggleAtCaret()
    {
        RefreshNow();
        if (Manager is null)
        {
            return;
        }

        int caret = editor.CaretOffset;
        // Picks the shortest fold that contains the caret or starts on the caret's line, so for a
        // method inside a class the method fold wins.
        FoldingSection? section = Manager.AllFoldings
            .Where(f => (f.StartOffset <= caret && caret <= f.EndOffset) ||
                editor.Document.GetLineByOffset(f.StartOffset).LineNumber == editor.TextArea.Caret.Line)
            .OrderBy(f => f.Length)
            .FirstOrDefault();
        if (section is null)
        {
            return;
        }

        // Before folding, a caret inside the section moves to its start so it does not end up
        // hidden.
        if (!section.IsFolded && caret > section.StartOffset)
        {
            editor.CaretOffset = section.StartOffset;
        }
        section.IsFolded = !section.IsFolded;
    }

    public void Dispose()
    {
        if (disposed)
        {
            return;
        }

        disposed = true;
        timer.Stop();
        pending?.Cancel();
        editor.TextChanged -= TextChanged;
        if (Manager is not null)
        {
            FoldingManager.Uninstall(Manager);
            Manager = null;
        }
    }
}
