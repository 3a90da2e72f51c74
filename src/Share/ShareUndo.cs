using System;
using System.Collections.Generic;

namespace ElriTra.Share;

/// <summary>
/// Per-participant undo/redo over OT-correct stacks (the "current-state inversion" scheme):
/// the stacks hold inverses of local edits, and every foreign operation applied locally is
/// transformed through them — so undo keeps undoing YOUR edit over everyone else's, where
/// a classic single-stack undo would scramble the document. Edits recorded within a second of
/// each other are merged (typing word by word undoes as one unit, as in any notepad).
/// </summary>
internal sealed class ShareUndo
{
    /// <summary>
    /// Entries are kept oldest first, so the newest entry is always at the end of the list and Pop
    /// takes it from there.
    /// </summary>
    private readonly List<TextOperation> undoStack = new List<TextOperation>();
    private readonly List<TextOperation> redoStack = new List<TextOperation>();
    private DateTime lastRecord = DateTime.MinValue;
    private static readonly TimeSpan MergeWindow = TimeSpan.FromSeconds(1);
    private const int Limit = 500;

    public bool CanUndo => undoStack.Count > 0;
    public bool CanRedo => redoStack.Count > 0;

    /// <summary>A plain local edit (typed, pasted, replaced): clears redo. Call BEFORE applying
    /// the edit, with the inverse computed against the current text.</summary>
    public void Record(TextOperation inverse)
    {
        redoStack.Clear();
        var now = DateTime.UtcNow;
        // The merge window is measured from the last Record; pops, pushes, Transform and Clear
        // reset lastRecord to MinValue, so the next Record always starts a new entry.
        if (undoStack.Count > 0 && now - lastRecord < MergeWindow)
        {
            // Merging keeps newest-first composition: the last entry was recorded later, so
            // the combined inverse is (new ∘ old).
            undoStack[undoStack.Count - 1] = TextOperation.Compose(inverse, undoStack[undoStack.Count - 1]);
        }
        else
        {
            undoStack.Add(inverse);
            // Past 500 entries the oldest is dropped, so only the most recent 500 undo units
            // survive.
            if (undoStack.Count > Limit) undoStack.RemoveAt(0);
        }
        lastRecord = now;
    }

    /// <summary>Takes the latest undo entry (newest first), or null when there is none.</summary>
    public TextOperation? PopUndo() => Pop(undoStack);

    public TextOperation? PopRedo() => Pop(redoStack);

    /// <summary>Undo-induced edits record their inverse on the REDO stack and vice versa; these
    /// let callers do that without the merge heuristic.</summary>
    public void PushUndo(TextOperation operation)
    {
        undoStack.Add(operation);
        // Resetting the timestamp keeps the next typed edit from merging into an entry produced by
        // undo or redo.
        lastRecord = DateTime.MinValue;
    }

    public void PushRedo(TextOperation operation)
    {
        redoStack.Add(operation);
        lastRecord = DateTime.MinValue;
    }

    private TextOperation? Pop(List<TextOperation> stack)
    {
        lastRecord = DateTime.MinValue;
        if (stack.Count == 0) return null;
        var operation = stack[stack.Count - 1];
        stack.RemoveAt(stack.Count - 1);
        return operation;
    }

    /// <summary>Rebases every entry in both stacks over a foreign operation that was applied
    /// locally, so the stacks stay valid inversions of the current text: the standard inversion
    /// scheme, without it undo after someone else's edit would undo at the wrong place.</summary>
    public void Transform(TextOperation remote)
    {
        TransformStack(undoStack, remote);
        TransformStack(redoStack, remote);
        lastRecord = DateTime.MinValue;
    }

    private static void TransformStack(List<TextOperation> stack, TextOperation operation)
    {
        // The walk runs newest to oldest because each entry applies to the text that existed after
        // the entries above it; the remote operation is rebased past each entry before meeting the
        // next older one.
        for (int i = stack.Count - 1; i >= 0; i--)
        {
            // The second output replaces the operation itself, so the next, older entry is
            // transformed against the rebased form.
            TextOperation.Transform(stack[i], operation, out var own, out operation);
            stack[i] = own;
        }
    }

    public void Clear()
    {
        undoStack.Clear();
        redoStack.Clear();
        lastRecord = DateTime.MinValue;
    }
}
