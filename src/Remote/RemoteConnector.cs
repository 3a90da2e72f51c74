using System;
using System.Collections.Generic;
using Avalonia.Controls;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace ElriTra.Remote;

/// <summary>
/// Raised when the server's host key or certificate is not the trusted identity, either because
/// it is unknown (first contact) or because it changed (possible impersonation).
/// </summary>
sealed partial class RemoteTrustException : Exception
{
    internal string Fingerprint { get; }
    internal string Details { get; }
    internal bool Changed { get; }
}

/// <summary>
/// The private-key passphrase is wrong, or the key is protected and none was given. Distinct
/// from a rejected login: this one leads to the passphrase prompt rather than an error dialog.
/// </summary>
sealed partial class RemoteKeyPassphraseException : Exception
{
    internal bool Wrong { get; }
}

/// <summary>
/// Turns a connection failure into the sentence the user sees, naming what happened in plain
/// words instead of the libraries' own exception text.
/// </summary>
static class RemoteErrors
{
    /// <summary>
    /// Whether the failure is the server declining the credentials: SSH and FTP both put
    /// their own exception type here.
    /// </summary>
    internal static bool IsLoginFailure(Exception ex) =>
        ex is Renci.SshNet.Common.SshAuthenticationException or FluentFTP.Exceptions.FtpAuthenticationException;

    /// <summary>
    /// Names the key on a login failure: with a key in use, the usual cause is that the
    /// server's authorized_keys lacks the matching public half.
    /// </summary>
    internal static string Describe(Exception ex, RemoteProfile profile) =>
        IsLoginFailure(ex) && profile.UsesKey
            ? $"Anmeldung abgelehnt: Der Server nimmt den Schlüssel „{Path.GetFileName(profile.KeyFile)}“ für den Benutzer {profile.User} nicht an. Steht der öffentliche Schlüssel ({Path.GetFileName(profile.KeyFile)}.pub) auf dem Server in ~/.ssh/authorized_keys?"
            : Describe(ex);

    /// <summary>
    /// Order matters: the passphrase case and login failures must be matched before the generic
    /// fallback. FileNotFoundException and InvalidOperationException already carry German text
    /// raised in this file, so their message is shown unchanged.
    /// </summary>
    internal static string Describe(Exception ex) => ex switch
    {
        RemoteKeyPassphraseException e => e.Message,
        _ when IsLoginFailure(ex) =>
            "Anmeldung abgelehnt: Benutzername oder Passwort stimmt nicht.",
        System.Net.Sockets.SocketException =>
            "Der Server ist nicht erreichbar. Bitte Servername, Port und Internetverbindung prüfen.",
        TimeoutException or Renci.SshNet.Common.SshOperationTimeoutException =>
            "Der Server antwortet nicht (Zeitüberschreitung).",
        FileNotFoundException or InvalidOperationException => ex.Message,
        _ => "Fehler bei der Verbindung: " + ex.Message,
    };
}

/// <summary>
/// The shared path for everything that puts a connection together: the settings screen's
/// test button, opening from and saving to the server.
/// </summary>
static partial class RemoteClients
{
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(20);

    /// <summary>
    /// Connects according to the profile's protocol.
    ///
    /// Time out after <see cref="Timeout"/> instead of hanging.
    /// </summary>
    internal static async Task<IRemoteClient> ConnectAsync(
        RemoteProfile profile, string? password, CancellationToken token,
        TimeSpan? timeout = null)
    {
        // An empty host is refused before any socket is opened. RemoteErrors.Describe passes an
        // InvalidOperationException's message through, so the user sees this sentence as it
        // stands.
        if (string.IsNullOrWhiteSpace(profile.Host))
            throw new InvalidOperationException("Bitte einen Server angeben.");
        // FTP needs a non-null password, so a missing one becomes "". SFTP keeps null, because
        // with a key it means "no passphrase".
        return profile.Protocol == RemoteProtocol.Sftp
            ? await SftpRemoteClient.ConnectAsync(profile, password, token, timeout ?? Timeout)
            : await FtpRemoteClient.ConnectAsync(profile, password ?? "", token, timeout ?? Timeout);
    }

