namespace ElriTra.Audio;

/// <summary>
/// Position is the location key returned by Move, or 0 for the cursor the session started at; an
/// unknown key makes Apply refuse the update.
/// </summary>
internal sealed record TranscriptionUpdate(string ItemId, long Position, string Text, bool Final = false);

/// <summary>A dictation session's view of the live document. It owns only its transcript anchors,
/// never the document, and leaves text the user changed by hand alone.</summary>
internal sealed class DictationTextSession
{
    /// <summary>
    /// read returns the whole live document; replace takes (offset, removed length, new text).
    /// </summary>
    private readonly Func<string> read;
    private readonly Action<int, int, string> replace;
    /// <summary>
    /// The document as this session last left it; any difference means the user edited by hand.
    /// </summary>
    private string expected;
    internal bool Applying { get; private set; }
    // The newest insertion location.
    internal long ActivePosition { get; private set; }
    /// <summary>
    /// Every tracked offset, cursors and item anchors alike, so each edit can move all of them in
    /// one pass.
    /// </summary>
    private readonly List<DictationPosition> positions = [];
    private readonly Dictionary<long, DictationPosition> locations = new();
    private readonly Dictionary<string, DictationInsertion> insertions = [];
    private readonly Dictionary<string, DictationPosition> anchors = [];
    private readonly Dictionary<string, (string Before, string After)> affixes = [];
    /// <summary>
    /// Items whose placed text the user edited into; later updates for them are accepted but no
    /// longer written.
    /// </summary>
    private readonly HashSet<string> protectedItems = [];

    internal DictationTextSession(int cursor, Func<string> read, Action<int, int, string> replace)
    {
        this.read = read;
        this.replace = replace;
        expected = read();
        var initial = new DictationPosition(cursor, true);
        positions.Add(initial);
        // Location 0 is the starting cursor; Move numbers later locations 1, 2, 3 in order.
        locations[0] = initial;
    }

    /// <summary>Record a new insertion location and make it the active one.</summary>
    internal long Move(int cursor)
    {
        positions.Add(new DictationPosition(cursor, true));
        // Keys only grow, so an update carrying an older location still finds its own offset.
        locations[++ActivePosition] = positions[^1];
        return ActivePosition;
    }

    /// <summary>Adopt a manual edit made anywhere in the document and move the positions through it.</summary>
    internal long AcceptManualText(bool relocate = true)
    {
        var current = read();
        if (current == expected) return ActivePosition;
        int commonStart = 0;
        while (commonStart < current.Length && commonStart < expected.Length && current[commonStart] == expected[commonStart]) commonStart++;
        // Back off one character so a surrogate pair is never split between the kept prefix and
        // the changed span.
        if (commonStart > 0 && commonStart < current.Length && char.IsLowSurrogate(current[commonStart])) commonStart--;
        int commonEnd = 0;
        // The suffix scan stops at commonStart on both strings so prefix and suffix never overlap:
        // "aa" to "aaa" gives start 2, end 0, one inserted.
        while (commonEnd < current.Length - commonStart && commonEnd < expected.Length - commonStart
            && current[current.Length - commonEnd - 1] == expected[expected.Length - commonEnd - 1]) commonEnd++;
        if (commonEnd > 0 && char.IsLowSurrogate(current[current.Length - commonEnd])) commonEnd--;
        // Example: "hello world" to "hello big world" gives commonStart 6, commonEnd 5, removed 0,
        // inserted 4.
        int removed = expected.Length - commonStart - commonEnd;
        int inserted = current.Length - commonStart - commonEnd;
        RebaseEdit(commonStart, removed, inserted);
        expected = current;
        foreach (DictationInsertion insertion in insertions.Values) insertion.AcceptCurrentDocument(expected);
        // The new active location sits just after the user's edit, so the next dictation follows
        // it.
        return relocate ? Move(commonStart + inserted) : ActivePosition;
    }

    /// <summary>Move positions through a user's insertion, deletion, or replacement in O(positions).</summary>
    private void RebaseEdit(int offset, int removed, int inserted)
    {
        foreach (var (id, insertion) in insertions)
        {
            var anchor = anchors[id].Offset;
            int end = anchor + insertion.Length;
            // A deletion touches an item if it overlaps its span; a pure insertion only if
            // strictly inside it, so typing right at either edge leaves the item unprotected.
            bool touched = removed > 0 ? offset < end && offset + removed > anchor : offset > anchor && offset < end;
            if (touched) protectedItems.Add(id);
        }
        foreach (var position in positions) position.Replace(offset, removed, inserted, external: true);
    }

