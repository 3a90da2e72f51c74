/*
 * Headless UI tests that open the main window through WindowHarness on a temporary folder, drive
 * it with simulated typing and key chords, and read its private fields and methods by name to
 * check the result. Each test passes its own "state" path, so session, settings and file history
 * stay inside that folder, and each test ends by closing the window. The tests cover five areas:
 * saving in the file's own encoding, language detection on open, restoring an unsaved document and
 * settings after a restart, rectangular copy and paste, and the comment chord.
 */
using System.Text;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using AvaloniaEdit.Editing;

namespace ElriTra.Tests;

public sealed class MainWindowTests
{
    [AvaloniaFact]
    public void TypingAndSavingKeepsTheEncodingAndTheOldContentAsAVersion()
    {
        using var temp = new TempFolder();
        var file = temp.File("alt.txt");
        // Latin-1 stores ü and ß as one byte each, unlike UTF-8, so the byte comparison after
        // saving proves the file was written back in Latin-1 rather than re-encoded.
        File.WriteAllBytes(file, Encoding.Latin1.GetBytes("Grüße\r\n"));
        var window = WindowHarness.Open(temp.File("state"), file);
        var editor = window.Focused();
        // Moving the caret to the end makes the typed text land after the existing "\r\n", giving
        // the expected "Grüße\r\nStraße".
        editor.CaretOffset = editor.Document.TextLength;

        window.KeyTextInput("Straße");
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);

        Assert.Equal(Encoding.Latin1.GetBytes("Grüße\r\nStraße"), File.ReadAllBytes(file));
        Assert.False(window.Current().Dirty);
        // Assert.Single requires that exactly one version was recorded by the save, and that
        // version must hold the bytes from before the edit.
        var version = Assert.Single(window.Field<FileHistory>("history").All());
        Assert.Equal(Encoding.Latin1.GetBytes("Grüße\r\n"), FileHistory.Read(version));
        window.Close();
    }

    [AvaloniaFact]
    public void AFileOpenedFromDiskShowsItsTextAndLanguage()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("Program.cs"), "class A { }");
        File.WriteAllText(temp.File("seite"), "<!DOCTYPE html><p>x</p>");
        var window = WindowHarness.Open(temp.File("state"), temp.File("Program.cs"), temp.File("seite"));

        var documents = window.Field<List<Document>>("documents");
        // "seite" has no extension, so its HTML language can only come from its content, while
        // Program.cs is recognised as C#.
        Assert.Equal([("class A { }", "C#"), ("<!DOCTYPE html><p>x</p>", "HTML")], documents.Select(d => (d.Editor.Text, d.EditorLanguage)));
        // The language button shows HTML, the language of the last file opened, which the
        // assertion expects to be the current document.
        Assert.Equal("HTML", window.Field<Avalonia.Controls.Button>("languageButton").Content);
        window.Close();
    }

    [AvaloniaFact]
    public void AnUnsavedDocumentAndTheSettingsComeBackAfterARestart()
    {
        using var temp = new TempFolder();
        var state = temp.File("state");
        var window = WindowHarness.Open(state);
        window.Focused();
        window.KeyTextInput("noch nicht gespeichert");
        window.Call("SetWordWrap", true);
        // Only some of these positional arguments are checked after the restart: tab width 2,
        // model "modell-x", the one prompt, history retention 3 and the camera settings.
        window.Call("ApplyAllSettings", 2, "modell-x", "high", new List<AiPrompt> { new("Kurz", "Mach es kürzer.") }, 3, null, "ocr-x", "live-x", true,
            new Camera.CameraSettings("cam", "640x480"), true);
        window.Close();
        // AiModelSettings is static, so resetting it here forces the reopened window to read the
        // model and prompts back from the saved state instead of finding them still in memory.
        AiModelSettings.Model = "gpt-5.5";
        AiModelSettings.Prompts = [];

        var again = WindowHarness.Open(state);

        var d = again.Current();
        Assert.Equal(("noch nicht gespeichert", true, true), (d.Editor.Text, d.Dirty, d.Editor.WordWrap));
        Assert.Equal(("modell-x", "Kurz", 2, 3), (AiModelSettings.Model, AiModelSettings.Prompts.Single().Name, again.Field<int>("tabWidth"), again.Field<FileHistory>("history").RetentionDays));
        Assert.Equal(new Camera.CameraSettings("cam", "640x480"), again.Field<Camera.CameraSettings>("cameraSettings"));
        again.Close();
        // The static settings are reset again so that this test's values do not carry over into
        // other tests.
        AiModelSettings.Model = "gpt-5.5";
        AiModelSettings.Prompts = [];
    }

    [AvaloniaFact]
    public async Task ARectangularSelectionIsCopiedAndPastedAsARectangle()
    {
        using var temp = new TempFolder();
        var file = temp.File("spalten.txt");
        File.WriteAllText(file, "a1x\nb2y\nc3z\n");
        var window = WindowHarness.Open(temp.File("state"), file);
        var editor = window.Focused();
        var area = editor.TextArea;
        area.Selection = new RectangleSelection(area, new AvaloniaEdit.TextViewPosition(1, 2), new AvaloniaEdit.TextViewPosition(3, 3));

        window.KeyPressQwerty(PhysicalKey.C, RawInputModifiers.Control);
        // The pause gives the clipboard write started by Ctrl+C time to finish before the
        // selection is cleared.
        await Task.Delay(50);
        area.ClearSelection();
        // Offset 3 is the end of "a1x", so the block paste adds one character at the end of each
        // of the three lines: "a1x1\nb2y2\nc3z3\n".
        editor.CaretOffset = 3;
        window.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Control);
        await Task.Delay(50);
        // RunJobs runs work queued on the UI thread, so the paste has been applied before the text
        // is compared.
        Avalonia.Threading.Dispatcher.UIThread.RunJobs();

        Assert.Equal("a1x1\nb2y2\nc3z3\n", editor.Text);
        window.Close();
    }

    [AvaloniaFact]
    public void TheCommentChordCommentsAndUncommentsACSharpLine()
    {
        using var temp = new TempFolder();
        var file = temp.File("a.cs");
        File.WriteAllText(file, "int a = 1;");
        var window = WindowHarness.Open(temp.File("state"), file);
        var editor = window.Focused();

        // Ctrl+K followed by Ctrl+C is a two-key chord; the caret sits in the only line, so that
        // line gets the "// " prefix, and Ctrl+K then Ctrl+U removes it again.
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.C, RawInputModifiers.Control);
        var commented = editor.Text;
        window.KeyPressQwerty(PhysicalKey.K, RawInputModifiers.Control);
        window.KeyPressQwerty(PhysicalKey.U, RawInputModifiers.Control);

        Assert.Equal("// int a = 1;", commented);
        Assert.Equal("int a = 1;", editor.Text);
        window.Close();
    }
}
