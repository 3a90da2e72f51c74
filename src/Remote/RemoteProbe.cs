using ElriTra.Remote;
using FluentFTP;
using FluentFTP.Exceptions;
using Renci.SshNet;
using Renci.SshNet.Common;
using System.Net.Sockets;
using System.Security.Authentication;

namespace ElriTra.Remote;

/// <summary>The outcome of trying one combination of service and port.</summary>
internal sealed record RemoteProbeResult(RemoteProtocol Protocol, int Port, bool Success, string Message,
    string? Fingerprint)
{
    /// <summary>A sentence for the window: what the connection means for the files.</summary>
    internal string Verdict => Protocol switch
    {
        RemoteProtocol.Sftp => "Empfohlen: verschlüsselt über SSH. Der Fingerabdruck des Servers wird beim Speichern als vertrauenswürdig hinterlegt; vergleiche ihn einmal mit dem, den dein Anbieter nennt.",
        RemoteProtocol.FtpsExplicit or RemoteProtocol.FtpsImplicit when Fingerprint is null => "Gut: verschlüsselt, das Zertifikat ist von einer bekannten Stelle für diesen Namen ausgestellt.",
        RemoteProtocol.FtpsExplicit or RemoteProtocol.FtpsImplicit => "Verschlüsselt, aber das Zertifikat ist selbstsigniert oder für einen anderen Namen ausgestellt. Vergleiche den Fingerabdruck einmal mit dem deines Anbieters; er wird beim Speichern hinterlegt, eine spätere Änderung meldet ElriTra.",
        _ => "ACHTUNG, unverschlüsselt: Benutzername, Passwort und jede Datei gehen im Klartext über das Netz und sind z. B. in fremden WLANs, Hotels oder beim Provider mitlesbar. Nur behalten, wenn der Server nichts anderes kann – am besten beim Anbieter SFTP oder FTPS freischalten lassen.",
    };

    /// <summary>True when the result deserves a yellow hint rather than a green check.</summary>
    internal bool IsWarning => Success && (Protocol == RemoteProtocol.Ftp || (Fingerprint is not null && Protocol != RemoteProtocol.Sftp));
}

/// <summary>Tries to reach a host: step one of the assistant. A full login and a folder
/// listing run, so a bad pair is reported as a bad pair rather than as silence.</summary>
internal static class RemoteProbe
{
    /// <summary>How long one attempt may take: a closed port usually refuses at once, a
    /// firewalled one accepts nothing and would otherwise hold the window for a minute.</summary>
    internal static readonly TimeSpan Timeout = TimeSpan.FromSeconds(8);

    /// <summary>The attempts worth making, in order. A key login never falls back to the
    /// other services: the key has no meaning there. An entered port is tried only on the
    /// service it belongs to; the others use their own, each listed once.</summary>
    internal static IReadOnlyList<(RemoteProtocol Protocol, int Port)> Plan(RemoteProfile entered)
    {
        // A port counts as the user's own only when it differs from the default of the entered
        // protocol; e.g. SFTP on 2222 is custom, FTP on 21 is not.
        var custom = entered.Port != RemoteProtocols.DefaultPort(entered.Protocol);
        // Explicit FTPS and plain FTP share service 1, so a custom port 2121 entered for FTP is
        // also tried for explicit FTPS, while SFTP and implicit FTPS keep 22 and 990.
        int PortFor(RemoteProtocol protocol) =>
            custom && Service(protocol) == Service(entered.Protocol) ? entered.Port : RemoteProtocols.DefaultPort(protocol);
        // Any key file restricts the plan to SFTP, even when the entered protocol is FTP or FTPS.
        if (!string.IsNullOrEmpty(entered.KeyFile))
            return [(RemoteProtocol.Sftp, PortFor(RemoteProtocol.Sftp))];
        return [.. RemoteProtocols.All.Select(p => (p, PortFor(p)))];
    }

    /// <summary>The service a protocol runs on: SSH, plain FTP, or FTPS. A non-standard
    /// port is the user's own, so it belongs to a service rather than to a slot in the list.</summary>
    static int Service(RemoteProtocol protocol) => protocol switch
    {
        RemoteProtocol.Sftp => 0,
        RemoteProtocol.FtpsImplicit => 2,
        _ => 1,
    };

