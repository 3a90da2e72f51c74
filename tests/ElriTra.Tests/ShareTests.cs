/*
 * Drives ShareSession against the relay from the class fixture, using real AvaloniaEdit editors in
 * headless windows. The owner side comes from CreateAsync on a shown editor, and guests from
 * JoinAsync followed by Attach. Network effects arrive later, so each test polls with Until rather
 * than asserting at once. The last test checks TextOperation and ShareServerDocument directly,
 * with no relay involved.
 */
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using AvaloniaEdit;
using ElriTra.Share;

namespace ElriTra.Tests;

/// <summary>Live sharing through ShareSession as the main window uses it, against the relay stand-in.</summary>
public sealed class ShareTests : IClassFixture<ShareRelayProcess>
{
    // The relay runs once for all these tests; ShareSession finds it through ELRITRA_SHARE_URL.
    public ShareTests(ShareRelayProcess relay) { }

    /// <summary>
    /// The window is shown so that TopLevel.GetTopLevel can find it when Type sends keys.
    /// </summary>
    private static TextEditor Editor(string text)
    {
        TextEditor editor = new() { Text = text };
        new Window { Content = editor }.Show();
        return editor;
    }

    /// <summary>
    /// Unlike Document.Insert, this sends the text as keyboard input to the focused text area, at
    /// the given caret offset.
    /// </summary>
    private static void Type(TextEditor editor, int offset, string text)
    {
        Window window = (Window)TopLevel.GetTopLevel(editor)!;
        window.Activate();
        editor.CaretOffset = offset;
        editor.TextArea.Focus();
        window.KeyTextInput(text);
    }

    // As the window opens a joined document: the text first, then the session takes over the editor.
    private static async Task<(ShareSession Session, TextEditor Editor)> Join(string room, string? pin = null)
    {
        ShareSession.JoinResult joined = await ShareSession.JoinAsync(room, "Bert", pin: pin);
        TextEditor editor = Editor(joined.Text);
        joined.Session.Attach(editor);
        return (joined.Session, editor);
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls at most 500 times at 20 ms, about ten seconds, and then asserts once more, so a
        // condition that never holds fails the test.
        for (int i = 0; i < 500 && !condition(); i++) await Task.Delay(20);
        Assert.True(condition());
    }

    [AvaloniaFact]
    public async Task GuestJoinsWithPinAndBothTypeAtOnce()
    {
        TextEditor ownerEditor = Editor("Hallo Welt");
        ShareSession owner = await ShareSession.CreateAsync(ownerEditor, "Anna", "Brief", "Text", room: "4711", pin: "2468");
        (ShareSession guest, TextEditor guestEditor) = await Join("4711", "2468");
        Assert.Equal("Hallo Welt", guestEditor.Text);
        await Until(() => owner.Participants.Count == 2 && guest.Participants.Count == 2);

        // Straight into both documents without giving the dispatcher a turn: neither has heard of the other's
        // edits yet, and the guest's second one waits behind its first, unacknowledged one.
        ownerEditor.Document.Insert(0, "A");
        // The guest's text is "Hallo Welt", so offset 10 is its end. With C inserted at 5 the
        // guest has "HalloC WeltB", and the owner's A makes 10 + 3 = 13 characters on both sides.
        guestEditor.Document.Insert(10, "B");
        guestEditor.Document.Insert(5, "C");
        await Until(() => ownerEditor.Text == guestEditor.Text && ownerEditor.Text.Length == 13);
        Assert.Equal("AHalloC WeltB", ownerEditor.Text);
    }

    [AvaloniaFact]
    public async Task WrongOrMissingPinAndTakenRoomGiveTheirCodes()
    {
        await ShareSession.CreateAsync(Editor("geheim"), "Anna", "Geheim", "Text", room: "5150", pin: "1357");

        // A wrong PIN and a missing PIN are both expected to produce the same code as a room that
        // does not exist.
        Assert.Equal("room-not-found", (await Assert.ThrowsAsync<ShareException>(() => ShareSession.JoinAsync("5150", "Bert", pin: "9999"))).Code);
        Assert.Equal("room-not-found", (await Assert.ThrowsAsync<ShareException>(() => ShareSession.JoinAsync("5150", "Bert"))).Code);
        Assert.Equal("room-taken", (await Assert.ThrowsAsync<ShareException>(
            () => ShareSession.CreateAsync(Editor(""), "Bert", "Zweites", "Text", room: "5150", pin: "2468"))).Code);
        // Room "6060" is created without a PIN and is expected to fail with pin-required, while
        // the nine-digit rooms in the other tests are created without one.
        Assert.Equal("pin-required", (await Assert.ThrowsAsync<ShareException>(
            () => ShareSession.CreateAsync(Editor(""), "Bert", "Kurz", "Text", room: "6060"))).Code);
    }

