/*
 * Turns confirmed dictation text into AI edits for an editor. The controller queues final
 * transcription items and typed answers on an unbounded channel. One background worker drains the
 * channel: it waits 250 ms, batches up to eight utterances, takes a snapshot, requests a reply and
 * passes snapshot and reply to the apply callback. SmartEditPlan turns a JSON reply into uniquely
 * located, non-overlapping edits. SmartDocumentJournal records each observed text change, so a
 * reply built on an older snapshot can be shifted onto the current text or rejected as a whole.
 */
using System.Text;
using System.Threading.Channels;

namespace ElriTra.Audio;

/// <summary>
/// Start is the index in the text where OldText begins; that span is replaced by NewText.
/// </summary>
internal sealed record SmartTextEdit(int Start, string OldText, string NewText);

/// <summary>
/// Die KI bekommt nie Mikrofonaudio, sondern die bestätigten Worte.
/// </summary>
internal sealed class SmartDictationController : IAsyncDisposable
{
    private readonly Func<Task<SmartSnapshot>> snapshot;
    /// <summary>
    /// Receives the same snapshot that the request was built from, and returns false when the reply
    /// was not applied.
    /// </summary>
    private readonly Func<SmartSnapshot, SmartEditReply, Task<bool>> apply;
    private readonly Func<SmartEditRequest, CancellationToken, Task<SmartEditReply>> edit;
    private readonly Action<string, string> notify;
    /// <summary>
    /// The channel is unbounded, so TryWrite fails only after DisposeAsync has completed the
    /// writer.
    /// </summary>
    private readonly Channel<Work> queue = Channel.CreateUnbounded<Work>();
    private readonly CancellationTokenSource lifetime = new();
    private readonly Task worker;
    /// <summary>
    /// Holds the AI's pending follow-up question. The worker and DismissQuestion write it; other
    /// threads read it through Volatile.
    /// </summary>
    private string question = "";
    internal string Question => Volatile.Read(ref question);
    /// <summary>
    /// Holds past batches with the question each one produced. It is sent with every request and
    /// capped at eight entries.
    /// </summary>
    private readonly List<SmartHistory> history = new();
    /// <summary>
    /// Ids already queued, so repeated final updates for one item are queued only once.
    /// </summary>
    private readonly HashSet<string> submitted = new();
    internal SmartDictationController(Func<Task<SmartSnapshot>> snapshot, Func<SmartSnapshot, SmartEditReply, Task<bool>> apply, Action<string, string> notify, Func<SmartEditRequest, CancellationToken, Task<SmartEditReply>>? edit = null)
    {
        this.snapshot = snapshot;
        this.apply = apply;
        this.notify = notify;
        this.edit = edit ?? OpenAiSmartDictation.EditAsync;
        worker = Task.Run(ProcessAsync);
    }
    internal void Submit(TranscriptionUpdate update)
    {
        // Non-final updates and empty text are ignored; Add returning false drops a duplicate
        // ItemId.
        if (update.Final && update.Text.Length > 0 && submitted.Add(update.ItemId))
            queue.Writer.TryWrite(new Work(new SmartUtterance(update.Text, true)));
    }
    internal void Answer(string text)
    {
        // Whitespace-only text is dropped. Answers are queued with false, while Submit passes
        // true.
        if (!string.IsNullOrWhiteSpace(text))
            queue.Writer.TryWrite(new Work(new SmartUtterance(text.Trim(), false)));
    }
    internal void DismissQuestion()
    {
        Volatile.Write(ref question, "");
        notify("", "Rückfrage verworfen.");
    }
    internal Task FlushAsync()
    {
        TaskCompletionSource completion = new(TaskCreationOptions.RunContinuationsAsynchronously);
        if (!queue.Writer.TryWrite(new Work(null!, completion))) completion.TrySetCanceled();
        return completion.Task;
    }
    private async Task ProcessAsync()
    {
        // Canceling lifetime ends the loop with OperationCanceledException. The finally block then
        // cancels every barrier still queued, so FlushAsync callers do not wait forever.
        try
        {
            await foreach (Work item in queue.Reader.ReadAllAsync(lifetime.Token))
            {
                // A barrier never joins a batch.
                if (item.Barrier is not null) { item.Barrier.TrySetResult(); continue; }
                List<SmartUtterance> batch = new() { item.Utterance };
                // The pause lets more utterances arrive. The loop peeks before it reads, so it
                // stops at a barrier without consuming it. The batch holds at most eight
                // utterances.
                await Task.Delay(250, lifetime.Token);
                while (batch.Count < 8 && queue.Reader.TryPeek(out Work? next) && next.Barrier is null && queue.Reader.TryRead(out next)) batch.Add(next.Utterance);
                try
                {
                    notify(Question, "Intelligentes Diktat: KI bearbeitet den bestätigten Text …");
                    using CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(lifetime.Token);
                    timeout.CancelAfter(TimeSpan.FromSeconds(45));
                    SmartSnapshot current = await snapshot();
                    SmartEditReply response = await edit(new SmartEditRequest(current, batch, Question, history.ToArray(), false), timeout.Token);
                    bool applied = await apply(current, response);
                    // When apply returns false, the question and history stay unchanged.
                    if (applied)
                    {
                        Volatile.Write(ref question, response.Question);
                        history.Add(new SmartHistory(string.Join("\n", batch.Select(u => u.Text)), response.Question));
                        // Drops the oldest entry, so the history holds at most eight entries.
                        if (history.Count > 8) history.RemoveAt(0);
                        notify(response.Question, response.Question.Length > 0 ? "Intelligentes Diktat: Rückfrage – antworten oder weiter diktieren." : "Intelligentes Diktat: Änderungen übernommen · Strg+Z macht sie rückgängig.");
                    }
                    if (!applied) notify(Question, "KI-Änderung wegen zwischenzeitlicher Textänderungen ausgelassen. Dein sichtbarer Text bleibt erhalten.");
                }
                catch (Exception ex) when (!lifetime.IsCancellationRequested)
                {
                    // InvalidOperationException messages, such as those from SmartEditPlan, are
                    // shown as they are. Any other error gets a generic notice.
                    notify(Question, ex is InvalidOperationException ? ex.Message : "Intelligentes Diktat konnte diesen Abschnitt nicht bearbeiten. Der erkannte Text bleibt erhalten.");
                }
            }
        }
        catch (OperationCanceledException) { }
        finally
        {
            while (queue.Reader.TryRead(out Work? item)) item.Barrier?.TrySetCanceled();
        }
    }
    public async ValueTask DisposeAsync()
    {
        // Completing the writer first stops new work. The token source is disposed only after the
        // worker has stopped using it.
        queue.Writer.TryComplete();
        lifetime.Cancel();
        await worker;
        lifetime.Dispose();
    }
    private sealed record Work(SmartUtterance Utterance, TaskCompletionSource? Barrier = null);
}

