/*
 * Builds and runs the main window's sharing overlay, a centered card that either starts sharing
 * the current document or joins another session. ShowSharePanel records the target document and
 * fills the overlay with BuildSharedPanel when that document already has a session, otherwise with
 * BuildStartPanel. CloseSharePanel cancels any pending connection, empties the overlay and returns
 * focus to the editor. BuildStartPanel assembles its controls from the small factory helpers below
 * and hands them to a ShareDialog, which holds the handlers for switching modes, starting and
 * joining. InitializeSharing wires tab selection, Escape in the overlay and the pulse timer, and
 * each call adds these handlers again.
 */
using Avalonia;
using Avalonia.Automation;
using Avalonia.Collections;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Rendering;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Folding;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Rendering;
using DiffPlex.DiffBuilder;
using DiffPlex.DiffBuilder.Model;
using ElriTra.Share;
using SkiaSharp;

namespace ElriTra;

/// <summary>
/// Share panel, tab UI and related helpers.
/// </summary>
public sealed partial class MainWindow : Window
{
  private void CloseSharePanel()
  {
    // The null-conditional makes this a no-op when no connection attempt is pending; otherwise the
    // attempt is cancelled before its panel disappears.
    shareConnecting?.Cancel();
    shareOverlay.IsVisible = false;
    // Dropping the child discards the built card together with the handlers attached to its
    // controls; a later open builds a fresh one.
    shareOverlay.Child     = null;
    sharePanelDocument     = null;
    // Clicking the toggle button flips its checked state by itself, so the state is reset from
    // whether the current document really has a session.
    UpdateShareButton();
    // Focus goes back to the active editor; with no current tab nothing receives focus.
    Current?.Editor.Focus();
  }

  /// <summary>Zentrierte Karte im Dialog-Stil mit Schatten.</summary>
  private static Border Card(Control content) => new Border
  {
    Width               = 470,
    Background          = Brushes.White,
    BorderBrush         = new SolidColorBrush(Color.FromRgb(0xCC, 0xD6, 0xDF)),
    BorderThickness     = new Thickness(1),
    CornerRadius        = new CornerRadius(6),
    Padding             = new Thickness(24),
    HorizontalAlignment = HorizontalAlignment.Center,
    VerticalAlignment   = VerticalAlignment.Center,
    BoxShadow           = BoxShadows.Parse("0 4 18 0 #30254A70"),
    Child               = content
  };

  /// <summary>
  /// Instance method because the close button calls CloseSharePanel, the same path Escape takes in
  /// the overlay.
  /// </summary>
  private DockPanel PanelHeader(string title)
  {
    var dock = new DockPanel { Margin = new Thickness(0, 0, 0, 14) };
    var close = new Button
    {
      Content             = "×",
      Width               = 28,
      Height              = 28,
      Padding             = new Thickness(0),
      HorizontalContentAlignment = HorizontalAlignment.Center
    };
    ToolTip.SetTip(close, "Schließen (Esc)");
    AutomationProperties.SetName(close, "Schließen");
    close.Click += (_, _) => CloseSharePanel();
    // The close button is added before the title, so it docks right and the title, as last child,
    // fills the remaining width.
    DockPanel.SetDock(close, Dock.Right);
    dock.Children.Add(close);
    dock.Children.Add(new TextBlock { Text = title, FontSize = 18, FontWeight = FontWeight.SemiBold,
                                      VerticalAlignment = VerticalAlignment.Center });
    return dock;
  }

