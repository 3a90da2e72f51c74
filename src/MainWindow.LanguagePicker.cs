/*
 * Builds and runs the dialog that sets a document's syntax-highlighting language.
 * BuildLanguagePicker assembles a card inside an overlay host and wires its events.
 * ShowLanguagePicker fills in the current-language text, sizes the card and refilters.
 * FilterLanguages rebuilds the list and selection on each filter change. ApplyPickedLanguage
 * closes the dialog and hands the choice to ApplyLanguage, which updates highlighting, session
 * state and any share session. LanguagePickerLayout holds matching handlers as methods bound to a
 * window and a grid.
 */
using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.Controls.Primitives;
using Avalonia.Styling;

namespace ElriTra;

public sealed partial class MainWindow
{
	sealed class LanguagePickerLayout
	{
		public MainWindow window;
		public Grid layout;

		internal void LanguageButtonClicked(object? sender, RoutedEventArgs e) => window.ShowLanguagePicker();

		internal void Add(Control control, int row)
		{
			Grid.SetRow(control, row);
			layout.Children.Add(control);
		}

		internal void FilterTextChanged(object? sender, TextChangedEventArgs e) => window.FilterLanguages();

		internal void FilterKeyDown(object? sender, KeyEventArgs e)
		{
			// With nothing selected the first row is taken, and its container gets focus so the
			// arrow keys continue in the list.
			if (e.Key == Key.Down && window.languageTable.ItemCount > 0)
			{
				window.languageTable.SelectedIndex = Math.Max(0, window.languageTable.SelectedIndex);
				window.languageTable.ContainerFromIndex(window.languageTable.SelectedIndex)?.Focus();
				e.Handled = true;
				return;
			}

			if (e.Key == Key.Enter)
			{
				window.ApplyPickedLanguage();
				e.Handled = true;
			}
		}

		internal void LanguageTableDoubleTapped(object? sender, TappedEventArgs e) => window.ApplyPickedLanguage();

		internal void LanguageTableKeyDown(object? sender, KeyEventArgs e)
		{
			if (e.Key == Key.Enter)
			{
				window.ApplyPickedLanguage();
				e.Handled = true;
			}
		}

		internal void ApplyClicked(object? sender, RoutedEventArgs e) => window.ApplyPickedLanguage();

		internal void CancelClicked(object? sender, RoutedEventArgs e) => window.CloseLanguagePicker();

		internal void PickerKeyDown(object? sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				window.CloseLanguagePicker();
				e.Handled = true;
			}
		}

