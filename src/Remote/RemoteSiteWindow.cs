/*
 * Shows a fixed-size dialog that edits one remote server profile, lets the user test the
 * connection and hands back the edited profile through Result. The constructor builds every
 * control, fills it from the given profile (or a blank one) and wires the events. The protocol
 * choice drives the default port, the hint text and the visibility of the SSH key row through
 * ShowProtocolHint and ShowKeyState. TestAsync and TrySave both check the input with TryRead and
 * then build a profile from the original with `with`. A successful test stores its server data in
 * `tested`, and TrySave keeps the probed fingerprint only while those fields still match. Result
 * stays null unless Save succeeds, so cancelling or closing means no change.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;

namespace ElriTra.Remote;

/// <summary>Eingabe und Prüfung eines Servers.</summary>
internal sealed class RemoteSiteWindow : Window
{
    /// <summary>
    /// Hint colours neutral text and failed probe lines, Warning colours errors and plain FTP, and
    /// Good colours successful probes.
    /// </summary>
    private static readonly IBrush Hint = new SolidColorBrush(Color.FromRgb(53, 84, 111));
    private static readonly IBrush Warning = new SolidColorBrush(Color.FromRgb(175, 48, 41));
    private static readonly IBrush Good = new SolidColorBrush(Color.FromRgb(31, 122, 58));

    private readonly TextBox nameInput;
    private readonly TextBox hostInput;
    private readonly TextBox portInput;
    private readonly TextBox userInput;
    private readonly TextBox passwordInput;
    private readonly TextBox keyFileInput;
    private readonly Button browseKey;
    private readonly Button defaultKey;
    private readonly TextBlock keyLabel;
    private readonly TextBlock passwordLabel;
    private readonly DockPanel keyRow;
    /// <summary>
    /// Null when RemoteClients finds no default key; ShowKeyState then keeps the "Mein Schlüssel"
    /// button hidden, and the click handler relies on that when it uses the value with `!`.
    /// </summary>
    private readonly string? defaultKeyFile;
    private readonly ComboBox protocolInput;
    private readonly CheckBox savePasswordInput;
    private readonly TextBlock protocolHint;
    private readonly TextBlock error;
    private readonly Button test;
    private readonly StackPanel results;
    /// <summary>
    /// Called by TestAsync only when the password box is empty, so a test can use a password that
    /// is already stored without retyping it.
    /// </summary>
    private readonly Func<string?> savedPassword;
    /// <summary>
    /// Belongs to the test run in progress; a new run cancels and replaces it, and closing the
    /// window cancels it.
    /// </summary>
    private CancellationTokenSource? testing;
    /// <summary>
    /// Protocol, host, port, user and fingerprint of the last successful probe; cleared at the
    /// start of every test run.
    /// </summary>
    private (RemoteProtocol Protocol, string Host, int Port, string User, string? FingerprintSha256)? tested;
    /// <summary>
    /// The profile being edited, or a new default profile; both test and save derive from it with
    /// `with`, so properties this dialog does not edit carry over unchanged.
    /// </summary>
    private readonly RemoteProfile original;
    /// <summary>
    /// Only affects the placeholder text of the password box.
    /// </summary>
    private readonly bool hadPassword;
    /// <summary>
    /// The current protocol, kept apart from the combo box index so the SelectionChanged handler
    /// can still read the previous value when it decides about the port.
    /// </summary>
    private RemoteProtocol protocol;

    /// <summary>Ergebnis: das Profil und ein neues Passwort (null = unverändert).</summary>
    internal (RemoteProfile Profile, string? Password)? Result { get; private set; }

    private static TextBox Input() => new() { Padding = new Thickness(5) };

    /// <summary>
    /// An empty password box later means "keep the stored password", which is why hasSavedPassword
    /// only switches the placeholder.
    /// </summary>
    internal RemoteSiteWindow(RemoteProfile? existing, bool hasSavedPassword, Func<string?>? savedPassword = null)
    {
        nameInput = Input();
        hostInput = Input();
        portInput = Input();
        userInput = Input();
        passwordInput = new TextBox { PasswordChar = '●', Padding = new Thickness(5) };
        keyFileInput = new TextBox { Padding = new Thickness(5), PlaceholderText = "leer = Anmeldung mit Passwort" };
        browseKey = new Button { Content = "Durchsuchen…", Padding = new Thickness(10, 5), Margin = new Thickness(6, 0, 0, 0) };
        defaultKey = new Button { Content = "Mein Schlüssel", Padding = new Thickness(10, 5), Margin = new Thickness(6, 0, 0, 0) };
        keyLabel = new TextBlock { Text = "Schlüssel", VerticalAlignment = VerticalAlignment.Center };
        passwordLabel = new TextBlock { VerticalAlignment = VerticalAlignment.Center };
        keyRow = new DockPanel();
        defaultKeyFile = RemoteClients.DefaultKeyFile();
        protocolInput = new ComboBox
        {
            HorizontalAlignment = HorizontalAlignment.Stretch,
            ItemsSource = RemoteProtocols.All.Select(RemoteProtocols.Label).ToArray(),
        };
        savePasswordInput = new CheckBox();
        protocolHint = new TextBlock { TextWrapping = TextWrapping.Wrap, FontSize = 12 };
        error = new TextBlock { Foreground = Warning, TextWrapping = TextWrapping.Wrap };
        test = new Button { Content = "Verbindung testen", Padding = new Thickness(14, 5) };
        results = new StackPanel { Spacing = 4 };
        original = existing ?? new RemoteProfile();
        this.savedPassword = savedPassword ?? (() => null);
        hadPassword = hasSavedPassword;

        Title = existing is null ? "Server hinzufügen" : "Server bearbeiten";
        Width = 580;
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(243, 245, 247));

        // Column 1 holds the inputs; host sits alone in column 1 of row 3 so that the port label
        // and the port box fit in columns 3 and 4, with column 2 as a gap.
        var grid = new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("110,*,12,70,90"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto,Auto,Auto"),
            RowSpacing = 8,
        };
        // Places a control at a row and column, optionally spanning columns, and adds it to the
        // grid.
        void cell(Control control, int row, int column, int span = 1)
        {
            Grid.SetRow(control, row);
            Grid.SetColumn(control, column);
            Grid.SetColumnSpan(control, span);
            grid.Children.Add(control);
        }
        cell(Label("Name"), 0, 0);
        cell(nameInput, 0, 1, 4);
        cell(Label("Protokoll"), 1, 0);
        cell(protocolInput, 1, 1, 4);
        cell(protocolHint, 2, 1, 4);
        cell(Label("Server"), 3, 0);
        cell(hostInput, 3, 1);
        cell(Label("Port"), 3, 3);
        cell(portInput, 3, 4);
        cell(Label("Benutzer"), 4, 0);
        cell(userInput, 4, 1, 4);
        // Mein Schlüssel sitzt ganz rechts.
        DockPanel.SetDock(defaultKey, Dock.Right);
        DockPanel.SetDock(browseKey, Dock.Right);
        // The DockPanel docks children in the order they are added, so defaultKey ends up
        // outermost on the right, and keyFileInput, added last without a dock, fills the remaining
        // width.
        keyRow.Children.Add(defaultKey);
        keyRow.Children.Add(browseKey);
        keyRow.Children.Add(keyFileInput);
        ToolTip.SetTip(keyFileInput,
            "Privater SSH-Schlüssel (OpenSSH oder PuTTY), wie ihn scp und ssh benutzen – "
            + "nicht die .pub-Datei. Auf dem Server muss der öffentliche Schlüssel in ~/.ssh/authorized_keys stehen.");
        ToolTip.SetTip(defaultKey, defaultKeyFile ?? "");
        cell(keyLabel, 5, 0);
        cell(keyRow, 5, 1, 4);
        cell(passwordLabel, 6, 0);
        cell(passwordInput, 6, 1, 4);
        cell(savePasswordInput, 7, 1, 4);
        var save = new Button { Content = "Speichern", IsDefault = true, Padding = new Thickness(14, 5) };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Padding = new Thickness(14, 5) };
        var buttons = new DockPanel { Margin = new Thickness(0, 14, 0, 0) };
        // The test button docks left while the save and cancel stack takes the rest and is aligned
        // right.
        DockPanel.SetDock(test, Dock.Left);
        buttons.Children.Add(test);
        buttons.Children.Add(new StackPanel
        {
            Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8,
            Children = { save, cancel },
        });
        ToolTip.SetTip(test, "Probiert SFTP, FTPS und zuletzt unverschlüsseltes FTP und übernimmt das beste, das funktioniert.");
        var panel = new StackPanel { Margin = new Thickness(18), Spacing = 6 };
        panel.Children.Add(grid);
        panel.Children.Add(results);
        panel.Children.Add(error);
        panel.Children.Add(buttons);
        Content = panel;

        nameInput.Text = original.Name;
        hostInput.Text = original.Host;
        userInput.Text = original.User;
        protocol = original.Protocol;
        // If the stored protocol is not in RemoteProtocols.All, IndexOf gives -1 and the combo box
        // starts with no selection.
        protocolInput.SelectedIndex = Array.IndexOf(RemoteProtocols.All, protocol);
        portInput.Text = original.Port.ToString(CultureInfo.InvariantCulture);
        savePasswordInput.IsChecked = original.SavePassword;
        keyFileInput.Text = original.KeyFile ?? "";
        // Also runs ShowKeyState, so the key row, labels and placeholder match the loaded protocol
        // before the window opens.
        ShowProtocolHint();

        protocolInput.SelectionChanged += (_, _) =>
        {
            // An index of -1 means no selection, and the protocol is then left as it was.
            if (protocolInput.SelectedIndex < 0) return;
            var chosen = RemoteProtocols.All[protocolInput.SelectedIndex];
            // Der Standardport folgt dem Protokoll, ein eigener bleibt stehen.
            if (portInput.Text == RemoteProtocols.DefaultPort(protocol).ToString(CultureInfo.InvariantCulture))
                portInput.Text = RemoteProtocols.DefaultPort(chosen).ToString(CultureInfo.InvariantCulture);
            protocol = chosen;
            ShowProtocolHint();
        };
        keyFileInput.TextChanged += (_, _) => ShowKeyState();
        defaultKey.Click += (_, _) => keyFileInput.Text = defaultKeyFile!;
        browseKey.Click += async (_, _) => await BrowseKeyAsync();
        save.Click += (_, _) => TrySave();
        test.Click += async (_, _) => await TestAsync();
        // Cancelling here makes a pending TestAsync return at its cancellation check instead of
        // updating controls of the closed window.
        Closed += (_, _) => testing?.Cancel();
        cancel.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) Close();
        };
        // A new profile starts at the name field, while editing an existing one focuses the
        // password box.
        Opened += (_, _) => (existing is null ? nameInput : passwordInput).Focus();
    }

    private void ShowProtocolHint()
    {
        // The discard branch covers plain FTP and any other value, and for plain FTP the hint is
        // shown in the warning colour.
        protocolHint.Text = protocol switch
        {
            RemoteProtocol.Sftp => "Dateizugriff über SSH, verschlüsselt. Beim ersten Verbinden wird der Fingerabdruck des Servers bestätigt.",
            RemoteProtocol.FtpsExplicit => "FTP, nach der Anmeldung auf TLS umgeschaltet (wie in FileZilla „Explizites FTP über TLS“).",
            RemoteProtocol.FtpsImplicit => "FTP von Anfang an über TLS, meist Port 990.",
            _ => "Unverschlüsselt: Passwort und Dateiinhalt gehen im Klartext über das Netz. Nur nutzen, wenn der Server nichts anderes kann.",
        };
        protocolHint.Foreground = protocol == RemoteProtocol.Ftp ? Warning : Hint;
        // Key row visibility and the password label depend on the protocol, so they are refreshed
        // with every hint change.
        ShowKeyState();
    }

    /// <summary>
    /// Empty for every protocol except SFTP, so a path left in the hidden key box is neither
    /// checked nor saved.
    /// </summary>
    private string KeyFile => protocol != RemoteProtocol.Sftp ? "" : (keyFileInput.Text ?? "").Trim();

    private void ShowKeyState()
    {
        keyLabel.IsVisible = keyRow.IsVisible = protocol == RemoteProtocol.Sftp;
        // The shortcut button only appears while the key box is blank, so it never overwrites a
        // path the user chose.
        defaultKey.IsVisible = defaultKeyFile is not null && string.IsNullOrWhiteSpace(keyFileInput.Text);
        var usesKey = KeyFile.Length > 0;
        var label = usesKey ? "Passphrase" : "Passwort";
        passwordLabel.Text = label;
        passwordInput.PlaceholderText = hadPassword ? "unverändert (gespeichert)"
            : usesKey ? "nur falls der Schlüssel eine hat" : "";
        savePasswordInput.Content = OperatingSystem.IsWindows()
            ? $"{label} speichern (verschlüsselt, an dein Windows-Konto gebunden)"
            : $"{label} speichern (im Schlüsselbund des Desktops)";
    }

    private async Task BrowseKeyAsync()
    {
        // The picker starts in the user's .ssh folder when it exists; otherwise no start location
        // is suggested.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = "Privaten SSH-Schlüssel wählen (nicht die .pub-Datei)",
            SuggestedStartLocation = Directory.Exists(folder)
                ? await StorageProvider.TryGetFolderFromPathAsync(folder) : null,
        });
        // A cancelled picker returns no files and leaves the box unchanged; a file without a local
        // path is ignored as well.
        if (files.Count > 0 && files[0].TryGetLocalPath() is { } path)
            keyFileInput.Text = path;
    }

    /// <summary>
    /// Checks host, port, user and key file in this order and stops at the first problem, showing
    /// its message and focusing that field; on failure the out values may be only partly filled.
    /// </summary>
    private bool TryRead(out string host, out int port, out string user)
    {
        host = (hostInput.Text ?? "").Trim();
        user = (userInput.Text ?? "").Trim();
        port = 0;
        if (host.Length == 0 || host.Contains('/') || host.Contains(' '))
        {
            error.Text = "Bitte einen Servernamen oder eine IP-Adresse eingeben (ohne ftp:// und ohne Pfad).";
            hostInput.Focus();
            return false;
        }
        // For example "0", "70000" and "abc" all fail here.
        if (!int.TryParse(portInput.Text, out port) || port is < 1 or > 65535)
        {
            error.Text = "Bitte einen Port zwischen 1 und 65535 eingeben.";
            portInput.Focus();
            return false;
        }
        if (user.Length == 0)
        {
            error.Text = "Bitte einen Benutzernamen eingeben.";
            userInput.Focus();
            return false;
        }
        // KeyFile is empty unless SFTP is chosen, so both key checks only apply to SFTP.
        if (KeyFile.EndsWith(".pub", StringComparison.OrdinalIgnoreCase))
        {
            error.Text = "Das ist der öffentliche Schlüssel. Bitte die Datei ohne .pub wählen; "
                       + "die .pub-Datei gehört auf den Server.";
            keyFileInput.Focus();
            return false;
        }
        if (KeyFile.Length > 0 && !File.Exists(KeyFile))
        {
            error.Text = "Die Schlüsseldatei gibt es nicht.";
            keyFileInput.Focus();
            return false;
        }
        return true;
    }

    /// <summary>Meldet sich am Server an und probiert die Protokolle der Reihe nach.</summary>
    internal async Task TestAsync()
    {
        if (!TryRead(out var host, out var port, out var user)) return;
        // A typed password takes precedence, and the stored one is only used when the box is
        // empty.
        var password = string.IsNullOrEmpty(passwordInput.Text) ? savedPassword() : passwordInput.Text;
        // Nach einem Schlüssel ist ein Passwort nicht Pflicht (leere Passphrase), aber der
        // Test braucht eines der beiden.
        if (string.IsNullOrEmpty(password) && KeyFile.Length == 0)
        {
            error.Text = "Für den Test bitte das Passwort eingeben.";
            passwordInput.Focus();
            return;
        }
        error.Text = "";
        results.Children.Clear();
        tested = null;
        testing?.Cancel();
        // The local `run` keeps this run's token source, so later code can tell whether a newer
        // run has replaced it in the field.
        var run = testing = new CancellationTokenSource();
        test.IsEnabled = false;
        // Probes use the values as typed but not saved; the original profile is left untouched.
        var entered = original with
        {
            Protocol = protocol, Host = host, Port = port, User = user,
            KeyFile = KeyFile.Length > 0 ? KeyFile : null,
        };
        try
        {
            // Each candidate gets a progress line, which is rewritten with its outcome once the
            // probe returns.
            foreach (var (candidate, candidatePort) in RemoteProbe.Plan(entered))
            {
                var line = Line($"… {RemoteProtocols.Label(candidate)}, Port {candidatePort} …", Hint);
                var probe = await RemoteProbe.TryAsync(entered, password, candidate, candidatePort, run.Token);
                if (run.IsCancellationRequested) return;   // abgebrochen, nichts mehr anfassen
                line.Text = $"{(probe.Success ? "✔" : "✖")} {RemoteProtocols.Label(candidate)}, "
                          + $"Port {candidatePort}: {probe.Message}";
                // Success with a warning is shown in the warning colour, plain success in green,
                // and failure in the neutral hint colour rather than red.
                line.Foreground = probe.Success ? probe.IsWarning ? Warning : Good : Hint;
                if (!probe.Success) continue;
                // Das funktionierende Protokoll wird gleich ausgewählt.
                protocolInput.SelectedIndex = Array.IndexOf(RemoteProtocols.All, candidate);
                protocol = candidate;
                portInput.Text = candidatePort.ToString(CultureInfo.InvariantCulture);
                ShowProtocolHint();
                // Records the candidate's port, not the typed one, together with the trimmed host
                // and user that TrySave compares against.
                tested = (candidate, host, candidatePort, user, probe.Fingerprint);
                Line($"Übernommen: {RemoteProtocols.Label(candidate)}, Port {candidatePort}. {probe.Verdict}",
                     probe.IsWarning ? Warning : Good, bold: true);
                // The first working candidate ends the run, and later candidates are not tried.
                return;
            }
            Line("Kein Protokoll hat funktioniert.", Warning, bold: true);
        }
        catch (OperationCanceledException)
        {
            // Cancellation ends the run quietly; the finally block still runs.
            return;
        }
        finally
        {
            // Only the run that is still current turns the button back on, so an older, cancelled
            // run cannot enable it while a newer run is going.
            if (ReferenceEquals(testing, run)) test.IsEnabled = true;
        }
    }

    /// <summary>
    /// Validates the input, builds the profile and sets Result before closing; when validation
    /// fails the window stays open with the error shown.
    /// </summary>
    private void TrySave()
    {
        if (!TryRead(out var host, out var port, out var user)) return;
        var enteredName = (nameInput.Text ?? "").Trim();
        // Compares protocol, host (ignoring case) and port but not the user, so changing only the
        // user keeps the trusted fingerprint.
        var sameServer = protocol == original.Protocol
            && string.Equals(host, original.Host, StringComparison.OrdinalIgnoreCase) && port == original.Port;
        var profile = original with
        {
            Name = enteredName.Length > 0 ? enteredName : $"{user}@{host}",
            Protocol = protocol, Host = host, Port = port, User = user,
            SavePassword = savePasswordInput.IsChecked == true,
            KeyFile = KeyFile.Length > 0 ? KeyFile : null,
            // Ein vom Test übernommener Fingerabdruck wird gemerkt; wer den Server von Hand
            // ändert, behält den alten Fingerabdruck nicht.
            TrustedFingerprint = tested is (var p, var h, var pt, var u, var fp) && p == protocol && h == host && pt == port && u == user
                && fp is not null ? fp : sameServer ? original.TrustedFingerprint : null,
        };
        var entered = passwordInput.Text;
        // A null password means "unchanged", and only a non-empty entry replaces the stored one.
        Result = (profile, string.IsNullOrEmpty(entered) ? null : entered);
        Close();
    }

    internal static TextBlock Label(string text) => new() { Text = text, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>
    /// Appends a line to the results panel and returns it, so TestAsync can rewrite the text and
    /// colour once the probe finishes.
    /// </summary>
    private TextBlock Line(string text, IBrush brush, bool bold = false)
    {
        var line = new TextBlock
        {
            Text = text, Foreground = brush, TextWrapping = TextWrapping.Wrap,
            FontSize = 12, FontWeight = bold ? FontWeight.SemiBold : FontWeight.Normal,
        };
        results.Children.Add(line);
        return line;
    }
}
