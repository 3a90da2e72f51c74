using System;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;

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
			// Down arrow moves focus from the filter into the list, selecting the first row when
			// none is selected.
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
			// Only a press on the backdrop itself closes the picker, not one inside it.
			if (e.Source == window.languagePickerHost)
			{
				window.CloseLanguagePicker();
			}
		}
	}
}
