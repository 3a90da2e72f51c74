/*
 * Lets the user pick a saved server profile, connect to it through the connector, browse remote
 * folders and pass a chosen file to the caller's open callback. Profiles are read from
 * connector.Store and shown sorted in the left list. Connecting drops any previous client, then
 * lists "/" and fills the right list with folders first. Each longer action runs through Busy,
 * whose busy flag both disables controls in UpdateButtons and stops a second action from starting.
 * When the window closes, the closing token is cancelled so pending connect and list calls stop,
 * and the client is disposed.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;

namespace ElriTra.Remote;

internal sealed class RemoteBrowserWindow : Window
{
    /// <summary>
    /// Brush for secondary text: the address line of a site, the size and date columns, the header
    /// row and the status line.
    /// </summary>
    private static readonly IBrush Hint = new SolidColorBrush(Color.FromRgb(53, 84, 111));
    /// <summary>
    /// Fixed German culture, so dates and decimal separators do not depend on the machine's
    /// culture; 1536 bytes shows as "1,5 KB".
    /// </summary>
    private static readonly CultureInfo German = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>
    /// Used both as ListBoxItem padding and as header margin, so the header columns line up with
    /// the data columns.
    /// </summary>
    private const double RowIndent = 8;

    private readonly RemoteConnector connector;
    /// <summary>
    /// Receives the connected profile, the live client and the file entry, and returns true once
    /// the file is opened; true closes the window. The window itself disposes the client in its
    /// Closed handler.
    /// </summary>
    private readonly Func<RemoteProfile, IRemoteClient, RemoteEntry, Task<bool>> open;
    private readonly ListBox sites = new();
    private readonly ListBox entries = new();
    private readonly TextBox pathInput = new() { Padding = new Thickness(5), VerticalContentAlignment = VerticalAlignment.Center };
    private readonly Button up = new() { Content = "↑", Width = 34, Padding = new Thickness(0, 5) };
    private readonly Button connect = new() { Content = "Verbinden", Padding = new Thickness(12, 5) };
    private readonly Button openButton = new() { Content = "Öffnen", IsDefault = true, Padding = new Thickness(14, 5) };
    private readonly Button edit = new() { Content = "Ändern …", Padding = new Thickness(10, 4) };
    private readonly Button remove = new() { Content = "Löschen", Padding = new Thickness(10, 4) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 0), Foreground = Hint };
    /// <summary>
    /// Its token goes to every connect and list call; the Closed handler cancels it first and
    /// disposes it last.
    /// </summary>
    private readonly CancellationTokenSource closing = new();
    /// <summary>
    /// Set together with connected after a successful connect and cleared together in Disconnect;
    /// ListAsync and ActivateAsync do nothing unless both are set.
    /// </summary>
    private IRemoteClient? client;
    private RemoteProfile? connected;
    /// <summary>
    /// Last path that was listed successfully; up and Backspace go to its parent, and a failed
    /// listing puts it back into the path box.
    /// </summary>
    private string folder = "/";
    private bool busy;

    /// <summary>
    /// preselect is the Id of the site to select at first; if it is missing, ShowSites falls back
    /// to the connected site or the first one.
    /// </summary>
    internal RemoteBrowserWindow(RemoteConnector connector, Func<RemoteProfile, IRemoteClient, RemoteEntry, Task<bool>> open, Guid? preselect = null)
    {
        this.connector = connector;
        this.open = open;

        Title = "Öffnen via FTP";
        Width = 980;
        Height = 600;
        MinWidth = 700;
        MinHeight = 380;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(243, 245, 247));

        sites.ItemTemplate = new FuncDataTemplate<RemoteProfile>((p, _) =>
        {
            var block = new StackPanel { Margin = new Thickness(2, 2) };
            block.Children.Add(new TextBlock { Text = p?.Name, FontWeight = FontWeight.SemiBold, TextTrimming = TextTrimming.CharacterEllipsis });
            block.Children.Add(new TextBlock
            {
                Text = p is null ? "" : $"{RemoteProtocols.Scheme(p.Protocol)}://{p.User}@{p.Host}",
                Foreground = Hint,
                FontSize = 12,
                TextTrimming = TextTrimming.CharacterEllipsis,
            });
            return block;
        });

        // Folders get a folder icon and no size; the date is shown in local time, or left blank
        // when the server gave no timestamp.
        entries.ItemTemplate = new FuncDataTemplate<RemoteEntry>((e, _) =>
        {
            var name = e is null ? "" : (e.IsDirectory ? "📁  " : "📄  ") + e.Name;
            var size = e is null || e.IsDirectory ? "" : Size(e.Size);
            var modified = e?.ModifiedUtc?.ToLocalTime().ToString("dd.MM.yyyy HH:mm", German) ?? "";
            return Row(name, size, modified, header: false);
        });
        // Data rows are grid-height, not ListBoxItem-height.
        entries.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(RowIndent, 3)),
                        new Setter(MinHeightProperty, 0.0) }
        });

        var newButton = new Button { Content = "Neu …", Padding = new Thickness(10, 4) };
        // Three equal columns give the three manage buttons equal width; the loop below replaces
        // the padding they were created with.
        var manage = new UniformGrid { Columns = 3, Margin = new Thickness(0, 6, 0, 0) };
        manage.Children.Add(newButton);
        manage.Children.Add(edit);
        manage.Children.Add(remove);
        foreach (var button in manage.Children.OfType<Button>())
        {
            button.Margin = new Thickness(0, 0, 4, 0);
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.HorizontalContentAlignment = HorizontalAlignment.Center;
            button.Padding = new Thickness(4, 4);
        }

        // DockPanel fills the remaining space with its last child, so the docked parts are added
        // first and the sites list comes last to take the rest.
        var left = new DockPanel();
        var siteHeader = new TextBlock { Text = "Server", FontWeight = FontWeight.SemiBold, Margin = new Thickness(0, 0, 0, 4) };
        DockPanel.SetDock(siteHeader, Dock.Top);
        left.Children.Add(siteHeader);
        DockPanel.SetDock(manage, Dock.Bottom);
        left.Children.Add(manage);
        DockPanel.SetDock(connect, Dock.Bottom);
        connect.HorizontalAlignment = HorizontalAlignment.Stretch;
        connect.HorizontalContentAlignment = HorizontalAlignment.Center;
        left.Children.Add(connect);
        left.Children.Add(sites);

        var pathBar = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(up, Dock.Left);
        up.Margin = new Thickness(0, 0, 6, 0);
        ToolTip.SetTip(up, "Übergeordneter Ordner");
        pathBar.Children.Add(up);
        pathBar.Children.Add(pathInput);

        var header = Row("Name", "Größe", "Geändert", header: true);
        header.Margin = new Thickness(RowIndent, 0, RowIndent, 3);

        var right = new DockPanel();
        DockPanel.SetDock(pathBar, Dock.Top);
        right.Children.Add(pathBar);
        DockPanel.SetDock(header, Dock.Top);
        right.Children.Add(header);
        right.Children.Add(entries);

        // A fixed 240 for the sites column, a 14 gap, and the rest for the folder view; left stays
        // in column 0 by default.
        var split = new Grid { ColumnDefinitions = new ColumnDefinitions("240,14,*") };
        Grid.SetColumn(right, 2);
        split.Children.Add(left);
        split.Children.Add(right);

        var cancel = new Button { Content = "Schließen", IsCancel = true, Padding = new Thickness(14, 5) };
        var bottom = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 10, 0, 0),
            Children = { openButton, cancel }
        };

        // The buttons are added before the status line, so they sit at the very bottom with the
        // status just above them.
        var all = new DockPanel { Margin = new Thickness(16) };
        DockPanel.SetDock(bottom, Dock.Bottom);
        all.Children.Add(bottom);
        DockPanel.SetDock(status, Dock.Bottom);
        all.Children.Add(status);
        all.Children.Add(split);
        Content = all;

        newButton.Click += async (_, _) => await EditSiteAsync(null);
        edit.Click += async (_, _) =>
        {
            if (sites.SelectedItem is RemoteProfile profile) await EditSiteAsync(profile);
        };
        remove.Click += async (_, _) => await RemoveSiteAsync();
        connect.Click += async (_, _) => await ConnectSelectedAsync();
        // A double tap on a site does the same as the connect button.
        sites.DoubleTapped += async (_, _) => await ConnectSelectedAsync();
        sites.SelectionChanged += (_, _) => UpdateButtons();
        entries.SelectionChanged += (_, _) => UpdateButtons();

        entries.DoubleTapped += async (_, _) => await ActivateAsync();
        // Tunnel: the list box takes Enter for itself before a bubbling handler sees it.
        entries.AddHandler(KeyDownEvent, async (_, e) =>
        {
            // Enter opens the selected folder or file; Backspace lists the parent of the current
            // folder.
            if (e.Key == Key.Enter) { e.Handled = true; await ActivateAsync(); return; }
            if (e.Key == Key.Back) { e.Handled = true; await NavigateAsync(RemoteClients.Parent(folder)); }
        }, Avalonia.Interactivity.RoutingStrategies.Tunnel);
        openButton.Click += async (_, _) => await ActivateAsync();
        up.Click += async (_, _) => await NavigateAsync(RemoteClients.Parent(folder));
        pathInput.KeyDown += async (_, e) =>
        {
            // The typed path is normalised before listing; if the listing fails, ListAsync puts
            // the previous folder back into the box.
            if (e.Key == Key.Enter) { e.Handled = true; await NavigateAsync(Normalize(pathInput.Text)); }
        };
        cancel.Click += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Key.Escape) Close(); };
        // Cancel first, so pending awaits end before the client is disposed; the token source is
        // disposed only after that.
        Closed += async (_, _) =>
        {
            closing.Cancel();
            if (client is not null) await client.DisposeAsync();
            closing.Dispose();
        };

        // The sites are loaded before the window shows, so the Opened handler can choose its hint
        // from the item count.
        ShowSites(preselect);
        Opened += (_, _) =>
        {
            if (sites.ItemCount == 0)
                status.Text = "Noch kein Server gespeichert: mit „Neu …“ einen anlegen.";
            else
                status.Text = "Server wählen und „Verbinden“ (oder Doppelklick).";
            sites.Focus();
        };
    }

    /// <summary>
    /// Header and data rows share the same columns "*,90,130": the name takes the rest, the size is
    /// right-aligned in 90, and the date gets 130.
    /// </summary>
    private static Grid Row(string name, string size, string modified, bool header)
    {
        TextBlock Cell(string text, int column, bool right)
        {
            var cell = new TextBlock
            {
                Text = text,
                FontSize = header ? 12 : 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = header ? FontWeight.SemiBold : FontWeight.Normal,
                HorizontalAlignment = right ? HorizontalAlignment.Right : HorizontalAlignment.Left,
                Margin = new Thickness(column == 2 ? 14 : 0, 0, 0, 0),
            };
            // Only the name cell of a data row keeps the default foreground.
            if (header || column > 0) cell.Foreground = Hint;
            Grid.SetColumn(cell, column);
            return cell;
        }

        var grid = new Grid { ColumnDefinitions = new ColumnDefinitions("*,90,130") };
        grid.Children.Add(Cell(name, 0, false));
        grid.Children.Add(Cell(size, 1, true));
        grid.Children.Add(Cell(modified, 2, false));
        return grid;
    }

    /// <summary>
    /// Below 1024 bytes the raw count is shown with "B"; below 1024 * 1024 it is KB, otherwise MB,
    /// each with at most one decimal. For example, 500 gives "500 B", 2048 gives "2 KB", and
    /// 1572864 gives "1,5 MB".
    /// </summary>
    private static string Size(long bytes) => bytes >= 1024
        ? bytes < 1024 * 1024
            ? (bytes / 1024.0).ToString("0.#", German) + " KB"
            : (bytes / 1024.0 / 1024.0).ToString("0.#", German) + " MB"
        : bytes + " B";

    /// <summary>
    /// Blank or null input gives "/". Backslashes become slashes and a leading slash is added, so "
    /// docs\a " becomes "/docs/a"; ".." and double slashes are kept.
    /// </summary>
    private static string Normalize(string? path)
    {
        var value = (path ?? "").Trim().Replace('\\', '/');
        if (value.Length == 0) return "/";
        return value.StartsWith('/') ? value : "/" + value;
    }

    private void ShowSites(Guid? select)
    {
        // The store is reloaded on every call, so the list matches what was saved after an edit or
        // a delete. Selection order: the requested Id, then the connected site, then the first
        // entry, else none.
        var all = connector.Store.Load().OrderBy(p => p.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        sites.ItemsSource = all;
        sites.SelectedItem = all.FirstOrDefault(p => p.Id == select)
                             ?? all.FirstOrDefault(p => p.Id == connected?.Id)
                             ?? all.FirstOrDefault();
        UpdateButtons();
    }

    private void UpdateButtons()
    {
        var hasSite = sites.SelectedItem is RemoteProfile;
        // All three site buttons need a selected site and no running action.
        edit.IsEnabled = remove.IsEnabled = connect.IsEnabled = hasSite && !busy;
        up.IsEnabled = pathInput.IsEnabled = client is not null && !busy;
        openButton.IsEnabled = client is not null && !busy && entries.SelectedItem is RemoteEntry;
        // The label tells whether Open will enter a folder or open a file.
        openButton.Content = entries.SelectedItem is RemoteEntry { IsDirectory: true } ? "Ordner öffnen" : "Öffnen";
    }

    /// <summary>
    /// A call made while another action is running returns at once without running its action, so
    /// repeated clicks or keys are dropped. The finally block clears the flag and restores the
    /// cursor even when the action throws.
    /// </summary>
    private async Task Busy(Func<Task> action)
    {
        if (busy) return;
        busy = true;
        UpdateButtons();
        Cursor = new Cursor(StandardCursorType.Wait);
        try { await action(); }
        finally
        {
            busy = false;
            Cursor = Cursor.Default;
            UpdateButtons();
        }
    }

    private async Task EditSiteAsync(RemoteProfile? existing)
    {
        // The dialog learns whether a stored password exists, and it gets a function that reads
        // that password only on demand.
        var dialog = new RemoteSiteWindow(existing, existing is not null && connector.Store.GetPassword(existing) is not null,
            () => existing is null ? null : connector.Store.GetPassword(existing));
        await dialog.ShowDialog(this);
        // A null result means the dialog was left without saving; otherwise the result splits into
        // the profile and the entered password.
        if (dialog.Result is not var (profile, password)) return;
        try
        {
            // The store is touched only when a new password was entered or saving is switched off.
            // Saving off passes null; a null password with saving on keeps whatever was stored.
            if (password is not null || !profile.SavePassword)
                profile = connector.Store.WithPassword(profile, profile.SavePassword ? password : null);
        }
        catch (Exception ex) when (ex is InvalidOperationException or TimeoutException)
        {
            // When storing the password fails, the site is still saved without it, and the user is
            // told they will be asked for it at connect time.
            profile = profile with { ProtectedPassword = null };
            await Dialogs.Message(this, "Passwort nicht gespeichert", ex.Message + "\n\nDer Server ist gespeichert; das Passwort wird beim Verbinden abgefragt.");
        }
        // After the update, ShowSites reloads the list and selects the saved site.
        connector.Update(profile);
        ShowSites(profile.Id);
        status.Text = "„" + profile.Name + "“ gespeichert.";
    }

    private async Task RemoveSiteAsync()
    {
        if (sites.SelectedItem is not RemoteProfile profile) return;
        if (!await Dialogs.Confirm(this, "Server löschen", $"„{profile.Name}“ ({profile.User}@{profile.Host}) mit gespeichertem Passwort löschen?", "Löschen", "Abbrechen")) return;
        // Forget gets the profile before the list without it is saved.
        connector.Store.Forget(profile);
        connector.Store.Save(connector.Store.Load().Where(p => p.Id != profile.Id));
        // Deleting the connected site also drops its connection.
        if (connected?.Id == profile.Id) await Disconnect();
        ShowSites(null);
        status.Text = "„" + profile.Name + "“ gelöscht.";
    }

    private async Task Disconnect()
    {
        if (client is not null) await client.DisposeAsync();
        client = null;
        connected = null;
        folder = "/";
        entries.ItemsSource = null;
        pathInput.Text = "";
    }

    private async Task ConnectSelectedAsync()
    {
        if (sites.SelectedItem is not RemoteProfile profile) return;
        await Busy(async () =>
        {
            // The old client is disposed before the new attempt, so a failed or cancelled connect
            // leaves the window disconnected. A null result from ConnectAsync ends the action
            // here.
            await Disconnect();
            if (await connector.ConnectAsync(this, profile, text => status.Text = text, closing.Token) is not var (newClient, used)) return;
            client = newClient;
            // The profile that ConnectAsync returns is the one stored as connected and the one
            // reselected.
            connected = used;
            ShowSites(used.Id);
            await ListAsync("/");
        });
    }

    private async Task NavigateAsync(string path)
    {
        // Without a client there is nothing to list.
        if (client is null) return;
        await Busy(() => ListAsync(path));
    }

    private async Task ListAsync(string path)
    {
        if (client is null || connected is null) return;
        try
        {
            // folder and the path box change only after the listing succeeds.
            var listing = await client.ListAsync(path, closing.Token);
            folder = path;
            pathInput.Text = path;
            // Folders come first, then names in culture order, ignoring case.
            entries.ItemsSource = listing.OrderByDescending(e => e.IsDirectory)
                                         .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase)
                                         .ToList();
            // The first row is selected so the keys have a target; an empty folder selects
            // nothing.
            entries.SelectedIndex = entries.ItemCount > 0 ? 0 : -1;
            status.Text = $"{connected.Name}: {path} · {listing.Count(e => e.IsDirectory)} Ordner, {listing.Count(e => !e.IsDirectory)} Dateien";
            // The selected row takes the focus, so the keys act on it: the list itself would pass Up and Down on.
            entries.UpdateLayout();
            (entries.ContainerFromIndex(entries.SelectedIndex) ?? entries).Focus();
        }
        catch (OperationCanceledException) { }
        catch (Exception ex)
        {
            // Cancellation is ignored silently; any other error is logged and shown, and the path
            // box falls back to the folder last listed.
            DiagnosticLog.Exception("remote.list", ex);
            status.Text = path + " konnte nicht gelesen werden: " + RemoteConnector.Describe(ex);
            pathInput.Text = folder;
        }
    }

    private async Task ActivateAsync()
    {
        // A folder entry only navigates; a file is handed to the open callback.
        if (client is null || connected is null || busy || entries.SelectedItem is not RemoteEntry entry) return;
        if (entry.IsDirectory)
        {
            await NavigateAsync(entry.Path);
            return;
        }
        // The profile and client are captured before the await, so the callback gets the values
        // from the moment of activation.
        var profile = connected;
        var connection = client;
        var opened = false;
        await Busy(async () =>
        {
            status.Text = "Lade " + entry.Name + " …";
            opened = await open(profile, connection, entry);
        });
        // Close runs only after Busy has finished and the flag is cleared.
        if (opened) Close();
        else status.Text = entry.Name + " wurde nicht geöffnet.";
    }

    /// <summary>Drives the browser through the same actions as with the mouse (checks).</summary>
    internal async Task ConnectForCheckAsync(string path)
    {
        // Connects the selected site, which lists "/", then lists the given path only if the
        // connect succeeded.
        await ConnectSelectedAsync();
        if (client is not null)
            await NavigateAsync(path);
    }

    /// <summary>
    /// Fills the view from a given listing without a client and sorts it the same way as ListAsync.
    /// </summary>
    internal void ShowListingForCheck(RemoteProfile profile, string path, IReadOnlyList<RemoteEntry> listing)
    {
        connected = profile;
        folder = path;
        pathInput.Text = path;
        // The sites are matched by Id, because ItemsSource holds the list built by ShowSites.
        sites.SelectedItem = (sites.ItemsSource as IEnumerable<RemoteProfile>)?.FirstOrDefault(p => p.Id == profile.Id);
        entries.ItemsSource = listing.OrderByDescending(e => e.IsDirectory)
            .ThenBy(e => e.Name, StringComparer.CurrentCultureIgnoreCase).ToList();
        entries.SelectedIndex = 0;
        status.Text = $"{profile.Name}: {path} · {listing.Count(e => e.IsDirectory)} Ordner, {listing.Count(e => !e.IsDirectory)} Dateien";
    }
}
