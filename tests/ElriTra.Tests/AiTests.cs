/*
 * Tests of the AI features: instructions, the chat panel, code formatting, smart dictation,
 * realtime transcription, image recognition, the token limit and reply parsing. They run against
 * the OpenAiStandIn class fixture, which xUnit creates once and shares among all tests of this
 * class. One test compares its Posts before and after a call to show that no request was sent. The
 * panel test runs in Avalonia's headless mode, and Speech builds the tone-coded audio that the
 * transcription test streams.
 */
using System.Runtime.InteropServices;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.VisualTree;
using AvaloniaEdit;
using ElriTra.Audio;
using SkiaSharp;
using ZXing;

namespace ElriTra.Tests;

public sealed class AiTests(OpenAiStandIn standIn) : IClassFixture<OpenAiStandIn>
{
    [Fact]
    public async Task AnInstructionReturnsTheChangedSelection()
    {
        Assert.Equal("HALLO WELT", await OpenAiInstruction.ExecuteAsync("hallo welt", "in Großbuchstaben", false, TestContext.Current.CancellationToken));
    }

    [AvaloniaFact]
    public async Task TheChatAsksThenAnswers()
    {
        // The runner passed to the panel ignores the status text and runs the work at once with
        // CancellationToken.None, so each request completes inside the awaited SendAsync.
        var panel = new AiInstructionPanel("hallo welt", (status, run) => run(CancellationToken.None));
        var window = new Window { Content = panel };
        window.Show();
        var transcript = panel.GetVisualDescendants().OfType<TextEditor>().Single();

        // An instruction this vague is expected to bring back a follow-up question, so the panel's
        // Result stays empty until the second message.
        await SendAsync(window, panel, "Bitte ändern");
        Assert.Contains("KI – Rückfrage:\nWas soll mit dem Text geschehen?", transcript.Text);
        Assert.Equal("", panel.Result);

        await SendAsync(window, panel, "in Großbuchstaben");
        Assert.Equal("HALLO WELT", panel.Result);
        Assert.EndsWith("KI – Ergebnis:\nHALLO WELT\n", transcript.Text);
    }

    private static async Task SendAsync(Window window, AiInstructionPanel panel, string message)
    {
        panel.InstructionInput.Text = message;
        panel.InstructionInput.Focus();
        window.KeyPressQwerty(PhysicalKey.Enter, RawInputModifiers.None);
        // The input box clearing is the sign that the message has been handled. The loop polls
        // every 20 ms for up to 500 rounds, about 10 s, and then returns either way, so a hang
        // shows up as a failed assertion rather than a stuck test.
        for (var wait = 0; wait < 500 && !string.IsNullOrEmpty(panel.InstructionInput.Text); wait++) await Task.Delay(20);
    }

    [Fact]
    public async Task FormattedCodeKeepsItsLineEndings()
    {
        // The input uses CRLF and has no indentation. The expected result has the body indented by
        // the given width of 4, with every CRLF kept.
        Assert.Equal("int F() {\r\n    return 1;\r\n}\r\n", await OpenAiCodeFormat.BeautifyAsync("int F() {\r\nreturn 1;\r\n}\r\n", "C#", 4, TestContext.Current.CancellationToken));
    }

    [Fact]
    public async Task ASmartDictationUtteranceBecomesAnEdit()
    {
        var document = "Liebe Anna Komma wie geht es dir Fragezeichen";
        var journal = new SmartDocumentJournal(document);
        var statuses = new List<string>();
        // Snapshot records the document with the caret at its end. Apply rebases the reply's edits
        // onto the current document and returns false when that fails. Otherwise each edit
        // replaces OldText.Length characters at Start with NewText. The third callback only
        // collects the status texts.
        await using (var controller = new SmartDictationController(
            () => Task.FromResult(journal.Snapshot(document, document.Length)),
            (snapshot, reply) =>
            {
                if (!journal.TryRebase(snapshot, reply, document, out var edits)) return Task.FromResult(false);
                foreach (var edit in edits) document = document.Remove(edit.Start, edit.OldText.Length).Insert(edit.Start, edit.NewText);
                return Task.FromResult(true);
            },
            (question, status) => statuses.Add(status)))
        {
            // The update is marked final. FlushAsync is awaited before disposal, so the edit has
            // been applied when the document is checked.
            controller.Submit(new TranscriptionUpdate("item_1", 0, "Anna Komma wie geht es dir Fragezeichen", true));
            await controller.FlushAsync();
        }
        Assert.Equal("Liebe Anna, wie geht es dir?", document);
        Assert.Contains("Intelligentes Diktat: Änderungen übernommen · Strg+Z macht sie rückgängig.", statuses);
    }

    [Fact]
    public async Task DictatedAudioIsInsertedAtTheCaret()
    {
        var document = "Anfang Ende";
        // Offset 7 is just after "Anfang " (six letters and a space), so dictated text lands
        // before "Ende".
        var session = new DictationTextSession(7, () => document, (offset, length, text) => document = document.Remove(offset, length).Insert(offset, text));
        var updates = new List<TranscriptionUpdate>();
        await using (var transcription = await RealtimeTranscription.ConnectAsync("test-key", AiModelSettings.TranscriptionModel, update =>
        {
            updates.Add(update);
            return session.Apply(update) ? Task.CompletedTask : throw new InvalidOperationException("refused " + update);
        }, CancellationToken.None))
        {
            // Chunks of 2400 bytes hold 1200 16-bit samples, which is 50 ms at 24 kHz.
            foreach (var packet in Speech("hallo", "welt").Chunk(2400)) transcription.AppendAudio(packet);
            await transcription.FinishAsync();
        }
        Assert.Equal("Anfang hallo welt Ende", document);
        // Each utterance is reported twice, first as a partial and then as the final update, as
        // the Final flags below show.
        Assert.Equal(["hallo", "hallo", "welt", "welt"], updates.Select(u => u.Text));
        Assert.Equal([false, true, false, true], updates.Select(u => u.Final));
    }

