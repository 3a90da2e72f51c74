using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Versioning;

namespace ElriTra;

/// <summary>
/// Saving into a file that only an administrator may write (Windows): the program starts itself elevated with
/// <c>--elevated-writer TARGET SOURCE</c>, and that instance copies the prepared content into the file.
/// </summary>
[SupportedOSPlatform("windows")]
internal static class ElevatedWriter
{
    /// <summary>The elevated side: writes SOURCE's bytes into TARGET; the exit code is 0 on success.</summary>
    internal static int Serve(string[] args)
    {
        if (args is not [_, var target, var source])
            return 2;
        try
        {
            FileWriting.WriteKeepingIt(target, File.ReadAllBytes(source));
            return 0;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            return 1;
        }
    }

    /// <summary>Writes <paramref name="content"/> into <paramref name="path"/> through an elevated instance; false when refused or failed.</summary>
    internal static bool Write(string path, byte[] content)
    {
        var source = Path.Combine(Path.GetTempPath(), "ElriTra-" + Guid.NewGuid().ToString("N") + ".tmp");
        File.WriteAllBytes(source, content);
        try
        {
            using var process = Process.Start(new ProcessStartInfo(Environment.ProcessPath!)
            {
                UseShellExecute = true,
                Verb = "runas",
                Arguments = $"--elevated-writer \"{path}\" \"{source}\"",
            });
            process!.WaitForExit();
            return process.ExitCode == 0;
        }
        catch (Win32Exception)
        {
            // The user declined the elevation prompt.
            return false;
        }
        finally
        {
            FileWriting.ForgetLeftovers(source);
        }
    }
}
