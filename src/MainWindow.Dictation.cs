using Avalonia.Controls;
using AvaloniaEdit;
using ElriTra.Audio;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElriTra;

// Dictation into the editor or the AI chat's instruction box, and intelligent dictation around it. The helper classes
// in MainWindow.DictationHandlers.cs (DictationRun, DictationBinding, the targets, SmartEditBridge, SmartAnswerPanel)
// hold the handlers these methods join.
public sealed partial class MainWindow
{
    /// <summary>Set while a dictation run exists, from its start until it has finished; cancelled to drop what is pending.</summary>
    private CancellationTokenSource? dictationAbort;
    private bool dictationConnecting;
    /// <summary>Completed when the user asks the running dictation to stop.</summary>
    private TaskCompletionSource? dictationStop;
    private Task dictationFinished = Task.CompletedTask;
    private Control? dictationTarget;
    private DictationTextSession? activeDictationTextSession;

    private SmartDictationController? smartController;
    private Control? smartTarget;
    private SmartChangeHighlight? smartHighlight;
    private Action? smartCleanup;
    /// <summary>Set while a smart reply changes the target, so the dictation does not take it for the user's edit.</summary>
    private bool smartApplying;
    private string smartDisplayedQuestion = "";
    /// <summary>Spoken answer text by transcription item, in the order spoken.</summary>
    private readonly Dictionary<string, string> smartVoiceAnswers = [];
    private readonly HashSet<string> smartSubmittedAnswers = [];
    /// <summary>Items the user typed over in the answer box; their later updates leave the box alone.</summary>
    private readonly HashSet<string> smartProtectedAnswers = [];
    /// <summary>What the answer box held before the current spoken answer, and the spoken part last written after it.</summary>
    private string smartVoicePrefix = "", smartLastVoiceAnswer = "";

    /// <summary>Starts dictating into <paramref name="target"/> (an editor or a text box), or finishes the running dictation.</summary>
    private void ToggleDictation(Control? target)
    {
        if (dictationAbort != null)
        {
            RequestDictationStop(false);
            return;
        }
        if (target is not (TextEditor { IsReadOnly: false } or TextBox { IsReadOnly: false }))
        {
            messageStatus.Text = "Diktat: Bitte zuerst in den Text klicken, in den diktiert werden soll.";
            return;
        }
        var binding = BindDictation(target, out var read, out var replace, out var cleanup);
        dictationFinished = DictateAsync(binding, read, replace, cleanup);
    }

