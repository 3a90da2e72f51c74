/*
 * Shows one left line and one right line in two stacked single-line AvaloniaEdit editors, coloring
 * the characters that LineCharacterDiff.Build marks as changed. ShowLines loads both texts while
 * the updating flag is set, so the change, focus and caret handlers ignore those loads. User edits
 * raise Edited, then recompute colors, and every recompute raises DetailsUpdated. One ScrollViewer
 * scrolls both rows horizontally and stays in step with the host through HorizontalScrolled,
 * FollowHorizontal, SetContentWidth and SetGutterWidth. Key handlers move the caret between rows
 * by visual position, while Enter or Escape hands control back to the host through ReturnToEditor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace ElriTra;

internal sealed class LineDetailPanel : UserControl
{
    /// <summary>
    /// Changed characters on the left get the removed colors and on the right the added colors; the
    /// background brushes are internal, so other code can reuse them.
    /// </summary>
    private static readonly IBrush RemovedForeground = new ImmutableSolidColorBrush(Color.FromRgb(142, 22, 22));
    private static readonly IBrush AddedForeground = new ImmutableSolidColorBrush(Color.FromRgb(16, 85, 28));
    internal static readonly IBrush RemovedBackground = new ImmutableSolidColorBrush(Color.FromRgb(255, 176, 176));
    internal static readonly IBrush AddedBackground = new ImmutableSolidColorBrush(Color.FromRgb(158, 226, 166));

    private readonly ScrollViewer rowScroller;
    private readonly Grid rows;
    /// <summary>
    /// Horizontal room kept beside the caret when scrolling; it is also each editor's right padding
    /// and part of the rows' minimum width.
    /// </summary>
    private const double CaretScrollMargin = 24;
    private readonly ColumnDefinition gutterColumn;
    private readonly TextBlock leftMark;
    private readonly TextBlock rightMark;
    private readonly Border leftMarkCell;
    private readonly Border rightMarkCell;
    /// <summary>
    /// Widest content width reported by the host through SetContentWidth; it stays zero until the
    /// first call.
    /// </summary>
    private double contentWidth;
    /// <summary>
    /// Paints only spans marked Changed, clipped to the current line: a span at offset 3 with
    /// length 5 on a line covering 0 to 6 is painted from 3 to 6.
    /// </summary>
    private sealed class CharacterColors(bool left) : DocumentColorizingTransformer
    {
        /// <summary>
        /// UpdateColors replaces the whole list, and the editor reads it on the next redraw.
        /// </summary>
        internal IReadOnlyList<CharacterSpan> Spans = Array.Empty<CharacterSpan>();

        protected override void ColorizeLine(DocumentLine line)
        {
            foreach (var span in Spans.Where(s => s.Changed && s.Offset < line.EndOffset &&
                     s.Offset + s.Length > line.Offset))
            {
                ChangeLinePart(Math.Max(line.Offset, span.Offset),
                    Math.Min(line.EndOffset, span.Offset + span.Length), element =>
                    {
                        element.TextRunProperties.SetForegroundBrush(left ? RemovedForeground : AddedForeground);
                        element.TextRunProperties.SetBackgroundBrush(left ? RemovedBackground : AddedBackground);
                    });
            }
        }
    }

    private readonly CharacterColors leftColors = new(left: true);
    private readonly CharacterColors rightColors = new(left: false);
    private readonly TextEditor leftLineEditor;
    private readonly TextEditor rightLineEditor;
    /// <summary>
    /// True while the panel changes text itself (ShowLines, or the undo of multi-line input), so
    /// handlers don't treat those changes as user actions.
    /// </summary>
    private bool updating;
    /// <summary>
    /// Last ShowLines arguments, compared as one tuple to skip repeated identical calls.
    /// </summary>
    private (string Left, string Right, int? LeftNumber, int? RightNumber, double Font, int Tab)? shown;

    internal event Action<bool, string>? Edited;
    internal event Action<bool>? SideFocused;
    internal event Action<bool, int>? ReturnToEditor;
    internal event Action<string>? Notice;
    internal event Action? DetailsUpdated;
    internal event Action<double>? HorizontalScrolled;

    /// <summary>
    /// Right-aligned gutter label in the editor font, kept 8 pixels away from the rows.
    /// </summary>
    private static TextBlock Mark(string text) => new() { Text = text, FontFamily = EditorAppearance.EditorFont,
        Foreground = EditorAppearance.GutterText, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
        VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center, Margin = new(0, 0, 8, 0) };

    /// <summary>
    /// The right padding equal to CaretScrollMargin leaves room for the caret after the last
    /// character.
    /// </summary>
    private static TextEditor LineEditor(string tip, Thickness margin)
    {
        var e = new TextEditor
        {
            FontFamily = EditorAppearance.EditorFont, FontSize = 15, Background = Brushes.White,
            Padding = new Thickness(0, 2, CaretScrollMargin, 2), Margin = margin,
            // One line is one row; wrapping can make the row shorter than its
            // sibling editor and desynchronizes both text and character colors.
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Hidden
        };
        e.TextArea.SelectionForeground = EditorAppearance.SelectionText;
        ToolTip.SetTip(e, tip);
        return e;
    }

    internal LineDetailPanel()
    {
        rowScroller = new ScrollViewer {
            // The main editor's Auto scrollbar reserves height even when no
            // scrolling is needed; do the same here so the two row heights stay exact.
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Disabled,
            // Edge auto-hide overlays the editor and changes content height.
            AllowAutoHide = false
        };
        rows = new Grid { HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Left,
            RowDefinitions = new RowDefinitions("Auto,Auto") };
        // Starting gutter width; the host replaces it through SetGutterWidth.
        gutterColumn = new ColumnDefinition(new GridLength(36));
        leftMark = Mark("L");
        rightMark = Mark("R");
        leftLineEditor = LineEditor("Linke Zeile bearbeiten · Enter: zurück zum großen Editor",
            // Leave no blank pixel between the two rows; the measured text,
            // not invisible padding, is what must line up.
            new(0, 0, 5, 1));
        rightLineEditor = LineEditor("Rechte Zeile bearbeiten · Enter: zurück zum großen Editor",
            new Thickness(0, 1, 5, 0));
        Background = new SolidColorBrush(Color.FromRgb(247, 249, 251));
        Grid.SetRow(rightLineEditor, 1);
        rows.Children.Add(leftLineEditor);
        rows.Children.Add(rightLineEditor);
        rowScroller.Content = rows;
        // The rows' minimum width depends on the viewport width, so it is recomputed on resize.
        rowScroller.SizeChanged += (_, _) => UpdateRowsWidth();
        // Only horizontal moves are forwarded, so the host can follow this position.
        rowScroller.ScrollChanged += (_, e) => {
            if (e.OffsetDelta.X != 0) HorizontalScrolled?.Invoke(rowScroller.Offset.X);
        };
        rowScroller.Margin = new(0, 3);
        // Each label cell gets the same 1-pixel margin as its row editor so the labels line up
        // with the rows; ShowLines sets their heights.
        var markColumn = new StackPanel { Margin = new(0, 3, 0, 0),
            Children = { (leftMarkCell = new Border { Child = leftMark,
            Margin = new(0, 0, 0, 1) }), (rightMarkCell = new Border { Child = rightMark, Margin = new(0, 1, 0, 0) }) } };
        Grid.SetColumn(rowScroller, 1);
        Content = new Grid {
            ColumnDefinitions = { gutterColumn, new ColumnDefinition(GridLength.Star) },
            Children = { new Border { Background = EditorAppearance.Gutter, Child = markColumn },
                rowScroller }
        };
        // Transformers are registered once; UpdateColors only swaps their span lists.
        leftLineEditor.TextArea.TextView.LineTransformers.Add(leftColors);
        rightLineEditor.TextArea.TextView.LineTransformers.Add(rightColors);
        foreach (var editor in new[] { leftLineEditor, rightLineEditor })
        {
            editor.Document.Changed += (_, _) => {
                if (updating) return;
                // A CR or LF means a paste or autocorrect has turned the row into several lines;
                // the change is undone later and reported now.
                if (editor.Text.IndexOfAny(new[] { '\r', '\n' }) >= 0)
                {
                    // Posted: a paste's change is still open here, and the undo stack cannot undo it yet.
                    Dispatcher.UIThread.Post(() => {
                        updating = true;
                        try
                        {
                            // The detail rows are deliberately one text line each.
                            // Keep that invariant even for paste and autocorrect.
                            if (editor.Document.UndoStack.CanUndo)
                                editor.Document.UndoStack.Undo();
                        }
                        finally { updating = false; }
                    });
                    // Raised at once, while the undo itself runs later on the UI thread.
                    Notice?.Invoke("Mehrzeiligen Text bitte im großen Vergleichseditor einfügen.");
                    return;
                }
                // The first argument says whether the left row changed; colors are recomputed
                // after the host has the new text.
                Edited?.Invoke(editor == leftLineEditor, editor.Text);
                UpdateColors();
            };
            // Focus that arrives while the panel is loading text is not reported.
            editor.GotFocus += (_, _) => { if (!updating) SideFocused?.Invoke(editor == leftLineEditor); };
            editor.TextArea.Caret.PositionChanged += (_, _) => {
                if (updating) return;
                // Posted at Background priority so the caret is measured after the move settles;
                // BringCaretIntoView returns early if the visual lines are invalid.
                Dispatcher.UIThread.Post(() => BringCaretIntoView(editor), DispatcherPriority.Background);
            };
            // Marked handled so the request does not reach the ScrollViewer; the panel scrolls to
            // the caret itself instead.
            editor.AddHandler(Control.RequestBringIntoViewEvent, (_, e) => {
                e.Handled = true;
                if (!updating) BringCaretIntoView(editor);
            }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble);
            // Intercept the cross-row cursor keys before TextEditor handles them.
            editor.AddHandler(InputElement.KeyDownEvent, (_, e) => {
                // Only unmodified Down in the left row and Up in the right row switch rows; every
                // other key goes on to the editor.
                bool down = e.KeyModifiers == KeyModifiers.None && e.Key == Key.Down && editor == leftLineEditor;
                bool up = e.KeyModifiers == KeyModifiers.None && e.Key == Key.Up && editor == rightLineEditor;
                if (down || up)
                {
                    // These rows have one text line each. Down/Up leaves this
                    // side on its current text column, like a two-editor diff.
                    MoveToOtherRow(editor, editor == leftLineEditor ? rightLineEditor : leftLineEditor);
                    e.Handled = true;
                    return;
                }
                // Enter and Escape both return to the large editor, passing the side and the caret
                // offset within this line.
                if (e.Key is Key.Enter or Key.Escape)
                {
                    ReturnToEditor?.Invoke(editor == leftLineEditor, editor.CaretOffset);
                    e.Handled = true;
                }
            }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        }
    }

    private static void MoveToOtherRow(TextEditor from, TextEditor to)
    {
        // A visual column, not an insertion offset: after scrolling, an empty
        // scrolled-away row must not force the caret back to visual column 0.
        var source = from.TextArea.TextView;
        var target = to.TextArea.TextView;
        // Fallback when either row has no valid visual lines: the caret goes to the end of the
        // target text.
        int destination = to.Document.TextLength;
        if (source.VisualLinesValid && target.VisualLinesValid)
        {
            // Example: the caret sits at x 120 in the source row, so the target column nearest x
            // 120 is chosen, then clamped to the target length, which puts the caret at the end of
            // a shorter row.
            double visualX = source.GetVisualPosition(from.TextArea.Caret.Position,
                VisualYPosition.LineMiddle).X;
            var line = target.GetOrConstructVisualLine(to.Document.GetLineByNumber(1));
            int column = line.GetVisualColumn(new Point(visualX, 0));
            destination = Math.Min(line.GetRelativeOffset(column) + line.FirstDocumentLine.Offset,
                to.Document.TextLength);
        }
        // The caret is moved only after focus, through an empty selection at the destination.
        to.TextArea.Focus();
        to.Select(destination, 0);
    }

    internal void ShowLines(string left, string right, int? leftNumber, int? rightNumber, double font, int tab)
    {
        var next = (left, right, leftNumber, rightNumber, font, tab);
        // Skips only when the arguments and the current editor texts both match; after a user edit
        // the texts differ, so the same arguments rewrite the rows.
        if (shown == next && leftLineEditor.Text == left && rightLineEditor.Text == right) return;
        shown = next;
        updating = true;
        try
        {
            foreach (var e in new[] { leftLineEditor, rightLineEditor })
            {
                e.FontSize = font;
                // Bring the two editors to one measured height. A few shared
                // pixels of padding make the editor round heights identically.
                e.Height = Math.Ceiling(font * 1.35) + 12;
                e.Options.IndentationSize = tab;
            }
            leftMark.FontSize = rightMark.FontSize = font * 0.8;
            // Gutter cells take the editor height, so each centered label sits beside its row.
            leftMarkCell.Height = rightMarkCell.Height = leftLineEditor.Height;
            SetText(leftLineEditor, left);
            SetText(rightLineEditor, right);
        }
        finally { updating = false; }
        // Runs after updating is cleared, so a load also raises DetailsUpdated, though it never
        // raises Edited.
        UpdateColors();
    }

    /// <summary>
    /// Replaces text while keeping the selection and caret, both clamped to the new length; for
    /// example, start 8 and length 4 with new text of length 10 become start 8 and length 2.
    /// </summary>
    private static void SetText(TextEditor editor, string text)
    {
        if (editor.Text == text) return;
        int caret = editor.CaretOffset;
        int selectionStart = editor.SelectionStart;
        int selectionLength = editor.SelectionLength;
        editor.Text = text;
        // Clearing the undo history keeps Undo from going back to the text of a previously shown
        // line.
        editor.Document.UndoStack.ClearAll();
        selectionStart = Math.Min(selectionStart, text.Length);
        selectionLength = Math.Min(selectionLength, text.Length - selectionStart);
        editor.Select(selectionStart, selectionLength);
        editor.CaretOffset = Math.Min(caret, text.Length);
    }

    /// <summary>
    /// The caret's x is translated into the rows grid, which is what the ScrollViewer offsets.
    /// </summary>
    private void BringCaretIntoView(TextEditor editor)
    {
        // Avalonia's TextEditor does not scroll its own horizontal viewport.
        // Keep the caret visible using its text position, not its line number.
        var textView = editor.TextArea.TextView;
        if (!textView.VisualLinesValid) return;

        var position = textView.GetVisualPosition(editor.TextArea.Caret.Position, VisualYPosition.LineTop);
        if (textView.TranslatePoint(new Point(position.X, 0), rows) is not { } translated) return;

        double offset = rowScroller.Offset.X;
        double viewportWidth = rowScroller.Viewport.Width;
        // Example: with a 300-pixel viewport at offset 0 and the caret at x 310, 310 + 24 > 300,
        // so the offset becomes 34, leaving 24 pixels to the caret's right.
        if (translated.X - CaretScrollMargin < offset)
            offset = translated.X - CaretScrollMargin;
        else if (translated.X + CaretScrollMargin > offset + viewportWidth)
            offset = translated.X + CaretScrollMargin - viewportWidth;
        else return;

        // Clamped at zero for a caret near the start of the line.
        rowScroller.Offset = new Vector(Math.Max(0, offset), 0);
    }

    internal void SetContentWidth(double width)
    {
        // Changes under one pixel are ignored, so small repeated reports don't trigger a new
        // layout.
        if (Math.Abs(width - contentWidth) < 1) return;
        contentWidth = width;
        UpdateRowsWidth();
    }

    private void UpdateRowsWidth()
    {
        // A plain ScrollViewer keeps scrolling the rows rather than leaving
        // white space at the right; +3 is the editor's own line padding.
        rows.MinWidth = Math.Max(rowScroller.Bounds.Width,
            contentWidth + 3 + CaretScrollMargin);
    }

    internal void SetGutterWidth(double width)
    {
        // Non-positive widths and changes under half a pixel are ignored.
        if (width <= 0) return;
        if (Math.Abs(gutterColumn.Width.Value - width) < .5) return;
        gutterColumn.Width = new GridLength(width);
    }

    internal void FollowHorizontal(double x)
    {
        // An offset within half a pixel of the current one is not reapplied, so a value that
        // HorizontalScrolled sent out and the host sends back doesn't scroll again.
        if (Math.Abs(rowScroller.Offset.X - x) > .5) rowScroller.Offset = new Vector(x, 0);
    }

    /// <summary>
    /// Check helper: focuses the chosen row and places the caret at the column, clamped to the text
    /// length.
    /// </summary>
    internal void PlaceCaretForCheck(bool left, int column)
    {
        var editor = left ? leftLineEditor : rightLineEditor;
        editor.TextArea.Focus();
        editor.CaretOffset = Math.Clamp(column, 0, editor.Document.TextLength);
    }

    /// <summary>
    /// Raises a synthetic KeyDown on the TextArea, so it passes through the editor's tunneling key
    /// handler like a real Down or Up press.
    /// </summary>
    internal void MoveRowForCheck(bool fromLeft)
    {
        var area = (fromLeft ? leftLineEditor : rightLineEditor).TextArea;
        area.RaiseEvent(new KeyEventArgs { RoutedEvent = InputElement.KeyDownEvent,
            Key = fromLeft ? Key.Down : Key.Up, Source = area });
    }

    /// <summary>
    /// Reports the focused element type, whether each row holds keyboard focus, and both caret
    /// offsets.
    /// </summary>
    internal string CaretReportForCheck() =>
        $"focus={TopLevel.GetTopLevel(this)?.FocusManager?.GetFocusedElement()?.GetType().Name} in left={leftLineEditor.IsKeyboardFocusWithin} right={rightLineEditor.IsKeyboardFocusWithin}; carets left={leftLineEditor.CaretOffset} right={rightLineEditor.CaretOffset}";

    /// <summary>
    /// Rebuilds the character spans from both current texts and redraws both rows; edits and
    /// ShowLines both end here.
    /// </summary>
    private void UpdateColors()
    {
        var comparison = LineCharacterDiff.Build(leftLineEditor.Text, rightLineEditor.Text);
        leftColors.Spans = comparison.Left;
        rightColors.Spans = comparison.Right;
        leftLineEditor.TextArea.TextView.Redraw();
        rightLineEditor.TextArea.TextView.Redraw();
        DetailsUpdated?.Invoke();
    }

    /// <summary>
    /// Builds a size-by-size tile filled with the background and crossed by three parallel diagonal
    /// strokes; the two strokes shifted half a tile are clipped at the tile edge, so when tiled the
    /// stroke ends meet at the tile seams.
    /// </summary>
    internal static IBrush Hatch(Color background, Color line, double size, double thickness)
    {
        var drawing = new DrawingGroup
        {
            ClipGeometry = new RectangleGeometry(new Rect(0, 0, size, size))
        };
        using (var context = drawing.Open())
        {
            context.DrawRectangle(new SolidColorBrush(background), null, new Rect(0, 0, size, size));
            var pen = new Pen(new SolidColorBrush(line), thickness);
            context.DrawLine(pen, new Point(0, size), new Point(size, 0));
            context.DrawLine(pen, new Point(-size / 2, size / 2), new Point(size / 2, -size / 2));
            context.DrawLine(pen, new Point(size / 2, size * 1.5), new Point(size * 1.5, size / 2));
        }
        return new DrawingBrush(drawing)
        {
            TileMode = TileMode.Tile,
            Stretch = Stretch.None,
            SourceRect = new RelativeRect(0, 0, size, size, RelativeUnit.Absolute),
            DestinationRect = new RelativeRect(0, 0, size, size, RelativeUnit.Absolute)
        };
    }
}