    internal static async Task<RemoteProbeResult> TryAsync(RemoteProfile entered, string password,
        RemoteProtocol protocol, int port, CancellationToken token)
    {
        // No saved fingerprint: the test starts without one and learns it from the service.
        var profile = entered with { Protocol = protocol, Port = port, TrustedFingerprint = null };
        string? fingerprint = null;
        // The linked source ends an attempt either when the caller cancels or after the eight
        // seconds, whichever comes first.
        using var limit = CancellationTokenSource.CreateLinkedTokenSource(token);
        limit.CancelAfter(Timeout);
        try
        {
            IRemoteClient client;
            try
            {
                client = await RemoteClients.ConnectAsync(profile, password, limit.Token, Timeout);
            }
            catch (RemoteTrustException ex)
            {
                // The service answered with a key of its own: redo the attempt with it, or the
                // report would call a working server broken over a key it was never asked to match.
                fingerprint = ex.Fingerprint;
                // The retry shares the same limit, so both connects together stay within one
                // timeout; a second trust failure falls to the outer catch.
                client = await RemoteClients.ConnectAsync(profile with { TrustedFingerprint = fingerprint }, password, limit.Token, Timeout);
            }
            try
            {
                // Listing the root proves the login grants access, not only that the handshake
                // succeeded.
                var entries = await client.ListAsync("/", limit.Token);
                // The fingerprint is appended only when the service presented one the test had to
                // accept.
                var fingerprintNote = fingerprint is null ? "" : $" · Fingerabdruck {fingerprint}";
                return new(protocol, port, true, $"Anmeldung und Ordnerliste funktionieren ({entries.Count} Einträge in „/“){fingerprintNote}.", fingerprint);
            }
            finally { await client.DisposeAsync(); }
        }
        catch (Exception ex) when (!token.IsCancellationRequested)
        {
            // Only the exception type is logged, so host names, users and messages stay out of the
            // log.
            DiagnosticLog.Write("remote.probe", $"protocol={protocol} port={port} error={ex.GetType().Name}");
            return new(protocol, port, false, Reason(ex, profile, port), fingerprint);
        }
    }

    /// <summary>A sentence about what a failure means, rather than the library's words.</summary>
    static string Reason(Exception ex, RemoteProfile profile, int port)
    {
        var protocol = profile.Protocol;
        // Key problems already carry a message meant for the user, so it is passed through
        // unchanged.
        if (ex is RemoteKeyPassphraseException || ex is FileNotFoundException || (ex is InvalidOperationException && profile.UsesKey))
            return ex.Message;
        // Libraries often wrap the socket error one level deep, so the inner exception is checked
        // too.
        var socket = ex as SocketException ?? ex.InnerException as SocketException;
        if (socket?.SocketErrorCode == SocketError.ConnectionRefused)
            return $"Port {port} ist geschlossen – dieser Dienst läuft dort nicht.";
        if (socket?.SocketErrorCode is SocketError.HostNotFound or SocketError.NoData)
            return "Der Servername ist unbekannt.";
        // The limit's cancellation arrives here as OperationCanceledException, which is why it
        // reads as no answer rather than as an abort.
        if (ex is OperationCanceledException or TimeoutException or SshOperationTimeoutException || socket?.SocketErrorCode == SocketError.TimedOut)
            return $"Keine Antwort auf Port {port} (geschlossen oder von einer Firewall verworfen).";
        // Key logins get the shared description, which can speak about the key instead of the
        // password.
        if (ex is SshAuthenticationException && profile.UsesKey)
            return RemoteErrors.Describe(ex, profile);
        if (ex is SshAuthenticationException or FtpAuthenticationException)
            return "Der Dienst antwortet, aber die Anmeldung wurde abgelehnt (Benutzername oder Passwort; manche Anbieter haben für SFTP eigene Zugangsdaten).";
        // Checked after authentication, since an authentication failure is also an SshException
        // and would otherwise be misreported.
        if (protocol == RemoteProtocol.Sftp && ex is SshConnectionException or SshException)
            return $"Auf Port {port} antwortet kein SSH-Dienst.";
        if (protocol == RemoteProtocol.FtpsExplicit && ex is FtpCommandException or FtpSecurityNotAvailableException or AuthenticationException)
            return "Der FTP-Server bietet kein TLS an (keine Verschlüsselung möglich).";
        if (protocol == RemoteProtocol.FtpsImplicit && ex is IOException or AuthenticationException)
            return $"Auf Port {port} spricht der Server kein TLS.";
        // Anything not recognized above gets the general description.
        return RemoteErrors.Describe(ex);
    }
}
