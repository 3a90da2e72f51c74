/*
 * Names the kinds of event in a two-sided comparison, covering each side's caret, scrolling,
 * rendering and layout, plus refresh stages.
 */
namespace ElriTra;

internal enum CompareEvent
{
    CaretLeft,
    CaretRight,
    HighlightRow,
    CaretWrite,
    ScrollLeft,
    ScrollRight,
    ScrollWrite,
    RenderLeft,
    RenderRight,
    LayoutLeft,
    LayoutRight,
    RefreshRequested,
    RefreshStarted,
    SourceChanged,
    ProjectionChanged,
    ScrollIgnored,
    DetailRefresh,
}
