/*
 * Moves a document offset through replacements, snapping it to the edit's start or end when the
 * edit removed it.
 */
namespace ElriTra.Audio;

internal sealed class DictationPosition
{
    private bool afterInsertion;
    internal int Offset { get; private set; }
    public DictationPosition(int offset, bool afterInsertion) { this.afterInsertion = afterInsertion; Offset = offset; }
    internal void Replace(int offset, int removed, int inserted, bool external = false)
    {
        // At the edit start, only external edits or after-insertion positions move.
        if (Offset < offset || Offset == offset && !afterInsertion && !external) return;
        if (Offset >= offset + removed) Offset += inserted - removed;
        else Offset = offset + (afterInsertion ? inserted : 0);
    }
}
