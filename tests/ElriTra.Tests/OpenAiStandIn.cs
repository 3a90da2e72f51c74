/*
 * The constructor starts a Python script as a child process, blocks until the script prints its
 * address as the first line on stdout, and meanwhile counts request lines from stderr on a
 * background reader.
 */
using System.Diagnostics;

namespace ElriTra.Tests;

/// <summary>
/// Runs stubs/OpenAiStandIn on a free loopback port, points OPENAI_BASE_URL and OPENAI_API_KEY at
/// it and stops it on dispose. Posts counts the requests it logged.
/// </summary>
public sealed class OpenAiStandIn : IDisposable
{
    private readonly Process process;
    /// <summary>
    /// This counter is incremented by the stderr callback through Interlocked and read through
    /// Volatile.Read, so test threads see the current count.
    /// </summary>
    private int posts;

    public int Posts => Volatile.Read(ref posts);

    public OpenAiStandIn()
    {
        var root = AppContext.BaseDirectory;
        // The loop walks up from the test binaries until it finds a folder that contains "stubs";
        // at the file-system root GetDirectoryName returns null and the constructor throws.
        while (!Directory.Exists(Path.Combine(root, "stubs")))
        {
            root = Path.GetDirectoryName(root) ?? throw new DirectoryNotFoundException("stubs");
        }
        process = Process.Start(new ProcessStartInfo("python3", [Path.Combine(root, "stubs", "OpenAiStandIn", "openai_standin.py")])
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true
        })!;
        process.ErrorDataReceived += (_, e) =>
        {
            if (e.Data?.Contains("POST /v1/responses") == true) Interlocked.Increment(ref posts);
        };
        // Reading stderr starts before the blocking stdout read, so request lines are counted from
        // the very first one.
        process.BeginErrorReadLine();
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", process.StandardOutput.ReadLine() ?? throw new InvalidOperationException("The OpenAI stand-in did not start."));
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", "test-key");
    }

    public void Dispose()
    {
        // The variables are cleared before the process is killed, so later code no longer finds
        // the address of a stopped server.
        Environment.SetEnvironmentVariable("OPENAI_BASE_URL", null);
        Environment.SetEnvironmentVariable("OPENAI_API_KEY", null);
        process.Kill();
        process.WaitForExit();
        process.Dispose();
    }
}