    [Fact]
    public void AnEarlierItemGrowingKeepsTheLaterItemBehindIt()
    {
        var document = "Anfang Ende";
        var session = new DictationTextSession(7, () => document, (offset, length, text) => document = document.Remove(offset, length).Insert(offset, text));

        Assert.True(session.Apply(new TranscriptionUpdate("item_1", 0, "hallo")));
        Assert.True(session.Apply(new TranscriptionUpdate("item_2", 0, "welt")));
        // When item_1 grows to "hallo du", item_2's text must move right with it rather than be
        // overwritten. The final document shows both items in order.
        Assert.True(session.Apply(new TranscriptionUpdate("item_1", 0, "hallo du")));
        Assert.True(session.Apply(new TranscriptionUpdate("item_2", 0, "welt heute")));

        Assert.Equal("Anfang hallo du welt heute Ende", document);
    }

    /// <summary>PCM16 at 24 kHz in the stand-in's tone code: 60 ms per character, 700 ms of silence after each utterance.</summary>
    internal static byte[] Speech(params string[] utterances)
    {
        var samples = new List<short>();
        foreach (var utterance in utterances)
        {
            foreach (var character in utterance)
            {
                // A space gives 400 Hz, 'a' gives 450 Hz and 'z' gives 1700 Hz. A character
                // missing from the string, an uppercase letter for example, has IndexOf -1 and so
                // gives 350 Hz.
                var frequency = 400 + 50 * " abcdefghijklmnopqrstuvwxyz".IndexOf(character);
                // 1440 samples at 24000 Hz are 60 ms of tone at amplitude 8000. The following 240
                // zero samples add a 10 ms gap between characters.
                for (var i = 0; i < 1440; i++) samples.Add((short)(8000 * Math.Sin(2 * Math.PI * frequency * i / 24000)));
                samples.AddRange(new short[240]);
            }
            // 24 × 700 = 16800 zero samples, which is 700 ms of silence at 24 samples per
            // millisecond.
            samples.AddRange(new short[24 * 700]);
        }
        // AsBytes reinterprets the shorts as raw bytes in the machine's byte order, without any
        // conversion.
        return MemoryMarshal.AsBytes(samples.ToArray().AsSpan()).ToArray();
    }

    [Fact]
    public async Task AnImageGivesItsTextAndItsQrCode()
    {
        // The 200 × 200 QR matrix is drawn one pixel per module at (20, 150), below the text line
        // whose baseline is at y = 60, so text and code do not overlap.
        var matrix = new ZXing.QrCode.QRCodeWriter().encode("ElriTra-4711", BarcodeFormat.QR_CODE, 200, 200);
        using var bitmap = new SKBitmap(640, 400);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.Default, 40))
        using (var paint = new SKPaint { Color = SKColors.Black })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText("Rechnung Nummer 4711", 20, 60, font, paint);
            for (var y = 0; y < matrix.Height; y++)
                for (var x = 0; x < matrix.Width; x++)
                    if (matrix[x, y]) canvas.DrawRect(20 + x, 150 + y, 1, 1, paint);
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);

        var text = await OcrRecognition.RecognizeAsync(png.ToArray(), CancellationToken.None);

        Assert.Contains("Rechnung Nummer 4711", text);
        // The decoded codes are expected after the recognised text, under their own heading, at
        // the very end.
        Assert.EndsWith("Erkannte Codes:" + Environment.NewLine + "QR-Code (decodiert): ElriTra-4711", text);
    }

    [Fact]
    public async Task ARequestWithoutRoomForTheReplyIsNotSent()
    {
        var limit = AiModelSettings.MaxTokensPerRequest;
        // The limit is a static setting shared with other tests, so it is set to the minimum here
        // and restored in finally. With that limit, 9000 characters of input already leave no room
        // for a reply.
        AiModelSettings.MaxTokensPerRequest = AiModelSettings.MinMaxTokens;
        try
        {
            var posts = standIn.Posts;
            var error = await Assert.ThrowsAsync<InvalidOperationException>(() => OpenAiInstruction.ExecuteAsync(new string('a', 9000), "in Großbuchstaben", false, TestContext.Current.CancellationToken));
            Assert.StartsWith("Dieser KI-Auftrag bräuchte schon für die Eingabe etwa", error.Message);
            Assert.Equal(posts, standIn.Posts);
        }
        finally
        {
            AiModelSettings.MaxTokensPerRequest = limit;
        }
    }

    [Fact]
    public void RefusedAndEmptyRepliesAreErrors()
    {
        // A message whose content is a refusal, and an output holding only a reasoning item, must
        // both throw instead of yielding an empty or partial answer.
        var refusal = Assert.Throws<InvalidOperationException>(() => OpenAiClient.ReadOutput("""{"output":[{"type":"message","content":[{"type":"refusal","refusal":"Nein."}]}]}"""));
        Assert.Equal("Die KI hat die Anfrage abgelehnt: Nein.", refusal.Message);
        var empty = Assert.Throws<InvalidOperationException>(() => OpenAiClient.ReadOutput("""{"output":[{"type":"reasoning","summary":[]}]}"""));
        Assert.Equal("Die KI hat keine Antwort geliefert.", empty.Message);
    }
}
