namespace ElriTra;

/// <summary>
/// Schreibt Inhalt in eine bestehende Datei, statt sie neu anzulegen. Der neue Inhalt liegt dabei zuerst in einer Zwischendatei.
/// </summary>
internal static class FileWriting
{
    /// <summary>Schreibt <paramref name="content"/> in die bestehende Datei unter <paramref name="path"/>; fehlt sie, wird sie angelegt.</summary>
    internal static void WriteKeepingIt(string path, byte[] content)
    {
        if (!File.Exists(path))
        {
            // A new file is written directly, with no temporary copy, since there is no old
            // content to lose.
            File.WriteAllBytes(path, content);
            return;
        }
        // Die Zwischendatei trägt den Dateinamen, damit ein liegen gebliebener Rest neben der Datei erkennbar ist.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions { Mode = FileMode.CreateNew, Access = FileAccess.Write, Share = FileShare.None };
        if (!OperatingSystem.IsWindows())
        {
            options.UnixCreateMode = UnixFileMode.UserWrite | UnixFileMode.UserRead;
        }
        try
        {
            using (var stream = new FileStream(temp, options))
            {
                stream.Write(content);
            }
        }
        catch
        {
            ForgetLeftovers(temp);
            throw;
        }
        FileStream target;
        try
        {
            // In die bestehende Datei schreiben statt sie zu ersetzen, damit die Datei selbst mit ihren Rechten bleibt.
            target = new FileStream(path, FileMode.Open, FileAccess.Write, FileShare.Read);
        }
        catch
        {
            ForgetLeftovers(temp);
            throw;
        }
        try
        {
            using (target)
            using (var source = File.OpenRead(temp))
            {
                source.CopyTo(target);
                // Truncation is needed when the new content is shorter than the old; otherwise old
                // trailing bytes would remain.
                target.SetLength(source.Length);
                // Flush(true) pushes the data to disk before the temporary copy is deleted.
                target.Flush(true);
            }
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException)
        {
            // The temporary file is kept deliberately here, because the target may be half written
            // and the copy is the only complete text; its path goes into the message.
            throw new IOException(exception.Message + "\nDer Text ist vollständig gesichert in: " + temp, exception);
        }
        ForgetLeftovers(temp);
    }

    /// <summary>Löscht die Zwischendatei; Fehler beim Löschen bleiben still.</summary>
    internal static void ForgetLeftovers(string file)
    {
        try
        {
            File.Delete(file);
        }
        catch (IOException)
        {
        }
        catch (UnauthorizedAccessException)
        {
        }
    }
}
