using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace ElriTra;

/// <summary>
/// Shared look of the editors and the panels beside them: gutter colours, the monospace editor font
/// and the text colour of selected text.
/// </summary>
internal static class EditorAppearance
{
    internal static readonly IBrush Gutter = new ImmutableSolidColorBrush(Color.FromRgb(237, 241, 244));
    internal static readonly IBrush GutterText = new ImmutableSolidColorBrush(Color.FromRgb(110, 120, 130));
    internal static readonly IBrush SelectionText = Brushes.White;
    // A list of fallbacks, so each system finds one of its own monospace fonts.
    internal static readonly FontFamily EditorFont = new("Cascadia Mono, Consolas, Menlo, DejaVu Sans Mono, Liberation Mono, monospace");
}
