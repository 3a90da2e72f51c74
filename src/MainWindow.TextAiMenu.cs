/*
 * Prepares the text AI context menu each time it opens and routes window commands. Rewrite items
 * are enabled only when no AI job runs, the text is not too long, the document is not empty and
 * the selection is not rectangular. The custom prompt list is rebuilt on every opening, and
 * clipboard OCR is enabled only after an asynchronous check.
 */
using System;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Media;
using AvaloniaEdit.Editing;

namespace ElriTra;

public sealed partial class MainWindow
{
	#region KI / Text
	sealed partial class TextAiMenu
	{
		internal async void Opening(object? sender, RoutedEventArgs e)
		{
			// Without a window everything counts as busy, which disables all AI items.
			var busy = Window()?.textAiBusy ?? true;
			// The limit applies to the selection if there is one, otherwise to the whole text.
			var tooMuchMessage = AiModelSettings.TooMuchText(editor.SelectionLength > 0 ? editor.SelectedText : editor.Text);

			tooMuch.Header = new TextBlock { Text = tooMuchMessage ?? "", TextWrapping = TextWrapping.Wrap, MaxWidth = 340 };
			tooMuch.IsVisible = tooMuchMessage != null;

			var canRewrite = !busy && tooMuchMessage == null
				&& editor.Document.TextLength > 0
				&& editor.TextArea.Selection is not RectangleSelection;

			spelling.IsEnabled = toEnglish.IsEnabled = toGerman.IsEnabled
				= toMarkdown.IsEnabled = beautify.IsEnabled = canRewrite;
			// Unlike the fixed rewrites, custom instructions are allowed on an empty document.
			custom.IsEnabled = !busy && tooMuchMessage == null
				&& editor.TextArea.Selection is not RectangleSelection;

			// Rebuilt on each opening so edits and deletions show up immediately.
			promptsMenu.Items.Clear();

			foreach (var prompt in AiModelSettings.Prompts)
			{
				var item = new MenuItem { Header = new TextBlock { Text = prompt.Name } };
				item.IsEnabled = canRewrite;
				ToolTip.SetTip(item, prompt.Prompt);
				item.Click += (_, _) => Window()?.RunTextAiAsync(editor, prompt.Name,
					(text, token) => OpenAiInstruction.ExecuteAsync(text, prompt.Prompt, false, token), false);
				promptsMenu.Items.Add(item);
			}

			if (promptsMenu.Items.Count == 0)
			{
				promptsMenu.Items.Add(new MenuItem { Header = "Noch keine eigenen Prompts", IsEnabled = false });
			}

			promptsMenu.Items.Add(new Separator());

			var managePrompts = new MenuItem { Header = "Prompts verwalten …" };
			managePrompts.Click += (_, _) => Window()?.ShowSettings(true);
			promptsMenu.Items.Add(managePrompts);

			// OCR stays disabled until the awaited clipboard check finishes.
			ocr.IsEnabled = false;
			ocrFile.IsEnabled = !busy && !editor.IsReadOnly;
			ocr.IsEnabled = !busy && !editor.IsReadOnly && await ClipboardHasImageAsync(editor);
		}
	}

	sealed class WindowCommand
	{
		public Action<MainWindow> action;
		public TextAiMenu menu;

		internal void Click(object? sender, RoutedEventArgs e)
		{
			// Does nothing once the menu no longer belongs to a window.
			if (menu.Window() is { } window)
			{
				action(window);
			}
		}
	}
	#endregion
}
