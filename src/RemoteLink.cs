using ElriTra.Remote;

namespace ElriTra;

/// <summary>
/// Ties a document's local working copy to the file on the server it came from: the saved site,
/// the address, and the server's state when the copy was opened or last saved.
/// </summary>
internal sealed class RemoteLink
{
    internal RemoteLink(Guid siteId, RemoteUrl url, RemoteFileState? state)
    {
        SiteId = siteId;
        Url = url;
        State = state;
    }

    internal Guid SiteId { get; }
    internal RemoteUrl Url { get; }

    /// <summary>What the next save compares the server's file against; null uploads without asking.</summary>
    internal RemoteFileState? State { get; set; }

    /// <summary>Set while a save uploads, so a second save does not upload in parallel.</summary>
    internal bool Uploading { get; set; }
}