internal sealed record SmartEditReply(IReadOnlyList<SmartTextEdit> Edits, string Question);

/// <summary>
/// Revision is the number of journal changes recorded when the snapshot was taken.
/// </summary>
internal sealed record SmartSnapshot(string Text, int Cursor, int Revision);

/// <summary>
/// In the previous text, Removed characters at Start were replaced by Inserted new characters.
/// </summary>
internal sealed record SmartDocumentChange(int Start, int Removed, int Inserted);

internal sealed class SmartDocumentJournal
{
    private string text;
    private readonly List<SmartDocumentChange> changes;
    public SmartDocumentJournal(string initialText) { text = initialText; changes = new(); }
    internal void Observe(string current)
    {
        // Trims the common prefix and suffix. The suffix scan stays above start, so both never
        // overlap. Example: "hello world" becoming "hello big world" gives prefix 6 and a change
        // of (6, 0, 4).
        if (current == text) return;
        int start = 0;
        while (start < current.Length && start < text.Length && current[start] == text[start]) start++;
        int oldEnd = text.Length, newEnd = current.Length;
        while (oldEnd > start && newEnd > start && current[newEnd - 1] == text[oldEnd - 1]) { oldEnd--; newEnd--; }
        changes.Add(new SmartDocumentChange(start, oldEnd - start, newEnd - start));
        text = current;
    }
    internal SmartSnapshot Snapshot(string current, int cursor)
    {
        // Observing first makes Revision count every change up to the current text.
        Observe(current);
        return new(current, cursor, changes.Count);
    }
    internal bool TryRebase(SmartSnapshot snapshot, SmartEditReply reply, string current, out IReadOnlyList<SmartTextEdit> rebased)
    {
        // Each change made after the snapshot shifts the edit's start if the change ends at or
        // before it. A change that begins inside OldText fails the whole reply, and so does an
        // insertion at the very same position. Example: Start 10 and change (2,1,3) give start 12.
        // The old text must still match at the new position.
        Observe(current);
        List<SmartTextEdit> result = new();
        foreach (SmartTextEdit edit in reply.Edits)
        {
            int start = edit.Start;
            foreach (var change in changes.Skip(snapshot.Revision))
            {
                int oldEnd = start + edit.OldText.Length;
                if (edit.OldText.Length == 0 && change.Start == start) { rebased = Array.Empty<SmartTextEdit>(); return false; }
                if (change.Start + change.Removed <= start) start += change.Inserted - change.Removed;
                else if (change.Start < oldEnd) { rebased = Array.Empty<SmartTextEdit>(); return false; }
            }
            if (start < 0 || start + edit.OldText.Length > current.Length || !current.AsSpan(start, edit.OldText.Length).SequenceEqual(edit.OldText)) { rebased = Array.Empty<SmartTextEdit>(); return false; }
            result.Add(edit with { Start = start });
        }
        // Descending order lets the edits be applied back to front without moving the starts still
        // to come.
        rebased = result.OrderByDescending(e => e.Start).ToArray();
        return true;
    }
}

