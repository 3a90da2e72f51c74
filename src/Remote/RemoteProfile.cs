namespace ElriTra.Remote;

/// <summary>A saved connection. The password never lives in the settings file as such:
/// it is protected with the operating system's key for the current user, so the file
/// cannot be read on another machine and another account does not get the password either.</summary>
internal sealed record RemoteProfile
{
    /// <summary>A stable handle, so renaming a connection keeps the windows open on it.</summary>
    public Guid Id { get; init; } = Guid.NewGuid();

    /// <summary>What the connection is called in the list.</summary>
    public string Name { get; init; } = "";

    /// <summary>SFTP, plain FTP, explicit TLS or implicit TLS.</summary>
    public RemoteProtocol Protocol { get; init; } = RemoteProtocol.Sftp;

    /// <summary>The server name or address, without scheme, user or port.</summary>
    public string Host { get; init; } = "";

    /// <summary>The port of the service.</summary>
    public int Port { get; init; } = 22;

    /// <summary>The account. Empty for a server open to the public.</summary>
    public string User { get; init; } = "";

    /// <summary>Whether the password is kept between runs.</summary>
    public bool SavePassword { get; init; } = true;

    /// <summary>The server key or certificate fingerprint accepted the first time; empty
    /// until then.</summary>
    public string? TrustedFingerprint { get; init; }

    /// <summary>The password, protected with <see cref="System.Security.Cryptography.ProtectedData"/>.
    /// Empty when nothing is saved.</summary>
    public string? ProtectedPassword { get; init; }

    /// <summary>The folder the first browser opens in.</summary>
    public string LastFolder { get; init; } = "/";

    /// <summary>A private key file used for SFTP instead of the password, empty for the
    /// password login. The file is referenced, never copied; whether its contents are valid
    /// is checked when a connection is made, not when the profile is saved.</summary>
    public string? KeyFile { get; init; }

    /// <summary>True when the login uses the key in <see cref="KeyFile"/> instead of the
    /// password. FTP and FTPS have no such login, so a key set on any of them is kept in the
    /// profile but does not get used.</summary>
    internal bool UsesKey => Protocol == RemoteProtocol.Sftp && !string.IsNullOrEmpty(KeyFile);

    /// <summary>The address of a file on this connection.</summary>
    internal RemoteUrl UrlOf(string path) => new(Protocol, Host, Port, User, path);

    /// <summary>True when a given address means this connection, so the password can be reused.</summary>
    internal bool Matches(RemoteUrl url) =>
        url.Protocol == Protocol && url.Port == Port && string.Equals(url.Host, Host, StringComparison.OrdinalIgnoreCase) && url.User == User;
}