		internal void HostPointerPressed(object? sender, PointerPressedEventArgs e)
		{
			// Only presses on the dimmed host itself close the dialog; presses inside the card
			// have another source.
			if (e.Source == window.languagePickerHost)
			{
				window.CloseLanguagePicker();
			}
		}
	}

	// Sprache: Knopf öffnet den Dialog – Liste aller Grammatiken, Filter oben,
	// Doppelklick auf einen Eintrag übernimmt die Sprache.
	private Control BuildLanguagePicker()
	{
		ToolTip.SetTip(languageButton, "Sprache (Syntaxfärbung) des Dokuments wählen – wird beim Öffnen meist automatisch erkannt");
		languageButton.Click += (_, _) => ShowLanguagePicker();

		// Rows use the same PickerRow layout as the header; null fields show as empty cells.
		languageTable.ItemTemplate = new FuncDataTemplate<LanguageDetector.FileType>(
			(t, _) => PickerRow(t?.Extension ?? "", t?.Description ?? "", t?.Language ?? "", false));
		// Smaller padding and no minimum height keep the list rows compact.
		languageTable.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
		{
			Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3)),
						new Setter(Layoutable.MinHeightProperty, 0d) }
		});

		Button apply = new() { Content = "Übernehmen", IsDefault = true, Padding = new Thickness(14, 5) };
		Button cancel = new() { Content = "Abbrechen", Padding = new Thickness(14, 5) };

		Grid header = PickerRow("Endung", "Beschreibung", "Sprache", header: true);
		header.Margin = new Thickness(8, 6, 8, 3);

		// Row 4 is the star row, so the list takes the remaining height and scrolls; the other
		// rows size to their content.
		Grid layout = new()
		{
			RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
			RowSpacing = 6
		};
		Place(new TextBlock { Text = "Sprache", FontSize = 22, FontWeight = FontWeight.SemiBold }, 0);
		Place(languageCurrent, 1);
		Place(languageFilter, 2);
		Place(header, 3);
		Place(languageTable, 4);
		Place(new StackPanel
		{
			Orientation = Orientation.Horizontal,
			HorizontalAlignment = HorizontalAlignment.Right,
			Spacing = 8,
			Margin = new Thickness(0, 6, 0, 0),
			Children = { apply, cancel }
		}, 5);

		languagePickerCard.Background = Brushes.White;
		languagePickerCard.BorderBrush = Brushes.LightSlateGray;
		languagePickerCard.BorderThickness = new Thickness(1);
		languagePickerCard.CornerRadius = new CornerRadius(12);
		languagePickerCard.Padding = new Thickness(22);
		languagePickerCard.MaxWidth = 900;
		languagePickerCard.VerticalAlignment = VerticalAlignment.Center;
		languagePickerCard.Child = layout;
		languagePickerHost.Child = languagePickerCard;

		languageFilter.TextChanged += (_, _) => FilterLanguages();
		languageFilter.KeyDown += (_, e) =>
		{
			if (e.Key == Key.Down) { languageTable.Focus(); e.Handled = true; }
			else if (e.Key == Key.Enter) { ApplyPickedLanguage(); e.Handled = true; }
		};
		languageTable.DoubleTapped += (_, _) => ApplyPickedLanguage();
		languageTable.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyPickedLanguage(); e.Handled = true; } };
		apply.Click += (_, _) => ApplyPickedLanguage();
		cancel.Click += (_, _) => CloseLanguagePicker();
		languagePickerHost.KeyDown += (_, e) => { if (e.Key == Key.Escape) { CloseLanguagePicker(); e.Handled = true; } };
		// Klick ins abgedunkelte Umfeld schließt ebenfalls.
		languagePickerHost.PointerPressed += (_, e) => { if (e.Source == languagePickerHost) CloseLanguagePicker(); };
		return languagePickerHost;

		void Place(Control control, int row) { Grid.SetRow(control, row); layout.Children.Add(control); }
	}

	// Tabellenzeile des Sprachen-Dialogs: Endung, Beschreibung der Grammatik, Sprachname –
	// gleicher Zuschnitt in Kopf und Einträgen.
	private static Grid PickerRow(string extension, string description, string language, bool header)
	{
		// Header cells are smaller. The extension column is semi-bold in every row, and the header
		// and language columns use the hint colour.
		TextBlock Cell(string text, int column)
		{
			TextBlock block = new()
			{
				Text = text,
				FontSize = header ? 12 : 13,
				TextTrimming = TextTrimming.CharacterEllipsis,
				FontWeight = header || column == 0 ? FontWeight.SemiBold : FontWeight.Normal,
				Margin = new Thickness(0, 0, 10, 0)
			};
			if (header || column == 2)
				block.Foreground = PickerHint;
			Grid.SetColumn(block, column);
			return block;
		}
		// The fixed 130 and 150 widths keep the separate header grid aligned with each row's grid.
		return new Grid
		{
			ColumnDefinitions = new ColumnDefinitions("130,*,150"),
			Children = { Cell(extension, 0), Cell(description, 1), Cell(language, 2) }
		};
	}

	private void ShowLanguagePicker()
	{
		Document? d = Current;
		if (d == null) return;
		// The name comes from the remote URL if there is one, else the local path; with neither,
		// no type is detected.
		string file = d.Remote?.Url.FileName ?? d.Path!;
		LanguageDetector.FileType? detected = file != null ? LanguageDetector.TypeOf(file) : null;
		languageCurrent.Text = "Aktuell: " + d.EditorLanguage + " · " + d.Name
			+ (detected != null ? " (" + detected.Description + ")" : "")
			+ "\n" + "Beim Öffnen wird die Sprache aus der Endung bzw. dem Inhalt erkannt; hier nur wählen, wenn das danebenliegt.";
		// The detected type is preselected only while the document still uses its language. This
		// selects the exact extension row rather than the first row of that language.
		languagePreferred = detected?.Language == d.EditorLanguage ? detected : null;
		languageFilter.Text = "";
		// Dialoghöhe richtet sich nach der Fensterhöhe, die Liste scrollt.
		languagePickerCard.Height = Math.Max(320, Math.Min(680, Bounds.Height - 80));
		FilterLanguages();
		languagePickerHost.IsVisible = true;
		// Focus is queued at background priority so it runs after the host has become visible.
		Dispatcher.UIThread.Post(() => languageFilter.Focus(), DispatcherPriority.Background);
	}

	private void FilterLanguages()
	{
		// A leading asterisk is dropped, so "*.md" searches for ".md".
		string filter = (languageFilter.Text ?? "").Trim().TrimStart('*');
		// Extension and language match ordinally, the description culture-aware, all ignoring
		// case; an empty filter keeps every type.
		List<LanguageDetector.FileType> matches = LanguageDetector.FileTypes
			.Where(t => filter.Length == 0 || t.Extension.Contains(filter, StringComparison.OrdinalIgnoreCase) || t.Description.Contains(filter, StringComparison.CurrentCultureIgnoreCase) || t.Language.Contains(filter, StringComparison.OrdinalIgnoreCase))
			.OrderBy(t => Array.IndexOf(LanguageDetector.Languages, t.Language))
			.ThenBy(t => t.Extension, StringComparer.OrdinalIgnoreCase)
			.ToList();
		languageTable.ItemsSource = matches;
		string? current = Current?.EditorLanguage;
		// The preferred type wins if it survived the filter; next comes the first type of the
		// current language, then the first row. An empty list selects nothing.
		languageTable.SelectedItem = languagePreferred != null && matches.Contains(languagePreferred) ? languagePreferred
			: matches.FirstOrDefault(t => t.Language == current) ?? matches.FirstOrDefault();
		if (languageTable.SelectedItem != null)
			languageTable.ScrollIntoView(languageTable.SelectedItem);
	}

	private void ApplyPickedLanguage()
	{
		// Without a selected type, Enter and Übernehmen do nothing and the dialog stays open.
		if (languageTable.SelectedItem is not LanguageDetector.FileType type) return;
		CloseLanguagePicker();
		ApplyLanguage(type.Language);
		messageStatus.Text = "Sprache: " + type.Language;
	}

	private void CloseLanguagePicker()
	{
		languagePickerHost.IsVisible = false;
		if (Current is { } document)
			document.Editor.Focus();
	}

	private void ApplyLanguage(string language)
	{
		Document? d = Current;
		// Choosing the language already in use does not mark the session as changed.
		if (d == null || d.EditorLanguage == language) return;
		d.EditorLanguage = language;
		SetHighlighting(d);
		SessionChanged();
		d.Share?.SetLanguage(language);
		UpdateStatus();
	}

	internal void ShowLanguagePickerForCheck(string? filter)
	{
		// ShowLanguagePicker clears the filter, so the filter is set afterwards; TextChanged then
		// refilters.
		ShowLanguagePicker();
		if (filter != null)
			languageFilter.Text = filter;
	}
}
