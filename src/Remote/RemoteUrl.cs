namespace ElriTra.Remote;

/// <summary>An address of a file on a server, as it appears in the path box and in the
/// title of a window: <c>sftp://user@server/folder/file.txt</c>. None of these services
/// is reachable as a normal path, so the whole application has to recognize the form.</summary>
internal sealed record RemoteUrl(RemoteProtocol Protocol, string Host, int Port, string User, string Path)
{
    /// <summary>The address as it is written, with a non-default port and an account name.</summary>
    public override string ToString()
    {
        // Each segment is escaped on its own so the slashes survive; e.g. "a b/c" becomes
        // "a%20b/c".
        var encoded = string.Join('/', Path.Split('/').Select(Uri.EscapeDataString));
        // UriBuilder leaves out a port that is the scheme's default, and the custom schemes sftp
        // and ftpes have no known default, so their port stays visible.
        var builder = new UriBuilder(RemoteProtocols.Scheme(Protocol), Host, Port, encoded.StartsWith('/') ? encoded : "/" + encoded)
        {
            UserName = Uri.EscapeDataString(User),
        };
        // AbsoluteUri keeps the escaped form, so the text parses back to the same path.
        return builder.Uri.AbsoluteUri;
    }

    /// <summary>Reads an address, or <c>null</c> when the text is not one. A password in
    /// the address is refused: no other program looks at it, so it would end up on screen.</summary>
    internal static RemoteUrl? TryParse(string text)
    {
        if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || RemoteProtocols.FromScheme(uri.Scheme) is not { } protocol)
            return null;
        // Any colon in the user part is taken as a password, even an empty one.
        if (uri.UserInfo.Contains(':'))
            return null;
        // Schemes the platform does not know report a port of -1 when none is written, so the
        // protocol's own default is used.
        var port = uri.IsDefaultPort || uri.Port < 0 ? RemoteProtocols.DefaultPort(protocol) : uri.Port;
        return new(protocol, uri.Host, port, Uri.UnescapeDataString(uri.UserInfo), Uri.UnescapeDataString(uri.AbsolutePath));
    }

    /// <summary>The last part of the path, the file name shown in the window title.</summary>
    internal string FileName => System.IO.Path.GetFileName(Path.TrimEnd('/'));
}
