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
        Assert.Equal(0, session.ActiveTab);
        next.Save(session);
        Assert.Single(Directory.GetFiles(temp.Path, "*.json"));
    }

    [Fact]
    public void AnUnreadableSessionIsKeptAndReported()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("broken.json"), "{ not json");
        using var store = new SessionStore(temp.Path);

        Assert.Null(store.Recover());

        Assert.Contains("broken.json", store.RecoveryWarning);
        Assert.True(File.Exists(temp.File("broken.json")));
    }
}
