namespace ElriTra.Audio;

/// <summary>An utterance's place in the ordered transcript. Realtime delta events can arrive
/// interleaved across item IDs, so an item's text is built in its own turn and REORDERED when its
/// commit event announces where it really goes.</summary>
internal sealed class DictationTranscript
{
    private sealed class Turn
    {
        internal string Text = "";
        internal bool Final;
    }

    private readonly Dictionary<string, Turn> turns = [];
    private readonly List<string> order = [];

    internal IReadOnlyList<string> ItemIds => order;

    /// <summary>
    /// Unknown IDs are created and appended in arrival order until Commit places them.
    /// </summary>
    private Turn Get(string id)
    {
        if (turns.TryGetValue(id, out Turn? turn)) return turn;
        turn = new Turn();
        turns.Add(id, turn);
        order.Add(id);
        return turn;
    }

    /// <summary>Moves the turn after PreviousId (its canonical neighbour), creating either side.</summary>
    internal void Commit(string id, string? previousId)
    {
        _ = Get(id);
        if (!string.IsNullOrEmpty(previousId)) _ = Get(previousId!);
        // Removing first keeps IndexOf below pointing at the neighbour's position without this
        // turn, and prevents a duplicate entry.
        order.Remove(id);
        // An empty previousId means the turn goes first.
        int at = string.IsNullOrEmpty(previousId) ? 0 : order.IndexOf(previousId!) + 1;
        order.Insert(at, id);
    }

    internal void Delta(string id, string delta)
    {
        Turn turn = Get(id);
        if (!turn.Final) turn.Text += delta;   // a late duplicate after Completed is ignored
    }

    internal void Complete(string id, string text)
    {
        Turn turn = Get(id);
        // The final text replaces all accumulated deltas, since deltas may be partial or
        // duplicated.
        turn.Text = text; turn.Final = true;
    }

    internal string TurnText(string id) => Get(id).Text;

    /// <summary>The whole transcript, separating turns with one space unless the joint already has
    /// whitespace or begins with terminal punctuation (e.g. ", " follows the previous turn).</summary>
    internal string Text
    {
        get
        {
            var result = new System.Text.StringBuilder();
            foreach (string id in order)
            {
                string text = turns[id].Text;
                if (text.Length == 0) continue;
                // Example: turns "hello" and ", world" join as "hello, world"; "hello" and "world"
                // as "hello world".
                if (result.Length > 0 && !char.IsWhiteSpace(result[^1]) && !char.IsWhiteSpace(text[0])
                    && !",.;:!?)]}".Contains(text[0])) result.Append(' ');
                result.Append(text);
            }
            return result.ToString();
        }
    }
}
