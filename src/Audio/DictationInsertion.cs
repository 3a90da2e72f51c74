namespace ElriTra.Audio;

/// <summary>One transcript item's growing insertion: we re-render the item and replace what we
/// previously placed there. Replacing only the part between the unchanged prefix and suffix keeps
/// the result sensible when a correction rewrites text further in.</summary>
internal sealed class DictationInsertion
{
    private readonly Func<int> start;
    private readonly Func<string> read;
    private readonly Action<int, int, string> replace;
    private string transcript = "";
    /// <summary>
    /// The document as this insertion last left it; the owning session refreshes it after any edit
    /// it adopts.
    /// </summary>
    private string expected;
    /// <summary>
    /// Length of what this item placed, used to find the end of its span.
    /// </summary>
    internal int Length => transcript.Length;
    internal bool Applying { get; private set; }

    internal DictationInsertion(int start, Func<string> read, Action<int, int, string> replace)
        : this(() => start, read, replace) { }

    internal DictationInsertion(Func<int> start, Func<string> read, Action<int, int, string> replace)
    {
        this.start = start;
        this.read = read;
        this.replace = replace;
        expected = read();
    }

    internal void AcceptCurrentDocument(string snapshot) => expected = snapshot;

    internal bool Apply(string value)
    {
        // Refuse to edit a document that changed since this insertion last saw it.
        if (read() != expected) return false;
        // An unchanged value writes nothing, so the document is not touched.
        if (value == transcript) return true;
        int start = 0;
        while (start < value.Length && start < transcript.Length && value[start] == transcript[start]) start++;
        if (start > 0 && start < value.Length && char.IsLowSurrogate(value[start])) start--;
        int suffix = 0;
        // The suffix scan is limited by start on both strings so prefix and suffix never overlap.
        while (suffix < value.Length - start && suffix < transcript.Length - start
            && value[^(suffix + 1)] == transcript[^(suffix + 1)]) suffix++;
        // A suffix can equally place its low surrogate before this insertion's prefix.
        // Step off that pair rather than splitting it in both the changed text and transcript.
        if (suffix > 0 && char.IsLowSurrogate(value[^suffix])) suffix--;
        // Same-length rewrites still need the surgical edit too: replacing unchanged characters
        // would displace anything the user placed between a dictated utterance's interim deltas.
        Applying = true;
        try
        {
            replace(this.start() + start, transcript.Length - start - suffix,
                value.Substring(start, value.Length - start - suffix));
        }
        finally { Applying = false; }
        // Updated only after replace returns; if it throws, the old transcript still describes the
        // document.
        transcript = value;
        expected = read();
        return true;
    }
}
