/*
 * Starts the relay built under stubs/ShareRelay as a child `dotnet` process and reads its standard
 * output until it reports the address it is listening on. It then publishes that address in
 * ELRITRA_SHARE_URL, with a ws scheme and the document path added. If no address line arrives
 * within 60 seconds, the constructor disposes what it started and throws with the output collected
 * so far. Dispose clears the variable and kills the whole process tree.
 */
using System.Diagnostics;

namespace ElriTra.Tests;

/// <summary>Runs the relay stand-in (stubs/ShareRelay, built along with the tests) on a free loopback port and points
/// ELRITRA_SHARE_URL at it; stops it again on dispose.</summary>
public sealed class ShareRelayProcess : IDisposable
{
    private readonly Process process;

    public ShareRelayProcess()
    {
        string root = AppContext.BaseDirectory;
        while (!Directory.Exists(Path.Combine(root, "stubs", "ShareRelay"))) root = Path.GetDirectoryName(Path.TrimEndingDirectorySeparator(root))!;
        // The tests run from tests/ElriTra.Tests/bin/CONFIGURATION/net10.0; the relay is built the same way.
        string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name;
        // Port 0 lets the operating system pick a free port, so the real address is only known
        // from the output line.
        process = new Process { StartInfo = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(root, "stubs", "ShareRelay", "bin", configuration, "net10.0", "ShareRelay.dll"), "--urls", "http://127.0.0.1:0" },
            RedirectStandardOutput = true, UseShellExecute = false,
        } };
        TaskCompletionSource<string> listening = new(TaskCreationOptions.RunContinuationsAsynchronously);
        System.Text.StringBuilder log = new();
        process.OutputDataReceived += (_, e) =>
        {
            log.AppendLine(e.Data);
            if (e.Data?.IndexOf("Now listening on: ", StringComparison.Ordinal) is >= 0 and int at) listening.TrySetResult(e.Data[(at + 18)..].Trim());
        };
        process.Start();
        process.BeginOutputReadLine();
        // The constructor fails here, so no one would hold the object to dispose it later; the
        // process is stopped before throwing.
        if (!listening.Task.Wait(TimeSpan.FromSeconds(60))) { Dispose(); throw new TimeoutException("The share relay did not start." + log); }
        Environment.SetEnvironmentVariable("ELRITRA_SHARE_URL", listening.Task.Result.Replace("http://", "ws://") + "/ElriTra/ShareDoc.ashx");
    }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable("ELRITRA_SHARE_URL", null);
        // Kill throws InvalidOperationException when the process has already gone, and that case
        // needs no further cleanup.
        try { process.Kill(entireProcessTree: true); process.WaitForExit(5000); } catch (InvalidOperationException) { }
        process.Dispose();
    }
}
