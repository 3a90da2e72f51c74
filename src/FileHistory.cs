using System.Buffers.Binary;
using System.Globalization;
using System.IO.Compression;

namespace ElriTra;

/// <summary>
/// Jede echte Überschreibung hält die alte Fassung unter <see cref="Root"/> fest. Je Datei gibt es einen Ordner
/// (<see cref="FolderOf(string)"/>) und je Fassung einen komprimierten Schnappschuss. Dazu kommt <c>path.txt</c> mit dem Namen,
/// unter dem die Datei gesichert wurde. Vorhandene Fassungen werden nie überschrieben.
/// </summary>
internal sealed class FileHistory
{
    internal const int DefaultRetentionDays = 7;
    internal const int MaxRetentionDays = 3650;
    internal const long MaxFileBytes = 20971520L;
    private const string PathFileName = "path.txt";
    private const string VersionExtension = ".version.gz";
    private const string NameFormat = "yyyyMMdd'T'HHmmssfff";

    public FileHistory(string root) { Root = root; RetentionDays = DefaultRetentionDays; }

    /// <summary>Aufbewahrung in Tagen; bei 0 entstehen keine neuen Fassungen.</summary>
    internal int RetentionDays { get; set; }

    internal string Root { get; }

    /// <summary>
    /// Hält die bisherige Fassung unter <paramref name="key"/> fest. Der Rückgabewert sagt, ob überhaupt etwas gesichert wurde.
    /// </summary>
    /// <param name="path">Tatsächliche Datei unter diesem Namen, Quelle für die Fassung.</param>
    /// <param name="newContent">Was die Datei danach enthält. Ist es dasselbe wie vorher, wurde nichts überschrieben und es entsteht keine Fassung.</param>
    /// <param name="key">Ordnerschlüssel, also der Name, unter dem der Inhalt zuvor geöffnet war; <c>null</c> heißt wie <paramref name="path"/>.</param>
    internal bool Keep(string path, ReadOnlySpan<byte> newContent, string? key = null)
    {
        if (RetentionDays <= 0)
        {
            return false;
        }

        var info = new FileInfo(path);
        if (!info.Exists || info.Length > MaxFileBytes)
        {
            return false;
        }
        // The whole old file is read into memory; the MaxFileBytes check above bounds this to 20
        // MiB.
        var old = File.ReadAllBytes(path);
        if (old.AsSpan().SequenceEqual(newContent))
        {
            return false;
        }
        key ??= path;
        var folder = FolderOf(key);
        CreatePrivateDirectory(Root);
        CreatePrivateDirectory(folder);
        var pathFile = Path.Combine(folder, PathFileName);
        if (!File.Exists(pathFile))
        {
            // Written only once per folder; later saves under the same key never rewrite it,
            // because CreateNew would fail on an existing file.
            WritePrivate(pathFile, System.Text.Encoding.UTF8.GetBytes(key), compress: false);
        }
        // Gleicht die neuste Fassung schon dem alten Inhalt, entsteht keine zweite.
        var latest = Versions(folder, key).FirstOrDefault();
        // The size check comes before decompressing, so an unchanged latest version is found
        // without reading every archive whose length differs.
        if (latest is not null && latest.Size == old.Length && Read(latest).AsSpan().SequenceEqual(old))
        {
            return false;
        }
        // Die Zeilenzahl der alten Fassung wird jetzt einmal gemessen und in den Dateinamen geschrieben, statt bei jedem Aufklappen
        // des Fassungsmenüs die ganze Datei nachzudekodieren. Die Zeitmarke im Namen ist auf die Millisekunde genau; ist sie schon
        // vergeben, wird sie um je eine Millisekunde weitergeschoben.
        var lines = LineCount(TextFileEncoding.Decode(old).Text);
        var at = DateTime.UtcNow;
        // The wildcard also matches an existing name with a line-count suffix, so two saves in the
        // same millisecond get stamps one millisecond apart, e.g. 20240101T120000000 and
        // 20240101T120000001.
        while (Directory.EnumerateFiles(folder, $"{at.ToString(NameFormat, CultureInfo.InvariantCulture)}*").Any())
        {
            at = at.AddMilliseconds(1);
        }
        var version = Path.Combine(folder, $"{at.ToString(NameFormat, CultureInfo.InvariantCulture)}_{lines}{VersionExtension}");
        WritePrivate(version, old, compress: true);
        // The version file's write time carries the old file's last write time, which Versions
        // reports as SavedAt; the stamp in the name is the moment of replacement.
        File.SetLastWriteTimeUtc(version, info.LastWriteTimeUtc);
        return true;
    }

    /// <summary>Entpackt eine Fassung; wirft die FileSystem-Ausnahmen, die der Aufrufer zu fangen hat.</summary>
    internal static byte[] Read(FileVersion version)
    {
        using var source = File.OpenRead(version.VersionPath);
        using var zip = new GZipStream(source, CompressionMode.Decompress);
        using var result = new MemoryStream();
        zip.CopyTo(result);
        return result.ToArray();
    }

    /// <summary>Alle Fassungen, neuste zuerst. Ordner ohne <c>path.txt</c> werden übergangen.</summary>
    internal IReadOnlyList<FileVersion> All()
    {
        if (!Directory.Exists(Root))
        {
            return Array.Empty<FileVersion>();
        }
        var result = new List<FileVersion>();
        foreach (var folder in Directory.EnumerateDirectories(Root))
        {
            var pathFile = Path.Combine(folder, PathFileName);
            if (!File.Exists(pathFile))
            {
                continue;
            }
            try
            {
                result.AddRange(Versions(folder, File.ReadAllText(pathFile, System.Text.Encoding.UTF8)));
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Exception("history.read", exception);
            }
        }
        return [.. result.OrderByDescending(v => v.ReplacedAt)];
    }

