/*
 * Points XDG_DATA_HOME at a temp folder and checks that a hand-off fails while nothing listens. It
 * then listens and checks that a second start's arguments arrive with relative paths made absolute
 * and URLs unchanged. The finally block releases the listener and restores the variable.
 */
namespace ElriTra.Tests;

public sealed class SingleInstanceTests
{
    [Fact]
    public void ASecondStartHandsItsFilesToTheFirst()
    {
        using var temp = new TempFolder();
        var before = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", temp.Path);
        try
        {
            Assert.False(SingleInstance.TryHandOff([], 1000));
            var received = new TaskCompletionSource<string[]>();
            SingleInstance.Listen(files => received.TrySetResult(files));

            Assert.True(SingleInstance.TryHandOff(["notes.txt", "sftp://host/a.txt"], 5000));

            Assert.Equal([Path.GetFullPath("notes.txt"), "sftp://host/a.txt"], received.Task.Result);
        }
        finally
        {
            SingleInstance.Release();
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", before);
        }
    }
}
