/*
 * Integration tests for remote files: each test starts a local SFTP or FTP server through
 * LocalServer inside a temporary folder, then connects through RemoteConnector with a shown, empty
 * Window as owner. NextDialog polls the owner's windows while the connect task runs; each dialog
 * found is answered by filling its first text box or clicking a button by its label.
 * LoadSaveAndStat runs the same file round trip against either client, and RemoteProbe is tested
 * on its own without any UI.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using ElriTra.Remote;

namespace ElriTra.Tests;

/// <summary>Remote files against Debian's real servers on loopback, through the connector as the browser uses it.</summary>
public sealed class RemoteTests
{
    private static readonly CancellationToken None = CancellationToken.None;

    [AvaloniaFact]
    public async Task SftpAsksAboutAnUnknownHostKeyThenWorksWithTheKeyAndRefusesAChangedOne()
    {
        using var temp = new TempFolder();
        string key = NewKey(temp, "id_plain", "");
        using var server = LocalServer.Sftp(temp.Path, key + ".pub");
        var connector = new RemoteConnector(new RemoteSiteStore(temp.File("state")));
        // The profile starts without a trusted fingerprint; Update registers it with the
        // connector, so that after the trust question connector.Find returns the fingerprint that
        // was stored.
        var profile = Site(RemoteProtocol.Sftp, server.Port, Environment.UserName) with { KeyFile = key };
        connector.Update(profile);
        var owner = Owner();

        var connecting = connector.ConnectAsync(owner, profile, _ => { }, None);
        // The host key is still unknown, so the first dialog must be the trust question, and it
        // must show the server's fingerprint.
        var question = await NextDialog(owner, connecting);
        Assert.Equal("Unbekannter Server", question?.Title);
        Assert.Contains(server.Fingerprint, Text(question!));
        Click(question!, "Vertrauen und verbinden");
        // A key without passphrase must not be asked for one after the trust question.
        Assert.Null((await NextDialog(owner, connecting))?.Title);
        // The connect result pairs the client with the profile as used, which now carries the
        // fingerprint; the second connect builds on that profile.
        var (client, used) = (await connecting)!.Value;
        Assert.Equal(server.Fingerprint, connector.Find(profile.Id)!.TrustedFingerprint);
        await using (client)
            await LoadSaveAndStat(client, Directory.CreateDirectory(temp.File("files")).FullName);

        // A different stored fingerprint makes the server's real key look changed; cancelling this
        // dialog must end the connect with null, not with an exception.
        connecting = connector.ConnectAsync(owner, used with { TrustedFingerprint = "SHA256:anders" }, _ => { }, None);
        question = await NextDialog(owner, connecting);
        Assert.Equal("Server-Identität geändert", question?.Title);
        Click(question!, "Abbrechen");
        Assert.Null(await connecting);
    }

    [AvaloniaFact]
    public async Task SftpKeyWithPassphraseAsksUntilItIsRightAndTellsMissingFromWrong()
    {
        using var temp = new TempFolder();
        string key = NewKey(temp, "id_locked", "geheim");
        using var server = LocalServer.Sftp(temp.Path, key + ".pub");
        var connector = new RemoteConnector(new RemoteSiteStore(temp.File("state")));
        var profile = Site(RemoteProtocol.Sftp, server.Port, Environment.UserName) with
        {
            KeyFile = key, SavePassword = false, TrustedFingerprint = server.Fingerprint,
        };
        // reports collects every message the connect passes to its callback, so failed attempts
        // can be checked without a dialog.
        var reports = new List<string>();
        var owner = Owner();

        var connecting = connector.ConnectAsync(owner, profile, reports.Add, None);
        Answer(await NextDialog(owner, connecting), "Passphrase", "falsch");
        // The two expected report messages differ only by the exception's constructor flag; both
        // must be present before the following dialog check.
        Assert.Contains(new RemoteKeyPassphraseException(false).Message, reports);
        Answer(await NextDialog(owner, connecting), "Passphrase", "geheim");
        Assert.Contains(new RemoteKeyPassphraseException(true).Message, reports);
        // The right passphrase ends the prompting: no further dialog appears before the connect
        // finishes.
        Assert.Null((await NextDialog(owner, connecting))?.Title);
        await using var client = (await connecting)!.Value.Client;
        Assert.Empty(await client.ListAsync(Directory.CreateDirectory(temp.File("empty")).FullName, None));

        // Connecting directly with the .pub file as the key must fail, and RemoteErrors.Describe
        // must turn that failure into a message saying the file is not a private SSH key.
        var notAKey = await Assert.ThrowsAsync<InvalidOperationException>(() =>
            RemoteClients.ConnectAsync(profile with { KeyFile = key + ".pub" }, null, None));
        Assert.Contains("kein privater SSH-Schlüssel", RemoteErrors.Describe(notAKey, profile));
    }

    [AvaloniaFact]
    public async Task FtpSiteSavedWithItsPasswordConnectsWithoutAskingAndLoadsSavesAndStats()
    {
        using var temp = new TempFolder();
        using var keyring = LocalServer.Keyring(temp.Path);
        using var server = LocalServer.Ftp(Directory.CreateDirectory(temp.File("files")).FullName, temp.Path);
        var store = new RemoteSiteStore(temp.File("state"));
        var saved = store.WithPassword(Site(RemoteProtocol.Ftp, server.Port, "elri"), "geheim");
        store.Save([saved]);

        // A fresh store on the same state path shows that both the profile and its password
        // survive being read back from storage, not just held in memory.
        var again = new RemoteSiteStore(temp.File("state"));
        var loaded = Assert.Single(again.Load());
        Assert.Equal(saved, loaded);
        Assert.Equal("geheim", again.GetPassword(loaded));
        var owner = Owner();
        var connecting = new RemoteConnector(again).ConnectAsync(owner, loaded, _ => { }, None);
        // Because the password is saved, the connect finishes without asking anything.
        Assert.Null((await NextDialog(owner, connecting))?.Title);
        await using (var client = (await connecting)!.Value.Client)
            await LoadSaveAndStat(client, "/", temp.File("files"));

        // After Forget, GetPassword for the same profile must return null.
        again.Forget(loaded);
        Assert.Null(again.GetPassword(loaded));
    }

    [AvaloniaFact]
    public async Task FtpWrongPasswordEndsWithTheUsersMessage()
    {
        using var temp = new TempFolder();
        using var server = LocalServer.Ftp(temp.Path, temp.Path);
        var owner = Owner();

        var connecting = new RemoteConnector(new RemoteSiteStore(temp.File("state")))
            .ConnectAsync(owner, Site(RemoteProtocol.Ftp, server.Port, "elri") with { SavePassword = false }, _ => { }, None);
        // The wrong answer to the password prompt is followed by a failure dialog; clicking OK
        // there ends the connect with null.
        Answer(await NextDialog(owner, connecting), "Passwort", "falsch");
        var failure = await NextDialog(owner, connecting);
        Assert.Equal("Verbindung fehlgeschlagen", failure?.Title);
        Assert.Contains("Anmeldung abgelehnt: Benutzername oder Passwort stimmt nicht.", Text(failure!));
        Click(failure!, "OK");
        Assert.Null(await connecting);
    }

    [Fact]
    public async Task ProbeFindsExplicitFtpsOnARunningFtpServer()
    {
        using var temp = new TempFolder();
        using var server = LocalServer.Ftp(temp.Path, temp.Path);
        var entered = Site(RemoteProtocol.Ftp, server.Port, "elri");

        RemoteProbeResult? found = null;
        // Plan yields the protocol and port pairs to try, and the loop stops at the first success;
        // the expected result is explicit FTPS on the server's own port, with the certificate
        // fingerprint.
        foreach (var (protocol, port) in RemoteProbe.Plan(entered))
            if ((found = await RemoteProbe.TryAsync(entered, "geheim", protocol, port, None)).Success) break;

        Assert.Equal((RemoteProtocol.FtpsExplicit, server.Port, true, server.Fingerprint),
            (found!.Protocol, found.Port, found.Success, found.Fingerprint));
    }

    /// <summary>List, download, stat, a change on the server seen as one, upload and a vanished file.</summary>
    private static async Task LoadSaveAndStat(IRemoteClient client, string folder, string? local = null)
    {
        // For SFTP the server path and the local folder are the same directory; FTP passes both
        // explicitly.
        local ??= folder;
        string file = Path.Combine(local, "a.txt");
        File.WriteAllText(file, "eins\n");
        Directory.CreateDirectory(Path.Combine(local, "sub"));
        var listing = await client.ListAsync(folder, None);
        // The listing is sorted by name, so the order the server returns entries in does not
        // matter.
        Assert.Equal(["a.txt False", "sub True"], listing.OrderBy(e => e.Name).Select(e => $"{e.Name} {e.IsDirectory}"));

        string path = RemoteClients.Combine(folder, "a.txt");
        Assert.Equal("eins\n"u8.ToArray(), await client.DownloadAsync(path, None));
        var opened = await client.StatAsync(path, None);
        // "eins\n" is five bytes.
        Assert.Equal(5, opened.Size);
        // Two stats of an unchanged file must count as the same, otherwise every check would
        // report a change.
        Assert.True(opened.SameAs(await client.StatAsync(path, None)));
        // Someone else writes as many bytes: only the time tells.
        File.WriteAllText(file, "zwei\n");
        // Setting the time five minutes ahead makes the change visible even where the server
        // reports modification times coarsely.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(5));
        Assert.False(opened.SameAs(await client.StatAsync(path, None)));

        // The upload is longer than the old content and contains a non-ASCII character; reading
        // the file back as UTF-8 checks that the bytes arrived exactly as sent.
        await client.UploadAsync(path, "drei, länger\n"u8.ToArray(), None);
        Assert.Equal("drei, länger\n", File.ReadAllText(file));
        // Stat on a missing file must throw FileNotFoundException on every protocol, not return an
        // empty result.
        await Assert.ThrowsAsync<FileNotFoundException>(() => client.StatAsync(RemoteClients.Combine(folder, "fehlt.txt"), None));
    }

    private static RemoteProfile Site(RemoteProtocol protocol, int port, string user) =>
        new() { Name = "Test", Protocol = protocol, Host = "127.0.0.1", Port = port, User = user };

    private static string NewKey(TempFolder temp, string name, string passphrase)
    {
        // ssh-keygen writes the private key at the given path and the public key beside it with
        // ".pub" appended; -N sets the passphrase from the argument.
        LocalServer.Run("ssh-keygen", "openssh-client", "-q", "-t", "ed25519", "-N", passphrase, "-f", temp.File(name));
        return temp.File(name);
    }

    private static Window Owner()
    {
        // The window is shown so that dialogs opened with it as owner appear in OwnedWindows,
        // where NextDialog looks for them.
        var owner = new Window();
        owner.Show();
        return owner;
    }

    /// <summary>The next dialog the connection shows, or null once it finished without one.</summary>
    private static async Task<Window?> NextDialog(Window owner, Task connecting)
    {
        // Polls every 20 ms for up to 40 seconds; an open dialog is checked before completion, so
        // a connect that ended by showing a failure dialog still returns that dialog.
        for (var deadline = DateTime.UtcNow.AddSeconds(40); DateTime.UtcNow < deadline; await Task.Delay(20))
        {
            // If a dialog is still open from before, the next call returns that same dialog again.
            if (owner.OwnedWindows.FirstOrDefault() is { } dialog) return dialog;
            if (connecting.IsCompleted) return null;
        }
        throw new TimeoutException("The connection neither finished nor asked anything.");
    }

    private static void Answer(Window? prompt, string title, string text)
    {
        Assert.Equal(title, prompt?.Title);
        prompt!.GetLogicalDescendants().OfType<TextBox>().First().Text = text;
        Click(prompt!, "Verbinden");
    }

    /// <summary>
    /// Raises Click directly on the first button whose content equals the label, without any
    /// pointer input.
    /// </summary>
    private static void Click(Window dialog, string label) =>
        dialog.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, label))
            .RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

    /// <summary>
    /// Joins all the dialog's TextBlock texts, so assertions can search its whole message.
    /// </summary>
    private static string Text(Window dialog) =>
        string.Join("\n", dialog.GetLogicalDescendants().OfType<TextBlock>().Select(t => t.Text));
}
