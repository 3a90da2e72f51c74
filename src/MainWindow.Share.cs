/*
 * Share helpers for the window. They include a style factory for toggle mode buttons, a
 * screen-reader help setter, the pulse step that fades shared background tabs, and ShareDialog,
 * which holds the start and join panels of the share dialog. ShareDialog switches between the two
 * modes and updates the PIN hint from the digits of the room number. It enables controls according
 * to the busy state and according to whether this document may be shared.
 */
using System.Linq;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Data;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using ElriTra.Share;

namespace ElriTra;

public sealed partial class MainWindow
{
	/// <summary>One state of a mode button (see <see cref="ModeButton"/>): the fill, edge and shadow its template shows.</summary>
	private static Style StateStyle(Func<Selector?, Selector> selector, IBrush background, IBrush border, BoxShadows shadow) =>
		new(x => selector(x.OfType<ToggleButton>()).Template().OfType<ContentPresenter>().Name("PART_ContentPresenter"))
		{
			Setters =
			{
				new Setter(ContentPresenter.BackgroundProperty, background),
				new Setter(ContentPresenter.BorderBrushProperty, border),
				new Setter(ContentPresenter.BoxShadowProperty, shadow),
				// The text keeps the button's own colour; the theme would turn it white when checked.
				new Setter(ContentPresenter.ForegroundProperty, new TemplateBinding(TemplatedControl.ForegroundProperty)),
			},
		};

	/// <summary>The longer description a screen reader gives for a control.</summary>
	private static void SetAccessibilityHelp(Control control, string help) => AutomationProperties.SetHelpText(control, help);

	/// <summary>The share pulse timer's step: shared tabs in the background fade in and out, one breath every two seconds.</summary>
	private void PulseShareTabs()
	{
		// The phase runs from 0 to 1 every 2000 ms. The alpha is 0 at phase 0 and peaks at 0x60
		// (96) at phase 0.5, rising and falling along a cosine.
		double phase = Environment.TickCount64 % 2000 / 2000.0;
		var alpha = (byte)(0x60 * (1 - Math.Cos(phase * 2 * Math.PI)) / 2);
		// UpdateSharePulses gives exactly the pulsing tabs a brush of their own.
		foreach (var d in documents)
			if (d.Tab.Header is Panel { Background: SolidColorBrush brush })
				brush.Color = Color.FromArgb(alpha, 0x25, 0x4A, 0x70);
	}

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
			// The new number is selected, so typing replaces it.
			shareRoomBox.Text = ShareSession.FormatRoom(ShareSession.RandomRoom());
			shareRoomBox.Focus();
			shareRoomBox.SelectAll();
		}

		internal void UpdatePinLabel()
		{
			// Only digits count, so separators added by FormatRoom make no difference; an empty
			// room shows the optional hint.
			var digits = (shareRoomBox.Text ?? "").Count(char.IsDigit);
			sharePinLabel.Text = digits > 0 && digits < ShareSession.MinUnprotectedRoomDigits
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
			// Start never becomes the default button when the document cannot be shared.
			startButton.IsDefault = !join && canShare;
			joinButton.IsDefault = join;

			if (focus)
			{
				// Focus is posted so it runs after the swapped panel is in place.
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
			// Start-side controls need canShare and no work in progress; join-side controls depend
			// only on busy.
			startButton.IsEnabled = newNumber.IsEnabled = shareRoomBox.IsEnabled = allowWeb.IsEnabled
				= sharePinBox.IsEnabled = shareKeyBox.IsEnabled = !busy && canShare;
			joinButton.IsEnabled = !busy;
			nameBox.IsEnabled = roomBox.IsEnabled = joinPinBox.IsEnabled = !busy;
			status.Text = text;
			status.Foreground = error ? ErrorBrush : Brushes.Black;
		}

		internal string? ReadName()
		{
			// A blank name stops the action with an error and returns null.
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
			if (canShare)
			{
				nameBox.Focus();
				return;
			}

			roomBox.Focus();
		}
	}
}