    internal static string DefaultKeyFile()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".ssh");
        // Tried in this order, and the first existing file wins. The result is null when none of
        // the three exists.
        return new[] { "id_ed25519", "id_ecdsa", "id_rsa" }
            .Select(name => Path.Combine(folder, name))
            .FirstOrDefault(File.Exists);
    }

    /// <summary>
    /// "/home/u" or "/home/u/" with "a.txt" gives "/home/u/a.txt". An empty folder gives "/a.txt".
    /// </summary>
    internal static string Combine(string folder, string name) =>
        (folder.EndsWith('/') ? folder : folder + "/") + name;

    /// <summary>
    /// "/home/u/a.txt" gives "/home/u", and "/home/u/" gives "/home". "/a", "/", "" and a name
    /// without any slash all give "/".
    /// </summary>
    internal static string Parent(string path)
    {
        string trimmed = path.TrimEnd('/');
        int slash = trimmed.LastIndexOf('/');
        return slash > 0 ? trimmed[..slash] : "/";
    }
}

/// <summary>
/// FTP, plain or over TLS. A certificate that fails the usual checks is accepted only when its
/// fingerprint is the trusted one: a connection through a different server, or past a man in
/// the middle, presents a different certificate and is refused.
/// </summary>
sealed class FtpRemoteClient : IRemoteClient
{
    readonly FluentFTP.AsyncFtpClient client;

    FtpRemoteClient(FluentFTP.AsyncFtpClient client) => this.client = client;

    internal static async Task<FtpRemoteClient> ConnectAsync(
        RemoteProfile profile, string password, CancellationToken token, TimeSpan timeout)
    {
        var client = new FluentFTP.AsyncFtpClient(
            profile.Host, profile.User, password, profile.Port);

        // Resolve the host ourselves and decide for IPv4 when it has a v4 address.
        bool ipv4;
        if (System.Net.IPAddress.TryParse(profile.Host, out var literal))
            ipv4 = literal.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork;
        else
            ipv4 = await HasIPv4Async(profile.Host, token);
        if (ipv4)
        {
            client.Config.InternetProtocolVersions = FluentFTP.FtpIpVersion.IPv4;
            client.Config.DataConnectionType = FluentFTP.FtpDataConnectionType.PASVEX;
        }
        client.Config.EncryptionMode = profile.Protocol switch
        {
            RemoteProtocol.FtpsExplicit => FluentFTP.FtpEncryptionMode.Explicit,
            RemoteProtocol.FtpsImplicit => FluentFTP.FtpEncryptionMode.Implicit,
            _ => FluentFTP.FtpEncryptionMode.None,
        };
        // Every timeout gets the same value. With the default of 20 seconds this is 20000 ms for
        // connect, read, data connect and data read.
        int ms = (int)timeout.TotalMilliseconds;
        client.Config.ConnectTimeout = ms;
        client.Config.ReadTimeout = client.Config.DataConnectionConnectTimeout =
            client.Config.DataConnectionReadTimeout = ms;

        RemoteTrustException? untrusted = null;
        client.ValidateCertificate += (_, e) =>
        {
            if (e.PolicyErrors == System.Net.Security.SslPolicyErrors.None)
            {
                e.Accept = true;
                return;
            }
            var certificate = new System.Security.Cryptography.X509Certificates.X509Certificate2(e.Certificate);
            // Format: "SHA256:" plus base64 of the 32-byte hash, i.e. 44 base64 characters ending
            // in one "=". This exact string is what gets stored and compared.
            string fingerprint = "SHA256:" + Convert.ToBase64String(
                System.Security.Cryptography.SHA256.HashData(certificate.RawData));
            // A null TrustedFingerprint never equals the computed string. So on first contact, a
            // certificate with any policy error is always refused and raises the trust question.
            e.Accept = fingerprint == profile.TrustedFingerprint;
            // The exception is only recorded here. Connect then fails on the rejected certificate,
            // and the filter below replaces that library error with this one.
            if (!e.Accept)
                untrusted = new RemoteTrustException(fingerprint,
                    $"TLS-Zertifikat für {certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, false)}, ausgestellt von {certificate.GetNameInfo(System.Security.Cryptography.X509Certificates.X509NameType.SimpleName, true)}, gültig bis {certificate.NotAfter:dd.MM.yyyy}. Prüfung: {Describe(e.PolicyErrors)}.",
                    profile.TrustedFingerprint != null);
        };
        try { await client.Connect(token); }
        catch when (untrusted != null)
        {
            // The caller never receives the client on failure, so it must be disposed here on both
            // paths.
            await client.DisposeAsync();
            throw untrusted;
        }
        catch
        {
            await client.DisposeAsync();
            throw;
        }
        return new FtpRemoteClient(client);
    }

