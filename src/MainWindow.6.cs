#pragma warning disable CA1416
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;
using ElriTra.Remote;

namespace ElriTra;

public sealed partial class MainWindow
{
    /// <summary>
    /// Reads the clipboard as text and reports whether the source was a rectangular
    /// selection (range- or column-select) rather than a plain line selection.
    /// Spreadsheet data is reshaped into a table before it is returned.
    /// </summary>
    private async Task<(string Text, bool Rectangular, bool Excel)> ReadClipboardTextAsync(
        Avalonia.Input.Platform.IClipboard clipboard)
    {
        string text = null;
        string html = null;
        bool rectangular = false;
        bool excel = false;
        // The transfer can be null; every read below checks for that before touching it.
        IAsyncDataTransfer data = await clipboard.TryGetDataAsync();
        try
        {
            // The rectangular flag comes only from the advertised format identifiers, matched by
            // substring.
            rectangular = data is not null && data.Formats.Any(f =>
                f.Identifier.Contains(RectangleFormat) ||
                f.Identifier.Contains(ColumnSelectFormat));
            text = data is null ? null : await data.TryGetTextAsync();
            excel = data is not null && data.Formats.Any(f =>
                f.Identifier.Contains("Biff", StringComparison.OrdinalIgnoreCase) ||
                f.Identifier.Contains("XML Spreadsheet", StringComparison.OrdinalIgnoreCase));
            // A spreadsheet paste carries the rows as text and as an HTML table;
            // the table is read only to shape the text.
            if (data is not null && !rectangular)
            {
                // The HTML is fetched only for non-rectangular pastes, because a rectangular paste
                // is never reshaped.
                var htmlFormat = data.Formats.FirstOrDefault(f =>
                    f.Identifier.Contains("HTML Format", StringComparison.OrdinalIgnoreCase) ||
                    f.Identifier.Contains("text/html", StringComparison.OrdinalIgnoreCase));
                if (htmlFormat != null)
                    try
                    {
                        // The HTML is read as raw bytes and decoded as UTF-8. If this fails, it is
                        // logged and the paste goes on with the plain text alone.
                        var b = await data.TryGetValueAsync(
                            DataFormat.CreateBytesPlatformFormat(htmlFormat.Identifier));
                        if (b != null) html = System.Text.Encoding.UTF8.GetString(b);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Exception("clipboard.html.error", ex);
                    }
            }
        }
        finally
        {
            // Disposed in finally so the transfer is released even when one of the reads throws.
            if (data is IDisposable d) d.Dispose();
        }
        // Without text from the platform transfer, the WindowsClipboardText fallback is used instead.
        text ??= WindowsClipboardText.TryRead();
        // The Office Excel namespace in the HTML also marks a spreadsheet source, even without a
        // Biff or XML Spreadsheet format.
        excel |= html?.Contains("urn:schemas-microsoft-com:office:excel",
            StringComparison.OrdinalIgnoreCase) == true;
        // A rectangular selection is never reshaped, even when it comes from a spreadsheet.
        if (!rectangular && excel && text is not null)
        {
            text = ExcelClipboardTable.Format(text, html);
        }
        return (text, rectangular, excel);
    }

    private async Task<bool> SaveToRemoteAsync(RemoteLink link, Document d)
    {
        // A remote save always goes back to the connection the link recorded.
        var profile = remote.FindForUpload(link.SiteId, link.Url);
        // Without a matching profile nothing is uploaded; the local file at d.Path keeps the
        // change.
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
        if (connected is not { } c)
        {
            messageStatus.Text = "Nicht hochgeladen – die Änderung ist lokal gespeichert, der Tab bleibt als ungespeichert markiert.";
            return false;
        }
        // Disposed on every return path below, including the conflict and failure returns.
        await using var client = c.Item1;
        try
        {
            RemoteFileState remote = null;
            try
            {
                // A missing file counts as null state, not as an error, so it can be recreated.
                remote = await client.StatAsync(link.Url.Path, CancellationToken.None);
            }
            catch (FileNotFoundException)
            {
            }
            // Conflicts are checked only when the link recorded a state; a link without one
            // uploads without asking.
            if (link.State is not null && (remote is null || !remote.SameAs(link.State)))
            {
                var gone = remote is null
                    ? $"„{link.Url.FileName}“ gibt es auf dem Server nicht mehr (gelöscht oder umbenannt)."
                    : $"„{link.Url.FileName}“ wurde auf dem Server geändert, seit du sie geöffnet hast.";
                var message = remote is null
                    ? $"{gone}\n\nTrotzdem hochladen und neu anlegen?"
                    : $"{gone}\n\nBeim Öffnen: {link.State.Describe()}\nJetzt auf dem Server: {remote.Describe()}\n\nÜberschreiben ersetzt die Fassung des Servers durch deine.";
                // A missing file offers only create or cancel. A changed file also offers a
                // compare, which returns DialogAnswer.No.
                var choice = remote is null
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
                    var shown = TextFileEncoding.Decode(await client.DownloadAsync(link.Url.Path, CancellationToken.None)).Item1;
                    // Moving the anchor to the server state means the next save prompts only if
                    // the server changes again.
                    link.State = remote;
                    var localText = d.Editor.Text;
                    ShowProposal(d, localText, 0, localText.Length, shown, d.Name,
                        d.EditorLanguage, "Serverfassung");
                    messageStatus.Text = "Links deine Fassung, rechts die des Servers. Übernimm, was du brauchst, und speichere dann erneut.";
                    return false;
                }
            }
            // This uploads the bytes of the local file, not the editor text, so the file must be
            // written before this call.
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
            // Any failure after connecting, including the stat after the upload, ends here and
            // returns false.
            DiagnosticLog.Exception("remote.upload", ex);
            await Dialogs.Message(this, "Hochladen fehlgeschlagen",
                RemoteConnector.Describe(ex) +
                "\n\nDie Änderung ist lokal gespeichert; der Tab bleibt als ungespeichert markiert. Erneut speichern versucht es noch einmal.");
            return false;
        }
    }

    internal enum WindowLayout
    {
        Tabs = 0,
        SideBySide = 1,
        Stacked = 2,
        Tiles = 3,
    }
}
#pragma warning restore CA1416
