/*
 * Describes path-based remote file access: listing, whole-file transfer as byte arrays, and state
 * lookup, all cancellable and disposed asynchronously.
 */
namespace ElriTra.Remote;

internal interface IRemoteClient : IAsyncDisposable
{
    Task<IReadOnlyList<RemoteEntry>> ListAsync(string path, CancellationToken token);
    /// <summary>
    /// Returns the whole file content in one array, not as a stream.
    /// </summary>
    Task<byte[]> DownloadAsync(string path, CancellationToken token);
    Task UploadAsync(string path, byte[] content, CancellationToken token);
    Task<RemoteFileState> StatAsync(string path, CancellationToken token);
}
