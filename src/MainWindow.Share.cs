using System.Linq;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Threading;
using ElriTra.Share;

namespace ElriTra;

public sealed partial class MainWindow
{
	sealed partial class ShareDialog
	{
		public TextBox shareRoomBox;
		public TextBlock sharePinLabel;
		public StackPanel shareKeyRow;
		public CheckBox allowWeb;
		public TextBox shareKeyBox;
		public ToggleButton startTab;
		public ToggleButton joinTab;
		public ContentControl modeContent;
		public StackPanel joinPanel;
		public StackPanel startPanel;
		public Button startButton;
		public bool canShare;
		public Button joinButton;
		public TextBox roomBox;
		public Button newNumber;
		public TextBox sharePinBox;
		public TextBox nameBox;
		public TextBox joinPinBox;
		public TextBlock status;
		public Document document;
		public MainWindow window;

		internal void NewNumberClicked(object? sender, RoutedEventArgs e)
		{
			// Focus and select so the user can type over the generated number at once.
			shareRoomBox.Text = ShareSession.FormatRoom(ShareSession.RandomRoom());
			shareRoomBox.Focus();
			shareRoomBox.SelectAll();
		}

		internal void UpdatePinLabel()
		{
			var digits = (shareRoomBox.Text ?? "").Count(char.IsDigit);
			// Counts only digits: from 1 to 8 digits a PIN is required, with none or 9 and more it
			// is optional.
			sharePinLabel.Text = digits > 0 && digits < 9
				? "Pflicht bei weniger als 9 Ziffern"
				: "freiwillig – schützt das Mitschreiben";
		}

		internal void RoomTextChanged(object? sender, TextChangedEventArgs e) => UpdatePinLabel();

		internal void AllowWebClicked(object? sender, RoutedEventArgs e)
		{
			shareKeyRow.IsVisible = allowWeb.IsChecked ?? false;

			if (allowWeb.IsChecked ?? false)
			{
				shareKeyBox.Focus();
				shareKeyBox.SelectAll();
			}
		}

		internal void ShowMode(bool join, bool focus)
		{
			startTab.IsChecked = !join;
			joinTab.IsChecked = join;
			modeContent.Content = join ? joinPanel : startPanel;
			// Start is the default button only when sharing is possible, so Enter cannot trigger a
			// disabled start.
			startButton.IsDefault = !join && canShare;
			joinButton.IsDefault = join;

			if (focus)
			{
				// Focus is posted so it applies after the new panel has been placed as content.
				Dispatcher.UIThread.Post(() =>
				{
					if (join)
					{
						roomBox.Focus();
						return;
					}

					shareRoomBox.Focus();
					shareRoomBox.SelectAll();
				});
			}
		}

		internal void StartTabClicked(object? sender, RoutedEventArgs e) => ShowMode(false, true);

		internal void JoinTabClicked(object? sender, RoutedEventArgs e) => ShowMode(true, true);

		internal void SetStatus(bool busy, string text, bool error = false)
		{
			// The start-side controls stay disabled whenever sharing is not possible, even when
			// not busy.
			startButton.IsEnabled = newNumber.IsEnabled = shareRoomBox.IsEnabled = allowWeb.IsEnabled
				= sharePinBox.IsEnabled = shareKeyBox.IsEnabled = !busy && canShare;
			joinButton.IsEnabled = !busy;
			nameBox.IsEnabled = roomBox.IsEnabled = joinPinBox.IsEnabled = !busy;
			status.Text = text;
			status.Foreground = error ? ErrorBrush : Brushes.Black;
		}

		internal string? ReadName()
		{
			var name = (nameBox.Text ?? "").Trim();

			if (name.Length > 0)
			{
				return name;
			}

			SetStatus(false, "Bitte einen Namen eingeben.", true);
			nameBox.Focus();
			return null;
		}

		internal void FocusFirst()
		{
			// When sharing is not possible, focus goes to the join room box instead.
			if (canShare)
			{
				nameBox.Focus();
				return;
			}

			roomBox.Focus();
		}
	}
}
