using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.LogicalTree;
using ElriTra.Remote;

namespace ElriTra.Tests;

/// <summary>Sharing and server files through the main window: its share panel against the relay stand-in, a server
/// file against a loopback FTP server.</summary>
public sealed class MainWindowShareTests : IClassFixture<ShareRelayProcess>
{
    // The relay runs once for all these tests; the window finds it through ELRITRA_SHARE_URL.
    public MainWindowShareTests(ShareRelayProcess relay) { }

    [AvaloniaFact]
    public async Task TwoWindowsShareADocumentThroughThePanelAndSeeEachOthersTyping()
    {
        using var temp = new TempFolder();
        var (owner, guest) = await ShareThroughThePanel(temp, "246 802 468");

        Type(guest, " Welt");
        await Until(() => owner.Current().Editor.Text == "Hallo Welt");
        Type(owner, "!");
        await Until(() => guest.Current().Editor.Text == "Hallo Welt!");

        // Undo in a shared document takes back only the own edit, for everyone.
        guest.Activate();
        guest.Focused();
        guest.KeyPressQwerty(PhysicalKey.Z, RawInputModifiers.Control);
        await Until(() => owner.Current().Editor.Text == "Hallo!");
        Assert.Equal("Hallo!", guest.Current().Editor.Text);
        owner.Close();
        guest.Close();
    }

    [AvaloniaFact]
    public async Task WhenTheOwnerStopsSharingTheGuestKeepsAPlainLocalDocument()
    {
        using var temp = new TempFolder();
        var (owner, guest) = await ShareThroughThePanel(temp, "135 791 357");
        var shared = guest.Current();

        owner.Field<ToggleButton>("shareButton").Press();
        Find<Button>(owner, b => Equals(b.Content, "Teilen beenden")).Press();

        await Until(() => shared.Share is null);
        Assert.Empty(owner.OwnedWindows);
        Assert.Equal(("Hallo", true, false), (shared.Editor.Text, shared.Dirty, shared.ShareBanner.IsVisible));
        Assert.Contains(shared, guest.Field<List<Document>>("documents"));
        Assert.Equal((null, false), (owner.Current().Share, owner.Current().ShareBanner.IsVisible));
        // The text is the guest's own now: typing no longer reaches the former owner.
        Type(guest, "?");
        await Task.Delay(300);
        Assert.Equal("Hallo", owner.Current().Editor.Text);
        owner.Close();
        guest.Close();
    }

    [AvaloniaFact]
    public async Task AServerFileOpenedInTheBrowserIsSavedBackAndAChangeOnTheServerIsAskedAbout()
    {
        using var temp = new TempFolder();
        string files = Directory.CreateDirectory(temp.File("files")).FullName, onServer = Path.Combine(files, "a.txt");
        File.WriteAllText(onServer, "eins\n");
        using var server = LocalServer.Ftp(files, temp.Path);
        var profile = new RemoteProfile { Name = "Test", Protocol = RemoteProtocol.Ftp, Host = "127.0.0.1", Port = server.Port, User = "elri" };
        var window = WindowHarness.Open(temp.File("state"));
        window.Field<RemoteConnector>("remote").Update(profile);

        // As the browser hands over a file: its profile, its open connection and the entry.
        await using (var client = await RemoteClients.ConnectAsync(profile, "geheim", CancellationToken.None))
            Assert.True(await (Task<bool>)window.Call("OpenRemoteEntryAsync", profile, client, new RemoteEntry("a.txt", "/a.txt", false, 5, null))!);
        Type(window, "zwei\n");
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        Answer(await Dialog(window, "Passwort"), "geheim", "Verbinden");
        await Until(() => ServerText(onServer) == "eins\nzwei\n" && !window.Current().Dirty);

        // Someone else changes the file on the server meanwhile.
        File.WriteAllText(onServer, "anders\n");
        File.SetLastWriteTimeUtc(onServer, DateTime.UtcNow.AddMinutes(5));
        Type(window, "drei\n");
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);
        Answer(await Dialog(window, "Passwort"), "geheim", "Verbinden");
        var question = await Dialog(window, "Datei auf dem Server geändert");
        Assert.Equal("anders\n", File.ReadAllText(onServer));
        Answer(question, null, "Überschreiben");
        await Until(() => ServerText(onServer) == "eins\nzwei\ndrei\n" && !window.Current().Dirty);
        window.Close();
    }

    /// <summary>Anna shares a file through the panel's start side under the given number, Bert joins it through the
    /// join side in a window of his own.</summary>
    private static async Task<(MainWindow Owner, MainWindow Guest)> ShareThroughThePanel(TempFolder temp, string room)
    {
        File.WriteAllText(temp.File("brief.txt"), "Hallo");
        var owner = WindowHarness.Open(temp.File("anna"), temp.File("brief.txt"));
        owner.Field<ToggleButton>("shareButton").Press();
        Named(owner, "Nummer zum Teilen").Text = room;
        Find<Button>(owner, b => Equals(b.Content, "Teilen starten")).Press();
        await Until(() => owner.Current().Share is { IsConnected: true });

        var guest = WindowHarness.Open(temp.File("bert"));
        guest.Field<ToggleButton>("shareButton").Press();
        Find<ToggleButton>(guest, b => Equals(b.Content, "Einer Sitzung beitreten")).Press();
        Named(guest, "Nummer des geteilten Dokuments").Text = room;
        Find<Button>(guest, b => Equals(b.Content, "Beitreten")).Press();
        await Until(() => guest.Current().Share is { IsConnected: true } && owner.Current().Share!.Participants.Count == 2);
        Assert.Equal("Hallo", guest.Current().Editor.Text);
        return (owner, guest);
    }

    private static void Type(MainWindow window, string text)
    {
        window.Activate();
        var editor = window.Focused();
        editor.CaretOffset = editor.Document.TextLength;
        window.KeyTextInput(text);
    }

    // The FTP server replaces a file on upload: for a moment it is not there.
    private static string ServerText(string path)
    {
        try { return File.ReadAllText(path); } catch (FileNotFoundException) { return ""; }
    }

    private static T Find<T>(Window root, Func<T, bool> match) => root.GetLogicalDescendants().OfType<T>().First(match);

    private static TextBox Named(Window root, string name) => Find<TextBox>(root, b => AutomationProperties.GetName(b) == name);

    private static async Task Until(Func<bool> condition)
    {
        for (int i = 0; i < 1000 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    /// <summary>The dialog with this title that the window shows, waited for.</summary>
    private static async Task<Window> Dialog(MainWindow window, string title)
    {
        Window? found = null;
        await Until(() => (found = window.OwnedWindows.FirstOrDefault(w => w.Title == title)) != null);
        return found!;
    }

    /// <summary>Fills the dialog's text box, when given a text, and presses the button.</summary>
    private static void Answer(Window dialog, string? text, string button)
    {
        if (text != null)
            Find<TextBox>(dialog, _ => true).Text = text;
        Find<Button>(dialog, b => Equals(b.Content, button)).Press();
    }
}