    /// <summary>Apply every pattern at once when the host can guard the whole set; otherwise apply
    /// them individually from right to left because the first edit changes the second one's offset.</summary>
    internal bool ApplySmartEdits(IReadOnlyList<SmartTextEdit> edits, Action? replaceBatch = null)
    {
        var document = read();
        // All edits are checked against the same snapshot; a stale document or any mismatched
        // OldText rejects the whole set before anything changes.
        if (document != expected) return false;
        foreach (var edit in edits)
            if (edit.Start < 0 || edit.Start + edit.OldText.Length > document.Length
                || !document.AsSpan(edit.Start, edit.OldText.Length).SequenceEqual(edit.OldText.AsSpan())) return false;
        Applying = true;
        try
        {
            // The batch callback is expected to perform every edit itself; the loop below then
            // only rebases positions.
            replaceBatch?.Invoke();
            // Descending order keeps each later edit's Start valid, since only text to its right
            // has changed.
            foreach (var edit in edits.OrderByDescending(e => e.Start))
            {
                if (replaceBatch is null) replace(edit.Start, edit.OldText.Length, edit.NewText);
                RebaseEdit(edit.Start, edit.OldText.Length, edit.NewText.Length);
            }
            expected = read();
            foreach (DictationInsertion insertion in insertions.Values) insertion.AcceptCurrentDocument(expected);
            return true;
        }
        finally { Applying = false; }
    }

    private static string NewLineOf(string text)
    {
        int index = text.IndexOfAny(['\r', '\n']);
        // Transcript line breaks follow the document's first line break, or the platform default
        // when it has none.
        return index < 0 ? Environment.NewLine
            : text[index] == '\n' ? "\n"
            : index + 1 < text.Length && text[index + 1] == '\n' ? "\r\n"
            : "\r";
    }

    internal bool Apply(TranscriptionUpdate update)
    {
        // Any text change invalidates an earlier snapshot, including a same-length replacement at a
        // different location. Finish the whole item edit before adopting the resulting document.
        if (read() != expected) return false;
        // Returning true reports the update as handled so the caller does not retry a protected
        // item.
        if (protectedItems.Contains(update.ItemId)) return true;
        if (!insertions.TryGetValue(update.ItemId, out DictationInsertion? insertion))
        {
            if (!locations.TryGetValue(update.Position, out DictationPosition? location)) return false;
            // This is a location, not a cursor: if the user edits later, this item follows them.
            var anchor = new DictationPosition(location.Offset, afterInsertion: false);
            positions.Add(anchor);
            anchors[update.ItemId] = anchor;
            insertion = new DictationInsertion(() => anchor.Offset, read, (offset, length, value) =>
            {
                replace(offset, length, value);
                // Positions are rebased as internal edits, so this item's anchor at the edit offset
                // stays before its dictated text; another item's anchor there moves past it.
                foreach (var position in positions) position.Replace(offset, length, value.Length, external: position != anchor);
            });
            insertions[update.ItemId] = insertion;
        }
        Applying = true;
        try
        {
            // Some models append the boundary space, others return the next word bare; trim both
            // and add the boundary spaces the surrounding text needs.
            var text = update.Text.Trim().ReplaceLineEndings(NewLineOf(read()));
            if (text.Length > 0)
            {
                // The boundary spaces are chosen once, from the surroundings at the first
                // non-empty text, and reused so later deltas do not toggle them.
                if (!affixes.TryGetValue(update.ItemId, out var affix))
                {
                    var document = read();
                    var start = anchors[update.ItemId].Offset;
                    const string punctuation = ",.;:!?)]}";
                    // No leading space before closing punctuation such as "," or after existing
                    // whitespace.
                    string before = start > 0 && !char.IsWhiteSpace(document[start - 1]) && !punctuation.Contains(text[0]) ? " " : "";
                    string after = start < document.Length && !char.IsWhiteSpace(document[start]) && !punctuation.Contains(document[start]) ? " " : "";
                    affix = (before, after);
                    affixes[update.ItemId] = affix;
                }
                text = affix.Before + text + affix.After;
            }
            if (!insertion.Apply(text)) return false;
            expected = read();
            foreach (DictationInsertion item in insertions.Values) item.AcceptCurrentDocument(expected);
            return true;
        }
        finally { Applying = false; }
    }
}
