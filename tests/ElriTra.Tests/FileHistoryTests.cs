/*
 * Checks the store that keeps a file's previous content before it is overwritten. Keep records the
 * old bytes, FileWriting replaces the file, and CleanUp deletes versions older than the retention
 * period together with their emptied folders.
 */
using System.Globalization;
using System.Text;

namespace ElriTra.Tests;

public sealed class FileHistoryTests
{
    [Fact]
    public void SavingKeepsTheReplacedFileAsAVersionAndCleanUpRemovesOldOnes()
    {
        using var temp = new TempFolder();
        var file = temp.File("notes.txt");
        File.WriteAllText(file, "first\r\nsecond");
        var history = new FileHistory(temp.File("history"));
        var next = Encoding.UTF8.GetBytes("first\r\nsecond\r\nthird");

        Assert.True(history.Keep(file, next));
        FileWriting.WriteKeepingIt(file, next);

        Assert.Equal("first\r\nsecond\r\nthird", File.ReadAllText(file));
        var version = Assert.Single(history.All());
        // The kept version is the old text: "first", CRLF and "second" make 13 bytes on two lines.
        Assert.Equal((file, 2, 13L), (version.OriginalPath, version.Lines, version.Size));
        Assert.Equal("first\r\nsecond", Encoding.UTF8.GetString(FileHistory.Read(version)));
        // The file already holds exactly these bytes, so there is nothing new to keep.
        Assert.False(history.Keep(file, next));
        Assert.Empty(Directory.GetFiles(temp.Path, "*.tmp"));

        Assert.Equal(0, history.CleanUp());
        var stamp = DateTime.UtcNow.AddDays(-FileHistory.DefaultRetentionDays - 1).ToString("yyyyMMdd'T'HHmmssfff", CultureInfo.InvariantCulture);
        // The version's file name starts with a UTC timestamp. Renaming it to one a day past the
        // default retention makes CleanUp treat it as expired.
        File.Move(version.VersionPath, Path.Combine(Path.GetDirectoryName(version.VersionPath)!, stamp + "_2.version.gz"));
        Assert.Equal(1, history.CleanUp());
        Assert.Empty(history.All());
        Assert.Empty(Directory.GetDirectories(history.Root));
    }

    [Fact]
    public void RetentionZeroKeepsNoVersionAndCleansUpEverything()
    {
        using var temp = new TempFolder();
        var file = temp.File("a.txt");
        File.WriteAllText(file, "old");
        var history = new FileHistory(temp.File("history"));
        Assert.True(history.Keep(file, "new"u8));

        // With retention 0, Keep stores nothing and every existing version counts as expired.
        history.RetentionDays = 0;

        Assert.False(history.Keep(file, "newer"u8));
        Assert.Equal(1, history.CleanUp());
        Assert.Empty(history.All());
    }
}
