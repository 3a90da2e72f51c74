using Avalonia.Threading;

namespace ElriTra;

public sealed partial class MainWindow
{
    /// <summary>
    /// Clears up after a finished update and, for the portable build, looks for a newer one in the background. A
    /// failure is only logged, so an unreachable update address never holds up or disturbs the start.
    /// </summary>
    internal void StartUpdateChecks()
    {
        PortableDistribution.CleanUpAfterUpdate();
        // Written on every start, so the log shows the check ran even where only the portable build is updated.
        DiagnosticLog.Write("update.check", $"{UpdateCheck.RunningVersion} portable={PortableDistribution.IsPortable} {UpdateCheck.Endpoint}");
        if (!PortableDistribution.IsPortable) return;
        _ = Task.Run(CheckForUpdateAsync);
    }

    private async Task CheckForUpdateAsync()
    {
        var download = Path.Combine(Path.GetTempPath(), "ElriTra-" + Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            var running = UpdateCheck.RunningVersion;
            var manifest = await UpdateCheck.FindNewerAsync(running);
            if (manifest is null)
            {
                DiagnosticLog.Write("update.none", running.ToString());
                return;
            }
            DiagnosticLog.Write("update.found", manifest.Version);
            // An update that cannot be copied into the program folder is not offered.
            if (!PortableDistribution.CanReplaceExecutable())
            {
                DiagnosticLog.Write("update.readonly", "the program folder is not writable");
                return;
            }
            var accepted = await Dispatcher.UIThread.InvokeAsync(() => Dialogs.Confirm(this, "Update verfügbar",
                $"ElriTra {manifest.Version} ist verfügbar (installiert: {running}).\nJetzt herunterladen und ElriTra neu starten?",
                "Jetzt aktualisieren", "Später"));
            if (!accepted) return;
            await UpdateCheck.DownloadAsync(manifest, download);
            PortableDistribution.Replace(download);
            DiagnosticLog.Write("update.replaced", manifest.Version);
            PortableDistribution.StartReplaced();
            await Dispatcher.UIThread.InvokeAsync(Close);
        }
        catch (Exception exception)
        {
            DiagnosticLog.Exception("update.failed", exception);
        }
        finally
        {
            try { File.Delete(download); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        }
    }
}