  private static ToggleButton ModeButton(string text)
  {
    // Not focusable, so clicking a segment leaves keyboard focus in the text fields.
    var button = new ToggleButton
    {
      Content             = text,
      FontSize            = 14,
      Padding             = new Thickness(12, 7),
      CornerRadius        = new CornerRadius(6),
      Focusable           = false,
      HorizontalAlignment = HorizontalAlignment.Stretch,
      HorizontalContentAlignment = HorizontalAlignment.Center,
      Cursor              = new Cursor(StandardCursorType.Hand),
      Background          = Brushes.Transparent,
      Foreground          = HintBrush
    };
    var lift = new SolidColorBrush(Color.FromRgb(0xEA, 0xEF, 0xF4));
    var edge = new SolidColorBrush(Color.FromRgb(0x1F, 0x4E, 0x79));
    // Hover and pressed share the same two brushes and no shadow; checked gets white and a small
    // shadow, so the selected segment stands out from the grey track.
    button.Styles.Add(StateStyle(x => x.Class(":pointerover"), lift, edge, default(BoxShadows)));
    button.Styles.Add(StateStyle(x => x.Class(":pressed"), lift, edge, default(BoxShadows)));
    button.Styles.Add(StateStyle(x => x.Class(":checked"), Brushes.White, edge,
      BoxShadows.Parse("0 1 4 0 #40254A70")));
    // Weight is set for both states: bold when checked and, through the Not selector, semibold
    // otherwise.
    button.Styles.Add(new Style(x => x.OfType<ToggleButton>().Class(":checked")) { Setters =
    { new Setter(TemplatedControl.FontWeightProperty, FontWeight.Bold) } });
    button.Styles.Add(new Style(x => x.OfType<ToggleButton>().Not(y => y.Class(":checked"))) { Setters =
    { new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold) } });
    return button;
  }

  private static TextBlock Heading(string text, double top = 0) => new TextBlock
  {
    Text = text, FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, top, 0, 6)
  };
  private static TextBlock Hint(string text) => new TextBlock
  {
    Text = text, TextWrapping = TextWrapping.Wrap, Foreground = HintBrush,
    Margin = new Thickness(0, 0, 0, 8)
  };
  /// <summary>
  /// The left margin lets the note sit beside an input field inside a LabeledRow.
  /// </summary>
  private static TextBlock Note(string text = "") => new TextBlock
  {
    Text = text, VerticalAlignment = VerticalAlignment.Center,
    Margin = new Thickness(8, 0, 0, 0), Foreground = HintBrush
  };
  /// <summary>„Label: Wert“, der Wert fett in der Ziffernschrift.</summary>
  private static StackPanel LabeledValue(string label, string value) => new StackPanel
  {
    Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 8),
    Children =
    {
      new TextBlock { Text = label, VerticalAlignment = VerticalAlignment.Center },
      new TextBlock { Text = value, FontFamily = DigitsFont, FontWeight = FontWeight.Bold,
                      FontSize = 15, VerticalAlignment = VerticalAlignment.Center }
    }
  };

  /// <summary>Zahlenfeld in der Ziffernschrift, nimmt nur Ziffern an.</summary>
  private static TextBox DigitsBox(string toolTip)
  {
    // MaxLength 12 matches the upper limit of 4 to 12 digits named in the tooltips.
    var box = new TextBox { MaxLength = 12, Width = 124, FontSize = 16,
                            FontFamily = DigitsFont, Padding = new Thickness(4, 2),
                            HorizontalContentAlignment = HorizontalAlignment.Center };
    ToolTip.SetTip(box, toolTip);
    // The tunnelling handler sees typed text before the TextBox inserts it; marking it handled
    // drops any input containing a non-digit, such as typing "a".
    box.AddHandler(InputElement.TextInputEvent, (_, e) =>
    {
      if (e.Text is not null && !e.Text.All(char.IsAsciiDigit)) e.Handled = true;
    }, RoutingStrategies.Tunnel);
    // Text that arrives without a TextInput event is cleaned here instead: "12-34" becomes "1234"
    // and the caret moves to the end. Setting Text raises TextChanged again, and the all-digits
    // check then returns at once.
    box.TextChanged += (_, _) =>
    {
      var text = box.Text ?? "";
      if (text.All(char.IsAsciiDigit)) return;
      box.Text       = new string(text.Where(char.IsAsciiDigit).ToArray());
      box.CaretIndex = box.Text.Length;
    };
    return box;
  }

  private static StackPanel LabeledRow(string label, params Control[] items)
  {
    // The label has a fixed width of 44, so the PIN and Code rows line their fields up under each
    // other.
    var panel = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 10, 0, 0) };
    panel.Children.Add(new TextBlock { Text = label, FontWeight = FontWeight.SemiBold,
      VerticalAlignment = VerticalAlignment.Center, Width = 44 });
    foreach (var item in items) panel.Children.Add(item);
    return panel;
  }

  /// <summary>
  /// On success the button's caption changes to "Kopiert" as feedback; with no clipboard available
  /// nothing happens and the caption stays.
  /// </summary>
  private async Task CopyText(string text, Button button)
  {
    try
    {
      if (Clipboard is { } clipboard)
      {
        await clipboard.SetTextAsync(text);
        button.Content = "Kopiert";
      }
    }
    catch (Exception ex) { messageStatus.Text = "Kopieren fehlgeschlagen: " + ex.Message; }
  }

  /// <summary>
  /// Der Einstieg: selbst starten (übernimmt das offene Dokument) oder einer
  /// laufenden Sitzung beitreten.
  /// </summary>
  private Control BuildStartPanel(Document? d)
  {
    var panel = new StackPanel();
    panel.Children.Add(PanelHeader("Dokument teilen"));

    // Name, den die anderen an deinem Cursor sehen.
    panel.Children.Add(Heading("Dein Name"));
    // Prefills the last name used for sharing, falling back to the operating system's user name
    // when none is stored.
    var nameBox = new TextBox { Text = shareName.Length > 0 ? shareName : Environment.UserName,
                                MaxLength = 40, Padding = new Thickness(4, 3) };
    AutomationProperties.SetName(nameBox, "Dein Name");
    panel.Children.Add(nameBox);
    panel.Children.Add(Hint("Die anderen sehen ihn an deinem Cursor."));

    // Starting needs a document whose editor is writable; when false, every start control below is
    // disabled and the panel opens in join mode.
    var canShare = d is not null && !d.Editor.IsReadOnly;

    // 1. Eigene Sitzung: Nummer (zufällig oder eigene) und PIN.
    var startPanel = new StackPanel { MinHeight = 96, Margin = new Thickness(0, 8, 0, 0) };
    // The d! is only reached when canShare is true, which implies d is not null.
    startPanel.Children.Add(Hint(canShare
      ? $"„{d!.Name}“ wird unter dieser Nummer geteilt. Wer sie in ElriTra eingibt, sieht und bearbeitet den Text live mit. Übernimm sie, würfle neu oder gib eine eigene mit mindestens 4 Ziffern ein (unter 9 Ziffern nur mit PIN)."
      : "Bitte zuerst einen Dokument-Reiter auswählen, der nicht im Vergleich geöffnet ist."));
    var row1 = new DockPanel();
    var startButton = new Button { Content = "Teilen starten", Padding = new Thickness(14, 5),
      Margin = new Thickness(8, 0, 0, 0), IsEnabled = canShare };
    var newNumber = new Button { Content = "↻", FontSize = 15, Width = 32, Margin = new Thickness(6, 0, 0, 0),
      IsEnabled = canShare, HorizontalContentAlignment = HorizontalAlignment.Center };
    ToolTip.SetTip(newNumber, "Neue Zufallsnummer");
    AutomationProperties.SetName(newNumber, "Neue Zufallsnummer");
    // Both buttons dock right in the order added, and the room box, added last, fills the rest of
    // the row.
    DockPanel.SetDock(startButton, Dock.Right);
    DockPanel.SetDock(newNumber, Dock.Right);
    var shareRoomBox = new TextBox { Text = ShareSession.FormatRoom(ShareSession.RandomRoom()),
      MaxLength = 20, FontSize = 16, FontFamily = DigitsFont,
      Padding = new Thickness(4, 2), IsEnabled = canShare };
    ToolTip.SetTip(shareRoomBox, "Nummer zum Teilen: 4 bis 12 Ziffern");
    AutomationProperties.SetName(shareRoomBox, "Nummer zum Teilen");
    // Re-rolling replaces whatever the user typed and focuses the box so the new number can be
    // edited directly.
    newNumber.Click += (_, _) =>
    {
      shareRoomBox.Text = ShareSession.FormatRoom(ShareSession.RandomRoom());
      shareRoomBox.Focus();
    };
    row1.Children.Add(startButton);
    row1.Children.Add(newNumber);
    row1.Children.Add(shareRoomBox);
    startPanel.Children.Add(row1);

    // PIN zum Schutz des Mitschreibens.
    var sharePinBox = DigitsBox("4 bis 12 Ziffern. Schützt das Mitschreiben: Wer in ElriTra beitreten will, braucht dann Nummer und PIN.");
    sharePinBox.IsEnabled = canShare;
    AutomationProperties.SetName(sharePinBox, "PIN");
    var sharePinLabel = Note();
    void refreshPinNote()
    {
      // Counts the digits via ShareSession.Digits; below minPinDigits the note turns into a red
      // warning, otherwise it confirms that exactly this PIN is needed to join.
      bool filled = ShareSession.Digits(sharePinBox.Text).Count >= minPinDigits;
      sharePinLabel.Text = filled ? "Fürs Beitreten wird genau diese PIN gebraucht."
                                  : "Mindestens vier Ziffern. Die PIN schützt das Mitschreiben.";
      sharePinLabel.Foreground = filled ? HintBrush : new SolidColorBrush(Color.FromRgb(0x96, 0x2D, 0x2D));
    }
    // Called once so the note is correct before the first edit, then on every change.
    refreshPinNote();
    sharePinBox.TextChanged += (_, _) => refreshPinNote();
    startPanel.Children.Add(LabeledRow("PIN", sharePinBox, sharePinLabel));

    // Mitlesen im Browser, nur lesend. Standardmäßig aus.
    var allowWeb = new CheckBox { Content = "Im Browser mitlesen erlauben (nur lesen)",
      Margin = new Thickness(0, 12, 0, 0), IsEnabled = canShare };
    ToolTip.SetTip(allowWeb, "Wer Nummer und Code kennt, kann den Text dann auch ohne ElriTra im Browser live mitlesen, aber nicht ändern. Lässt sich jederzeit wieder ausschalten.");
    startPanel.Children.Add(allowWeb);
    // Eigener Zahlencode fürs Mitlesen, sichtbar erst beim Anhaken.
    var shareKeyBox = DigitsBox("4 bis 12 Ziffern. Wer im Browser mitlesen will, braucht Nummer und Code.");
    // The view code starts as a random value; hiding the row leaves that value in the box.
    shareKeyBox.Text = ShareSession.RandomViewKey();
    AutomationProperties.SetName(shareKeyBox, "Code fürs Mitlesen");
    var shareKeyRow = LabeledRow("Code", shareKeyBox, Note("fürs Mitlesen im Browser"));
    shareKeyRow.IsVisible = false;
    startPanel.Children.Add(shareKeyRow);
    // The code row is only shown while the browser checkbox is ticked.
    allowWeb.IsCheckedChanged += (_, _) => shareKeyRow.IsVisible = allowWeb.IsChecked == true;

    // 2. Fremde Sitzung: Nummer und ggf. PIN eingeben und beitreten.
    var joinPanel = new StackPanel { MinHeight = 96, Margin = new Thickness(0, 8, 0, 0) };
    joinPanel.Children.Add(Hint("Gib die Nummer ein, die du bekommen hast. Das geteilte Dokument öffnet sich in einem neuen Reiter."));
    var row2 = new DockPanel();
    var joinButton = new Button { Content = "Beitreten", Padding = new Thickness(14, 5),
      Margin = new Thickness(8, 0, 0, 0) };
    DockPanel.SetDock(joinButton, Dock.Right);
    // A plain TextBox rather than DigitsBox, so spaced input like the tooltip's "123 456 789" can
    // be typed; MaxLength 15 leaves room for those spaces.
    var roomBox = new TextBox { MaxLength = 15, FontSize = 16, FontFamily = DigitsFont,
                                Padding = new Thickness(4, 2) };
    ToolTip.SetTip(roomBox, "Die Nummer des geteilten Dokuments, z. B. 123 456 789");
    AutomationProperties.SetName(roomBox, "Nummer des geteilten Dokuments");
    row2.Children.Add(joinButton);
    row2.Children.Add(roomBox);
    joinPanel.Children.Add(row2);

    var joinPinBox = DigitsBox("Nur nötig, wenn beim Teilen eine PIN vergeben wurde.");
    AutomationProperties.SetName(joinPinBox, "PIN zum Beitreten");
    joinPanel.Children.Add(LabeledRow("PIN", joinPinBox, Note("falls eine vergeben wurde")));

    // Modusumschalter als segmentierte Steuerung.
    var startTab = ModeButton("Neue Sitzung starten");
    var joinTab  = ModeButton("Einer Sitzung beitreten");
    // startTab stays in the default column 0, and the two star columns give both segments equal
    // width.
    Grid.SetColumn(joinTab, 1);
    var modeContent = new ContentControl();
    var segments = new Border
    {
      Background = new SolidColorBrush(Color.FromRgb(0xDD, 0xE4, 0xEB)),
      Padding = new Thickness(3), Margin = new Thickness(0, 12, 0, 6), CornerRadius = new CornerRadius(8),
      Child = new Grid { ColumnDefinitions = new ColumnDefinitions("*,*"),
        Children = { startTab, joinTab } }
    };
    panel.Children.Add(segments);
    panel.Children.Add(modeContent);
    // MinHeight keeps one line reserved, so the card does not grow when the first status message
    // appears.
    var status = new TextBlock { TextWrapping = TextWrapping.Wrap,
      Margin = new Thickness(0, 14, 0, 0), MinHeight = 18 };
    panel.Children.Add(status);

    // The panel's handlers and state live in ShareDialog.
    var dialog = new ShareDialog
    {
      shareRoomBox = shareRoomBox, sharePinLabel = sharePinLabel, shareKeyRow = shareKeyRow, allowWeb = allowWeb,
      shareKeyBox = shareKeyBox, startTab = startTab, joinTab = joinTab, modeContent = modeContent,
      joinPanel = joinPanel, startPanel = startPanel, startButton = startButton, canShare = canShare,
      joinButton = joinButton, roomBox = roomBox, newNumber = newNumber, sharePinBox = sharePinBox,
      nameBox = nameBox, joinPinBox = joinPinBox, status = status, document = d!, window = this
    };
    // Opens in join mode when sharing is impossible; focus is off because the card is not attached
    // to the overlay yet.
    dialog.ShowMode(join: !canShare, focus: false);

    // All four handlers live on the ShareDialog, which already holds every control it needs to
    // read or update.
    startTab.Click  += dialog.StartTabClicked;
    joinTab.Click   += dialog.JoinTabClicked;
    startButton.Click += dialog.ShareClicked;
    joinButton.Click  += dialog.JoinClicked;
    // Fokus erst nach dem Einhängen des Panels setzen.
    Dispatcher.UIThread.Post(() => (canShare ? shareRoomBox : roomBox).Focus());
    return Card(panel);
  }

  // Die Teilen-Steuerung spiegelt den Zustand des aktiven Dokuments: der Knopf ist aktiv,
  // sobald eine Freigabe läuft.
  private void InitializeSharing()
  {
    tabs.SelectionChanged += (_, e) =>
    {
      // SelectionChanged is routed, so events bubbling up from selectors nested inside the tabs
      // are ignored here.
      if (!ReferenceEquals(e.Source, tabs)) return;
      UpdateShareButton();
      // After a tab switch the button and the tab pulses are refreshed for the newly selected
      // document.
      UpdateSharePulses();
    };
    shareOverlay.KeyDown += (_, e) =>
    {
      // Escape anywhere inside the overlay closes the panel, and marking it handled stops the key
      // from travelling further.
      if (e.Key == Key.Escape)
      {
        CloseSharePanel();
        e.Handled = true;
      }
    };
    sharePulseTimer.Tick += (_, _) => PulseShareTabs();
  }

  private void UpdateShareButton()
  {
    // Checked exactly when the current document has a session; with no current document it is
    // unchecked.
    shareButton.IsChecked = Current?.Share != null;
  }

  private void ToggleSharePanel()
  {
    // Resets the checked state flipped by the click before deciding whether to open or close.
    UpdateShareButton();
    if (shareOverlay.IsVisible)
      CloseSharePanel();
    else
      ShowSharePanel(Current);
  }

  // Freigabe-Dialog als Überlagerung: laufende Freigabe anzeigen oder eine neue starten.
  private void ShowSharePanel(Document? d)
  {
    // Remembers which document the panel was built for, since the selected tab may change while it
    // is open.
    sharePanelDocument = d;
    // A document with a running session gets the panel showing that session; a document without
    // one, or no document at all, gets the start panel.
    shareOverlay.Child = d?.Share is { } session ? BuildSharedPanel(d, session)
      : BuildStartPanel(d);
    shareOverlay.IsVisible = true;
  }
}
