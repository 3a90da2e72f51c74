/*
 * Draws a narrow strip beside an editor that maps the whole document onto its height, with one
 * colored bar per change marker and an outline around the visible lines, and a left click moves
 * the caret to the line under the pointer. Wrap puts the strip in an auto-width grid column to the
 * right of the editor. Markers are read through the delegate on each render, and editor scrolling
 * or resizing triggers a repaint.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using AvaloniaEdit;
using AvaloniaEdit.Rendering;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;

namespace ElriTra;
internal sealed class MarkerOverview :Control
{
    private readonly TextEditor editor;
    private readonly Func<IReadOnlyList<ChangeMarker>> markers;
    static readonly IBrush Background=EditorAppearance.Gutter;
    static readonly IPen ViewportPen=new ImmutablePen(new ImmutableSolidColorBrush(Color.FromRgb(110,136,160)));
    internal Action<int>? BeforeNavigate;
    internal MarkerOverview(TextEditor editor,Func<IReadOnlyList<ChangeMarker>> markers)
    {
        this.editor=editor;
        this.markers=markers;
        Width=12;
        Cursor=new Cursor(StandardCursorType.Hand);
        ToolTip.SetTip(this,"Änderungsübersicht · Grün: eingefügt · Gelb: geändert · Rot: gelöscht · Klick springt zur Zeile");
        editor.TextArea.TextView.ScrollOffsetChanged+=(_,_)=>InvalidateVisual();
        SizeChanged+=(_,_)=>InvalidateVisual();
    }
    internal static Control Wrap(TextEditor editor,Func<IReadOnlyList<ChangeMarker>> markers,out MarkerOverview overview)
    {
        Grid grid=new(){ColumnDefinitions=new("*,Auto")};
        grid.Children.Add(editor);
        overview=new(editor,markers);
        Grid.SetColumn(overview,1);
        grid.Children.Add(overview);
        return grid;
    }
    /// <summary>
    /// At least the document's line count, but more when the strip is taller than the document at
    /// default line height, so short documents are not stretched: 10 lines, 300 px high and 15 px
    /// per line give 20 mapped lines.
    /// </summary>
    private double MappedLineCount=>Math.Max(editor.Document.LineCount,Bounds.Height/Math.Max(1,editor.TextArea.TextView.DefaultLineHeight));
    internal int LineAt(double y)=>Math.Clamp((int)(Math.Max(0,y)/Math.Max(1,Bounds.Height)*MappedLineCount)+1,1,editor.Document.LineCount);
    protected override void OnPointerPressed(PointerPressedEventArgs e)
    {
        if(!e.GetCurrentPoint(this).Properties.IsLeftButtonPressed)return;
        int line=LineAt(e.GetPosition(this).Y);
        BeforeNavigate?.Invoke(line);
        editor.TextArea.Caret.Line=line;
        editor.ScrollToLine(line);
        editor.Focus();
        e.Handled=true;
    }
    public override void Render(DrawingContext dc)
    {
        double height=Bounds.Height,width=Bounds.Width;
        dc.DrawRectangle(Background,null,new(Bounds.Size));
        double lines=Math.Max(1,MappedLineCount);
        foreach(var marker in markers())
        {
            // Bars are at least 3 px high, and the top is clamped so that a bar for one of the
            // last lines still fits inside the strip.
            double top=Math.Clamp((marker.Line-1)/lines*height,0,Math.Max(0,height-3));
            var brush=marker.Kind==MarkerKind.Inserted?Brushes.ForestGreen:marker.Kind==MarkerKind.Deleted?Brushes.IndianRed:marker.Kind==MarkerKind.OnlyHere?Brushes.RoyalBlue:Brushes.Goldenrod;
            dc.DrawRectangle(brush,null,new(2,top,Math.Max(0,width-4),Math.Max(3,height/lines)));
        }
        TextView view=editor.TextArea.TextView;
        if(view.VisualLinesValid&&view.VisualLines.Count>0)
        {
            ReadOnlyCollection<VisualLine> visibleLines=view.VisualLines;
            double top=(visibleLines[0].FirstDocumentLine.LineNumber-1)/lines*height;
            // When the whole document fits in the view, the outline spans the full strip;
            // otherwise it ends below the last visible line.
            double bottom=view.DocumentHeight<=view.Bounds.Height?height:visibleLines[^1].LastDocumentLine.LineNumber/lines*height;
            dc.DrawRectangle(null,ViewportPen,new(0.5,top,Math.Max(0,width-1),Math.Max(3,bottom-top)));
        }
    }
}