    /// <summary>
    /// A dictation run into <paramref name="target"/>: its text session over the editor's document or the text box, and
    /// the handlers that follow the user's edits and caret moves, which <paramref name="cleanup"/> detaches.
    /// </summary>
    private DictationBinding BindDictation(Control target, out Func<string> read, out Action<int, int, string> replace, out Action cleanup)
    {
        var run = new DictationRun { window = this, target = target, acceptUpdates = true, abort = new(), questionItems = [] };
        var binding = new DictationBinding { run = run, editor = (target as TextEditor)! };
        if (target is TextEditor editor)
        {
            var document = new EditorDictationTarget { document = editor.Document, binding = binding };
            (read, replace, binding.caret, binding.valid) = (document.GetText, document.Replace, binding.EditorCaret, document.IsValid);
            binding.textSession = new DictationTextSession(editor.CaretOffset, read, replace);
            document.changed = binding.DocumentChanged;
            document.moved = binding.CaretPositionChanged;
            editor.Document.Changed += document.changed;
            editor.TextArea.Caret.PositionChanged += document.moved;
            cleanup = document.Cleanup;
        }
        else
        {
            var input = new InputDictationTarget { input = (TextBox)target, binding = binding };
            (read, replace, binding.caret, binding.valid) = (input.GetText, input.Replace, input.GetCaret, input.IsValid);
            binding.textSession = new DictationTextSession(input.input.CaretIndex, read, replace);
            var handlers = new InputDictationCleanup { target = input, changed = binding.InputPropertyChanged };
            input.input.PropertyChanged += handlers.changed;
            cleanup = handlers.Cleanup;
        }
        return binding;
    }

#pragma warning disable CA1416 // the microphone exists only where StartMicrophone could start it (Windows)
    private async Task DictateAsync(DictationBinding binding, Func<string> read, Action<int, int, string> replace, Action cleanup)
    {
        var run = binding.run;
        var stop = dictationStop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        dictationAbort = run.abort;
        dictationConnecting = true;
        dictationTarget = run.target;
        activeDictationTextSession = binding.textSession;
        var panel = aiChatHost.Child is AiInstructionPanel chat && chat.InstructionInput == run.target ? chat : null;
        panel?.SetDictating(true);
        UpdateSmartListening();
        messageStatus.Text = "Diktat: Verbindung wird aufgebaut …";
        string? failure = null;
        try
        {
            if (intelligentDictationEnabled && smartTarget != run.target)
            {
                await EndSmartDictationAsync();
                StartSmartDictation(run.target, read, replace, binding.valid, binding.caret);
            }
            run.session = await RealtimeTranscription.ConnectAsync(Environment.GetEnvironmentVariable("OPENAI_API_KEY") ?? "",
                AiModelSettings.TranscriptionModel, binding.ApplyTranscriptionUpdateAsync, run.abort.Token);
            // A caret move made while connecting had no session to go to yet.
            if (binding.textSession!.ActivePosition != 0)
                run.session.ChangePosition(binding.textSession.ActivePosition);
            dictationConnecting = false;
            UpdateSmartListening();
            var completion = run.session.Completion;
            var microphone = run.StartMicrophone();
            try
            {
                messageStatus.Text = "Diktat läuft – sprich einfach; ein zweiter Klick auf „Diktat“ beendet es.";
                while (!stop.Task.IsCompleted && !completion.IsCompleted)
                {
                    await Task.WhenAny(stop.Task, completion, Task.Delay(250));
                    if (microphone.IsStopped && !stop.Task.IsCompleted)
                        throw microphone.Error ?? new IOException("Das Mikrofon hat die Aufnahme beendet.");
                }
            }
            finally
            {
                await microphone.DisposeAsync();
            }
            // A failed session reports here; after a stop the last words are still sent and written, unless discarded.
            if (completion.IsCompleted)
                await completion;
            if (!run.abort.IsCancellationRequested)
            {
                messageStatus.Text = "Diktat: die letzten Worte werden übertragen …";
                await run.session.FinishAsync();
            }
        }
        catch (OperationCanceledException) when (run.abort.IsCancellationRequested)
        {
        }
        catch (PlatformNotSupportedException)
        {
            failure = "Diktat nicht möglich: Das Mikrofon wird nur unter Windows unterstützt.";
        }
        catch (Exception error)
        {
            DiagnosticLog.Exception("dictation", error);
            failure = "Diktat beendet: " + (error is InvalidOperationException or IOException ? error.Message
                : error is TimeoutException ? "Der Diktat-Dienst hat nicht rechtzeitig geantwortet."
                : "Die Verbindung zum Diktat-Dienst ist fehlgeschlagen (" + error.Message + ").");
        }
        finally
        {
            run.acceptUpdates = false;
            cleanup();
            if (run.session != null)
                await run.session.DisposeAsync();
            stop.TrySetResult();
            (dictationAbort, dictationStop, dictationConnecting, dictationTarget, activeDictationTextSession) = (null, null, false, null, null);
            panel?.SetDictating(false);
            UpdateSmartListening();
            messageStatus.Text = failure
                ?? (run.insertFailed ? "Diktat beendet: Das Ziel hat sich geändert, der Text konnte nicht mehr eingefügt werden."
                : run.userEdited ? "Diktat beendet, weil du den Text bearbeitet hast."
                : "Diktat beendet.");
            // An open question keeps intelligent dictation alive, so it can still be answered.
            if (smartTarget == run.target && smartController?.Question.Length == 0)
                await EndSmartDictationAsync();
        }
    }
#pragma warning restore CA1416

