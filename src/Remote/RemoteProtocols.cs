namespace ElriTra.Remote;

/// <summary>What is known about each protocol on its own.</summary>
internal static class RemoteProtocols
{
    /// <summary>The protocols in the order the window offers them. SFTP leads: the
    /// connection picks the most secure entry that works, so the list opens with it.</summary>
    internal static readonly RemoteProtocol[] All =
    {
        RemoteProtocol.Sftp,
        RemoteProtocol.FtpsExplicit,
        RemoteProtocol.FtpsImplicit,
        RemoteProtocol.Ftp,
    };

    /// <summary>The port a protocol listens on when no port is given.</summary>
    internal static int DefaultPort(RemoteProtocol protocol) => protocol switch
    {
        RemoteProtocol.Sftp => 22,
        RemoteProtocol.FtpsImplicit => 990,
        _ => 21,
    };

    /// <summary>The name shown for a protocol in the window, with what it means.</summary>
    internal static string Label(RemoteProtocol protocol) => protocol switch
    {
        RemoteProtocol.Sftp => "SFTP – über SSH",
        RemoteProtocol.FtpsExplicit => "FTPS – FTP mit TLS (explizit)",
        RemoteProtocol.FtpsImplicit => "FTPS – implizites TLS",
        _ => "FTP – unverschlüsselt",
    };

    /// <summary>The scheme used in a path, in clipboard-able text.</summary>
    internal static string Scheme(RemoteProtocol protocol) => protocol switch
    {
        RemoteProtocol.Sftp => "sftp",
        RemoteProtocol.FtpsExplicit => "ftpes",
        RemoteProtocol.FtpsImplicit => "ftps",
        _ => "ftp",
    };

    /// <summary>The protocol behind a path scheme.</summary>
    internal static RemoteProtocol? FromScheme(string scheme) => scheme.ToLowerInvariant() switch
    {
        "sftp" => RemoteProtocol.Sftp,
        "ftpes" => RemoteProtocol.FtpsExplicit,
        "ftps" => RemoteProtocol.FtpsImplicit,
        "ftp" => RemoteProtocol.Ftp,
        _ => null,
    };
}
