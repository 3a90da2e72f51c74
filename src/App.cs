/*
 * Starts the Avalonia desktop app. Initialize loads the Fluent and editor themes, the toolbar
 * icons and a window-icon style. OnFrameworkInitializationCompleted then opens a normal main
 * window with single-instance hand-off and update checks, unless the first argument is
 * --screenshot. In that mode the options are parsed into flags, and the window's Opened handler
 * replays the requested actions in a fixed order. It then waits, renders the shown window to a
 * bitmap saved at the given path, and closes. Text results of some actions are appended to that
 * path plus ".txt".
 */
namespace ElriTra;

using Avalonia;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Controls;
using Avalonia.Markup.Xaml.Styling;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Styling;
using Avalonia.Themes.Fluent;
using Avalonia.Threading;

public sealed class App : Application
{
	public override void Initialize()
	{
		Styles.Add(new FluentTheme());
		Styles.Add(new StyleInclude(new Uri("avares://ElriTra/"))
		{
			Source = new Uri("avares://AvaloniaEdit/Themes/Fluent/AvaloniaEdit.xaml"),
		});
		// Fixes the light variant regardless of the system theme setting.
		RequestedThemeVariant = ThemeVariant.Light;
		Resources.MergedDictionaries.Add(new ResourceInclude(new Uri("avares://ElriTra/"))
		{
			Source = new Uri("avares://ElriTra/ToolbarIcons.axaml"),
		});
		using var iconStream = AssetLoader.Open(new Uri("avares://ElriTra/Assets/ElriTra.ico"));
		// A style matching every Window sets the icon, so each window opened later gets it without
		// setting it itself.
		var iconSettings = new Style(selector => selector.Is<Window>());
		iconSettings.Setters.Add(new Setter(Window.IconProperty, new WindowIcon(iconStream)));
		Styles.Add(iconSettings);
	}

