using System;
using System.Collections.Generic;
using System.Text;

namespace ElriTra.Share;

/// <summary>
/// The server's authority for one document: the current text, and a revision log of accepted
/// operations. A client sends "my operation is based on revision N"; the server transforms it
/// over every later operation in the log and applies the result exactly once. The
/// (client, sequence) cursor makes every retransmit idempotent.
/// </summary>
public sealed class ShareServerDocument
{
    public enum Outcome
    {
        Applied,    // transformed and applied to the document
        Duplicate,  // already applied (retransmit)
        Rejected,   // malformed, too large, or based on history beyond the log
    }

    /// <summary>An applied operation, as retained for transformation and for catch-up of
    /// members who join later.</summary>
    public sealed class Entry
    {
        /// <summary>
        /// Revision is the document revision after this entry, so the first applied operation is
        /// revision 1.
        /// </summary>
        public int Revision;
        public TextOperation Operation = null!;
        /// <summary>The submitter's client id.</summary>
        public string Client = null!;
        public int Sequence;
        /// <summary>Approximate resource weight, kept with the entry so trimming stays O(1).</summary>
        public int Weight;
    }

    public const int MaxHistory = 1000;
    public const int MaxHistoryWeight = 4_000_000;

    private readonly StringBuilder text;
    private readonly List<Entry> history = new List<Entry>();
    /// <summary>Last applied sequence per client: a retransmitted segment whose
    /// sequence is at or below this is ignored instead of applied twice.</summary>
    private readonly Dictionary<string, int> lastSequence = new Dictionary<string, int>(StringComparer.Ordinal);
    private long historyWeight;

    public ShareServerDocument(string initialText)
    {
        text = new StringBuilder(initialText ?? "");
    }

    /// <summary>The number of applied operations.</summary>
    public int Revision { get; private set; }

    public int Length => text.Length;
    public string Text => text.ToString();

    /// <summary>The oldest base revision an operation can still be transformed against —
    /// basing on anything older is rejected (the client must rejoin).</summary>
    public int OldestReachableRevision =>
        history.Count == 0 ? Revision : history[0].Revision - 1;

    /// <summary>Transforms the client's operation over every operation applied after its base
    /// revision and applies it, unless the result no longer spans the current text or would
    /// grow the document past <paramref name="maxLength"/>.</summary>
    public Outcome Receive(int baseRevision, TextOperation operation, string client, int sequence, int maxLength, out Entry? applied)
    {
        applied = null;
        // The duplicate check assumes each client sends strictly increasing sequences.
        if (lastSequence.TryGetValue(client, out int seen) && sequence <= seen)
            return Outcome.Duplicate;
        if (baseRevision > Revision || baseRevision < OldestReachableRevision)
            return Outcome.Rejected; // based on the future, or older than the log's reach

        var transformed = operation;
        try
        {
            foreach (var entry in history)
                if (entry.Revision > baseRevision)
                    TextOperation.Transform(transformed, entry.Operation, out transformed, out _);
        }
        catch (InvalidOperationException)
        {
            // A malformed operation cannot take the room down with a transform exception
            // escaping the receive path: treat it as rejected.
            return Outcome.Rejected;
        }

        // A transform result that no longer spans the current text is rejected rather than
        // applied against a moved base, as is one past the length cap.
        if (transformed.BaseLength != text.Length || transformed.TargetLength > maxLength) return Outcome.Rejected;

        // The cursor and history are updated only after the edit is applied, so a rejected
        // submission leaves both untouched and can be resent.
        transformed.ApplyTo(text);
        Revision++;
        lastSequence[client] = sequence;
        applied = new Entry { Revision = Revision, Operation = transformed, Client = client, Sequence = sequence, Weight = transformed.Weight };
        history.Add(applied);
        historyWeight += applied.Weight;
        // Trim by entries AND by resource weight. Never below 1 entry.
        while (history.Count > 1 && (history.Count > MaxHistory || historyWeight > MaxHistoryWeight))
        {
            // At least one entry is always kept, so one heavy operation cannot empty the log and
            // leave every base revision unreachable.
            historyWeight -= history[0].Weight;
            history.RemoveAt(0);
        }
        return Outcome.Applied;
    }

    /// <summary>The operations applied since a given revision, or null when that point has
    /// fallen off the log (the caller must send a full snapshot instead).</summary>
    public List<Entry>? Since(int revision)
    {
        if (revision > Revision || revision < OldestReachableRevision) return null;
        // An empty list means the caller is already current at that revision.
        return history.FindAll(e => e.Revision > revision);
    }

    /// <summary>Where a revision-local position lands in the current text; -1 when the
    /// revision has trimmed off the log.</summary>
    public int TransformIndex(int revision, int index)
    {
        if (revision > Revision || revision < OldestReachableRevision) return -1;
        foreach (var e in history)
            if (e.Revision > revision) index = e.Operation.TransformIndex(index);
        // The result is clamped to the current text, so a position past the end maps to the end.
        return Math.Max(0, Math.Min(index, text.Length));
    }

    /// <summary>Drops a departed client's sequence cursor (its own future ids start at 1).</summary>
    public void Forget(string client)
    {
        lastSequence.Remove(client);
    }
}
