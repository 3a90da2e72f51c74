/*
 * Builds each editor view's context menu and runs the AI jobs started from it: text commands, the
 * AI chat, and OCR from the clipboard, an image file or the webcam. Every job reads from the
 * editor first, awaits the service, then checks that the document is still open before writing
 * back. The shared flag textAiBusy lets only one job run at a time: each entry point returns, or
 * throws for the chat, while it is set, and each clears it in a finally block. Progress and
 * failures go to messageStatus, and the OCR paths share one insert routine and one error handler.
 */
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.LogicalTree;
using AvaloniaEdit;
using ElriTra.Camera;
using System.ComponentModel;
using Avalonia.Platform.Storage;
using AvaloniaEdit.Editing;

namespace ElriTra;

// The editor's context menu with its "KI" submenu, the AI text commands, the AI chat, OCR and the webcam.
public sealed partial class MainWindow
{
    /// <summary>The "KI" submenu of one editor view; its opening handler is in MainWindow.TextAiMenu.cs.</summary>
    sealed partial class TextAiMenu
    {
        // The fixed commands' instructions to the AI.
        private const string SpellingInstruction = "Korrigiere Rechtschreibung, Grammatik und Zeichensetzung. Ändere sonst nichts.";
        private const string EnglishInstruction = "Übersetze den Text ins Englische.";
        private const string GermanInstruction = "Übersetze den Text ins Deutsche.";
        private const string MarkdownInstruction = "Wandle den Text in Markdown um.";

        /// <summary>
        /// Held weakly, so Window() yields null once the window is no longer reachable, and the
        /// menu then cannot act on it.
        /// </summary>
        private readonly WeakReference<MainWindow> owner;
        private readonly TextEditor editor;
        /// <summary>
        /// Starts disabled and hidden; it is placed first in the submenu, above the commands.
        /// </summary>
        private readonly MenuItem tooMuch = new() { IsEnabled = false, IsVisible = false };
        private readonly MenuItem spelling = new() { Header = "_Rechtschreibung korrigieren" };
        private readonly MenuItem toEnglish = new() { Header = "Ins _Englische übersetzen" };
        private readonly MenuItem toGerman = new() { Header = "Ins _Deutsche übersetzen" };
        private readonly MenuItem toMarkdown = new() { Header = "In _Markdown umwandeln" };
        private readonly MenuItem beautify = new() { Header = "Code _formatieren" };
        private readonly MenuItem custom = new() { Header = "KI-_Chat …" };
        private readonly MenuItem promptsMenu = new() { Header = "Eigene _Prompts" };
        private readonly MenuItem ocr = new() { Header = "Bild aus der _Zwischenablage erkennen (OCR)" };
        private readonly MenuItem ocrFile = new() { Header = "Bild_datei erkennen (OCR) …" };

        internal MenuItem Menu { get; } = new() { Header = "_KI" };

        internal TextAiMenu(MainWindow window, TextEditor editor)
        {
            owner = new(window);
            this.editor = editor;
            // The last argument decides the outcome: spelling and code formatting show a proposal
            // beside the text, while the translations and the Markdown command replace the text
            // directly.
            Command(spelling, w => w.RunTextAiAsync(editor, "Rechtschreibung", (text, token) => OpenAiInstruction.ExecuteAsync(text, SpellingInstruction, false, token), true));
            Command(toEnglish, w => w.RunTextAiAsync(editor, "Englisch", (text, token) => OpenAiInstruction.ExecuteAsync(text, EnglishInstruction, false, token), false));
            Command(toGerman, w => w.RunTextAiAsync(editor, "Deutsch", (text, token) => OpenAiInstruction.ExecuteAsync(text, GermanInstruction, false, token), false));
            Command(toMarkdown, w => w.RunTextAiAsync(editor, "Markdown", (text, token) => OpenAiInstruction.ExecuteAsync(text, MarkdownInstruction, false, token), false));
            // Formatting uses the language of the document that owns this view, or "Text" when no
            // open document owns it, plus the window's tab width.
            Command(beautify, w => w.RunTextAiAsync(editor, "Formatierter Code", (text, token) =>
                OpenAiCodeFormat.BeautifyAsync(text, w.DocumentOf(editor)?.EditorLanguage ?? "Text", w.tabWidth, token), true));
            Command(custom, w => w.ShowAiChat(editor));
            // The OCR tasks are discarded here; both methods catch their own exceptions and report
            // them through ShowOcrErrorAsync.
            Command(ocr, w => _ = w.RecognizeClipboardImageAsync(editor));
            Command(ocrFile, w => _ = w.OpenOcrImageAsync(editor));
            // The item order sets the submenu layout; the two separators set off the chat and
            // prompts from the OCR entries.
            foreach (var item in new Control[] { tooMuch, spelling, toEnglish, toGerman, toMarkdown, beautify, new Separator(), custom, promptsMenu, new Separator(), ocr, ocrFile })
                Menu.Items.Add(item);
            // The prompts submenu's own opening bubbles up here as well; only the KI menu's opening refreshes it.
            Menu.SubmenuOpened += (sender, e) =>
            {
                if (ReferenceEquals(e.Source, Menu))
                    Opening(sender, e);
            };
        }