    static async Task<bool> HasIPv4Async(string host, CancellationToken token)
    {
        try
        {
            // A name that does not resolve counts as having no IPv4 address, so the library's own
            // resolution decides and reports the error.
            return (await System.Net.Dns.GetHostAddressesAsync(host, token)).Any(
                a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
        }
        catch (System.Net.Sockets.SocketException) { return false; }
    }

    /// <summary>
    /// Only the three listed flags produce text, and unset ones drop out as null. For example,
    /// chain and name errors give "nicht von einer bekannten Stelle unterschrieben, ausgestellt für
    /// einen anderen Namen". Any other combination gives "".
    /// </summary>
    static string Describe(System.Net.Security.SslPolicyErrors errors) => string.Join(", ",
        new[]
        {
            errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateChainErrors)
                ? "nicht von einer bekannten Stelle unterschrieben" : null,
            errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNameMismatch)
                ? "ausgestellt für einen anderen Namen" : null,
            errors.HasFlag(System.Net.Security.SslPolicyErrors.RemoteCertificateNotAvailable)
                ? "kein Zertifikat" : null,
        }.OfType<string>());

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken token)
    {
        FluentFTP.FtpListItem[] items = await client.GetListing(path, token);
        var entries = new List<RemoteEntry>();
        foreach (var item in items)
        {
            // Listings may include the directory itself and its parent. Both are dropped so they
            // do not show up as entries.
            if (item.Name is "." or "..") continue;
            entries.Add(new RemoteEntry(
                item.Name, item.FullName, item.Type == FluentFTP.FtpObjectType.Directory,
                item.Size, item.Modified == DateTime.MinValue ? null : item.Modified));
        }
        return entries;
    }

    public Task<byte[]> DownloadAsync(string path, CancellationToken token) =>
        client.DownloadBytes(path, token);

    public async Task UploadAsync(string path, byte[] content, CancellationToken token)
    {
        var status = await client.UploadBytes(content, path, FluentFTP.FtpRemoteExists.Overwrite,
            false, null, token);
        // Any status other than Success is treated as a failed save, so the editor does not
        // consider the file written.
        if (status != FluentFTP.FtpStatus.Success)
            throw new IOException("Der Server hat das Hochladen nicht bestätigt.");
    }

    public async Task<RemoteFileState> StatAsync(string path, CancellationToken token)
    {
        // -1 is the value returned when the size cannot be determined. It is taken as "file gone",
        // with the same message as SFTP uses.
        long size = await client.GetFileSize(path, -1, token);
        if (size < 0) throw new FileNotFoundException(
            "Die Datei gibt es auf dem Server nicht mehr.", path);
        DateTime? modified = null;
        try
        {
            var time = await client.GetModifiedTime(path, token);
            if (time != DateTime.MinValue) modified = time;
        }
        catch (FluentFTP.Exceptions.FtpCommandException) { }
        return new RemoteFileState(size, modified);
    }

    public async ValueTask DisposeAsync()
    {
        try
        {
            if (client.IsConnected) await client.Disconnect();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Exception("remote.ftp.disconnect", ex);
        }
        await client.DisposeAsync();
    }
}

/// <summary>SFTP; the host key is verified against the stored fingerprint.</summary>
sealed class SftpRemoteClient : IRemoteClient
{
    readonly Renci.SshNet.SftpClient client;
    readonly Renci.SshNet.PrivateKeyFile? key;

    SftpRemoteClient(Renci.SshNet.SftpClient client, Renci.SshNet.PrivateKeyFile? key)
    { this.client = client; this.key = key; }

