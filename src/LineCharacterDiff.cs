using DiffPlex;
using DiffPlex.Chunkers;

namespace ElriTra;

/// <summary>A run of characters on one side of a line comparison; Offset counts from the line start.</summary>
internal sealed record CharacterSpan(int Offset, int Length, bool Changed);

/// <summary>
/// Character diff of one line pair: each side is covered by consecutive spans, the ones that differ
/// from the other side marked Changed.
/// </summary>
internal sealed record LineCharacterDiff(IReadOnlyList<CharacterSpan> Left, IReadOnlyList<CharacterSpan> Right)
{
    internal static LineCharacterDiff Build(string left, string right)
    {
        var blocks = Differ.Instance.CreateDiffs(left, right, false, false, CharacterChunker.Instance).DiffBlocks;
        return new(Spans(left.Length, blocks.Select(b => (b.DeleteStartA, b.DeleteCountA))),
            Spans(right.Length, blocks.Select(b => (b.InsertStartB, b.InsertCountB))));
    }

    private static List<CharacterSpan> Spans(int length, IEnumerable<(int Start, int Count)> changes)
    {
        var spans = new List<CharacterSpan>();
        int position = 0;
        foreach (var (start, count) in changes.Where(c => c.Count > 0))
        {
            if (start > position) spans.Add(new(position, start - position, false));
            spans.Add(new(start, count, true));
            position = start + count;
        }
        if (position < length) spans.Add(new(position, length - position, false));
        return spans;
    }
}