        /// <summary>
        /// Returns the owning window, or null if it has been collected.
        /// </summary>
        internal MainWindow? Window() => owner.TryGetTarget(out var window) ? window : null;

        /// <summary>
        /// Each click is handed to a WindowCommand that carries the action and this menu.
        /// </summary>
        private void Command(MenuItem item, Action<MainWindow> action) => item.Click += new WindowCommand { action = action, menu = this }.Click;
    }

    /// <summary>The context menu of an editor view: clipboard, join lines and the KI submenu.</summary>
    private ContextMenu EditorMenu(TextEditor editor)
    {
        var join = new MenuItem { Header = "Zeilen _verbinden" };
        // Holds the editor and the join item, so that MenuOpening can enable or disable joining
        // for the current selection.
        var actions = new EditorContextMenu { editor = editor, join = join };
        join.Click += (_, _) => actions.Join();
        var menu = new ContextMenu();
        // Each editor view gets its own TextAiMenu, bound to that view's editor.
        foreach (var item in new Control[] { Item("_Ausschneiden", actions.Cut), Item("_Kopieren", actions.Copy), Item("_Einfügen", actions.Paste), join, new Separator(), new TextAiMenu(this, editor).Menu })
            menu.Items.Add(item);
        menu.Opening += actions.MenuOpening;
        return menu;
    }

    /// <summary>
    /// Null once the view's document is closed, so the AI methods use it as their "still open"
    /// check.
    /// </summary>
    private Document? DocumentOf(TextEditor editor) => documents.FirstOrDefault(d => d.Views.Contains(editor));

    /// <summary>
    /// Runs an AI command <paramref name="run"/> on the selection, or on the whole text without one. With
    /// <paramref name="review"/> the result is shown beside the text to be taken over, otherwise it replaces the text.
    /// </summary>
    private async Task RunTextAiAsync(TextEditor editor, string name, Func<string, CancellationToken, Task<string>> run, bool review)
    {
        // Returns when another AI job is running or the editor belongs to no open document.
        if (textAiBusy || DocumentOf(editor) is not { } d)
            return;
        var document = editor.Document;
        // With no selection the whole text is used: for a 120-character document this gives (0,
        // 120).
        var (start, length) = editor.SelectionLength > 0 ? (editor.SelectionStart, editor.SelectionLength) : (0, document.TextLength);
        var text = document.GetText(start, length);
        textAiBusy = true;
        messageStatus.Text = $"KI: {name} wird erstellt …";
        try
        {
            // After three minutes the token is cancelled; the resulting OperationCanceledException
            // is reported as the time limit.
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            var result = await run(text, timeout.Token);
            // If the document was closed during the request, the result is dropped; the finally
            // block still clears the busy flag.
            if (!documents.Contains(d))
                return;
            if (review)
            {
                // The proposal receives the original text and its range, so it can be set in place
                // later.
                ShowProposal(d, text, start, length, result, $"{d.Name}: {name}", d.EditorLanguage, name);
                messageStatus.Text = $"KI: {name} – rechts der Vorschlag; „Rechte Fassung übernehmen“ setzt ihn ein.";
            }
            else if (start + length <= document.TextLength && document.GetText(start, length) == text)
            {
                // Reached only when the range still fits and holds exactly the text that was sent.
                // If the user typed inside it meanwhile, the comparison fails and the result is
                // not inserted.
                document.Replace(start, length, result);
                // Selects the inserted result by its own length, which may differ from the
                // replaced length.
                editor.Select(start, result.Length);
                messageStatus.Text = $"KI: {name} eingesetzt · Strg+Z macht es rückgängig.";
            }
            else
                messageStatus.Text = $"KI: {name} nicht eingesetzt – der Text wurde inzwischen geändert.";
        }
        catch (Exception error)
        {
            DiagnosticLog.Exception("text-ai", error);
            // A timeout and an InvalidOperationException get specific messages; any other error is
            // treated as a connection problem.
            messageStatus.Text = $"KI: {name} fehlgeschlagen – " + (error is OperationCanceledException ? "Zeitlimit erreicht."
                : error is InvalidOperationException ? error.Message : "Bitte Internetverbindung prüfen.");
        }
        finally
        {
            textAiBusy = false;
        }
    }