    [AvaloniaFact]
    public async Task OwnerEndsAndTheGuestSeesEnded()
    {
        ShareSession owner = await ShareSession.CreateAsync(Editor("Ende"), "Anna", "Ende", "Text", room: "777888999");
        (ShareSession guest, _) = await Join("777888999");
        string? reason = null;
        // The handler stores the reason text, and Until below waits for it, because the end notice
        // reaches the guest asynchronously.
        guest.Ended += text => reason = text;

        await owner.EndAsync();

        await Until(() => reason is not null);
        Assert.Equal("Der Besitzer hat das Teilen beendet.", reason);
        Assert.True(guest.IsFinished);
    }

    [AvaloniaFact]
    public async Task WebViewersGetALinkWhosePageShowsTheText()
    {
        ShareSession owner = await ShareSession.CreateAsync(Editor("Zum Mitlesen"), "Anna", "Lesen", "Text", room: "246813579");
        Assert.False(owner.WebViewersAllowed);

        owner.SetWebViewers(true);

        // The key the relay picked reaches the owner only through its "viewers" message.
        await Until(() => owner.WebViewerKey is not null);
        using HttpClient http = new();
        Assert.Contains("Zum Mitlesen", await http.GetStringAsync(owner.ViewerLink));
    }

    [AvaloniaFact]
    public async Task UndoTakesBackOnlyTheOwnEdit()
    {
        TextEditor ownerEditor = Editor("Mitte");
        ShareSession owner = await ShareSession.CreateAsync(ownerEditor, "Anna", "Undo", "Text", room: "135792468");
        (ShareSession guest, TextEditor guestEditor) = await Join("135792468");
        // Each side makes one typed edit, and each waits for the other side to see it: "Mitte"
        // becomes "AMitte" and then "AMitteB".
        Type(ownerEditor, 0, "A");
        await Until(() => guestEditor.Text == "AMitte");
        Type(guestEditor, 6, "B");
        await Until(() => ownerEditor.Text == "AMitteB");

        Assert.True(owner.CanUndo);
        // Undo removes only the owner's "A", leaving the guest's "B": "AMitteB" becomes "MitteB"
        // on both editors.
        owner.Undo();

        await Until(() => guestEditor.Text == "MitteB");
        Assert.Equal("MitteB", ownerEditor.Text);
        Assert.True(guest.IsConnected);
    }

    [Fact]
    public void ConcurrentOperationsConvergeAndAStaleOneIsRebased()
    {
        // On "hallo", the first operation turns "h" into "J" and the second turns "allo" into "a";
        // the two transformed orders must both end at "Ja".
        TextOperation first = TextOperation.Replace(5, 0, 1, "J"), second = TextOperation.Replace(5, 1, 4, "a");
        TextOperation.Transform(first, second, out TextOperation firstAfter, out TextOperation secondAfter);
        Assert.Equal("Ja", secondAfter.Apply(first.Apply("hallo")));
        Assert.Equal("Ja", firstAfter.Apply(second.Apply("hallo")));

        ShareServerDocument document = new("abc");
        Assert.Equal(ShareServerDocument.Outcome.Applied, document.Receive(0, TextOperation.Replace(3, 0, 0, "X"), "1", 1, 100, out _));
        // Still based on revision 0: moved past the "X" before it is applied.
        TextOperation stale = TextOperation.Replace(3, 3, 0, "Y");
        Assert.Equal(ShareServerDocument.Outcome.Applied, document.Receive(0, stale, "2", 1, 100, out ShareServerDocument.Entry? entry));
        Assert.Equal("XabcY", document.Text);
        Assert.Equal(2, entry!.Revision);
        // Sending the same operation again with the same "2" and 1 is reported as Duplicate rather
        // than applied a second time.
        Assert.Equal(ShareServerDocument.Outcome.Duplicate, document.Receive(0, stale, "2", 1, 100, out _));
        // Revision 3 lies beyond the document's latest revision, which entry showed to be 2.
        Assert.Equal(ShareServerDocument.Outcome.Rejected, document.Receive(3, TextOperation.Replace(5, 0, 0, "Z"), "2", 2, 100, out _));
        // "XabcY" has 5 characters, and six more would make 11, over the limit of 10 passed here
        // instead of 100.
        Assert.Equal(ShareServerDocument.Outcome.Rejected, document.Receive(2, TextOperation.Replace(5, 0, 0, "123456"), "2", 2, 10, out _));
        // A position sent at revision 0 ("a|bc") lands behind the "X" now.
        Assert.Equal(2, document.TransformIndex(0, 1));
    }
}