	public override void OnFrameworkInitializationCompleted()
	{
		if (ApplicationLifetime is IClassicDesktopStyleApplicationLifetime lifetime)
		{
			string[] startup = lifetime.Args ?? [];
			// Needs at least two arguments: "--screenshot" and the output path in shot; everything
			// after them stays in options.
			if (startup is ["--screenshot", var shot, .. var options])
			{
				MainWindow.WindowLayout? layout = null;
				bool compare = false, sharePanel = false, clipboard = false, chat = false, spelling = false,
					wrap = false, settingsAi = false, settingsEditor = false, showHistory = false, settingsAudio = false,
					settingsCamera = false, remoteBrowser = false, shortNames = false, detailMove = false, split = false,
					remoteSite = false, remoteSiteTest = false;
				int? historyCompare = null, detailCaret = null;
				// Row and column stay -1 unless --paste-rectangle is given, and they are only used
				// when rectText is set.
				var (rectRow, rectColumn, rectText, remoteOpen, languagePicker) = (-1, -1, (string?)null, (string?)null, (string?)null);
				string? state = null;
				var saveAppend = new List<string>();
				var copyKeyLines = Array.Empty<int>();
				var copyRectangle = Array.Empty<int>();
				int compareLine = 0;
				string? joinRoom = null, joinPin = null;
				// Milliseconds to wait after all actions before rendering; --wait overrides it.
				int wait = 1500;
				double scale = 1;
				(double width, double height)? size = null;
				bool? detailCaretLeft = null;
				// Options are consumed from the front, each branch slicing off one option and its
				// fixed number of values. The first argument not starting with "--" ends the loop,
				// and the rest goes to MainWindow. An unmatched "--" option throws.
				while (options.Length > 0 && options[0].StartsWith("--"))
				{
					if (options is ["--layout", var layoutName, .. var afterLayout])
					{
						layout = Enum.Parse<MainWindow.WindowLayout>(layoutName, true);
						options = afterLayout;
					}
					else if (options is ["--state", var file, .. var afterState])
					{
						state = file;
						options = afterState;
					}
					else if (options is ["--compare-line", var line, .. var afterCompareLine])
					{
						// --compare-line also turns on the comparison, so it need not be combined
						// with --compare.
						compare = true;
						compareLine = int.Parse(line);
						options = afterCompareLine;
					}
					else if (options is ["--chat", .. var afterChat])
					{
						chat = true;
						options = afterChat;
					}
					else if (options is ["--wrap", .. var afterWrap])
					{
						wrap = true;
						options = afterWrap;
					}
					else if (options is ["--spelling", .. var afterSpelling])
					{
						spelling = true;
						options = afterSpelling;
					}
					else if (options is ["--settings", .. var afterSettings])
					{
						settingsEditor = true;
						options = afterSettings;
					}
					else if (options is ["--copy-key", var lines, .. var afterCopyKey])
					{
						// Example: "3,7" gives [3, 7]; each line is then pressed in turn with a
						// pause.
						copyKeyLines = lines.Split(',').Select(int.Parse).ToArray();
						options = afterCopyKey;
					}
					else if (options is ["--copy-rectangle", .. var values] && values.Length >= 6)
					{
						copyRectangle = values[..6].Select(int.Parse).ToArray();
						options = values[6..];
					}
					else if (options is ["--paste-rectangle", var row, var column, var text, .. var afterPasteRectangle])
					{
						rectRow = int.Parse(row);
						rectColumn = int.Parse(column);
						// A '|' in the argument stands for a line break, so "ab|cd" pastes two
						// lines.
						rectText = text.Replace('|', '\n');
						options = afterPasteRectangle;
					}
					else if (options is ["--history-compare", var version, .. var afterHistoryCompare])
					{
						historyCompare = int.Parse(version);
						options = afterHistoryCompare;
					}
					else if (options is ["--history", .. var afterHistory])
					{
						showHistory = true;
						options = afterHistory;
					}
					else if (options is ["--remote-browser", .. var afterRemoteBrowser])
					{
						remoteBrowser = true;
						options = afterRemoteBrowser;
					}
					else if (options is ["--remote-site", .. var afterRemoteSite])
					{
						remoteSite = true;
						options = afterRemoteSite;
					}
					else if (options is ["--remote-site-test", .. var afterRemoteSiteTest])
					{
						remoteSiteTest = true;
						options = afterRemoteSiteTest;
					}
					else if (options is ["--remote-open", var value, .. var afterRemoteOpen])
					{
						remoteOpen = value;
						options = afterRemoteOpen;
					}
					else if (options is ["--short-names", .. var afterShortNames])
					{
						shortNames = true;
						options = afterShortNames;
					}
					else if (options is ["--save-append", var saved, .. var afterSaveAppend])
					{
						saveAppend.Add(saved);
						options = afterSaveAppend;
					}
					else if (options is ["--detail-move", .. var afterDetailMove])
					{
						detailMove = true;
						options = afterDetailMove;
					}
					else if (options is ["--detail-caret", var side, var caret, .. var afterDetailCaret])
					{
						// Any side other than "left" gives false.
						detailCaretLeft = side == "left";
						detailCaret = int.Parse(caret);
						options = afterDetailCaret;
					}
					else if (options is ["--language-picker", var language, .. var afterLanguagePicker])
					{
						languagePicker = language;
						options = afterLanguagePicker;
					}
					else if (options is ["--settings-ai", .. var afterSettingsAi])
					{
						settingsAi = true;
						options = afterSettingsAi;
					}
					else if (options is ["--settings-camera", .. var afterSettingsCamera])
					{
						settingsCamera = true;
						options = afterSettingsCamera;
					}
					else if (options is ["--settings-audio", .. var afterSettingsAudio])
					{
						settingsAudio = true;
						options = afterSettingsAudio;
					}
					else if (options is ["--size", var width, var height, .. var afterSize])
					{
						size = (double.Parse(width), double.Parse(height));
						options = afterSize;
					}
					else if (options is ["--scale", var factor, .. var afterScale])
					{
						// Parsed with the invariant culture, so "1.5" means one and a half on
						// every system locale.
						scale = double.Parse(factor, System.Globalization.CultureInfo.InvariantCulture);
						options = afterScale;
					}
					else if (options is ["--split", .. var afterSplit])
					{
						split = true;
						options = afterSplit;
					}
					else if (options is ["--compare", .. var afterCompare])
					{
						compare = true;
						options = afterCompare;
					}
					else if (options is ["--share-panel", .. var afterSharePanel])
					{
						sharePanel = true;
						options = afterSharePanel;
					}
					else if (options is ["--clipboard", .. var afterClipboard])
					{
						clipboard = true;
						options = afterClipboard;
					}
					else if (options is ["--join", var room, var pin, .. var afterJoin])
					{
						joinRoom = room;
						// A pin of "-" means joining without a PIN.
						joinPin = pin == "-" ? null : pin;
						options = afterJoin;
					}
					else if (options is ["--wait", var milliseconds, .. var afterWait])
					{
						wait = int.Parse(milliseconds);
						options = afterWait;
					}
					else
						throw new ArgumentException("Unknown screenshot option " + options[0]);
				}
				// Without --state, a new GUID-named path in the temp folder gives each run its own
				// unused state.
				var window = new MainWindow(state ?? Path.Combine(Path.GetTempPath(), "ElriTra-screenshot-" + Guid.NewGuid()), options);
				if (size is { } sizeValue)
				{
					window.Width = sizeValue.width;
					window.Height = sizeValue.height;
				}
				// Actions run only after the window is open, in this fixed order, whatever order
				// they had on the command line.
				window.Opened += async (_, _) =>
				{
					if (layout is { } requested)
						window.SetLayout(requested);
					if (wrap)
						window.SetWordWrap(true);
					if (remoteOpen is not null)
					{
						string result = await window.OpenRemoteForCheckAsync(remoteOpen);
						File.AppendAllText(shot + ".txt", result + Environment.NewLine);
					}
					foreach (string file in saveAppend)
					{
						string result = await window.SaveFirstForCheckAsync(file);
						File.AppendAllText(shot + ".txt", result + Environment.NewLine);
						// With more than one file, waits 1.1 seconds after each save.
						if (saveAppend.Count > 1)
							await Task.Delay(1100);
					}
					if (historyCompare is { } version)
						window.CompareVersionForCheck(version);
					if (rectText is not null)
						window.PasteRectangleForCheck(rectRow, rectColumn, rectText);
					foreach (int line in copyKeyLines)
					{
						window.PressCopyForCheck(line);
						await Task.Delay(700);
					}
					if (copyRectangle.Length != 0)
						await window.CopyRectangleForCheckAsync(copyRectangle[0], copyRectangle[1], copyRectangle[2], copyRectangle[3], copyRectangle[4], copyRectangle[5]);
					if (compare)
						await window.CompareFirstTwo(compareLine, detailCaretLeft.HasValue ? (detailCaretLeft.Value, detailCaret!.Value) : null,
							detailMove ? shot + ".txt" : null);
					if (shortNames)
						window.ShowShortComparisonNamesForCheck();
					if (joinRoom is not null)
						await window.JoinForCheckAsync(joinRoom, joinPin);
					if (sharePanel)
						window.ShowSharePanelForCheck();
					if (clipboard || chat || spelling)
						await window.RunAiAndClipboardCheckAsync(clipboard, chat, spelling);
					// Tracks the window to capture; a later step overrides an earlier one, so
					// settings beat the remote site, which beats the remote browser and the
					// history.
					Window shown = window;
					if (showHistory)
						shown = window.ShowHistoryForCheck();
					if (remoteBrowser)
						shown = await window.ShowRemoteBrowserForCheckAsync();
					if (split)
					{
						window.ToggleSplitForCheck();
						await Task.Delay(300);
					}
					if (languagePicker is not null)
						window.ShowLanguagePickerForCheck(languagePicker == "-" ? null : languagePicker);
					if (remoteSite || remoteSiteTest)
						shown = await window.ShowRemoteSiteForCheckAsync(remoteSiteTest);
					if (settingsAi || settingsEditor || settingsAudio || settingsCamera)
					{
						// Built with the current model, reasoning and prompts and a callback that
						// does nothing, so nothing changed in it is applied.
						var settings = new SettingsWindow(4, AiModelSettings.Model, AiModelSettings.Reasoning,
							AiModelSettings.Prompts, FileHistory.DefaultRetentionDays, (_, _, _, _, _, _, _, _, _, _, _) => { });
						if (settingsAi)
							settings.ShowAiTab();
						if (settingsAudio)
							settings.ShowAudioTab();
						if (settingsCamera)
							settings.ShowCameraTab();
						settings.Show(window);
						shown = settings;
					}
					await Task.Delay(wait);
					// Example: 800×600 bounds at scale 2 give a 1600×1200 bitmap at 192 DPI.
					using var bitmap = new RenderTargetBitmap(new PixelSize((int)(shown.Bounds.Width * scale), (int)(shown.Bounds.Height * scale)),
						new Vector(96 * scale, 96 * scale));
					bitmap.Render(shown);
					// An extra window is closed before saving; the main window closes only after
					// the file is written.
					if (!ReferenceEquals(shown, window))
						shown.Close();
					bitmap.Save(shot);
					window.Close();
				};
				lifetime.MainWindow = window;
			}
			else
			{
				var window = new MainWindow(startup);
				// Files from later launches are handed to this window through
				// Dispatcher.UIThread.Post, so ReceiveHandOff runs on the UI thread.
				SingleInstance.Listen(files => Dispatcher.UIThread.Post(() => window.ReceiveHandOff(files)));
				window.StartUpdateChecks();
				lifetime.MainWindow = window;
			}
		}
		base.OnFrameworkInitializationCompleted();
	}
}