internal static class SmartEditPlan
{
    internal static SmartEditReply Parse(string json, string original, int offset = 0, bool wholeDocument = true)
    {
        using var document = System.Text.Json.JsonDocument.Parse(json);
        // Normalizes the reply's line endings to those of the original.
        string lineEnding = original.Contains("\r\n") ? "\r\n" : original.Contains('\n') ? "\n" : Environment.NewLine;
        List<SmartTextEdit> edits = new();
        foreach (var element in document.RootElement.GetProperty("edits").EnumerateArray())
        {
            if (edits.Count >= 64) throw new InvalidOperationException("Zu viele Änderungen in einer Diktat-Antwort.");
            string old = (element.GetProperty("old_text").GetString() ?? "").ReplaceLineEndings(lineEnding);
            string @new = (element.GetProperty("new_text").GetString() ?? "").ReplaceLineEndings(lineEnding);
            if (old == @new) continue;
            // Empty old_text is accepted only for an empty whole document, at 0. Non-empty text
            // must occur exactly once; searching again from start+1 also catches overlapping
            // repeats. For example, "ab" in "ab ab" throws.
            int start = old.Length == 0 ? (original.Length == 0 && wholeDocument) ? 0 : -1 : original.IndexOf(old, StringComparison.Ordinal);
            if (start < 0 || (old.Length > 0 && original.IndexOf(old, start + 1, StringComparison.Ordinal) >= 0))
                throw new InvalidOperationException("Eine KI-Änderung war nicht eindeutig zuzuordnen.");
            edits.Add(new SmartTextEdit(start, old, @new));
        }
        var ordered = edits.OrderBy(e => e.Start).ToArray();
        // The edits are sorted. A start inside the previous old span, or equal to the previous
        // start, counts as an overlap.
        for (int i = 1; i < ordered.Length; i++)
            if (ordered[i].Start < ordered[i - 1].Start + ordered[i - 1].OldText.Length || ordered[i].Start == ordered[i - 1].Start)
                throw new InvalidOperationException("Die KI hat überlappende Änderungen vorgeschlagen.");
        // Offset shifts positions found in a slice of text back to document positions.
        return new(ordered.Select(e => e with { Start = e.Start + offset }).ToArray(), document.RootElement.GetProperty("question").GetString() ?? "");
    }
}
