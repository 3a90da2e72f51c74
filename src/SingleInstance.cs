using System.IO.Pipes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace ElriTra;

/// <summary>
/// One running instance per user: the first start holds a lock file and listens on a local pipe; a later start sends its
/// arguments there and ends.
/// </summary>
internal static class SingleInstance
{
    private static FileStream? instanceLock;
    private static CancellationTokenSource? listening;

    private static string Folder => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "ElriTra");

    /// <summary>The pipe name follows the user and the lock's folder, so two users (or two homes) never meet.</summary>
    private static string PipeName => "ElriTra-" + Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(Environment.UserName + "|" + Folder)), 0, 8);

    /// <summary>
    /// Takes the lock and returns false for the first instance. Otherwise hands the arguments (paths made absolute) to the
    /// running instance and returns true once it has taken them; false when it does not answer within <paramref name="timeoutMs"/>.
    /// </summary>
    internal static bool TryHandOff(string[] args, int timeoutMs)
    {
        try
        {
            Directory.CreateDirectory(Folder);
            instanceLock = new FileStream(Path.Combine(Folder, "instance.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
            return false;
        }
        catch (IOException)
        {
        }
        var files = args.Select(a => a.Contains("://", StringComparison.Ordinal) ? a : Path.GetFullPath(a)).ToArray();
        try
        {
            using var pipe = new NamedPipeClientStream(".", PipeName, PipeDirection.InOut, PipeOptions.CurrentUserOnly);
            pipe.Connect(timeoutMs);
            var message = JsonSerializer.SerializeToUtf8Bytes(files);
            pipe.Write(BitConverter.GetBytes(message.Length));
            pipe.Write(message);
            pipe.Flush();
            return pipe.ReadByte() == 1;
        }
        catch (Exception exception) when (exception is IOException or TimeoutException or UnauthorizedAccessException)
        {
            DiagnosticLog.Write("instance.handoff.failed", exception.Message);
            return false;
        }
    }

    /// <summary>Passes every later start's arguments to <paramref name="received"/>, called off the UI thread.</summary>
    internal static void Listen(Action<string[]> received)
    {
        var stop = new CancellationTokenSource();
        listening = stop;
        _ = Task.Run(async () =>
        {
            while (!stop.IsCancellationRequested)
            {
                try
                {
                    await using var pipe = new NamedPipeServerStream(PipeName, PipeDirection.InOut, 1, PipeTransmissionMode.Byte,
                        PipeOptions.Asynchronous | PipeOptions.CurrentUserOnly);
                    await pipe.WaitForConnectionAsync(stop.Token);
                    var length = new byte[4];
                    await pipe.ReadExactlyAsync(length, stop.Token);
                    var message = new byte[BitConverter.ToInt32(length)];
                    await pipe.ReadExactlyAsync(message, stop.Token);
                    received(JsonSerializer.Deserialize<string[]>(message) ?? []);
                    pipe.WriteByte(1);
                    await pipe.FlushAsync(stop.Token);
                }
                catch (OperationCanceledException)
                {
                }
                catch (Exception exception) when (exception is IOException or JsonException or OverflowException or ArgumentException)
                {
                    DiagnosticLog.Exception("instance.listen", exception);
                }
            }
        });
    }

    /// <summary>Stops listening and frees the lock, so a new process becomes the first instance.</summary>
    internal static void Release()
    {
        listening?.Cancel();
        listening = null;
        instanceLock?.Dispose();
        instanceLock = null;
    }
}