    /// <summary>Asks the running dictation to stop: <paramref name="discard"/> drops what is not written yet, otherwise it finishes with the last words.</summary>
    private void RequestDictationStop(bool discard)
    {
        if (dictationAbort == null)
            return;
        // While connecting nothing has been spoken yet, so the connection is given up at once.
        if (discard || dictationConnecting)
            dictationAbort.Cancel();
        dictationStop?.TrySetResult();
        UpdateSmartListening();
    }

    /// <summary>Finishes a running dictation and waits until its last text is written.</summary>
    private async Task StopDictationAsync()
    {
        RequestDictationStop(false);
        await dictationFinished;
    }

    private void StartSmartDictation(Control target, Func<string> read, Action<int, int, string> replace, Func<bool> valid, Func<int> caret)
    {
        var bridge = new SmartEditBridge
        {
            owner = this, target = target, read = read, replace = replace, valid = valid, caret = caret,
            journal = new SmartDocumentJournal(read()),
        };
        smartTarget = target;
        smartController = bridge.controller = new SmartDictationController(bridge.SnapshotAsync, bridge.ApplyAsync, bridge.ShowQuestion);
        if (target is TextEditor editor)
        {
            smartHighlight = new SmartChangeHighlight(editor);
            editor.Document.Changed += bridge.DocumentChanged;
            smartCleanup = () => editor.Document.Changed -= bridge.DocumentChanged;
        }
        else if (target is TextBox input)
        {
            input.PropertyChanged += bridge.TextBoxPropertyChanged;
            smartCleanup = () => input.PropertyChanged -= bridge.TextBoxPropertyChanged;
        }
    }

    /// <summary>Lets intelligent dictation finish the words it has, then ends it and closes its question.</summary>
    private async Task EndSmartDictationAsync()
    {
        if (smartController is not { } controller)
            return;
        try
        {
            await controller.FlushAsync().WaitAsync(TimeSpan.FromSeconds(50));
        }
        catch (Exception error)
        {
            DiagnosticLog.Exception("smart-dictation.flush", error);
        }
        if (smartController != controller)
            return;
        smartCleanup?.Invoke();
        smartHighlight?.Dispose();
        (smartController, smartTarget, smartHighlight, smartCleanup) = (null, null, null, null);
        smartQuestionHost.IsVisible = false;
        await controller.DisposeAsync();
    }

    /// <summary>While a question is open, spoken words go into the answer box, after what the user typed there.</summary>
    private void ReceiveSmartQuestionSpeech(TranscriptionUpdate update)
    {
        if (smartSubmittedAnswers.Contains(update.ItemId) || smartProtectedAnswers.Contains(update.ItemId))
            return;
        var current = smartAnswer.Text ?? "";
        // Typing since the last spoken update keeps the box as typed: the items spoken so far stay as they are.
        if (current != smartVoicePrefix + smartLastVoiceAnswer)
        {
            smartProtectedAnswers.UnionWith(smartVoiceAnswers.Keys);
            smartVoiceAnswers.Clear();
            smartVoicePrefix = current;
            if (smartProtectedAnswers.Contains(update.ItemId))
                return;
        }
        smartVoiceAnswers[update.ItemId] = update.Text.Trim();
        var spoken = string.Join(" ", smartVoiceAnswers.Values.Where(text => text.Length > 0));
        smartLastVoiceAnswer = spoken.Length > 0 && smartVoicePrefix.Length > 0 && !char.IsWhiteSpace(smartVoicePrefix[^1]) ? " " + spoken : spoken;
        smartAnswer.Text = smartVoicePrefix + smartLastVoiceAnswer;
        smartAnswer.CaretIndex = smartAnswer.Text.Length;
    }

