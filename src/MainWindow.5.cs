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
    private sealed partial class ShareDialog
    {
        internal async void JoinClicked(object? sender, RoutedEventArgs e)
        {
            string? link = ReadName();
            if (link == null)
            {
                return;
            }
            string? room = ShareSession.NormalizeRoom(roomBox.Text ?? "");
            if (room == null)
            {
                SetStatus(false, "Bitte die Nummer eingeben (4 bis 12 Ziffern), z. B. 123 456 789.", true);
                roomBox.Focus();
                return;
            }
            string pin = (joinPinBox.Text ?? "").Trim();
            if (pin.Length > 0 && !ShareSession.IsPin(pin))
            {
                SetStatus(false, "Die PIN besteht aus 4 bis 12 Ziffern.", true);
                joinPinBox.Focus();
                joinPinBox.SelectAll();
                return;
            }
            // Joining a room that is already open in a tab just switches to that tab instead of
            // opening a second connection to the same room.
            Document? existing = window.documents.FirstOrDefault(x => x.Share?.RoomId == room);
            if (existing != null)
            {
                window.CloseSharePanel();
                window.tabs.SelectedItem = existing.Tab;
                return;
            }
            using CancellationTokenSource cancel = window.shareConnecting = new CancellationTokenSource();
            SetStatus(true, "Verbinde mit dem Teilen-Server …", false);
            try
            {
                ShareSession.JoinResult result = await ShareSession.JoinAsync(room, link, null, cancel.Token, pin);
                window.SaveShareName(link);
                window.OpenJoined(result);
                window.CloseSharePanel();
                window.messageStatus.Text = "Geteiltem Dokument " + ShareSession.FormatRoom(result.Session.RoomId) + " beigetreten";
            }
            catch (OperationCanceledException)
            {
            }
            catch (ShareException ex)
            {
                SetStatus(false, ex.Message, true);
            }
            finally
            {
                // Another connect attempt may have replaced shareConnecting with its own source
                // meanwhile; only clear the field if it still holds this call's source, so a newer
                // attempt stays cancellable.
                if (window.shareConnecting == cancel)
                {
                    window.shareConnecting = null;
                }
            }
        }

        internal async void ShareClicked(object? sender, RoutedEventArgs e)
        {
            if (document == null)
            {
                return;
            }
            string? link = ReadName();
            if (link == null)
            {
                return;
            }
            string? text = ShareSession.NormalizeRoom(shareRoomBox.Text ?? "");
            if (text == null)
            {
                SetStatus(false, "Die Nummer muss aus 4 bis 12 Ziffern bestehen (Leerzeichen dazwischen sind erlaubt).", true);
                shareRoomBox.Focus();
                shareRoomBox.SelectAll();
                return;
            }
            string text2 = (sharePinBox.Text ?? "").Trim();
            // A PIN is required whenever the room number has fewer than 9 digits; with a PIN
            // present, only its format is checked, so a short number such as 1234 passes only
            // together with a valid PIN.
            if (text2.Length == 0 && text.Length < 9 || text2.Length > 0 && !ShareSession.IsPin(text2))
            {
                SetStatus(false, (text2.Length == 0) ? "Eigene Nummern mit weniger als 9 Ziffern brauchen eine PIN (4 bis 12 Ziffern) – sonst sind sie zu leicht zu erraten." : "Die PIN besteht aus 4 bis 12 Ziffern.", true);
                sharePinBox.Focus();
                sharePinBox.SelectAll();
                return;
            }
            string? text3 = null;
            if (allowWeb.IsChecked == true)
            {
                text3 = ShareSession.NormalizeViewKey(shareKeyBox.Text ?? "");
                if (text3 == null)
                {
                    SetStatus(false, "Der Code fürs Mitlesen besteht aus 4 bis 12 Ziffern.", true);
                    shareKeyBox.Focus();
                    shareKeyBox.SelectAll();
                    return;
                }
            }
            using CancellationTokenSource cancel = window.shareConnecting = new CancellationTokenSource();
            SetStatus(true, "Verbinde mit dem Teilen-Server …", false);
            try
            {
                ShareSession result = await ShareSession.CreateAsync(document.Primary, link, document.Name, document.EditorLanguage, null, cancel.Token, text, allowWeb.IsChecked == true, text2, text3);
                window.SaveShareName(link);
                window.BindShare(document, result);
                window.messageStatus.Text = "Geteilt unter " + ShareSession.FormatRoom(result.RoomId);
                window.CloseSharePanel();
            }
            catch (OperationCanceledException)
            {
            }
            catch (ShareException ex)
            {
                SetStatus(false, ex.Message, true);
                // Server error codes decide which field gets focus so the user can correct the
                // value the server rejected; unknown codes only show the message.
                switch (ex.Code)
                {
                    case "room-taken":
                    case "bad-room":
                        shareRoomBox.Focus();
                        shareRoomBox.SelectAll();
                        break;
                    case "pin-required":
                    case "bad-pin":
                        sharePinBox.Focus();
                        sharePinBox.SelectAll();
                        break;
                    case "bad-key":
                        shareKeyBox.Focus();
                        shareKeyBox.SelectAll();
                        break;
                }
            }
            finally
            {
                if (window.shareConnecting == cancel)
                {
                    window.shareConnecting = null;
                }
            }
        }
    }

    private sealed class SharePanelState
    {
        public MainWindow owner;
        public ShareSession share;
        public Button copy;
        public Button stop;

        internal async void CopyRoomClicked(object? sender, RoutedEventArgs e)
        {
            // The room is copied in its display format, not as the raw id.
            await this.owner.CopyText(ShareSession.FormatRoom(this.share.RoomId), this.copy);
        }

        internal async void StopClicked(object? sender, RoutedEventArgs e)
        {
            // Disabled first so a second click cannot end or leave the session twice while the
            // first call is pending.
            this.stop.IsEnabled = false;
            // The owner ends the shared room; any other participant only leaves it.
            if (this.share.IsOwner)
            {
                await this.share.EndAsync();
            }
            else
            {
                await this.share.LeaveAsync();
            }
            this.owner.CloseSharePanel();
        }

        internal void FocusCopy()
        {
            this.copy.Focus();
        }
    }

    private sealed class WebViewerToggle
    {
        public CheckBox allowWeb;
        public SharePanelState panel;

        internal void AllowWebChanged(object? sender, RoutedEventArgs e)
        {
            // Toggling web viewers drops any unsaved code draft; turning them on uses a fresh
            // random view code, turning them off passes null.
            this.panel.owner.shareKeyDraft = null;
            this.panel.share.SetWebViewers(this.allowWeb.IsChecked == true, (this.allowWeb.IsChecked != true) ? null : ShareSession.RandomViewKey());
        }
    }

    private sealed class ShareLinkCopy
    {
        public string link;
        public Button copyLink;
        public SharePanelState panel;

        internal async void CopyLinkClicked(object? sender, RoutedEventArgs e)
        {
            await this.panel.owner.CopyText(this.link, this.copyLink);
        }
    }

    private sealed class ViewKeyEditor
    {
        public Button apply;
        public TextBox keyBox;
        public ShareLinkCopy linkScope;

        internal void UpdateApply()
        {
            Button button = this.apply;
            string? text = ShareSession.NormalizeViewKey(this.keyBox.Text ?? "");
            // Apply is enabled only for a well-formed code that differs from the one now in use.
            button.IsEnabled = text != null && text != this.linkScope.panel.share.WebViewerKey;
        }

        internal void KeyChanged(object? sender, TextChangedEventArgs e)
        {
            // The draft is kept only while the box differs from the active code, so typing the
            // current code back clears it.
            this.linkScope.panel.owner.shareKeyDraft = ((this.keyBox.Text == this.linkScope.panel.share.WebViewerKey) ? null : this.keyBox.Text);
            this.UpdateApply();
        }

        internal void ApplyClicked(object? sender, RoutedEventArgs e)
        {
            string? text = ShareSession.NormalizeViewKey(this.keyBox.Text ?? "");
            if (text != null)
            {
                this.linkScope.panel.owner.shareKeyDraft = null;
                this.linkScope.panel.share.SetWebViewers(true, text);
            }
        }
    }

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
