/*
 * Makes an editor showing a diff projection editable and writes its edits back into the source
 * document. SetProjection fills the editor with one line per diff piece, anchoring padding rows as
 * gap lines and real rows to their source line delimiter. On each edit, Changed rebuilds the
 * source text from the non-gap lines and replaces only the range that differs; the updating flag
 * keeps the projection's own load from being written back. SourceOffset and ProjectionOffset map
 * positions between the two documents, and SetSource must be called when the source document is
 * swapped.
 */
using System.Text;
using AvaloniaEdit.Document;
using DiffPlex.DiffBuilder.Model;

namespace ElriTra;

sealed class CompareEditing : IDisposable
{
   private readonly AvaloniaEdit.TextEditor editor;
   private TextDocument source;
   private bool updating;
   /// <summary>
   /// True only while the source is being replaced and Edited runs, so listeners can tell source
   /// changes made by this projection.
   /// </summary>
   internal bool IsApplying { get; private set; }
   private readonly List<TextAnchor> gaps = new();                       // zero-length lines created by imaginary rows
   /// <summary>
   /// Delimiter is the source delimiter text; it is empty for the last source line.
   /// </summary>
   private readonly List<(TextAnchor Anchor, string Delimiter)> origins = new(); // source line ending after each projected line

   internal event Action? Edited;
   internal event Action? ProjectionChanged;

   internal CompareEditing(AvaloniaEdit.TextEditor editor, TextDocument source)
   {
      this.editor = editor;
      this.source = source;
      editor.Document.Changing += Changing;
      editor.Document.Changed += Changed;
   }

   internal void SetSource(TextDocument value) => source = value;
   /// <summary>
   /// BeforeInsertion keeps a gap anchor at its line start when text is typed there, which is what
   /// Changing compares against.
   /// </summary>
   private TextAnchor Anchor(int offset)
   {
      var a = editor.Document.CreateAnchor(offset);
      a.MovementType = AnchorMovementType.BeforeInsertion;
      return a;
   }

   internal void SetProjection(IReadOnlyList<DiffPiece> pieces)
   {
      updating = true;
      try
      {
         gaps.Clear();
         origins.Clear();
         // Lines are joined with "\n" whatever the source uses; line i + 1 holds pieces[i], and
         // the real delimiters are kept in origins.
         editor.Text = string.Join("\n", pieces.Select(p => p.Text ?? ""));
         for (var i = 0; i < pieces.Count; i++)
         {
            var line = editor.Document.GetLineByNumber(i + 1);
            if (pieces[i].Position is { } pos)
            {
               var sourceLine = source.GetLineByNumber(pos);
               var anchor = Anchor(line.EndOffset);
               // AfterInsertion keeps the anchor at the line end when the user types there, so the
               // line keeps its source delimiter.
               anchor.MovementType = AnchorMovementType.AfterInsertion;
               origins.Add((anchor, source.GetText(sourceLine.EndOffset, sourceLine.DelimiterLength)));
            }
            else gaps.Add(Anchor(line.Offset));
         }
         // Clearing the undo stack stops undo from reverting the editor to its state before the
         // projection was loaded.
         editor.Document.UndoStack.ClearAll();
      }
      finally { updating = false; }
   }

   private void Changing(object? sender, DocumentChangeEventArgs e)
   {
      // Only insertions matter here: an insertion at a gap anchor's offset makes that line count
      // as source text from now on.
      if (updating || e.InsertionLength == 0) return;
      // Typing into a gap line turns it into a genuine line of the source.
      gaps.RemoveAll(a => !a.IsDeleted && a.Offset == e.Offset);
   }

