/*
 * Keeps line change markers for an editor document measured against a baseline text. Each document
 * change increments revision and restarts a 350 ms timer, so the diff runs only once edits pause;
 * the tick snapshots baseline and text and diffs them on the thread pool. A result is applied only
 * if no change, reset, refresh or disposal bumped revision meanwhile. RefreshNow computes markers
 * synchronously, and Updated is raised whenever Markers is replaced.
 */
using AvaloniaEdit.Document;
using Avalonia.Threading;
using DiffPlex.DiffBuilder.Model;

namespace ElriTra;

sealed class ChangeTracker : IDisposable
{
   private readonly TextDocument document;
   readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(350) };
   private long revision;
   private bool disposed;
   internal event Action? Updated;

   internal string BaselineText { get; private set; } = "";
   internal IReadOnlyList<ChangeMarker> Markers { get; private set; } = Array.Empty<ChangeMarker>();

   internal ChangeTracker(TextDocument document)
   {
      this.document = document;
      document.Changed += Changed;
      timer.Tick += async (_, _) =>
      {
         timer.Stop();
         // The revision is captured before the await; if anything increments it while the diff
         // runs, the finished markers are stale and are dropped.
         var version = revision;
         var baseline = BaselineText;
         var current = document.Text;
         var markers = await Task.Run(() => CreateMarkers(baseline, current));
         if (!disposed && revision == version)
         {
            Markers = markers;
            Updated?.Invoke();
         }
      };
   }

   private void Changed(object? sender, DocumentChangeEventArgs e)
   {
      revision++;
      timer.Stop();
      timer.Start();
   }

   /// <summary>
   /// Markers are cleared at once; a new diff is scheduled only when the current text differs from
   /// the new baseline.
   /// </summary>
   internal void ResetBaseline(string text)
   {
      BaselineText = text;
      revision++;
      timer.Stop();
      Markers = Array.Empty<ChangeMarker>();
      Updated?.Invoke();
      if (document.Text != text) timer.Start();
   }

   internal void RefreshNow()
   {
      revision++;
      timer.Stop();
      Markers = CreateMarkers(BaselineText, document.Text);
      Updated?.Invoke();
   }

   private static List<ChangeMarker> CreateMarkers(string baseline, string current)
   {
      var markers = new List<ChangeMarker>();

      var sideBySide = LineComparison.Build(baseline, current);

      int currentLine = 1;
      foreach (var row in sideBySide)
      {
         if (row.Right.Position is { } pos)
            currentLine = pos;

         switch (row.Right.Type)
         {
            case ChangeType.Inserted:
               markers.Add(new ChangeMarker(currentLine, MarkerKind.Inserted));
               break;
            case ChangeType.Modified:
               markers.Add(new ChangeMarker(currentLine, MarkerKind.Modified));
               break;
            // A gap on the right facing a line deleted on the left marks a deletion.
            case ChangeType.Imaginary when row.Left.Type == ChangeType.Deleted:
               markers.Add(new ChangeMarker(currentLine, MarkerKind.Deleted));
               break;
         }
      }

      if (markers.Count == 0 && baseline != current)
         markers.Add(new ChangeMarker(1, MarkerKind.Modified));

      return markers;
   }

   /// <summary>
   /// Setting disposed and bumping revision make any diff still running discard its result.
   /// </summary>
   public void Dispose()
   {
      disposed = true;
      revision++;
      timer.Stop();
      document.Changed -= Changed;
   }
}