    /// <summary>Opens the AI chat beside the editor for its selection, or for new text at the caret.</summary>
    private void ShowAiChat(TextEditor editor)
    {
        if (DocumentOf(editor) is not { } d)
            return;
        // Only one chat panel exists; an open one is closed first, which also stops dictation into
        // it.
        CloseAiChat();
        // The selection is captured when the chat opens; Compare later uses this range and text
        // even if the editor has changed since.
        var (start, length, text) = (editor.SelectionStart, editor.SelectionLength, editor.SelectedText);
        // The panel runs its requests through RunInlineAsync, which is where the busy flag is
        // applied.
        var panel = new AiInstructionPanel(text, RunInlineAsync);
        var dictate = ToolButton(new Button(), "Dictation", "Eigene KI-Anweisung diktieren", () => ToggleDictation(panel.InstructionInput));
        panel.ConfigureDictation(dictate, StopDictationAsync);
        panel.SetDictating(false);
        panel.CompareRequested += result =>
        {
            if (documents.Contains(d))
                ShowProposal(d, text, start, length, result, $"{d.Name}: KI-Chat", d.EditorLanguage, "KI-Ergebnis");
        };
        // Closing the chat hands focus back to the editor it was opened for.
        panel.CloseRequested += () =>
        {
            CloseAiChat();
            editor.TextArea.Focus();
        };
        aiChatHost.Child = panel;
        aiChatHost.IsVisible = true;
    }

    private void CloseAiChat()
    {
        // Dictation is stopped only when it writes into this panel's instruction box, before the
        // panel is removed.
        if (aiChatHost.Child is AiInstructionPanel panel && dictationTarget == panel.InstructionInput)
            RequestDictationStop(true);
        aiChatHost.Child = null;
        aiChatHost.IsVisible = false;
    }

    /// <summary>The chat's requests: the status line tells what runs, and no other AI job starts meanwhile.</summary>
    private async Task<AiChatReply> RunInlineAsync(string status, Func<CancellationToken, Task<AiChatReply>> run)
    {
        // Throws instead of returning, so the chat panel receives the refusal as an error.
        if (textAiBusy)
            throw new InvalidOperationException("Bitte warten, bis der laufende KI-Auftrag fertig ist.");
        textAiBusy = true;
        messageStatus.Text = status;
        try
        {
            using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
            var reply = await run(timeout.Token);
            // A reply of kind "question" means the AI is asking back; anything else is treated as
            // a result ready to compare.
            messageStatus.Text = reply.Kind == "question" ? "Die KI hat eine Rückfrage." : "Die KI hat ein Ergebnis – „Vergleichen“ zeigt es neben dem Original.";
            return reply;
        }
        catch
        {
            // The status is updated, and the exception is rethrown so the panel can show the
            // failure itself.
            messageStatus.Text = "KI-Chat: Anfrage fehlgeschlagen.";
            throw;
        }
        finally
        {
            textAiBusy = false;
        }
    }

    /// <summary>Whether the clipboard holds an image; a clipboard that cannot be read holds none.</summary>
    private static async Task<bool> ClipboardHasImageAsync(TextEditor editor)
    {
        try
        {
            // False when there is no top level or clipboard; a failure while reading the formats
            // is logged and also gives false.
            return TopLevel.GetTopLevel(editor)?.Clipboard is { } clipboard
                && (await clipboard.GetDataFormatsAsync()).Contains(DataFormat.Bitmap);
        }
        catch (Exception error)
        {
            DiagnosticLog.Exception("clipboard.formats", error);
            return false;
        }
    }

