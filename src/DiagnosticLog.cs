namespace ElriTra;

/// <summary>
/// Writes one line per event to <c>ElriTra.log</c> in the user's local application data folder. Usable before any
/// window exists; a failure to log is never passed on.
/// </summary>
internal static class DiagnosticLog
{
    private static readonly object gate = new();
    private static StreamWriter? writer;

    internal static string FilePath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ElriTra", "ElriTra.log");

    internal static void Write(string evt, string detail)
    {
        lock (gate)
        {
            try
            {
                if (writer is null)
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
                    writer = new StreamWriter(new FileStream(FilePath, FileMode.Append, FileAccess.Write, FileShare.ReadWrite)) { AutoFlush = true };
                }
                writer.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{Environment.ProcessId}] {evt}: {detail.ReplaceLineEndings(" | ")}");
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
            }
        }
    }

    internal static void Exception(string evt, Exception exception) => Write(evt, exception.ToString());

    /// <summary>Flushes and closes the log; a later <see cref="Write"/> opens it again.</summary>
    internal static void Stop()
    {
        lock (gate)
        {
            try { writer?.Dispose(); }
            catch (IOException) { }
            writer = null;
        }
    }
}
