/*
 * Opens server files as local working copies and uploads them back when saved. A chosen entry is
 * downloaded and stat-ed, then written into a new subfolder of RemoteCopyRoot and opened like any
 * local file. A RemoteLink is then attached, holding the profile id, the URL and the server state
 * seen at open time. Saving writes the copy to disk first and then uploads it, either through
 * UploadAsync or a passed-in delegate. SaveToRemoteAsync compares the server's current state with
 * the stored one before uploading, and lets the user overwrite, compare or cancel. Each working
 * copy has its own folder, removed one at a time or swept in the background once it is unused and
 * stale.
 */
using Avalonia.Controls;
using ElriTra.Remote;
namespace ElriTra;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The browser starts at the site passed in, or else at the site of the active document's
    /// remote link. OpenRemoteEntryAsync is handed over as the callback that opens the entry the
    /// user picks.
    /// </summary>
    private void ShowRemoteBrowser(Guid? site = null) =>
        new RemoteBrowserWindow(remote, OpenRemoteEntryAsync, site ?? ActiveSourceDocument?.Remote?.SiteId)
            .ShowDialog(this);

    /// <summary>
    /// Both open paths use this to switch to an existing tab instead of downloading the same server
    /// file again. It returns null when no open document has that URL.
    /// </summary>
    private Document? FindRemote(RemoteUrl url) =>
        documents.FirstOrDefault(d => d.Remote is { } link && link.Url == url);

    // Öffnet einen Eintrag vom Server in einer lokalen Arbeitskopie.
    private async Task<bool> OpenRemoteEntryAsync(RemoteProfile profile, IRemoteClient client,
        RemoteEntry entry)
    {
        RemoteUrl url = profile.UrlOf(entry.Path);
        // An already open copy of the same URL is only brought to the front, and this counts as a
        // successful open.
        if (FindRemote(url) is { } existing)
        {
            tabs.SelectedItem = existing.Tab;
            return true;
        }
        try
        {
            // The content is downloaded before the state is read. The state goes into the link and
            // is the baseline that later saves compare against.
            byte[] content = await client.DownloadAsync(entry.Path, CancellationToken.None);
            RemoteFileState state = await client.StatAsync(entry.Path, CancellationToken.None);
            OpenRemoteCopy(profile, url, content, state);
            return true;
        }
        catch (Exception error)
        {
            // A failure in downloading, reading the state or writing the copy is logged and shown.
            // Returning false tells the caller that the entry was not opened.
            DiagnosticLog.Exception("remote.open", error);
            await Dialogs.Message(this, "Datei konnte nicht geöffnet werden",
                RemoteConnector.Describe(error));
            return false;
        }
    }

    // Ein Remote-Link: passender gespeicherter Server – sonst muss er erst einmal angelegt werden.
    private async Task OpenRemoteUrlAsync(RemoteUrl url)
    {
        if (FindRemote(url) is { } existing)
        {
            tabs.SelectedItem = existing.Tab;
            return;
        }
        // Only a stored profile that matches the URL can be used. Without one, the user is told to
        // create it, and nothing is connected.
        RemoteProfile? profile = remote.Find(url);
        if (profile == null)
        {
            await Dialogs.Message(this, "Server nicht gespeichert",
                $"Für {url.User}@{url.Host} ist kein Server gespeichert. Bitte unter Datei → Öffnen via FTP anlegen.");
            return;
        }
        messageStatus.Text = $"Öffne {url} …";
        (IRemoteClient Client, RemoteProfile Profile)? connected = await
            remote.ConnectAsync(this, profile, location => messageStatus.Text = location, CancellationToken.None);
        // A null result from ConnectAsync ends the method here, with no message from this method.
        if (connected is not { } connection) return;
        IRemoteClient client = connection.Client;
        try
        {
            // The entry is built from the URL alone, because OpenRemoteEntryAsync only reads its
            // Path.
            if (await OpenRemoteEntryAsync(connection.Profile, client,
                    new RemoteEntry(url.FileName, url.Path, false, 0, null)))
                messageStatus.Text = $"Geöffnet: {url}";
        }
        finally
        {
            // The client connected here is disposed whether or not the open succeeded.
            if (client != null)
                await client.DisposeAsync();
        }
    }

    // Arbeitskopie im privaten Ordner der Notepad-Daten anlegen – getrennt von den
    // eigenen Dokumenten; das Hoch-/Herunterladen übernimmt der Remote-Link.
    private void OpenRemoteCopy(RemoteProfile profile, RemoteUrl url,
        byte[] content, RemoteFileState state)
    {
        // Each copy gets its own folder, named by a new GUID, so two server files with the same
        // name do not collide on disk.
        string folder = Path.Combine(RemoteCopyRoot, Guid.NewGuid().ToString("N"));
        // The root and the copy folder are both created through CreatePrivateFolder, so outside
        // Windows each one gets owner-only permissions.
        CreatePrivateFolder(RemoteCopyRoot);
        CreatePrivateFolder(folder);
        string copy = Path.Combine(folder, SafeFileName(url.FileName));
        File.WriteAllBytes(copy, content);
        // OpenFile does the loading, and the document is then found by its path. If opening
        // produced no document, nothing is linked and no status is set.
        OpenFile(copy);
        Document? document = documents.FirstOrDefault(d => SamePath(d.Path, copy));
        if (document == null) return;
        // Attaching the link marks the document as remote. The stat result becomes the anchor for
        // conflict detection on save.
        document.Remote = new RemoteLink(profile.Id, url, state);
        RefreshHeader(document);
        UpdateStatus();
        // The recent list records the remote URL, not the local copy path.
        AddRecent(url.ToString());
        SessionChanged();
        messageStatus.Text = $"Geöffnet: {url} · Speichern lädt die Datei wieder hoch.";
    }

    /// <summary>
    /// Every character that is invalid in file names becomes '_', so "a/b" becomes "a_b". An empty
    /// name falls back to a fixed default name.
    /// </summary>
    private static string SafeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string clean = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        return clean.Length > 0 ? clean : "datei.txt";
    }

    private static void CreatePrivateFolder(string path)
    {
        // UnixFileMode cannot be passed on Windows. Elsewhere the folder is limited to owner read,
        // write and execute (0700).
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(path);
        else
            Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    // Arbeitskopie speichern und hochladen; ein eigener Upload-Weg kann übergeben werden.
    private async Task<bool> SaveRemoteAsync(Document d, Func<Task<bool>>? upload = null)
    {
        // Only a document with both a remote link and a local path is handled; for any other
        // document this returns false.
        if (d.Remote is not { } link || d.Path is not { } path) return false;
        // The link's Uploading flag refuses a second save while an upload is running. The finally
        // block clears it on every exit.
        if (link.Uploading) { messageStatus.Text = "Die Datei wird gerade hochgeladen …"; return false; }
        link.Uploading = true;
        // The text is captured before any await, so text typed during the upload is not counted as
        // saved.
        string savedText = d.Editor.Text;
        try
        {
            // Arbeitskopie kann fehlen (aufgeräumt, gelöscht): wieder anlegen.
            CreatePrivateFolder(Path.GetDirectoryName(path)!);
            SaveToPath(d, path);
            // A supplied delegate replaces UploadAsync. A false result returns early and leaves
            // the baseline and the dirty state unchanged.
            if (!await (upload?.Invoke() ?? UploadAsync(d, link)))
                return false;
            // The baseline becomes the captured text and Dirty is recomputed. If the user typed
            // during the upload, the document stays dirty and the method returns false.
            d.Changes.ResetBaseline(savedText);
            d.Dirty = d.Editor.Text != savedText;
            RefreshHeader(d);
            SessionChanged();
            return !d.Dirty;
        }
        catch (Exception error)
        {
            await Error("Speichern fehlgeschlagen", error);
            return false;
        }
        finally
        {
            link.Uploading = false;
            RefreshHeader(d);
            SessionChanged();
        }
    }

    /// <summary>
    /// Parses the address, opens it and returns a one-line summary. The summary gives the line
    /// count and dirty flag if a document for the URL is open afterwards, and otherwise the status
    /// bar text.
    /// </summary>
    internal async Task<string> OpenRemoteForCheckAsync(string address)
    {
        RemoteUrl? url = RemoteUrl.TryParse(address);
        if (url == null) return "not an address: " + address;
        await OpenRemoteUrlAsync(url);
        Document? document = FindRemote(url);
        return document != null ? $"opened {url} ({document.Editor.Document.LineCount} lines, dirty={document.Dirty})"
            : "not opened: " + messageStatus.Text;
    }

    internal async Task<Window> ShowRemoteBrowserForCheckAsync()
    {
        // The browser is opened without a modal loop and connected at "/projekt" before the window
        // is returned.
        RemoteBrowserWindow window = new(remote, OpenRemoteEntryAsync);
        window.Show(this);
        await window.ConnectForCheckAsync("/projekt");
        return window;
    }

    internal async Task<Window> ShowRemoteSiteForCheckAsync(bool test)
    {
        IReadOnlyList<RemoteProfile> profiles = remote.Store.Load();
        // With test set, this takes the first stored FTP profile; otherwise it takes the first
        // profile of any protocol. It can be null when none is stored.
        RemoteProfile? profile = test ? profiles.FirstOrDefault(p => p.Protocol == RemoteProtocol.Ftp)
            : profiles.FirstOrDefault();
        // The flag tells the window whether a password is stored, and the delegate reads it only
        // on demand; both give nothing when there is no profile.
        RemoteSiteWindow window = new(profile, profile != null && remote.Store.GetPassword(profile) != null,
            () => profile == null ? null : remote.Store.GetPassword(profile));
        window.Show(this);
        if (test) await window.TestAsync();
        return window;
    }

    // Arbeitskopie samt Ordner löschen – nur innerhalb des Privatordners.
    private static void DeleteRemoteCopy(string? copy)
    {
        // Nothing is deleted unless the copy's folder path begins with RemoteCopyRoot, compared
        // without case. The whole folder goes, since it holds only this copy.
        if (copy is not { } path || Path.GetDirectoryName(path) is not { } folder ||
            !folder.StartsWith(RemoteCopyRoot, StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            Directory.Delete(folder, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Exception("remote.copy.delete", error);
        }
    }

    private void CleanUpRemoteCopies()
    {
        // The folders of open remote documents are collected on the UI thread before the
        // background task starts, so the task never reads the documents list.
        HashSet<string?> used = documents.Where(d => d.Remote != null && d.Path != null)
            .Select(d => Path.GetDirectoryName(d.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(RemoteCopyRoot)) return;
                // A folder is deleted only when no open document uses it and it was last written
                // over seven days ago. A folder last written eight days ago goes, and one written
                // yesterday stays.
                foreach (string folder in Directory.EnumerateDirectories(RemoteCopyRoot))
                    if (!used.Contains(folder) && Directory.GetLastWriteTimeUtc(folder) < DateTime.UtcNow.AddDays(-7))
                        Directory.Delete(folder, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // An IO or access error stops the sweep at that folder and is only logged.
                DiagnosticLog.Exception("remote.copy.cleanup", error);
            }
        });
    }

    private async Task<bool> SaveToRemoteAsync(RemoteLink link, Document d)
    {
        // A remote save always goes back to the connection the link recorded.
        var profile = remote.FindForUpload(link.SiteId, link.Url);
        // With no profile matching the link's site and URL, nothing is uploaded and the local file
        // stays the only copy of the change.
        if (profile is null)
        {
            await Dialogs.Message(this, "Server nicht verfügbar",
                $"Der Server zu {link.Url} ist nicht mehr gespeichert oder sein Protokoll, Host, Port " +
                $"oder Benutzer wurde geändert. Es wird nichts hochgeladen. Die Änderung liegt lokal in {d.Path}; mit „Speichern unter“ kannst du sie behalten.");
            return false;
        }

        messageStatus.Text = $"Speichere auf {profile.Host} …";
        var connected = await remote.ConnectAsync(this, profile,
            text => messageStatus.Text = text, CancellationToken.None);
        // A connection that fails or is declined returns false, so the tab stays marked unsaved.
        if (connected is not { } c)
        {
            messageStatus.Text = "Nicht hochgeladen – die Änderung ist lokal gespeichert, der Tab bleibt als ungespeichert markiert.";
            return false;
        }
        // await using disposes the client on every exit, including the early returns after the
        // conflict dialogs.
        await using var client = c.Client;
        try
        {
            // A file missing on the server is kept as a null state, not treated as an error.
            RemoteFileState serverState = null;
            try
            {
                serverState = await client.StatAsync(link.Url.Path, CancellationToken.None);
            }
            catch (FileNotFoundException)
            {
            }
            // A conflict needs a recorded state in the link, plus a server file that is gone or
            // has a different state. A link with no recorded state uploads without asking.
            if (link.State is not null && (serverState is null || !serverState.SameAs(link.State)))
            {
                var problem = serverState is null
                    ? $"„{link.Url.FileName}“ gibt es auf dem Server nicht mehr (gelöscht oder umbenannt)."
                    : $"„{link.Url.FileName}“ wurde auf dem Server geändert, seit du sie geöffnet hast.";
                var message = serverState is null
                    ? $"{problem}\n\nTrotzdem hochladen und neu anlegen?"
                    : $"{problem}\n\nBeim Öffnen: {link.State.Describe()}\nJetzt auf dem Server: {serverState.Describe()}\n\nÜberschreiben ersetzt die Fassung des Servers durch deine.";
                // A missing file gets a two-button confirm, mapped to Yes or Cancel. A changed
                // file gets three buttons, and the compare branch below is chosen by
                // DialogAnswer.No.
                var choice = serverState is null
                    ? await Dialogs.Confirm(this, "Datei auf dem Server fehlt", message, "Neu anlegen", "Abbrechen")
                        ? DialogAnswer.Yes : DialogAnswer.Cancel
                    : await Dialogs.Choose(this, "Datei auf dem Server geändert", message,
                        "Überschreiben", "Serverfassung vergleichen", "Abbrechen");
                if (choice == DialogAnswer.Cancel)
                {
                    messageStatus.Text = "Nicht hochgeladen – die Änderung ist lokal gespeichert.";
                    return false;
                }
                if (choice == DialogAnswer.No)
                {
                    var serverText = TextFileEncoding.Decode(await client.DownloadAsync(link.Url.Path, CancellationToken.None)).Text;
                    // The link moves to the current server state, so the next save uploads without
                    // asking unless the server changes again.
                    link.State = serverState;
                    var localText = d.Editor.Text;
                    // The full local text is shown next to the server text for the user to merge,
                    // and nothing is uploaded.
                    ShowProposal(d, localText, 0, localText.Length, serverText, d.Name,
                        d.EditorLanguage, "Serverfassung");
                    messageStatus.Text = "Links deine Fassung, rechts die des Servers. Übernimm, was du brauchst, und speichere dann erneut.";
                    return false;
                }
            }
            // The bytes come from the file on disk, not from the editor, so the local file must
            // already be saved.
            var content = await File.ReadAllBytesAsync(d.Path);
            await client.UploadAsync(link.Url.Path, content, CancellationToken.None);
            // Only after the bytes are on the server, so a failed upload keeps
            // the original anchor and the next save still detects the conflict.
            // The state of what was just written, not the one this save replaced.
            link.State = await client.StatAsync(link.Url.Path, CancellationToken.None);
            SessionChanged();
            messageStatus.Text = $"Gespeichert auf {profile.Host}: {link.Url.Path} ({DateTime.Now:HH:mm:ss})";
            return true;
        }
        catch (Exception ex)
        {
            // A failure at any step after connecting is logged and reported. Unless the final stat
            // succeeded, link.State keeps its old value.
            DiagnosticLog.Exception("remote.upload", ex);
            await Dialogs.Message(this, "Hochladen fehlgeschlagen",
                RemoteConnector.Describe(ex) +
                "\n\nDie Änderung ist lokal gespeichert; der Tab bleibt als ungespeichert markiert. Erneut speichern versucht es noch einmal.");
            return false;
        }
    }
}