    /// <summary>Applies a smart reply's edits to a text box in one change; they come ordered from the end of the text.</summary>
    private static void ReplaceSmartInput(TextBox input, IReadOnlyList<SmartTextEdit> edits)
    {
        var text = input.Text ?? "";
        var caret = input.CaretIndex;
        foreach (var edit in edits.OrderByDescending(e => e.Start))
        {
            text = text.Remove(edit.Start, edit.OldText.Length).Insert(edit.Start, edit.NewText);
            if (caret >= edit.Start + edit.OldText.Length)
                caret += edit.NewText.Length - edit.OldText.Length;
            else if (caret > edit.Start)
                caret = edit.Start + edit.NewText.Length;
        }
        input.Text = text;
        input.CaretIndex = caret;
    }

    private void CompleteSmartQuestion() => new SmartAnswerPanel { owner = this }.SubmitAnswer();

    private Task ToggleListeningAsync()
    {
        new SmartAnswerPanel { owner = this }.MicrophoneClicked(smartSpeak, new());
        return Task.CompletedTask;
    }

    private void HideSmartQuestionPanel()
    {
        new SmartAnswerPanel { owner = this }.DismissClicked(null, new());
        smartQuestionHost.IsVisible = false;
    }

    /// <summary>Builds the panel that shows a question about the dictation and takes the answer, typed or spoken.</summary>
    private Control BuildSmartQuestionPanel()
    {
        StackPanel panel = new() { Spacing = 16 };
        panel.Children.Add(new TextBlock { Text = "Rückfrage zum Diktat", Foreground = Brushes.SlateGray });
        panel.Children.Add(smartQuestion);
        panel.Children.Add(smartListening);
        panel.Children.Add(smartAnswer);
        Button answer = new() { Content = "Antwort übernehmen", IsEnabled = false };
        Button cancel = new() { Content = "Verwerfen" };
        StackPanel row = new() { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, Spacing = 8 };
        row.Children.Add(answer);
        row.Children.Add(smartSpeak);
        row.Children.Add(cancel);
        panel.Children.Add(row);
        answer.Click += (_, _) => CompleteSmartQuestion();
        // The answer button is enabled only when the text contains something other than
        // whitespace.
        smartAnswer.TextChanged += (_, _) => answer.IsEnabled = smartAnswer.Text?.Trim().Length > 0;
        smartAnswer.KeyDown += (_, e) =>
        {
            // Plain Enter submits the answer; with Control or Alt held it is left to the text box.
            // It is always marked handled, so an empty answer does not insert a line break either.
            if (e.Key == Key.Enter && (e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Alt)) == 0)
            {
                e.Handled = true;
                if (answer.IsEnabled)
                    CompleteSmartQuestion();
            }
        };
        smartSpeak.Click += async (_, _) => await ToggleListeningAsync();
        cancel.Click += (_, _) =>
        {
            HideSmartQuestionPanel();
            messageStatus.Text = "Rückfrage verworfen.";
        };
        smartQuestionHost.Child = new Border
        {
            Background = Brushes.White,
            BorderBrush = Brushes.LightSlateGray,
            BorderThickness = new(1),
            CornerRadius = new(12),
            Padding = new(24),
            MaxWidth = 660,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            VerticalAlignment = VerticalAlignment.Center,
            Child = panel,
        };
        UpdateSmartListening();
        return smartQuestionHost;
    }

    /// <summary>Shows whether the microphone is listening, and whether the speak button pauses it or starts dictating the answer.</summary>
    private void UpdateSmartListening()
    {
        bool listening = dictationAbort != null && !dictationConnecting && dictationStop?.Task.IsCompleted != true;
        smartListening.Text = listening
            ? "● Ich höre zu – antworte einfach weiter."
            : dictationConnecting ? "Das Mikrofon wird verbunden …" : "Das Mikrofon ist aus. Zum Antworten „Antwort diktieren“ wählen.";
        smartListening.Foreground = listening ? Brushes.ForestGreen : Brushes.SlateGray;
        smartSpeak.Content = listening ? "Mikrofon pausieren" : "Antwort diktieren";
        smartSpeak.IsEnabled = listening || dictationAbort == null;
    }
}