    /// <summary>Reads the text of the clipboard's image into the editor at the caret.</summary>
    private async Task RecognizeClipboardImageAsync(TextEditor editor)
    {
        if (textAiBusy || editor.IsReadOnly)
            return;
        textAiBusy = true;
        try
        {
            // Any running dictation is stopped and awaited before the image is read.
            await StopDictationAsync();
            // Null when there is no clipboard or it holds no bitmap; the using disposes the bitmap
            // after recognition.
            using var bitmap = TopLevel.GetTopLevel(editor)?.Clipboard is { } clipboard ? await clipboard.TryGetBitmapAsync() : null;
            if (bitmap == null)
            {
                messageStatus.Text = "Die Zwischenablage enthält kein Bild.";
                return;
            }
            // Encodes the bitmap into memory, and its bytes are passed on as the image.
            using var png = new MemoryStream();
            bitmap.Save(png);
            await RecognizeAndInsertOcrAsync(editor, png.ToArray(), "Zwischenablage");
        }
        catch (Exception error)
        {
            await ShowOcrErrorAsync(error);
        }
        finally
        {
            textAiBusy = false;
        }
    }

    /// <summary>Recognizes the text and codes of a PNG image and puts them in place of the selection, or at the caret.</summary>
    private async Task RecognizeAndInsertOcrAsync(TextEditor editor, byte[] png, string source)
    {
        messageStatus.Text = $"Texterkennung ({source}) läuft …";
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(3));
        var text = await OcrRecognition.RecognizeAsync(png, timeout.Token);
        // Checked again after the recognition await, because the document may have been closed or
        // made read-only meanwhile.
        if (editor.IsReadOnly || DocumentOf(editor) is null)
        {
            messageStatus.Text = "Texterkennung: Das Dokument ist nicht mehr offen oder schreibgeschützt.";
            return;
        }
        var start = editor.SelectionStart;
        // With no selection the length is zero, so the text is simply inserted at the caret.
        editor.Document.Replace(start, editor.SelectionLength, text);
        // Places the caret after the inserted text: from offset 10 with 25 recognized characters
        // it ends at 35.
        editor.CaretOffset = start + text.Length;
        messageStatus.Text = $"Text aus {source} eingefügt · Strg+Z macht es rückgängig.";
    }

    private async Task ShowOcrErrorAsync(Exception error)
    {
        DiagnosticLog.Exception("ocr", error);
        // Same mapping as the text commands, but other errors keep their own message after a
        // general lead-in.
        var message = error is OperationCanceledException ? "Die Texterkennung hat zu lange gedauert."
            : error is InvalidOperationException ? error.Message
            : "Das Bild konnte nicht gelesen oder erkannt werden: " + error.Message;
        messageStatus.Text = "Texterkennung fehlgeschlagen: " + message;
        await Dialogs.Message(this, "Texterkennung fehlgeschlagen", message);
    }

    /// <summary>Takes a photo with the webcam and inserts its text at the caret of the current editor.</summary>
    private async Task CaptureWebcamAsync()
    {
        // Works on the current document's editor only, and only when it is editable.
        if (textAiBusy || Current?.Editor is not { IsReadOnly: false } editor)
            return;
        textAiBusy = true;
        try
        {
            await StopDictationAsync();
            // A null photo means the dialog closed without a picture, so nothing is recognized.
            var photo = await new CameraCaptureWindow(cameraSettings).ShowDialog<byte[]?>(this);
            if (photo == null)
                return;
            // The image is prepared for OCR on a worker thread, keeping the UI responsive.
            var png = await Task.Run(() => CameraImage.ForOcr(photo));
            await RecognizeAndInsertOcrAsync(editor, png, "Webcam-Foto");
        }
        catch (Exception error)
        {
            await ShowOcrErrorAsync(error);
        }
        finally
        {
            textAiBusy = false;
        }
    }

    /// <summary>
    /// For the screenshot options, through the current editor's KI menu as a user would: reads the clipboard's image
    /// into the editor, runs the spelling command, and opens the chat and asks it to write the selection in capitals.
    /// </summary>
    internal async Task RunAiAndClipboardCheckAsync(bool clipboard, bool chat, bool spelling)
    {
        // Clicks through the real menu items; it does nothing unless the current editor has a
        // context menu.
        if (Current?.Editor is not { ContextMenu: { } menu } editor)
            return;
        // Single throws unless exactly one item has this header, so renamed headers break this
        // path.
        var ai = menu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "_KI"));
        async Task ClickAsync(string header)
        {
            ai.Items.OfType<MenuItem>().Single(item => Equals(item.Header, header)).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(MenuItem.ClickEvent));
            // Polls every 100 ms up to 1800 times, about three minutes, matching the jobs' own
            // timeout.
            for (var wait = 0; wait < 1800 && textAiBusy; wait++)
                await Task.Delay(100);
        }
        if (clipboard)
            await ClickAsync("Bild aus der _Zwischenablage erkennen (OCR)");
        if (spelling)
            await ClickAsync("_Rechtschreibung korrigieren");
        if (chat)
        {
            // The chat works on the selection, so the whole text is selected when nothing is.
            if (editor.SelectionLength == 0)
                editor.SelectAll();
            await ClickAsync("KI-_Chat …");
            // Relies on the click having opened the chat panel in aiChatHost.
            var panel = (AiInstructionPanel)aiChatHost.Child!;
            panel.InstructionInput.Text = "Bitte in Großbuchstaben schreiben.";
            // Sends the instruction by clicking the panel's "Senden" button, then waits as for the
            // menu commands.
            panel.GetLogicalDescendants().OfType<Button>().First(b => Equals(b.Content, "Senden")).RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
            for (var wait = 0; wait < 1800 && textAiBusy; wait++)
                await Task.Delay(100);
        }
    }

    /// <summary>
    /// Carries one editor and its join item, so the context menu's handlers need no closures.
    /// </summary>
    private sealed class EditorContextMenu
    {
        public TextEditor editor;
        public MenuItem join;

        internal void Cut()
        {
            MainWindow.CopyAsync(this.editor, true);
        }

        internal void Copy()
        {
            MainWindow.CopyAsync(this.editor, false);
        }

        internal void Paste()
        {
            MainWindow.PasteAsync(this.editor);
        }

        internal void Join()
        {
            MainWindow.JoinSelectedLines(this.editor);
        }

        internal void MenuOpening(object? sender, CancelEventArgs e)
        {
            // Joining is offered only in an editable editor with a normal, not rectangular,
            // selection that contains a line break.
            this.join.IsEnabled = !this.editor.IsReadOnly && !(this.editor.TextArea.Selection is RectangleSelection) && this.editor.SelectedText.IndexOfAny(new char[2] { '\r', '\n' }) >= 0;
        }
    }

    private async Task OpenOcrImageAsync(TextEditor editor)
    {
        // Same guard as the other OCR paths, plus a null editor check.
        if (textAiBusy || editor == null || editor.IsReadOnly) return;
        textAiBusy = true;
        try
        {
            await StopDictationAsync();
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Bilddatei mit OCR erkennen",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Bilder (PNG, JPEG, BMP, WebP)")
                    {
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp"],
                        MimeTypes = ["image/png", "image/jpeg", "image/bmp", "image/webp"],
                        AppleUniformTypeIdentifiers = ["public.png", "public.jpeg", "com.microsoft.bmp", "org.webmproject.webp"]
                    }
                ]
            });
            // An empty list means the picker was cancelled.
            if (files.Count == 0) return;
            IStorageFile file = files[0];
            byte[] bytes;
            await using (Stream input = await file.OpenReadAsync())
            using (MemoryStream buffer = new())
            {
                await input.CopyToAsync(buffer);
                // The file's bytes are converted on a worker thread before recognition.
                bytes = await Task.Run(() => CameraImage.ForOcr(buffer.ToArray()));
                // Stops when no open document's Editor is this editor any more.
                if (documents.All(d => d.Editor != editor)) return;
                await RecognizeAndInsertOcrAsync(editor, bytes, file.Name);
            }
        }
        catch (Exception error)
        {
            await ShowOcrErrorAsync(error);
        }
        finally
        {
            // Runs on every exit, including cancellation, early returns and errors, so later AI
            // jobs are not blocked.
            textAiBusy = false;
        }
    }
}
