/*
 * Runs the main window's AI commands, chat, OCR, webcam capture and dictation end to end on the
 * headless platform, against a class fixture that answers the OpenAI calls and counts posts. Where
 * no menu or toolbar route is used, private members are reached by reflection through Call and
 * Field, so renaming those members breaks these tests. Results shown for review are accepted by
 * pressing the button Take finds. Until polls for a control or state and throws when time runs
 * out.
 */
using System.Reflection;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.VisualTree;
using AvaloniaEdit;
using ElriTra.Audio;
using ElriTra.Camera;
using SkiaSharp;

namespace ElriTra.Tests;

/// <summary>The AI, OCR, webcam and dictation jobs of the main window, against the OpenAI and camera stand-ins.</summary>
public sealed class MainWindowAiTests(OpenAiStandIn standIn) : IClassFixture<OpenAiStandIn>
{
    [AvaloniaFact]
    public async Task AFixedCommandShowsItsResultForReviewAndTakingItChangesTheText()
    {
        using var temp = new TempFolder();
        var window = WindowHarness.Open(temp.File("state"));
        var editor = window.Focused();
        editor.Text = "Vorher\nint F() {\nreturn 1;\n}";
        // Selects from offset 7 to the end, the three code lines after "Vorher\n", so only they
        // are formatted.
        editor.Select(7, editor.Text.Length - 7);

        ClickAi(editor, "Code _formatieren");
        (await Until(() => Take(window))).Press();

        // The first line stays as it was, and only the body line gains four spaces of indentation.
        Assert.Equal("Vorher\nint F() {\n    return 1;\n}", editor.Text);
        // A post count above zero shows the command actually reached the fixture.
        Assert.True(standIn.Posts > 0);
        window.Close();
    }

