/*
 * Builds and runs the update server project with `dotnet run`, passing a port, the version to
 * publish and a temp folder. InitializeAsync waits for a line starting with "Listening" before
 * setting ELRITRA_UPDATE_URL, and fails if the process exits or three minutes pass first.
 * DisposeAsync clears the variable, kills the process tree and deletes the folder.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace ElriTra.Tests;

/// <summary>Runs the stand-in update server (stubs/UpdateServer) on a free loopback port, publishing
/// <see cref="Version"/> into a temp folder, and points ELRITRA_UPDATE_URL at it until disposed.</summary>
public sealed class StandInUpdateServer : IAsyncLifetime
{
    /// <summary>
    /// This version is passed to the server, and the update tests compare what they find against
    /// it.
    /// </summary>
    internal static readonly Version Version = new(1, 2, 3, 4);
    private readonly TempFolder folder = new();
    private Process? process;

    internal string PublishedFile(string name) => Path.Combine(folder.Path, "Portable", name);

    public async ValueTask InitializeAsync()
    {
        // Binding port 0 and reading the assigned port finds a free one; the probe is stopped so
        // the server can bind that port itself.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        var port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!Directory.Exists(Path.Combine(root.FullName, "stubs", "UpdateServer"))) root = root.Parent!;
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        foreach (var argument in new[] { "run", "--project", Path.Combine(root.FullName, "stubs", "UpdateServer"), "--",
            port.ToString(), Version.ToString(), folder.Path })
            start.ArgumentList.Add(argument);
        // The test run's own MSBuild settings would steer the nested build.
        foreach (var name in start.Environment.Keys.Where(name => name.StartsWith("MSBuild", StringComparison.OrdinalIgnoreCase)).ToList())
            start.Environment.Remove(name);
        // The test runs the server with `dotnet run`, which builds the project first; this is why
        // the wait below allows minutes.
        var listening = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var output = new StringBuilder();
        process = Process.Start(start)!;
        DataReceivedEventHandler collect = (_, e) =>
        {
            // The "Listening" line only completes the wait. Other lines are kept for the error
            // message, under a lock because stdout and stderr events can arrive on different
            // threads.
            if (e.Data?.StartsWith("Listening", StringComparison.Ordinal) == true) listening.TrySetResult();
            else lock (output) output.AppendLine(e.Data);
        };
        process.OutputDataReceived += collect;
        process.ErrorDataReceived += collect;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Whichever task finishes first decides the outcome; a process exit or the delay both mean
        // the server is not serving.
        if (await Task.WhenAny(listening.Task, process.WaitForExitAsync(), Task.Delay(TimeSpan.FromMinutes(3))) != listening.Task)
            throw new InvalidOperationException("The stand-in update server did not start:\n" + output);
        Environment.SetEnvironmentVariable("ELRITRA_UPDATE_URL", $"http://127.0.0.1:{port}/");
    }

    public ValueTask DisposeAsync()
    {
        Environment.SetEnvironmentVariable("ELRITRA_UPDATE_URL", null);
        // Kill and wait only while the process is still running.
        if (process is { HasExited: false })
        {
            process.Kill(true);
            process.WaitForExit();
        }
        process?.Dispose();
        folder.Dispose();
        return default;
    }
}
