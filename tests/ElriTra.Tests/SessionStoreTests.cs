/*
 * Tests how SessionStore recovers sessions from a folder of JSON files. A session saved by a store
 * that is still open is left alone, and it becomes recoverable only after that store is disposed.
 * Unreadable files are kept on disk and named in RecoveryWarning. A newer session without
 * documents does not stop the recovery of a session that has documents.
 */
using System.Text.Json;

namespace ElriTra.Tests;

public sealed class SessionStoreTests
{
    [Fact]
    public void ACrashedSessionIsRecoveredOnceAndALiveOneIsLeftAlone()
    {
        using var temp = new TempFolder();
        var unsaved = new SavedDocument("", "Neu 1", "unsaved text", "Text", 65001, false, true, 4, false);
        var crashed = new SessionStore(temp.Path);
        crashed.Save(new SavedSession(1, [unsaved], 5, 15));

        using (var other = new SessionStore(temp.Path))
            Assert.Null(other.Recover());
        crashed.Dispose();

        using var next = new SessionStore(temp.Path);
        var session = next.Recover();

        Assert.NotNull(session);
        Assert.Equal("unsaved text", Assert.Single(session.Documents).Text);
        // Only one document is recovered, so the active tab must be 0, the only index that fits.
        Assert.Equal(0, session.ActiveTab);
        next.Save(session);
        // Saving the recovered session leaves a single JSON file, so the recovered file is taken
        // over rather than duplicated.
        Assert.Single(Directory.GetFiles(temp.Path, "*.json"));
    }

    [Fact]
    public void AnUnreadableSessionIsKeptAndReported()
    {
        using var temp = new TempFolder();
        // A code page this platform lacks makes a session as unreadable as broken JSON.
        var foreign = new SavedDocument("", "Neu 1", "text", "Text", 12345, false, true, 0, false);
        File.WriteAllText(temp.File("codepage.json"), JsonSerializer.Serialize(new SavedSession(1, [foreign], 0, 15)));
        File.SetLastWriteTimeUtc(temp.File("codepage.json"), DateTime.UtcNow.AddMinutes(-1));
        File.WriteAllText(temp.File("broken.json"), "{ not json");
        using var store = new SessionStore(temp.Path);

        Assert.Null(store.Recover());

        // The warning names the broken file, and neither unreadable file is deleted.
        Assert.Contains("broken.json", store.RecoveryWarning);
        Assert.True(File.Exists(temp.File("broken.json")));
        Assert.True(File.Exists(temp.File("codepage.json")));
        // FileMode.Open requires the lock file to exist, and FileShare.None succeeds only if the
        // store no longer holds that file open.
        using (new FileStream(temp.File("codepage.json.lock"), FileMode.Open, FileAccess.ReadWrite, FileShare.None)) { }
    }

    [Fact]
    public void ALaterSessionWithoutDocumentsLeavesTheEarlierActiveTab()
    {
        using var temp = new TempFolder();
        SavedDocument Unsaved(string text) => new("", text, text, "Text", 65001, false, true, 0, false);
        File.WriteAllText(temp.File("older.json"), JsonSerializer.Serialize(new SavedSession(1, [Unsaved("eins"), Unsaved("zwei")], 0, 15)));
        // Dating older.json a minute back makes newer.json the later session; the ! requires
        // Recover to return a session even though the newest file has no documents.
        File.SetLastWriteTimeUtc(temp.File("older.json"), DateTime.UtcNow.AddMinutes(-1));
        File.WriteAllText(temp.File("newer.json"), JsonSerializer.Serialize(new SavedSession(1, [], 0, 15)));
        using var store = new SessionStore(temp.Path);

        Assert.Equal(0, store.Recover()!.ActiveTab);
    }
}