    [AvaloniaFact]
    public async Task TheChatAnswersAndItsResultReplacesTheSelection()
    {
        using var temp = new TempFolder();
        var window = WindowHarness.Open(temp.File("state"));
        var editor = window.Focused();
        editor.Text = "eins zwei drei";
        // Selects "zwei" (offset 5, length 4), the only text the instruction works on.
        editor.Select(5, 4);

        ClickAi(editor, "KI-_Chat …");
        var panel = Assert.IsType<AiInstructionPanel>(window.Field<Border>("aiChatHost").Child);
        // The panel builds its buttons asynchronously, so the instruction is typed only once they
        // exist.
        await Until(() => panel.GetVisualDescendants().OfType<Button>().Any() ? panel : null);
        panel.InstructionInput.Text = "in Großbuchstaben";
        panel.ButtonOf("Senden").Press();
        await Until(() => panel.Result == "ZWEI" ? panel : null);
        panel.ButtonOf("Vergleichen").Press();
        (await Until(() => Take(window))).Press();

        Assert.Equal("eins ZWEI drei", editor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AnImagesTextIsInsertedAtTheCaret()
    {
        using var temp = new TempFolder();
        var window = WindowHarness.Open(temp.File("state"));
        var editor = window.Focused();
        editor.Text = "Anfang\n";
        editor.CaretOffset = 7;

        // Calls the private OCR routine directly with a rendered PNG. The recognised text goes in
        // at caret 7, just after the newline.
        await (Task)window.Call("RecognizeAndInsertOcrAsync", editor, TextImage("Rechnung Nummer 4711"), "Testbild")!;

        Assert.Equal("Anfang\nRechnung Nummer 4711", editor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public async Task AWebcamPhotosTextIsInserted()
    {
        using var temp = new TempFolder();
        File.WriteAllBytes(temp.File("tafel.png"), TextImage("Kamera Text 42"));
        // ELRITRA_CAMERA_IMAGE is set to the rendered image before the window opens and cleared in
        // finally, because environment variables are process-wide.
        Environment.SetEnvironmentVariable("ELRITRA_CAMERA_IMAGE", temp.File("tafel.png"));
        try
        {
            var window = WindowHarness.Open(temp.File("state"));
            var editor = window.Focused();

            // The capture task is started first and awaited only after the dialog's photo button
            // has been pressed, since it waits on that dialog.
            var capture = (Task)window.Call("CaptureWebcamAsync")!;
            var dialog = await Until(() => window.OwnedWindows.OfType<CameraCaptureWindow>().FirstOrDefault());
            (await Until(() => dialog.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => AutomationProperties.GetName(b) == "Fotografieren" && b.IsEnabled))).Press();
            await capture;

            Assert.Equal("Kamera Text 42", editor.Text);
            window.Close();
        }
        finally
        {
            Environment.SetEnvironmentVariable("ELRITRA_CAMERA_IMAGE", null);
        }
    }

    [AvaloniaFact]
    public async Task DictationIsWrittenAtTheCaretAndStopsWhenTheUserEdits()
    {
        using var temp = new TempFolder();
        var window = WindowHarness.Open(temp.File("state"));
        var editor = window.Focused();
        editor.Text = "Anfang Ende";
        editor.CaretOffset = 7;

        // The toolbar's way connects to the stand-in; without a Windows microphone the run ends and says why.
        window.Call("ToggleDictation", editor);
        // Waits for the status line that reports dictation as impossible, then checks that no
        // abort token is left behind.
        await Until(() => window.Field<TextBlock>("messageStatus").Text == "Diktat nicht möglich: Das Mikrofon wird nur unter Windows unterstützt." ? "" : null);
        Assert.Null(window.Field<CancellationTokenSource?>("dictationAbort"));

        // The same run's binding, with the stand-in transcribing tone-coded speech in place of the microphone.
        var parts = new object?[] { editor, null, null, null };
        var binding = window.Call("BindDictation", parts)!;
        var run = binding.GetType().GetField("run")!.GetValue(binding)!;
        // Binds the private update handler to this binding, so the session delivers text exactly
        // the way the real run would.
        var onText = binding.GetType().GetMethod("ApplyTranscriptionUpdateAsync", BindingFlags.NonPublic | BindingFlags.Instance)!
            .CreateDelegate<Func<TranscriptionUpdate, Task>>(binding);
        await using var session = await RealtimeTranscription.ConnectAsync("test-key", AiModelSettings.TranscriptionModel, onText, CancellationToken.None);
        // The connected session is injected into the run's private field in place of a
        // microphone-fed one.
        run.GetType().GetField("session")!.SetValue(run, session);
        foreach (var packet in AiTests.Speech("hallo welt").Chunk(2400)) session.AppendAudio(packet);
        await Until(() => editor.Text == "Anfang hallo welt Ende" ? "" : null);

        // With stopDictationOnEdit on, the typed '!' counts as a user edit, so the text
        // transcribed afterwards is never inserted.
        typeof(MainWindow).GetField("stopDictationOnEdit", BindingFlags.NonPublic | BindingFlags.Instance)!.SetValue(window, true);
        editor.CaretOffset = editor.Text.Length;
        window.KeyTextInput("!");
        foreach (var packet in AiTests.Speech("noch mehr").Chunk(2400)) session.AppendAudio(packet);
        await session.FinishAsync();

        Assert.Equal("Anfang hallo welt Ende!", editor.Text);
        Assert.Equal(true, run.GetType().GetField("userEdited")!.GetValue(run));
        ((Action)parts[3]!)();
        window.Close();
    }

    private static void ClickAi(TextEditor editor, string header)
    {
        // Headers are compared with their access-key underscore, exactly as the menu declares
        // them.
        var ai = editor.ContextMenu!.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "_KI"));
        ai.Items.OfType<MenuItem>().Single(item => Equals(item.Header, header)).RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
    }

    private static Button? Take(MainWindow window)
        => window.GetVisualDescendants().OfType<Button>().FirstOrDefault(b => Equals(b.Content, "Rechte Fassung übernehmen"));

    private static byte[] TextImage(string text)
    {
        // Black 40-pixel text on a white 640×120 canvas, encoded as PNG, gives the OCR a clear
        // line to read.
        using var bitmap = new SKBitmap(640, 120);
        using (var canvas = new SKCanvas(bitmap))
        using (var font = new SKFont(SKTypeface.Default, 40))
        using (var paint = new SKPaint { Color = SKColors.Black })
        {
            canvas.Clear(SKColors.White);
            canvas.DrawText(text, 20, 70, font, paint);
        }
        using var png = bitmap.Encode(SKEncodedImageFormat.Png, 100);
        return png.ToArray();
    }

    private static async Task<T> Until<T>(Func<T?> find) where T : class
    {
        // Polls every 50 ms up to 600 times, about 30 seconds. T is a class so that null can mean
        // "not yet".
        for (var i = 0; i < 600 && find() is null; i++) await Task.Delay(50);
        return find() ?? throw new TimeoutException("Nicht eingetreten.");
    }
}
