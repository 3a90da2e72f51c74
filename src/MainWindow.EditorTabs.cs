/*
 * Menu and toolbar handlers for the editor window. Each forwards to a window method for the
 * current tab or the active source document. Async operations are started with their tasks
 * discarded, so the handlers return at once. ToolbarDictation chooses the dictation target.
 * EmptyAreaTapped opens a new document when the tab area is tapped outside any tab or editor.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.VisualTree;
using AvaloniaEdit;

namespace ElriTra;

public sealed partial class MainWindow
{
	sealed class LayoutActions
	{
		public MainWindow window;
		public StackPanel toolbar;

		internal void MenuNew() => window.NewDocument();

		internal void MenuOpen() => _ = window.OpenFilesAsync();

		internal void MenuOpenRemote() => window.ShowRemoteBrowser(null);

		internal void MenuSave() => _ = window.SaveAsync(window.ActiveSourceDocument, false);

		internal void MenuSaveAs() => _ = window.SaveAsync(window.ActiveSourceDocument, true);

		internal void MenuCut()
		{
			// Clipboard actions do nothing without a current tab.
			if (window.Current is { } tab)
			{
				_ = CopyAsync(tab.Editor, true);
			}
		}

		internal void MenuCopy()
		{
			if (window.Current is { } tab)
			{
				_ = CopyAsync(tab.Editor, false);
			}
		}

		internal void MenuPaste()
		{
			if (window.Current is { } tab)
			{
				_ = PasteAsync(tab.Editor);
			}
		}

		internal void MenuOcr() => _ = window.OpenOcrImageAsync(window.Current?.Editor);

		internal void MenuJoinLines()
		{
			// A comparison view takes precedence, and the lines are joined there instead of in the
			// editor.
			if (window.CurrentComparison is { } differences)
			{
				differences.View.JoinSelectedLines();
				return;
			}

			if (window.Current is { } document)
			{
				JoinSelectedLines(document.Editor);
			}
		}

		internal void MenuDeleteLines()
		{
			if (window.Current is { } tab)
			{
				EditorLineCommands.DeleteLines(tab.Editor);
			}
		}

		internal void MenuComment() => window.ToggleComment(true);

		internal void MenuUncomment() => window.ToggleComment(false);

		internal void WrapMenuClicked(object? sender, RoutedEventArgs e)
			=> window.SetWordWrap(window.wrapMenuItem.IsChecked);

		internal void SplitMenuClicked(object? sender, RoutedEventArgs e) => window.ToggleSplit();

		internal void InvisiblesMenuClicked(object? sender, RoutedEventArgs e)
			=> window.SetShowInvisibles(window.invisiblesMenuItem.IsChecked);

		internal void MenuToggleFold() => window.Current?.Folding.ToggleAtCaret();

		internal void MenuFoldAll() => window.Current?.Folding.FoldAll(true);

		internal void MenuUnfoldAll() => window.Current?.Folding.FoldAll(false);

		internal void MenuSettings() => window.ShowSettings(false);

		internal void AddButton(string icon, string tip, Action action)
			=> toolbar.Children.Add(ToolButton(new Button(), icon, tip, action));

		/// <summary>
		/// A 1-pixel vertical rule between toolbar groups.
		/// </summary>
		internal void AddSeparator() => toolbar.Children.Add(new Border
		{
			Width = 1,
			Background = new SolidColorBrush(Color.FromRgb(201, 210, 218)),
			Margin = new Thickness(6, 6)
		});

		internal void ToolbarNew() => window.NewDocument();

		internal void ToolbarOpen() => _ = window.OpenFilesAsync();

		internal void ToolbarSave() => _ = window.SaveAsync(window.ActiveSourceDocument, false);

		internal void ToolbarSaveAs() => _ = window.SaveAsync(window.ActiveSourceDocument, true);

		internal void ToolbarWrap() => window.SetWordWrap(window.wrapButton.IsChecked ?? false);

		internal void ToolbarDictation()
		{
			// Dictation goes into the AI instruction box only while that box has focus and the AI
			// panel is the host's child. Otherwise it goes to the current editor, which is null
			// without a tab.
			Control? target = window.FocusManager?.GetFocusedElement() is TextBox input
				&& window.aiChatHost.Child is AiInstructionPanel panel
				&& input == panel.InstructionInput
					? input
					: window.Current?.Editor;

			window.ToggleDictation(target);
		}

		internal void ToolbarWebcam() => _ = window.CaptureWebcamAsync();

		internal void ToolbarSettings() => window.ShowSettings(false);

		internal void ReloadExternalClicked(object? sender, RoutedEventArgs e)
			=> window.ResolveExternalChange(true, false);

		internal void KeepOwnClicked(object? sender, RoutedEventArgs e)
			=> window.ResolveExternalChange(false, false);

		internal void SaveCopyClicked(object? sender, RoutedEventArgs e)
			=> window.ResolveExternalChange(false, true);

		internal void OpenResultTapped(object? sender, TappedEventArgs e) => window.OpenResult();

		internal void TabSelectionChanged(object? sender, SelectionChangedEventArgs e)
		{
			// Selection changes bubble up from nested selectors too; only the tab control's own
			// changes switch tabs.
			if (ReferenceEquals(e.Source, window.tabs))
			{
				window.TabChanged();
			}
		}

		internal void EmptyAreaTapped(object? sender, TappedEventArgs e)
		{
			// Walks up from the tapped visual to the tab control. Hitting a tab header, an editor
			// or the selected content host means the tap was not on empty space. Otherwise a new
			// document opens.
			for (var visual = e.Source as Visual; visual != null && visual != window.tabs; visual = visual.GetVisualParent())
			{
				if (visual is TabItem or TextEditor || visual.Name == "PART_SelectedContentHost")
				{
					return;
				}
			}

			window.NewDocument();
			e.Handled = true;
		}
	}
}
