namespace ElriTra.Share;

/// <summary>Connecting to a shared document failed. Code is the relay's error code (e.g. "room-not-found"),
/// null when the connection itself failed.</summary>
internal sealed class ShareException(string message, string? code) : Exception(message)
{
    public string? Code { get; } = code;
}
