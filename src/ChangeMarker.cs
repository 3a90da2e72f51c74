namespace ElriTra;

/// <summary>
/// Records compare by value, so two markers with the same Line and Kind are equal.
/// </summary>
internal sealed record ChangeMarker(int Line, MarkerKind Kind);
