using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;

namespace ElriTra;

/// <summary>
/// Aligns two texts line by line: each row holds the left and the right piece of DiffPlex's
/// side-by-side model, with imaginary pieces as gaps facing inserted or deleted lines.
/// </summary>
internal static class LineComparison
{
    internal static IReadOnlyList<(DiffPiece Left, DiffPiece Right)> Build(string left, string right)
    {
        // Whitespace counts: a changed indentation is a changed line.
        var model = SideBySideDiffBuilder.Diff(left, right, ignoreWhiteSpace: false);
        return model.OldText.Lines.Zip(model.NewText.Lines, (l, r) => (l, r)).ToList();
    }
}
