/*
 * Pairs editor fold regions with a first-error offset, defaulting to -1.
 */
namespace ElriTra;

using AvaloniaEdit.Folding;

internal sealed record FoldingResult(List<NewFolding> Foldings, int FirstErrorOffset = -1);
