using System.Diagnostics;

namespace ElriTra;

/// <summary>Keeps a one-file portable app replaceable while its own process is running.</summary>
internal static class PortableDistribution
{
    internal const string PublishedFileName = "ElriTra-Portable.exe";
    internal const string UpdatePlatform = "windows-x64-portable";
    internal const string DownloadFolder = "Portable/";

    /// <summary>
    /// An empty assembly location means the app runs as a single-file bundle, so only that Windows
    /// build counts as portable.
    /// </summary>
    internal static bool IsPortable { get; } = OperatingSystem.IsWindows()
        && string.IsNullOrEmpty(typeof(PortableDistribution).Assembly.Location);

    private static string ExecutablePath => Environment.ProcessPath
        ?? throw new InvalidOperationException("Der eigene Programmpfad ist unbekannt.");
    /// <summary>
    /// The staged and previous copies sit beside the executable so every move stays in one folder.
    /// </summary>
    private static string StagedPath => ExecutablePath + ".new";
    private static string PreviousPath => ExecutablePath + ".old";

    /// <summary>Checks that the program folder is writable before a download is copied.</summary>
    internal static bool CanReplaceExecutable()
    {
        try
        {
            // The random name keeps the probe from colliding with an existing file, and
            // DeleteOnClose removes it again.
            var probe = Path.Combine(Path.GetDirectoryName(ExecutablePath)!,
                ".elritra-write-test-" + Guid.NewGuid().ToString("N"));
            using (new FileStream(probe, FileMode.CreateNew, FileAccess.Write, FileShare.None, 1,
                FileOptions.DeleteOnClose)) { }
            return true;
        }
        catch { return false; }
    }

    /// <summary>Stages first, then performs two ordinary moves. If the final move
    /// fails, the original is moved back so the current process can safely finish.</summary>
    internal static void Replace(string downloadedExePath)
    {
        var current = ExecutablePath;
        var staged = StagedPath;
        var previous = PreviousPath;
        // Copying first means a failed copy leaves the running executable untouched.
        File.Copy(downloadedExePath, staged, true);
        // File.Move does not overwrite, so an old copy from an earlier update must go first.
        if (File.Exists(previous)) File.Delete(previous);
        // A running executable can be renamed but not overwritten, so it is moved aside first.
        File.Move(current, previous);
        try { File.Move(staged, current); }
        catch
        {
            // Restores the original name so the program folder still holds a working executable.
            File.Move(previous, current);
            throw;
        }
    }

    /// <summary>Releases the single-instance lock before starting the replaced executable,
    /// so the new process is not handed off to this one.</summary>
    internal static void StartReplaced()
    {
        // Without this release the new process would hand its launch back to this one and exit.
        SingleInstance.Release();
        Process.Start(new ProcessStartInfo(ExecutablePath)
        {
            UseShellExecute = false,
            WorkingDirectory = Path.GetDirectoryName(ExecutablePath)!,
        });
    }

    /// <summary>Windows keeps the old executable locked until its process exits. Retry
    /// for up to 30 seconds; failure is not user-facing.</summary>
    internal static void CleanUpAfterUpdate()
    {
        if (!IsPortable) return;
        // Runs in the background so startup is not held up by up to 30 seconds of retries.
        _ = Task.Run(async () =>
        {
            for (var attempt = 0; attempt < 30; attempt++)
            {
                // The non-short-circuit & tries both deletions on every attempt, even when the
                // first fails.
                if (TryDelete(PreviousPath) & TryDelete(StagedPath)) break;
                await Task.Delay(TimeSpan.FromSeconds(1));
            }
            DeleteStaleExtractionDirectories();
        });
    }

    private static bool TryDelete(string path)
    {
        try
        {
            // A file that is already gone counts as deleted.
            if (File.Exists(path)) File.Delete(path);
            return true;
        }
        catch { return false; }
    }

    /// <summary>Removes extraction folders of this executable, found through the loaded
    /// libSkiaSharp.dll, that are no longer in use.</summary>
    private static void DeleteStaleExtractionDirectories()
    {
        try
        {
            // The folder holding the loaded native library is the current extraction folder.
            var currentLibraryDirectory = Process.GetCurrentProcess().Modules
                .Cast<ProcessModule>()
                .Where(module => string.Equals(module.ModuleName, "libSkiaSharp.dll",
                    StringComparison.OrdinalIgnoreCase))
                .Select(module => Path.GetDirectoryName(module.FileName))
                .FirstOrDefault();
            var root = currentLibraryDirectory is null
                ? null : Path.GetDirectoryName(currentLibraryDirectory);
            // Only runs when the layout is root/folder with root inside a ".net" directory, so
            // unrelated folders are never touched.
            if (currentLibraryDirectory is null || root is null ||
                !string.Equals(Path.GetFileName(Path.GetDirectoryName(root)), ".net",
                    StringComparison.OrdinalIgnoreCase))
                return;
            foreach (var directory in Directory.EnumerateDirectories(root))
            {
                // The current folder is skipped without probing, since its files are loaded.
                if (string.Equals(directory, currentLibraryDirectory,
                    StringComparison.OrdinalIgnoreCase) || IsInUse(directory))
                    continue;
                Directory.Delete(directory, true);
                DiagnosticLog.Write("portable.cleanup", directory);
            }
        }
        catch (Exception ex) { DiagnosticLog.Write("portable.cleanup.failed", ex.Message); }
    }

    private static bool IsInUse(string directory)
    {
        foreach (var file in Directory.EnumerateFiles(directory, "*", SearchOption.AllDirectories))
        {
            // Any file that cannot be opened exclusively means another process still holds the
            // folder.
            try { using (new FileStream(file, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { } }
            catch { return true; }
        }
        return false;
    }
}
