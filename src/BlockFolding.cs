/*
 * Computes fold regions for editor text according to its language. Create handles XML with the
 * editor's XML folding strategy and passes on its first error offset; HTML and ASP.NET turn tag
 * pairs from PairMatching into folds. JSON, C#, VB.NET and VBA collect folds through the local Add
 * helper, which keeps only in-range spans that contain a line break. Those results are sorted by
 * start with outer spans first and exact duplicates removed, and every branch except XML reports
 * -1 as the error offset.
 */
using AvaloniaEdit.Document;
using AvaloniaEdit.Folding;
using Microsoft.CodeAnalysis;
using Microsoft.CodeAnalysis.CSharp;
using Microsoft.CodeAnalysis.VisualBasic;
using Microsoft.CodeAnalysis.VisualBasic.Syntax;

namespace ElriTra;

static class BlockFolding
{
   /// <summary>
   /// Create returns an empty fold list for any language outside this set, because no branch
   /// matches and the shared result list stays empty.
   /// </summary>
   internal static bool Supports(string language) => language switch
   {
      "XML" or "VBA" or "HTML" or "JSON" or "ASP.NET" or
      "C#" or "VB.NET" => true,
      _ => false
   };

   internal static FoldingResult Create(string text, string language,
      CancellationToken cancellationToken = default)
   {
      cancellationToken.ThrowIfCancellationRequested();

      if (language == "XML")
         return new FoldingResult(new XmlFoldingStrategy
         {
            ShowAttributesWhenFolded = true
         }.CreateNewFoldings(new TextDocument(text), out var firstErrorOffset).ToList(), firstErrorOffset);

      // A pair folds only if its text crosses a line; the fold runs from Start to the end of the
      // closing part (End + EndLength), and its name is at most the first 60 characters of the
      // opening part.
      if (language is "HTML" or "ASP.NET")
         return new FoldingResult(PairMatching.Build(text, language)
            .Where(p => text.AsSpan(p.Start, p.End + p.EndLength - p.Start).IndexOfAny('\r', '\n') >= 0)
            .OrderBy(p => p.Start).Select(p => new NewFolding(p.Start, p.End + p.EndLength)
            {
               Name = text.Substring(p.Start, Math.Min(p.StartLength, 60))
            }).ToList(), -1);

      var result = new List<NewFolding>();
      // Rejects negative starts, empty or reversed spans, spans past the text, and single-line
      // spans; for example a span 10..25 is kept only if a '\r' or '\n' lies inside it.
      void Add(int start, int end, string name)
      {
         if (start >= 0 && end > start && end <= text.Length &&
             text.AsSpan(start, end - start).IndexOfAny('\r', '\n') >= 0)
            result.Add(new NewFolding(start, end) { Name = name });
      }

      // XML and HTML are handled above. The remaining languages use their native
      // syntax services: Roslyn for C#/VB.NET/VBA and a string-aware brace scanner for JSON.
      if (language == "JSON")
      {
         var openings = new Stack<(char Token, int Offset)>();
         for (var i = 0; i < text.Length; i++)
         {
            cancellationToken.ThrowIfCancellationRequested();
            var c = text[i];
            // The inner loop skips the character after each backslash so an escaped quote does not
            // end the string; an unterminated string consumes the rest of the text.
            if (c == '"') // do not fold braces that occur inside JSON strings
            {
               while (++i < text.Length)
                  if (text[i] == '\\') i++;
                  else if (text[i] == '"') break;
               continue;
            }

            // A closer folds only if it matches the top opener; a mismatched closer, as in "[ }",
            // is ignored, and openers never closed stay on the stack and produce no fold.
            if (c is '[' or '{') openings.Push((c, i));
            else if (c is ']' or '}' && openings.TryPeek(out var opening) &&
               (c == '}' ? opening.Token == '{' : opening.Token == '['))
            {
               openings.Pop();
               // End is i + 1 so the fold includes the closing bracket itself.
               Add(opening.Offset, i + 1, opening.Token == '{' ? "{ … }" : "[ … ]");
            }
         }
      }
      else if (language == "C#")
      {
         var root = CSharpSyntaxTree.ParseText(text, path: "", cancellationToken: cancellationToken)
            .GetRoot(cancellationToken);
         var braces = new Stack<SyntaxToken>();
         foreach (var token in root.DescendantTokens())
         {
            cancellationToken.ThrowIfCancellationRequested();
            // Tokens the parser inserted for incomplete code have no text, so a missing '}' leaves
            // its opener unmatched instead of folding to a zero-width point; a stray '}' with an
            // empty stack is ignored.
            if (token.IsMissing) continue;
            if (token.RawKind == (int)Microsoft.CodeAnalysis.CSharp.SyntaxKind.OpenBraceToken) braces.Push(token);
            else if (token.RawKind == (int)Microsoft.CodeAnalysis.CSharp.SyntaxKind.CloseBraceToken &&
               braces.TryPop(out var opening))
               Add(opening.SpanStart, token.Span.End, "{ … }");
         }

         // Region folds start at the end of the #region directive, so that line stays visible, and
         // end after #endregion; an #endregion without an open region is ignored. Multi-line
         // comments and documentation comments fold as a whole.
         var regions = new Stack<SyntaxTrivia>();
         foreach (var trivia in root.DescendantTrivia(descendIntoTrivia: true))
         {
            if (trivia.RawKind == (int)Microsoft.CodeAnalysis.CSharp.SyntaxKind.RegionDirectiveTrivia) regions.Push(trivia);
            else if (trivia.RawKind == (int)Microsoft.CodeAnalysis.CSharp.SyntaxKind.EndRegionDirectiveTrivia &&
               regions.TryPop(out var start))
               Add(start.Span.End, trivia.Span.End, " … #endregion");
            else if (trivia.RawKind is (int)Microsoft.CodeAnalysis.CSharp.SyntaxKind.MultiLineCommentTrivia or
               (int)Microsoft.CodeAnalysis.CSharp.SyntaxKind.MultiLineDocumentationCommentTrivia)
               Add(trivia.SpanStart, trivia.Span.End, "/* … */");
         }
      }
      else if (language is "VB.NET" or "VBA")
      {
         var root = VisualBasicSyntaxTree.ParseText(text, path: "", cancellationToken: cancellationToken)
            .GetRoot(cancellationToken);
         foreach (var node in root.DescendantNodes())
         {
            cancellationToken.ThrowIfCancellationRequested();
            // Keep an explicit list instead of IsKind extension return type dependencies.
            if (node is MethodBlockBaseSyntax or TypeBlockSyntax or NamespaceBlockSyntax or
               EnumBlockSyntax or PropertyBlockSyntax or EventBlockSyntax or
               MultiLineIfBlockSyntax or ForOrForEachBlockSyntax or WhileBlockSyntax or
               DoLoopBlockSyntax or UsingBlockSyntax or SyncLockBlockSyntax or
               WithBlockSyntax or SelectBlockSyntax or TryBlockSyntax or
               MultiLineLambdaExpressionSyntax)
            {
               // The first child is the block's opening statement and the last its closing
               // statement; folding from the end of the opener keeps a header such as "Sub Foo()"
               // visible and labels the fold with the closer text, for example " … End Sub", cut
               // to 80 characters. Blocks whose closing statement is missing are skipped.
               var children = node.ChildNodes().ToList();
               if (children.Count < 2) continue;
               var opener = children[0];
               var closer = children[^1];
               if (closer.IsMissing || closer.GetFirstToken().IsMissing) continue;
               var closerText = closer.ToString().Trim();
               Add(opener.Span.End, closer.Span.End, " … " + closerText[..Math.Min(80, closerText.Length)]);
            }
         }

         var vbRegions = new Stack<SyntaxTrivia>();
         foreach (var trivia in root.DescendantTrivia(descendIntoTrivia: true))
         {
            if (trivia.RawKind == (int)Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.RegionDirectiveTrivia)
               vbRegions.Push(trivia);
            else if (trivia.RawKind == (int)Microsoft.CodeAnalysis.VisualBasic.SyntaxKind.EndRegionDirectiveTrivia &&
               vbRegions.TryPop(out var start))
               Add(start.Span.End, trivia.Span.End, " … #End Region");
         }
      }

      // Among folds sharing a start, the longer one comes first; DistinctBy keeps the first of any
      // folds with identical start and end.
      return new FoldingResult(result
         .OrderBy(f => f.StartOffset).ThenByDescending(f => f.EndOffset)
         .DistinctBy(f => (f.StartOffset, f.EndOffset)).ToList(), -1);
   }
}
