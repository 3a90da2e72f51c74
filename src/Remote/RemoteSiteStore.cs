/*
 * Keeps remote site profiles as a JSON list in a state directory and keeps their passwords out of
 * that list in plain text. Load reads the file and falls back to an empty list on read or parse
 * errors, while Save writes a uniquely named temporary file and then moves it over the target. On
 * Windows, passwords are DPAPI-encrypted into the profile's ProtectedPassword as Base64. Elsewhere
 * they go to the secret-tool keyring, keyed by the profile Id. The profile returned by
 * WithPassword is the one to put into the list passed to Save.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElriTra.Remote;

internal sealed record RemoteFileState(long Size, DateTime? ModifiedUtc)
{
    /// <summary>
    /// Sizes must match exactly, and timestamps count only when both sides have one, with a
    /// tolerance under one second. For example, 10:00:00.4 and 10:00:01.2 differ by 0.8 s and
    /// match, but a full 1.0 s difference does not.
    /// </summary>
    internal bool SameAs(RemoteFileState other) =>
        Size == other.Size &&
        (ModifiedUtc is null || other.ModifiedUtc is null ||
         Math.Abs((ModifiedUtc.Value - other.ModifiedUtc.Value).TotalSeconds) < 1);

    /// <summary>
    /// Sizes use German digit grouping, so 1234567 becomes "1.234.567 Bytes", and the time is shown
    /// in local time.
    /// </summary>
    internal string Describe() =>
        ModifiedUtc is { } modified
            ? $"{Size.ToString("N0", CultureInfo.GetCultureInfo("de-DE"))} Bytes, geändert {modified.ToLocalTime():dd.MM.yyyy HH:mm:ss}"
            : Size.ToString("N0", CultureInfo.GetCultureInfo("de-DE")) + " Bytes";
}

internal sealed record RemoteEntry(
    string Name,
    string Path,
    bool IsDirectory,
    long Size,
    DateTime? ModifiedUtc);

internal sealed class RemoteSiteStore
{
    /// <summary>
    /// DPAPI needs these exact bytes to decrypt. Changing them makes every stored blob fail in
    /// Unprotect, so GetPassword then returns null.
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("ElriTra.RemoteSite.v1");

    private string stateDirectory;
    private readonly string path;

    public RemoteSiteStore(string stateDirectory)
    {
        this.stateDirectory = stateDirectory;
        path = Path.Combine(this.stateDirectory, "remote-sites.json");
    }

    internal System.Collections.Generic.IReadOnlyList<RemoteProfile> Load()
    {
        try
        {
            // A missing file gives an empty array, and a file holding JSON null gives an empty
            // list. Exceptions other than the three caught types propagate.
            return File.Exists(path)
                ? JsonSerializer.Deserialize<System.Collections.Generic.List<RemoteProfile>>(File.ReadAllText(path))
                    ?? new System.Collections.Generic.List<RemoteProfile>()
                : System.Array.Empty<RemoteProfile>();
        }
        catch (Exception exception) when (exception is IOException or JsonException or UnauthorizedAccessException)
        {
            DiagnosticLog.Exception("remote.sites.load", exception);
            return System.Array.Empty<RemoteProfile>();
        }
    }

    /// <summary>Atomic: a crash mid-write can neither corrupt the existing
    /// file nor leave it half written.</summary>
    internal void Save(System.Collections.Generic.IEnumerable<RemoteProfile> profiles)
    {
        Directory.CreateDirectory(stateDirectory);
        // The random suffix keeps concurrent saves apart, and CreateNew fails rather than reuse an
        // existing file.
        var temporaryPath = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        var options = new FileStreamOptions
        {
            Mode = FileMode.CreateNew,
            Access = FileAccess.Write,
            Share = FileShare.None
        };
        if (!OperatingSystem.IsWindows())
        {
            // The file may reference SFTP key paths — user only.
            options.UnixCreateMode = UnixFileMode.UserRead | UnixFileMode.UserWrite;
        }
        try
        {
            using (var stream = new FileStream(temporaryPath, options))
            {
                JsonSerializer.Serialize(stream, profiles.ToList(), new JsonSerializerOptions { WriteIndented = true });
            }
            // The move replaces the target in one step. If serialization throws first, the old
            // file stays untouched.
            File.Move(temporaryPath, path, overwrite: true);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, so only failed saves
            // delete it here.
            if (File.Exists(temporaryPath))
            {
                File.Delete(temporaryPath);
            }
        }
    }

    /// <summary>The stored password, or null when none is saved. Linux
    /// passwords live in the OS keyring, Windows uses DPAPI under the user
    /// account — never plain text in our files.</summary>
    internal string? GetPassword(RemoteProfile profile)
    {
        // With saving disabled this returns null even if a keyring entry or blob still exists.
        if (!profile.SavePassword)
        {
            return null;
        }
        try
        {
            if (OperatingSystem.IsWindows())
            {
                string? stored = profile.ProtectedPassword;
                return stored is { Length: > 0 } ? Unprotect(stored) : null;
            }
            // Off Windows, the password is looked up in the keyring by Id.
            return KeyringLookup(profile.Id);
        }
        catch (Exception exception)
        {
            // Any failure, such as a missing tool, timeout, bad Base64 or DPAPI error, is logged
            // and reported as no password.
            DiagnosticLog.Exception("remote.password.read", exception);
            return null;
        }
    }

    /// <summary>Stores or forgets the profile password according to the user
    /// choice. Returns the profile to write back into the site list — its
    /// ProtectedPassword holds the DPAPI blob on Windows and is empty on
    /// Linux, where the password sits in the keyring.</summary>
    internal RemoteProfile WithPassword(RemoteProfile profile, string? password)
    {
        if (OperatingSystem.IsWindows())
        {
            // When saving is off or the password is empty, the blob becomes null, which forgets
            // it.
            return profile with
            {
                ProtectedPassword = profile.SavePassword && !string.IsNullOrEmpty(password) ? Protect(password!) : null
            };
        }
        if (profile.SavePassword && !string.IsNullOrEmpty(password))
        {
            // Store failures throw to the caller, while clearing failures are only logged.
            KeyringStore(profile, password!);
        }
        else
        {
            TryKeyringClear(profile.Id);
        }
        // Off Windows the profile never carries a blob.
        return profile with { ProtectedPassword = null };
    }

    /// <summary>Removes the stored password — called when a site is deleted
    /// so no secret outlives its configuration.</summary>
    internal void Forget(RemoteProfile profile)
    {
        // On Windows the blob lives inside the profile itself, so removing the profile from the
        // list is enough.
        if (!OperatingSystem.IsWindows())
        {
            TryKeyringClear(profile.Id);
        }
    }

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string Protect(string password) =>
        Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(password), Entropy, DataProtectionScope.CurrentUser));

    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    private static string Unprotect(string stored) =>
        Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(stored), Entropy, DataProtectionScope.CurrentUser));

    // --- Linux keyring via secret-tool (libsecret-tools) ---

    private static void KeyringStore(RemoteProfile profile, string password)
    {
        // The password goes through standard input, not the argument list. The attributes
        // application, elritra, remote-site and the Id as 32 hex digits identify the entry, the
        // same as in lookup and clear.
        var (code, _, error) = SecretTool(password, "store", "--label=ElriTra: " + profile.Name, "application", "elritra", "remote-site", profile.Id.ToString("N"));
        if (code != 0)
        {
            throw new InvalidOperationException("Das Passwort konnte nicht im Schlüsselbund gespeichert werden: " + error.Trim());
        }
    }

    private static string? KeyringLookup(Guid id)
    {
        var (code, output, _) = SecretTool(null, "lookup", "application", "elritra", "remote-site", id.ToString("N"));
        // A nonzero exit or empty output means no entry.
        return code == 0 && output.Length > 0 ? output : null;
    }

    private static void TryKeyringClear(Guid id)
    {
        try
        {
            // The exit code is ignored, and clearing with no existing entry is not an error here.
            SecretTool(null, "clear", "application", "elritra", "remote-site", id.ToString("N"));
        }
        catch (Exception exception)
        {
            DiagnosticLog.Exception("remote.password.clear", exception);
        }
    }

    private static (int Code, string Output, string Error) SecretTool(string? input, params string[] arguments)
    {
        var startInfo = new System.Diagnostics.ProcessStartInfo("secret-tool")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false
        };
        foreach (string argument in arguments)
        {
            // ArgumentList passes each value as a separate argument, so spaces in the label need
            // no quoting.
            startInfo.ArgumentList.Add(argument);
        }
        System.Diagnostics.Process process;
        try
        {
            // A failed start, for example when the tool is not installed, becomes an
            // InvalidOperationException carrying an install hint.
            process = System.Diagnostics.Process.Start(startInfo) ?? throw new InvalidOperationException();
        }
        catch (Exception exception) when (exception is System.ComponentModel.Win32Exception or InvalidOperationException)
        {
            throw new InvalidOperationException(
                "Zum Speichern von Passwörtern unter Linux wird secret-tool benötigt (sudo apt install libsecret-tools).",
                exception);
        }
        using (process)
        {
            if (input is not null)
            {
                process.StandardInput.Write(input);
            }
            // Closing standard input signals the end of input, including when no input is given,
            // so the tool does not wait for more.
            process.StandardInput.Close();
            // Both streams are read before waiting, so a full pipe cannot block the process from
            // exiting.
            var output = process.StandardOutput.ReadToEndAsync();
            var error = process.StandardError.ReadToEndAsync();
            // After 15 seconds, for example with a locked keyring waiting on a prompt, the process
            // is killed. A Kill on an already exited process is ignored.
            if (!process.WaitForExit(15000))
            {
                try { process.Kill(); } catch (InvalidOperationException) { }
                throw new TimeoutException("secret-tool antwortet nicht (Schlüsselbund gesperrt?).");
            }
            // The process has exited, so Result collects the finished reads.
            return (process.ExitCode, output.Result, error.Result);
        }
    }
}