    internal static async Task<SftpRemoteClient> ConnectAsync(
        RemoteProfile profile, string? password, CancellationToken token, TimeSpan timeout)
    {
        // The key is loaded here, handed to the connection and disposed together with it.
        Renci.SshNet.PrivateKeyFile? key = profile.UsesKey
            ? RemoteClients.LoadKey(profile.KeyFile, password) : null;
        var client = key != null
            ? new Renci.SshNet.SftpClient(new Renci.SshNet.ConnectionInfo(
                profile.Host, profile.Port, profile.User,
                new Renci.SshNet.PrivateKeyAuthenticationMethod(profile.User, key)))
            : new Renci.SshNet.SftpClient(
                profile.Host, profile.Port, profile.User, password ?? "");
        client.ConnectionInfo.Timeout = timeout;
        client.OperationTimeout = timeout;

        RemoteTrustException? untrusted = null;
        client.HostKeyReceived += (_, e) =>
        {
            string fingerprint = "SHA256:" + e.FingerPrintSHA256;
            // Setting CanTrust to false aborts the handshake. Because a null stored fingerprint
            // never matches, the first connection to any SFTP server always asks the user.
            e.CanTrust = fingerprint == profile.TrustedFingerprint;
            if (!e.CanTrust)
                untrusted = new RemoteTrustException(fingerprint,
                    $"SSH-Hostschlüssel ({e.HostKeyName}) von {profile.Host}:{profile.Port}.",
                    profile.TrustedFingerprint != null);
        };
        try { await client.ConnectAsync(token); }
        catch when (untrusted != null)
        { client.Dispose(); key?.Dispose(); throw untrusted; }
        catch { client.Dispose(); key?.Dispose(); throw; }
        return new SftpRemoteClient(client, key);
    }

    public async Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken token)
    {
        var result = new List<RemoteEntry>();
        await foreach (var file in client.ListDirectoryAsync(path, token))
        {
            if (file.Name is "." or "..") continue;
            // A link may point at a directory; only the target's attributes tell.
            bool directory = file.IsDirectory
                || file.IsSymbolicLink && await Task.Run(() =>
                {
                    try { return client.GetAttributes(file.FullName).IsDirectory; }
                    catch (Renci.SshNet.Common.SshException) { return false; }
                }, token);
            result.Add(new RemoteEntry(file.Name, file.FullName, directory,
                file.Length, file.LastWriteTimeUtc));
        }
        return result;
    }

    /// <summary>
    /// The whole file is held in memory. The token only stops the work before it starts, because
    /// the synchronous call cannot be interrupted.
    /// </summary>
    public Task<byte[]> DownloadAsync(string path, CancellationToken token) =>
        Task.Run(() =>
        {
            using var stream = new MemoryStream();
            client.DownloadFile(path, stream);
            return stream.ToArray();
        }, token);

    public Task UploadAsync(string path, byte[] content, CancellationToken token) =>
        Task.Run(() =>
        {
            using var stream = new MemoryStream(content);
            client.UploadFile(stream, path, canOverride: true);
        }, token);

    public Task<RemoteFileState> StatAsync(string path, CancellationToken token) =>
        Task.Run(() =>
        {
            try
            {
                var attributes = client.GetAttributes(path);
                return new RemoteFileState(attributes.Size, attributes.LastWriteTimeUtc);
            }
            catch (Renci.SshNet.Common.SftpPathNotFoundException ex)
            {
                // Mapped to FileNotFoundException so that callers treat a vanished file the same
                // way for FTP and SFTP.
                throw new FileNotFoundException(
                    "Die Datei gibt es auf dem Server nicht mehr.", path, ex);
            }
        }, token);

    public ValueTask DisposeAsync()
    {
        try { if (client.IsConnected) client.Disconnect(); }
        catch (Exception ex) { DiagnosticLog.Exception("remote.sftp.disconnect", ex); }
        // The key is disposed after the client that authenticated with it.
        client.Dispose();
        key?.Dispose();
        return ValueTask.CompletedTask;
    }
}

