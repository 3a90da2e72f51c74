using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Editing;

namespace ElriTra;

public sealed partial class MainWindow
{
    private WindowLayout windowLayout = WindowLayout.Tabs;
    /// <summary>Holds the documents side by side, stacked or tiled while the layout is not <see cref="WindowLayout.Tabs"/>.</summary>
    private readonly Grid tiles = new() { IsVisible = false };
    private readonly DispatcherTimer externalTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    private readonly Border externalBanner = new() { IsVisible = false, Background = new SolidColorBrush(Color.FromRgb(255, 243, 205)), Padding = new Thickness(10, 5) };
    private readonly TextBlock externalText = new() { VerticalAlignment = VerticalAlignment.Center, TextWrapping = TextWrapping.Wrap };

    /// <summary>The views of a document's tab: one editor, or two above each other in split view.</summary>
    private static Grid ViewsOf(Document d) => (Grid)((DockPanel)d.Tab.Tag!).Children[^1];

    /// <summary>Splits the current document into two views of the same text, or joins them again.</summary>
    private void ToggleSplit()
    {
        if (Current is not { } d)
            return;
        var views = ViewsOf(d);
        if (d.Views.Count == 1)
        {
            var second = CreateEditor();
            second.Document = d.Primary.Document;
            second.WordWrap = d.Primary.WordWrap;
            d.Views.Add(second);
            d.Foldings[second] = new EditorFolding(second);
            AttachView(d, second);
            SetHighlighting(d);
            var pane = MarkerOverview.Wrap(second, () => d.Changes.Markers, out var overview);
            d.Changes.Updated += overview.InvalidateVisual;
            var splitter = new GridSplitter { Background = EditorAppearance.Gutter, ResizeDirection = GridResizeDirection.Rows };
            views.RowDefinitions = new RowDefinitions("*,4,*");
            Grid.SetRow(splitter, 1);
            Grid.SetRow(pane, 2);
            views.Children.Add(splitter);
            views.Children.Add(pane);
            second.CaretOffset = d.Primary.CaretOffset;
            second.TextArea.Focus();
        }
        else
        {
            var second = d.Views[1];
            d.Views.Remove(second);
            d.Foldings.Remove(second, out var folding);
            folding?.Dispose();
            d.Changes.Updated -= ((Grid)views.Children[2]).Children.OfType<MarkerOverview>().First().InvalidateVisual;
            views.Children.RemoveRange(1, 2);
            views.RowDefinitions = new RowDefinitions("*");
            d.Editor = d.Primary;
            d.Primary.TextArea.Focus();
        }
        UpdateStatus();
    }

    internal void ToggleSplitForCheck() => ToggleSplit();

    /// <summary>Shows the documents as tabs, or all at once side by side, stacked or tiled.</summary>
    internal void SetLayout(WindowLayout layout)
    {
        windowLayout = layout;
        foreach (var cell in tiles.Children.OfType<Border>())
            ((Panel)cell.Child!).Children.Clear();
        tiles.Children.Clear();
        tiles.RowDefinitions.Clear();
        tiles.ColumnDefinitions.Clear();
        var tiled = layout != WindowLayout.Tabs && documents.Count > 1;
        tabs.IsVisible = !tiled;
        tiles.IsVisible = tiled;
        if (!tiled)
        {
            foreach (var d in documents)
                d.Tab.Content ??= d.Tab.Tag;
            return;
        }
        var count = documents.Count;
        var columns = layout switch { WindowLayout.SideBySide => count, WindowLayout.Stacked => 1, _ => (int)Math.Ceiling(Math.Sqrt(count)) };
        var rows = (count + columns - 1) / columns;
        for (var i = 0; i < columns; i++)
            tiles.ColumnDefinitions.Add(new ColumnDefinition(GridLength.Star));
        for (var i = 0; i < rows; i++)
            tiles.RowDefinitions.Add(new RowDefinition(GridLength.Star));
        for (var i = 0; i < count; i++)
        {
            var d = documents[i];
            d.Tab.Content = null;
            var title = new TextBlock { Text = d.Name, FontWeight = FontWeight.SemiBold, Margin = new Thickness(6, 2) };
            DockPanel.SetDock(title, Dock.Top);
            var cell = new Border
            {
                BorderBrush = EditorAppearance.Gutter,
                BorderThickness = new Thickness(1),
                Margin = new Thickness(1),
                Child = new DockPanel { Children = { title, (Control)d.Tab.Tag! } },
            };
            // A click or key makes the tile's document current; focus handed back without one (a closing menu,
            // the focus that TabChanged posts) does not, or two tiles would take the tab from each other.
            cell.AddHandler(GotFocusEvent, (_, e) =>
            {
                if (e.NavigationMethod != NavigationMethod.Unspecified)
                    tabs.SelectedItem = d.Tab;
            }, handledEventsToo: true);
            Grid.SetColumn(cell, i % columns);
            Grid.SetRow(cell, i / columns);
            tiles.Children.Add(cell);
        }
    }

