/*
 * Shifts a rectangular selection left or right by pixel position rather than by character count,
 * so the box stays straight over proportional fonts. Move measures the edges of the first segment
 * with XOf and picks a target x. At then maps that x back to a position on the selection's start
 * and end lines, and a new RectangleSelection is built from those positions.
 */
using Avalonia.Controls;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Indentation.CSharp;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using System.Runtime.Versioning;

namespace ElriTra;

internal static class EditorRectangle
{
    /// <summary>
    /// A negative direction moves left and a positive one moves right. For a non-empty selection
    /// only the sign matters, while an empty column moves by direction times the width of a wide
    /// space.
    /// </summary>
    internal static void Move(TextEditor editor, RectangleSelection box, int direction)
    {
        TextArea area = editor.TextArea;
        var segments = box.Segments.ToList();
        if (segments.Count == 0)
        {
            return;
        }

        DocumentLine anchor = editor.Document.GetLineByOffset(segments[0].StartOffset);
        double anchorStart = XOf(area, anchor.LineNumber, segments[0].StartVisualColumn);
        double anchorEnd = XOf(area, anchor.LineNumber, segments[0].EndVisualColumn);
        double wanted;
        if (Math.Abs(anchorEnd - anchorStart) < 0.5)
        {
            // Eine leere Spalte wird einen Schritt verschoben. Bei einer Auswahl
            // entscheidet die Richtung, welche Kante vorangeht.
            wanted = Math.Max(0, anchorStart + direction * area.TextView.WideSpaceWidth);
        }
        else
        {
            // Going left, a selection collapses to its left edge; going right, it collapses to its
            // right edge.
            wanted = direction < 0 ? Math.Min(anchorStart, anchorEnd) : Math.Max(anchorStart, anchorEnd);
        }

        TextViewPosition start = At(area, box.StartPosition.Line, wanted);
        TextViewPosition end = At(area, box.EndPosition.Line, wanted);
        // The caret goes to the end line's position, so BringCaretToView scrolls toward that end
        // of the box.
        area.Caret.Position = end;
        area.Selection = new RectangleSelection(area, start, end);
        area.Caret.BringCaretToView();
    }

    private static VisualLine LineOf(TextArea area, int line)
    {
        return area.TextView.GetOrConstructVisualLine(area.Document.GetLineByNumber(line));
    }

    private static double XOf(TextArea area, int line, int visualColumn)
    {
        VisualLine visual = LineOf(area, line);
        return visual.GetTextLineVisualXPosition(visual.GetTextLine(visualColumn), visualColumn);
    }

    /// <summary>
    /// Sucht in der angegebenen Zeile die Visualspalte, die dem Pixelwert am
    /// nächsten liegt. Dadurch bleibt eine spaltenweise Auswahl geometrisch,
    /// auch wenn darunter verschieden breite Proportionalschrift liegt.
    /// </summary>
    private static TextViewPosition At(TextArea area, int line, double x)
    {
        VisualLine visual = LineOf(area, line);
        // Only the first text line of a wrapped visual line is searched.
        Avalonia.Media.TextFormatting.TextLine textLine = visual.TextLines[0];
        int visualColumn = visual.GetVisualColumn(textLine, x + 0.5, true);
        int relativeOffset = visual.GetRelativeOffset(visualColumn);
        // TextViewPosition columns are 1-based, hence the +1 on the offset within the line.
        return new TextViewPosition(line, relativeOffset + 1, visualColumn);
    }
}