   private List<(DocumentLine Line, string Delimiter)> GenuineLines()
   {
      // A gap stays a gap only while its anchor is alive, at a line start and that line is empty.
      // If edits merge lines, the last origin on a line supplies its delimiter; lines without one
      // use the source's first delimiter, or Environment.NewLine if the source has none.
      gaps.RemoveAll(a => a.IsDeleted || editor.Document.GetLineByOffset(a.Offset).Offset != a.Offset ||
         editor.Document.GetLineByOffset(a.Offset).Length != 0);
      var gapOffsets = gaps.Select(a => a.Offset).ToHashSet();
      var delimiters = origins.Where(o => !o.Anchor.IsDeleted)
         .GroupBy(o => editor.Document.GetLineByOffset(o.Anchor.Offset).LineNumber)
         .ToDictionary(g => g.Key, g => g.Last().Delimiter);
      var sample = source.Lines.FirstOrDefault(l => l.DelimiterLength > 0);
      var preferred = sample is null ? Environment.NewLine : source.GetText(sample.EndOffset, sample.DelimiterLength);
      return editor.Document.Lines.Where(l => !gapOffsets.Contains(l.Offset))
         .Select(l => (l, delimiters.TryGetValue(l.LineNumber, out var d) && d.Length > 0 ? d : preferred)).ToList();
   }

   private void Changed(object? sender, DocumentChangeEventArgs e)
   {
      if (updating) return;
      var lines = GenuineLines();
      var builder = new StringBuilder();
      for (var i = 0; i < lines.Count; i++)
      {
         builder.Append(editor.Document.GetText(lines[i].Line));
         if (i < lines.Count - 1) builder.Append(lines[i].Delimiter);
      }
      var text = builder.ToString();
      var old = source.Text;
      // Raised on every user edit, even when only gap lines changed and the source text stays the
      // same.
      ProjectionChanged?.Invoke();
      if (text == old) return;

      // Trims the common prefix and suffix: old "abcd" and new "abXd" give start 2 and ends 3, so
      // one character at offset 2 becomes "X".
      int start = 0, oldEnd = old.Length, newEnd = text.Length;
      while (start < oldEnd && start < newEnd && old[start] == text[start]) start++;
      while (oldEnd > start && newEnd > start && old[oldEnd - 1] == text[newEnd - 1])
      { oldEnd--; newEnd--; }

      IsApplying = true;
      try
      {
         // RunUpdate groups the replacement into a single document update.
         using (source.RunUpdate())
            source.Replace(start, oldEnd - start, text.Substring(start, newEnd - start));
         Edited?.Invoke();
      }
      finally { IsApplying = false; }
   }

   /// <summary>
   /// Sums the lengths and delimiters of genuine lines above the caret line and adds the column,
   /// capped at the line length; a caret on a gap line maps to the start of the next genuine line,
   /// and the result is clamped to the source length.
   /// </summary>
   internal int SourceOffset(int projectionOffset)
   {
      var line = editor.Document.GetLineByOffset(Math.Clamp(projectionOffset, 0, editor.Document.TextLength));
      var sourceOffset = 0;
      foreach (var item in GenuineLines())
      {
         if (item.Line.LineNumber >= line.LineNumber)
            return Math.Clamp(sourceOffset +
               (item.Line.LineNumber == line.LineNumber ? Math.Min(projectionOffset - line.Offset, line.Length) : 0),
               0, source.TextLength);
         sourceOffset += item.Line.Length + item.Delimiter.Length;
      }
      return source.TextLength;
   }

   /// <summary>
   /// Finds the piece whose Position is the source line and keeps the column, capped at the
   /// projected line length; 0 is returned when no piece shows that line.
   /// </summary>
   internal int ProjectionOffset(int sourceOffset, IReadOnlyList<DiffPiece> pieces)
   {
      sourceOffset = Math.Clamp(sourceOffset, 0, source.TextLength);
      var sourceLine = source.GetLineByOffset(sourceOffset);
      for (var i = 0; i < pieces.Count; i++)
         if (pieces[i].Position == sourceLine.LineNumber)
         {
            var projectedLine = editor.Document.GetLineByNumber(i + 1);
            return projectedLine.Offset + Math.Min(sourceOffset - sourceLine.Offset, projectedLine.Length);
         }
      return 0;
   }

   public void Dispose()
   {
      editor.Document.Changing -= Changing;
      editor.Document.Changed -= Changed;
   }
}