    /// <summary>Löscht alles, was länger als <see cref="RetentionDays"/> Tage alt ist, samt leeren Ordnern. Bei Aufbewahrung 0 wird alles gelöscht.</summary>
    internal int CleanUp()
    {
        if (!Directory.Exists(Root))
        {
            return 0;
        }
        // Math.Max keeps a negative RetentionDays from moving the threshold into the future.
        var threshold = DateTime.UtcNow.AddDays(-Math.Max(0, RetentionDays));
        var removed = 0;
        foreach (var folder in Directory.EnumerateDirectories(Root).ToList())
        {
            try
            {
                foreach (var version in Directory.EnumerateFiles(folder, "*" + VersionExtension).ToList())
                {
                    // RetentionDays <= 0 löscht auch die mit kaputtem Namen; sonst bleiben diese stehen.
                    if (RetentionDays > 0 && (ReplacedAtOf(version) is not DateTime at || at >= threshold))
                    {
                        continue;
                    }
                    File.Delete(version);
                    removed++;
                }
                // The folder, path.txt included, is removed once no version file is left in it.
                if (!Directory.EnumerateFiles(folder, "*" + VersionExtension).Any())
                {
                    Directory.Delete(folder, true);
                }
            }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Exception("history.cleanup", exception);
            }
        }
        return removed;
    }

    private string FolderOf(string path)
    {
        var key = OperatingSystem.IsWindows() ? path.ToUpperInvariant() : path;
        // The key is the first 16 bytes of a SHA-256 over the name, as 32 lowercase hex
        // characters; on Windows the name is upper-cased first, so two spellings of one path share
        // a folder.
        return Path.Combine(Root, Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(key)), 0, 16).ToLowerInvariant());
    }

    private static IEnumerable<FileVersion> Versions(string folder, string originalPath)
        => Directory.EnumerateFiles(folder, "*" + VersionExtension)
            .Select(file => (file, at: ReplacedAtOf(file)))
            .Where(v => v.at is not null)
            .Select(v => new FileVersion(originalPath, v.file, File.GetLastWriteTime(v.file), v.at!.Value.ToLocalTime(), OriginalSize(v.file), LinesOf(v.file)))
            .OrderByDescending(v => v.ReplacedAt);

    /// <summary>Zeilenzahl: leer oder ohne Zeilenende ist 1, jede echte Umbrechung zählt einmal dazu.</summary>
    internal static int LineCount(string text)
    {
        var lines = 1;
        for (var i = 0; i < text.Length; i++)
        {
            // A lone CR counts as a break, and CRLF counts once through its LF; "a\r\nb\rc" gives
            // 3.
            if (text[i] == '\n' || (text[i] == '\r' && (i + 1 == text.Length || text[i + 1] != '\n')))
            {
                lines++;
            }
        }
        return lines;
    }

    private static string StemOf(string file)
        => Path.GetFileName(file).EndsWith(VersionExtension, StringComparison.OrdinalIgnoreCase)
            ? Path.GetFileName(file)[..^VersionExtension.Length]
            : "";

    private static int? LinesOf(string file)
        => StemOf(file).Split('_') is [_, var part]
            && int.TryParse(part, NumberStyles.None, CultureInfo.InvariantCulture, out var lines)
            ? lines
            : null;

    /// <summary>Länge der Fassung aus dem gzip-Anhang (letzte vier Bytes); so zeigt das Menü die Größe, ohne jede Datei zu entpacken.</summary>
    private static long OriginalSize(string file)
    {
        try
        {
            using var stream = File.OpenRead(file);
            if (stream.Length < 4)
            {
                return 0;
            }
            Span<byte> trailer = stackalloc byte[4];
            stream.Seek(-4, SeekOrigin.End);
            stream.ReadExactly(trailer);
            return BinaryPrimitives.ReadUInt32LittleEndian(trailer);
        }
        catch (IOException)
        {
            return 0;
        }
    }

    private static DateTime? ReplacedAtOf(string file)
        => DateTime.TryParseExact(StemOf(file).Split('_')[0], NameFormat, CultureInfo.InvariantCulture, DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var at) ? at : null;

    private static void CreatePrivateDirectory(string path)
    {
        if (OperatingSystem.IsWindows())
        {
            Directory.CreateDirectory(path);
            return;
        }
        const UnixFileMode mode = UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute;
        Directory.CreateDirectory(path, mode);
        // The mode passed to CreateDirectory can be narrowed by the umask and does not apply to a
        // directory that already exists, so it is set explicitly.
        if (File.GetUnixFileMode(path) != mode)
        {
            File.SetUnixFileMode(path, mode);
        }
    }

    private static void WritePrivate(string path, byte[] content, bool compress)
    {
        // CreateNew fails on an existing name rather than overwrite it, which keeps existing
        // versions untouched.
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        using var stream = new FileStream(path, options);
        try
        {
            if (compress)
            {
                // The gzip stream has to be disposed, writing its trailer, before the outer stream
                // closes; leaveOpen lets the outer using close the file afterwards.
                using var zip = new GZipStream(stream, CompressionLevel.Optimal, leaveOpen: true);
                zip.Write(content);
            }
            else
            {
                stream.Write(content);
            }
        }
        catch
        {
            // Halb geschriebene Fassungen nicht liegen lassen.
            // An dieser Stelle ist noch nichts überschrieben, also ist das Löschen hier sicher.
            stream.Dispose();
            try { File.Delete(path); } catch (IOException) { } catch (UnauthorizedAccessException) { }
            throw;
        }
    }

    internal sealed record FileVersion(string OriginalPath, string VersionPath, DateTime SavedAt, DateTime ReplacedAt, long Size, int? Lines);
}
