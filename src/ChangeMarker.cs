/*
 * Pairs an integer line with one of four marker kinds.
 */
namespace ElriTra;

internal sealed record ChangeMarker(int Line, MarkerKind Kind);

internal enum MarkerKind
{
    Inserted,
    Modified,
    Deleted,
    OnlyHere,
}