/// <summary>
/// Turns a remote profile into an open connection. The fingerprint of the server's host key or
/// certificate is part of the profile: confirming it once stores it, and a later mismatch is a
/// separate question, because it is the difference between a new server key and being shown
/// the wrong machine.
/// </summary>
sealed class RemoteConnector
{
    public RemoteConnector(RemoteSiteStore store) => Store = store;
    internal RemoteSiteStore Store { get; }

    internal RemoteProfile? Find(Guid id) => Store.Load().FirstOrDefault(p => p.Id == id);

    /// <summary>
    /// The profile with that id, provided it still matches the address. A profile that has
    /// gone or was edited to point elsewhere gives null, so nothing is written to a remote
    /// nobody picked.
    /// </summary>
    internal RemoteProfile? FindForUpload(Guid id, RemoteUrl url)
    {
        var profile = Find(id);
        // Matching on the address as well as the id stops an upload from following a profile that
        // was edited to point elsewhere.
        return profile != null && profile.Matches(url) ? profile : null;
    }

    /// <summary>
    /// The profile for an address.
    /// </summary>
    internal RemoteProfile? Find(RemoteUrl url) =>
        Store.Load().FirstOrDefault(p => p.Matches(url));

    internal void Update(RemoteProfile profile)
    {
        var profiles = Store.Load().ToList();
        // Replaces the profile by id, or appends it when absent. The whole list is saved each
        // time.
        int at = profiles.FindIndex(p => p.Id == profile.Id);
        if (at >= 0) profiles[at] = profile;
        else profiles.Add(profile);
        Store.Save(profiles);
    }

    /// <summary>
    /// Connects, asking for a password when the profile has none and a reply when
    /// the identity is unknown or wrong. Every choice the user makes while doing that is
    /// kept, so nobody is asked twice.
    /// </summary>
    internal async Task<(IRemoteClient Client, RemoteProfile Profile)?> ConnectAsync(
        Window? owner, RemoteProfile profile, Action<string> report, CancellationToken token)
    {
        string? password = Store.GetPassword(profile);
        bool asked = false;
        // With a key, attempts go without asking until the key turns out to need a passphrase.
        bool tryWithout = profile.UsesKey;

        // Each trust confirmation or re-prompt uses one round. After four rounds the method gives
        // up and returns null without a further message.
        for (int attempt = 0; attempt < 4; attempt++)
        {
            if (password == null && !tryWithout)
            {
                var prompt = new RemotePasswordWindow(profile);
                await prompt.ShowDialog(owner);
                if (prompt.Password == null)
                {
                    report("Verbindung abgebrochen.");
                    return null;
                }
                password = prompt.Password;
                asked = true;
                // Writes only when the checkbox state changed or is ticked. Unticking a stored
                // password passes null, which removes it. Leaving it unticked and unsaved writes
                // nothing.
                if (prompt.Remember != profile.SavePassword || prompt.Remember)
                {
                    try
                    {
                        profile = Store.WithPassword(
                            profile with { SavePassword = prompt.Remember },
                            prompt.Remember ? password : null);
                        Update(profile);
                    }
                    catch (Exception ex) when (ex is InvalidOperationException
                                                or TimeoutException)
                    {
                        report(ex.Message);
                    }
                }
            }
            report("Verbinde mit " + profile.Host + " …");
            try
            {
                var connection = await RemoteClients.ConnectAsync(profile, password, token);
                report("Verbunden mit " + profile.Name + ".");
                return (connection, profile);
            }
            catch (RemoteTrustException trust)
            {
                string message = trust.Changed
                    ? "ACHTUNG: Der Server meldet sich mit einer anderen Identität als beim "
                        + "letzten Mal. Das kann ein neues Zertifikat oder ein neuer Schlüssel "
                        + "sein – oder jemand gibt sich als der Server aus.\n\n" + trust.Details
                        + "\n\nNeuer Fingerabdruck:\n" + trust.Fingerprint
                        + "\n\nNur vertrauen, wenn du sicher bist, dass sich der Server geändert hat."
                    : "Der Server ist noch nicht bekannt. Bitte vergleiche den Fingerabdruck "
                        + "mit dem, den dein Anbieter oder Administrator nennt.\n\n"
                        + trust.Details + "\n\nFingerabdruck:\n" + trust.Fingerprint;
                if (!await Dialogs.Confirm(owner,
                        trust.Changed ? "Server-Identität geändert" : "Unbekannter Server", message,
                        "Vertrauen und verbinden", "Abbrechen"))
                {
                    report("Verbindung abgebrochen: Server nicht vertraut.");
                    return null;
                }
                // The confirmed fingerprint goes into both the profile and the store, so the next
                // round's handshake accepts it and later connections do not ask again.
                profile = profile with { TrustedFingerprint = trust.Fingerprint };
                Update(profile);
            }
            catch (OperationCanceledException)
            {
                report("Verbindung abgebrochen.");
                return null;
            }
            catch (RemoteKeyPassphraseException ex)
            {
                // Wrong or missing passphrase: ask for it in the next round.
                report(ex.Message);
                // A null password makes the next round show the passphrase prompt.
                password = null;
                tryWithout = false;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Exception("remote.connect", ex);
                string message = RemoteErrors.Describe(ex, profile);
                // Re-prompts only once and only for passwords. After the user typed one, or when a
                // key was refused, the failure is final, which prevents a loop of prompts.
                if (IsLoginFailure(ex) && !asked && !profile.UsesKey)
                {
                    // No password was asked for yet, so the stored one is the likely cause:
                    // ask for one instead of failing.
                    report(message);
                    password = null;
                }
                else
                {
                    report(message);
                    await Dialogs.Message(owner, "Verbindung fehlgeschlagen", message);
                    return null;
                }
            }
        }
        return null;
    }

