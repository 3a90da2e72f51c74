/*
 * Keeps the open documents as one JSON snapshot per running instance in a shared directory, each
 * paired with a .lock file that its owner holds exclusively. Recover merges every snapshot whose
 * lock can be taken and keeps those locks, so no other instance can claim the same files. Save
 * replaces this instance's snapshot through a temporary file and only then deletes the merged
 * ones. Dispose releases the locks but leaves the snapshot for the next start.
 */
using System.Text;
using System.Text.Json;
namespace ElriTra;

internal sealed record SavedDocument(string Path, string Name, string Text, string Language, int CodePage, bool HasBom, bool Dirty, int CaretOffset, bool WordWrap, string? BaselineText = null, string? RemoteUrl = null, Guid? RemoteSite = null, long? RemoteSize = null, DateTime? RemoteModified = null);
internal sealed record SavedSession(int FormatVersion, List<SavedDocument> Documents, int ActiveTab, double FontSize);

internal sealed class SessionStore : IDisposable
{
    private readonly string directory;
    private readonly string path;
    /// <summary>
    /// Held with FileShare.None until Dispose, so Recover in other instances cannot open it and
    /// skips this instance's snapshot.
    /// </summary>
    private readonly FileStream ownerLock;
    private readonly object gate = new();
    private bool disposed;
    internal string? RecoveryWarning { get; private set; }
    /// <summary>
    /// Snapshots merged by Recover, with their still-held lock streams; the first Save that gets
    /// through them, or Dispose, empties the list.
    /// </summary>
    private readonly List<(string Path, string Lock, FileStream Stream)> recovered = new();

    internal SessionStore(string directory)
    {
        this.directory = directory;
        Directory.CreateDirectory(directory);
        path = System.IO.Path.Combine(directory, Guid.NewGuid().ToString("N") + ".json");
        ownerLock = new FileStream(path + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    internal SavedSession? Recover()
    {
        var documents = new List<SavedDocument>();
        int active = 0; double fontSize = 15;
        // Oldest first, so later snapshots' documents come after earlier ones and the newest valid
        // snapshot supplies the font size.
        foreach (var file in Directory.EnumerateFiles(directory, "*.json").OrderBy(File.GetLastWriteTimeUtc))
        {
            FileStream lockHandle;
            try { lockHandle = new FileStream(file + ".lock", FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None); }
            catch (IOException) { continue; } // another running owner
            try
            {
                var session = JsonSerializer.Deserialize<SavedSession>(File.ReadAllText(file))!;
                if (session is null || session.FormatVersion != 1 || session.Documents is null || session.Documents.Any(d => d is null || d.Text is null || d.Name is null || d.Language is null))
                    throw new InvalidDataException("Ungültiges Sitzungsformat.");
                // This only checks that each code page is available; an unknown one throws and
                // rejects the whole snapshot.
                foreach (var document in session.Documents) Encoding.GetEncoding(document.CodePage);
                // The tab index is clamped into this session's range and shifted by the documents
                // already merged, e.g. 3 earlier documents and ActiveTab 1 give 4. A session without
                // documents has no tab and leaves the earlier one active.
                if (session.Documents.Count > 0) active = documents.Count + Math.Clamp(session.ActiveTab, 0, Math.Max(0, session.Documents.Count - 1));
                documents.AddRange(session.Documents);
                fontSize = double.IsFinite(session.FontSize) ? Math.Clamp(session.FontSize, 8, 48) : 15;
                recovered.Add((file, file + ".lock", lockHandle));
            }
            catch (Exception ex) when (ex is IOException or JsonException or InvalidDataException or UnauthorizedAccessException or ArgumentException or NotSupportedException)
            {
                // A rejected snapshot stays on disk and its lock is released, so a later start
                // tries it again; only the last such file is named in the warning.
                lockHandle.Dispose(); RecoveryWarning = "Eine Sitzung konnte nicht gelesen werden; ihre Sicherung bleibt erhalten: " + file;
            }
        }
        return documents.Count == 0 ? null : new SavedSession(1, documents, active, fontSize);
    }

    /// <summary>
    /// Runs on the thread pool; the gate lock serializes it with other saves and with Dispose.
    /// </summary>
    internal Task SaveAsync(SavedSession session) => Task.Run(() => Save(session));

    internal void Save(SavedSession session)
    {
        lock (gate)
        {
            ObjectDisposedException.ThrowIf(disposed, this);
            string temp = path + ".tmp";
            try
            {
                using (var stream = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
                {
                    JsonSerializer.Serialize(stream, session);
                    // Flushing to disk before the move keeps a crash from leaving a truncated
                    // snapshot under the real name.
                    stream.Flush(true);
                }
                File.Move(temp, path, true);
                // Recovered sessions are deleted only after the snapshot containing
                // their documents is safely committed.
                foreach (var old in recovered.ToArray())
                {
                    // The snapshot is deleted while its lock is still held, so no other instance
                    // can recover it in between; if this throws, it and the rest stay in the list
                    // for the next Save.
                    File.Delete(old.Path);
                    old.Stream.Dispose();
                    recovered.Remove(old);
                    try { File.Delete(old.Lock); } catch (IOException) { }
                }
            }
            finally { if (File.Exists(temp)) File.Delete(temp); }
        }
    }

    public void Dispose()
    {
        lock (gate)
        {
            if (disposed) return;
            disposed = true;
            foreach (var old in recovered) old.Stream.Dispose();
            recovered.Clear();
            // Only the lock is deleted; the snapshot at path remains for recovery.
            ownerLock.Dispose(); try { File.Delete(path + ".lock"); } catch (IOException) { }
        }
    }
}
