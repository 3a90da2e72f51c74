using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using ElriTra.Audio;
using ElriTra.Share;

namespace ElriTra;

public sealed partial class MainWindow : Window
{
    private sealed class SmartAnswerPanel
    {
        public MainWindow owner;
        public Button answer;

        internal void SubmitAnswer()
        {
            if (!string.IsNullOrWhiteSpace(this.owner.smartAnswer.Text))
            {
                // Every voice answer gathered so far is marked as submitted before the fields are
                // cleared, so it is not offered again for this question.
                foreach (string key in this.owner.smartVoiceAnswers.Keys)
                {
                    this.owner.smartSubmittedAnswers.Add(key);
                }
                this.owner.smartController?.Answer(this.owner.smartAnswer.Text);
                this.owner.smartAnswer.Clear();
                this.owner.smartVoiceAnswers.Clear();
                this.owner.smartVoicePrefix = (this.owner.smartLastVoiceAnswer = "");
            }
        }

        internal void AnswerClicked(object? sender, RoutedEventArgs e)
        {
            this.SubmitAnswer();
        }

        internal void AnswerTextChanged(object? sender, TextChangedEventArgs e)
        {
            this.answer.IsEnabled = !string.IsNullOrWhiteSpace(this.owner.smartAnswer.Text);
        }

        internal void AnswerKeyDown(object? sender, KeyEventArgs e)
        {
            // Only plain Enter submits; Enter with a modifier key falls through to the text box.
            if (e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None)
            {
                e.Handled = true;
                this.SubmitAnswer();
            }
        }

        internal void MicrophoneClicked(object? sender, RoutedEventArgs e)
        {
            // No abort handle means no dictation is running, so the button starts one on the smart
            // target; otherwise it asks the running dictation to stop.
            if (this.owner.dictationAbort == null)
            {
                this.owner.ToggleDictation(this.owner.smartTarget);
            }
            else
            {
                this.owner.RequestDictationStop(false);
            }
        }

        internal void DismissClicked(object? sender, RoutedEventArgs e)
        {
            // Dismissing also marks the gathered voice answers as submitted, so they do not come
            // back after the question is closed.
            foreach (string key in this.owner.smartVoiceAnswers.Keys)
            {
                this.owner.smartSubmittedAnswers.Add(key);
            }
            this.owner.smartController?.DismissQuestion();
        }
    }

    private sealed class SmartEditBridge
    {
        public SmartDocumentJournal journal;
        public Func<string> read;
        public MainWindow owner;
        public SmartDictationController controller;
        public Func<bool> valid;
        public Func<int> caret;
        public Control target;
        public Action<int, int, string> replace;

        internal void DocumentChanged(object? sender, DocumentChangeEventArgs e)
        {
            this.journal.Observe(this.read());
        }

        internal void TextBoxPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs e)
        {
            if (e.Property == TextBox.TextProperty)
            {
                this.journal.Observe(this.read());
            }
        }

        internal async Task<SmartSnapshot> SnapshotAsync()
        {
            return await Dispatcher.UIThread.InvokeAsync(() =>
            {
                // Runs on the UI thread; if the smart controller was replaced or the target is no
                // longer valid, the request from the old controller is cancelled rather than
                // reading a document it no longer owns.
                if (this.owner.smartController != this.controller || !this.valid())
                {
                    throw new OperationCanceledException();
                }
                return this.journal.Snapshot(this.read(), this.caret());
            });
        }

        internal async Task<bool> ApplyAsync(SmartSnapshot snapshot, SmartEditReply response)
        {
            return await Dispatcher.UIThread.InvokeAsync(() =>
            {
                if (this.owner.smartController != this.controller || !this.valid())
                {
                    throw new OperationCanceledException();
                }
                // The reply was computed against the snapshot; TryRebase moves its edits onto the
                // current text, and if that fails nothing is changed and false is returned.
                if (!this.journal.TryRebase(snapshot, response, this.read(), out var edits))
                {
                    return false;
                }
                // smartApplying marks these changes as coming from the smart reply while they are
                // made; the finally resets it even when an edit throws.
                this.owner.smartApplying = true;
                try
                {
                    using IDisposable? update = ((this.target is TextEditor textEditor) ? textEditor.Document.RunUpdate() : null);
                    TextBox? input = this.target as TextBox;
                    Action? direct = (input != null) ? () => ReplaceSmartInput(input, edits) : null;
                    // While dictation is writing into the same target, its text session must apply
                    // the edits itself so its own view of the text stays in step; if it refuses,
                    // the reply counts as not applied.
                    if (this.owner.activeDictationTextSession != null && this.owner.dictationTarget == this.target)
                    {
                        if (!this.owner.activeDictationTextSession.ApplySmartEdits(edits, direct))
                        {
                            return false;
                        }
                    }
                    else if (direct != null)
                    {
                        direct();
                    }
                    else
                    {
                        // Edits are applied in list order through the replace delegate, each by
                        // start offset and old text length.
                        foreach (SmartTextEdit edit in edits)
                        {
                            this.replace(edit.Start, edit.OldText.Length, edit.NewText);
                        }
                    }
                    // The journal is told the resulting text so the next snapshot starts from it.
                    this.journal.Observe(this.read());
                    this.owner.smartHighlight?.Show(edits);
                    return true;
                }
                finally
                {
                    this.owner.smartApplying = false;
                }
            });
        }

        internal void ShowQuestion(string question, string status)
        {
            Dispatcher.UIThread.Post(() =>
            {
                // Posted from the controller's side; a question from a controller that has since
                // been replaced is dropped.
                if (this.owner.smartController != this.controller)
                {
                    return;
                }
                // Only a new, non-empty question resets the answer state and takes focus;
                // repeating the same question keeps what the user has already typed or spoken.
                bool flag = question.Length > 0 && question != this.owner.smartDisplayedQuestion;
                if (flag)
                {
                    this.owner.smartVoiceAnswers.Clear();
                    this.owner.smartSubmittedAnswers.Clear();
                    this.owner.smartProtectedAnswers.Clear();
                    this.owner.smartVoicePrefix = (this.owner.smartLastVoiceAnswer = "");
                    this.owner.smartAnswer.Clear();
                }
                this.owner.smartDisplayedQuestion = question;
                this.owner.smartQuestion.Text = question;
                AutomationProperties.SetName(this.owner.smartAnswer, (question.Length > 0) ? "Antwort auf: " + question : "Antwort zum Diktat");
                this.owner.smartQuestionHost.IsVisible = question.Length > 0;
                this.owner.UpdateSmartListening();
                if (flag)
                {
                    this.owner.smartAnswer.Focus();
                }
                this.owner.messageStatus.Text = status;
            });
        }
    }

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
            // Join lines is offered only in a writable editor, without a rectangular selection,
            // and when the selected text contains a line break, for example two selected lines.
            this.join.IsEnabled = !this.editor.IsReadOnly && !(this.editor.TextArea.Selection is RectangleSelection) && this.editor.SelectedText.IndexOfAny(new char[2] { '\r', '\n' }) >= 0;
        }
    }
}