    static bool IsLoginFailure(Exception ex) => RemoteErrors.IsLoginFailure(ex);

    internal static string Describe(Exception ex) => RemoteErrors.Describe(ex);
}

/// <summary>
/// Asks for the server's password (or key passphrase) and, optionally, has it stored encrypted.
/// </summary>
sealed class RemotePasswordWindow : Window
{
    readonly TextBox input = new() { PasswordChar = '●', Padding = new Avalonia.Thickness(5) };
    readonly CheckBox remember = new();

    internal string? Password { get; private set; }
    internal bool Remember => remember.IsChecked == true;

    internal RemotePasswordWindow(RemoteProfile profile)
    {
        bool usesKey = profile.UsesKey;
        Title = usesKey ? "Passphrase" : "Passwort";
        Width = 400;
        remember.Content = (usesKey ? "Passphrase" : "Passwort") + " speichern (verschlüsselt)";
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        // Starts from the profile's current choice, so the caller can see whether it was changed.
        remember.IsChecked = profile.SavePassword;

        var connect = new Button { Content = "Verbinden", IsDefault = true, Padding = new Avalonia.Thickness(14, 5) };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Padding = new Avalonia.Thickness(14, 5) };
        connect.Click += (_, _) =>
        {
            // Empty input keeps the window open. Closing it any other way leaves Password null,
            // which the caller reads as a cancel.
            if (!string.IsNullOrEmpty(input.Text)) { Password = input.Text; Close(); }
        };
        cancel.Click += (_, _) => Close();
        KeyDown += (_, e) => { if (e.Key == Avalonia.Input.Key.Escape) Close(); };

        Content = new StackPanel
        {
            Margin = new Avalonia.Thickness(18), Spacing = 8,
            Children =
            {
                new TextBlock
                {
                    Text = usesKey
                        ? $"Passphrase des Schlüssels „{Path.GetFileName(profile.KeyFile)}“ für {profile.User}@{profile.Host} ({profile.Name})"
                        : $"Passwort für {profile.User}@{profile.Host} ({profile.Name})",
                    TextWrapping = Avalonia.Media.TextWrapping.Wrap,
                },
                input,
                remember,
                new StackPanel
                {
                    Orientation = Avalonia.Layout.Orientation.Horizontal,
                    HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right,
                    Spacing = 8, Margin = new Avalonia.Thickness(0, 8, 0, 0),
                    Children = { connect, cancel },
                },
            },
        };
        Opened += (_, _) => input.Focus();
    }
}