    private void InitializeExternalWatching()
    {
        var reload = new Button { Content = "Neu laden", Padding = new Thickness(10, 2) };
        var keep = new Button { Content = "Eigene Fassung behalten", Padding = new Thickness(10, 2) };
        var copy = new Button { Content = "Eigene als Kopie speichern", Padding = new Thickness(10, 2) };
        reload.Click += (_, _) => _ = ResolveExternalChange(true, false);
        keep.Click += (_, _) => _ = ResolveExternalChange(false, false);
        copy.Click += (_, _) => _ = ResolveExternalChange(false, true);
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { reload, keep, copy } };
        DockPanel.SetDock(buttons, Dock.Right);
        externalBanner.Child = new DockPanel { Children = { buttons, externalText } };
        externalTimer.Tick += (_, _) => CheckExternalChanges();
        externalTimer.Start();
        Activated += (_, _) => CheckExternalChanges();
    }

    /// <summary>Notes the file's time and length as this program has just read or written it.</summary>
    private static void RememberDisk(Document d)
    {
        var info = d.Path is null ? null : new FileInfo(d.Path);
        d.DiskState = info is { Exists: true } ? (info.LastWriteTimeUtc, info.Length) : null;
    }

    /// <summary>Finds open files that another program has changed; a file whose text is the same is just noted again.</summary>
    private void CheckExternalChanges()
    {
        foreach (var d in documents.Where(d => d.Path is not null && d.DiskState is not null && !d.ExternalChange))
        {
            var info = new FileInfo(d.Path!);
            if (!info.Exists || (info.LastWriteTimeUtc, info.Length) == d.DiskState)
                continue;
            try
            {
                if (TextFileEncoding.Decode(File.ReadAllBytes(d.Path!)).Text == d.Editor.Text)
                {
                    RememberDisk(d);
                    continue;
                }
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // Still being written; the next check reads it.
                continue;
            }
            d.ExternalChange = true;
        }
        UpdateExternalBanner();
    }

    private void UpdateExternalBanner()
    {
        externalBanner.IsVisible = Current is { ExternalChange: true };
        if (Current is { ExternalChange: true } d)
            externalText.Text = $"„{d.Name}“ wurde von einem anderen Programm geändert." + (d.Dirty ? " Deine ungespeicherten Änderungen gingen beim Neuladen verloren." : "");
    }

    /// <summary>The answer to a change by another program: reload the file, keep the own text, or save the own text as a copy and reload.</summary>
    private async Task ResolveExternalChange(bool reload, bool saveCopy)
    {
        if (Current is not { Path: { } path } d)
            return;
        try
        {
            if (saveCopy)
            {
                var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
                {
                    Title = "Eigene Fassung speichern unter",
                    SuggestedFileName = Path.GetFileNameWithoutExtension(path) + " (eigene Fassung)" + Path.GetExtension(path),
                    ShowOverwritePrompt = true,
                });
                if (file?.TryGetLocalPath() is not { } copy)
                    return;
                FileWriting.WriteKeepingIt(copy, TextFileEncoding.Encode(d.Editor.Text, d.Encoding, d.HasBom));
                messageStatus.Text = "Eigene Fassung gespeichert: " + copy;
            }
            if (reload || saveCopy)
            {
                var (text, encoding, bom) = TextFileEncoding.Decode(File.ReadAllBytes(path));
                d.Editor.Document.Replace(0, d.Editor.Document.TextLength, text);
                d.Encoding = encoding;
                d.HasBom = bom;
                d.Changes.ResetBaseline(text);
                d.Dirty = false;
            }
            else
                d.Dirty = true;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            await Error("Datei konnte nicht gelesen werden", error);
            return;
        }
        RememberDisk(d);
        d.ExternalChange = false;
        RefreshHeader(d);
        // The header is laid out before the banner closes: a header that changes in the pass that gives the tabs more
        // height keeps its old width.
        UpdateLayout();
        UpdateExternalBanner();
        UpdateStatus();
        SessionChanged();
    }

    /// <summary>Adds a line to the first document and saves it as <paramref name="file"/>; the answer tells how many versions exist.</summary>
    internal async Task<string> SaveFirstForCheckAsync(string file)
    {
        var d = documents[0];
        d.Editor.Document.Insert(d.Editor.Document.TextLength, (d.Editor.Document.TextLength > 0 ? "\n" : "") + $"Gespeichert {DateTime.Now:HH:mm:ss.fff}");
        d.Path = Path.GetFullPath(file);
        d.Name = Path.GetFileName(file);
        var saved = await SaveAsync(d, false);
        return $"saved={saved} {d.Path} lines={d.Editor.Document.LineCount} versions={history.All().Count(v => SamePath(v.OriginalPath, d.Path))}";
    }

    internal void PasteRectangleForCheck(int row, int column, string text)
    {
        if (Current is not { } d)
            return;
        var area = d.Editor.TextArea;
        area.Caret.Position = new TextViewPosition(row, column);
        RectangleSelection.PerformRectangularPaste(area, area.Caret.Position, text, true);
    }

    /// <summary>Puts the caret on <paramref name="line"/> and presses Ctrl+C there, as the user would.</summary>
    internal void PressCopyForCheck(int line)
    {
        if (Current is not { } d)
            return;
        d.Editor.TextArea.Focus();
        d.Editor.TextArea.ClearSelection();
        d.Editor.CaretOffset = d.Editor.Document.GetLineByNumber(Math.Clamp(line, 1, d.Editor.Document.LineCount)).Offset;
        d.Editor.TextArea.RaiseEvent(new KeyEventArgs { RoutedEvent = KeyDownEvent, Key = Key.C, KeyModifiers = KeyModifiers.Control, Source = d.Editor.TextArea });
    }

    /// <summary>Selects the rectangle between two positions, copies it and pastes it at a third.</summary>
    internal async Task CopyRectangleForCheckAsync(int fromRow, int fromColumn, int toRow, int toColumn, int atRow, int atColumn)
    {
        if (Current is not { } d)
            return;
        var area = d.Editor.TextArea;
        area.Selection = new RectangleSelection(area, new TextViewPosition(fromRow, fromColumn), new TextViewPosition(toRow, toColumn));
        await CopyAsync(d.Editor, false);
        area.ClearSelection();
        area.Caret.Position = new TextViewPosition(atRow, atColumn);
        await PasteAsync(d.Editor);
    }

    internal enum WindowLayout
    {
        Tabs = 0,
        SideBySide = 1,
        Stacked = 2,
        Tiles = 3,
    }
}
