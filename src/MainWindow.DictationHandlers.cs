/*
 * Connects speech dictation and the smart-edit assistant to one text target, either an
 * AvaloniaEdit editor or a TextBox. A DictationRun holds the state of one run. A DictationBinding
 * turns the target's text and caret events into positions for the text session, and applies
 * transcription updates on the UI thread. The two target classes supply text, replacement,
 * validity checks and unsubscription for each kind of control. SmartEditBridge feeds each text
 * change into a journal and rebases the controller's replies onto the current text, while
 * SmartAnswerPanel and ShowQuestion drive the question strip. The window's smartApplying flag is
 * shared: the bridge sets it while writing, and the binding's handlers return early while it is
 * set.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using ElriTra.Audio;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Automation;

namespace ElriTra;

/// <summary>
/// Main editor window: tabs of documents, menus, remote sync, sharing, OCR and more.
/// </summary>
public sealed partial class MainWindow : Window
{
	#region Dictation
	/// <summary>
	/// State of one dictation run. The binding's handlers check acceptUpdates before doing
	/// anything.
	/// </summary>
	sealed class DictationRun
	{
		public MainWindow window;
		public Control target;
		public bool userEdited;
		public bool acceptUpdates;
		public bool insertFailed;
		public RealtimeTranscription? session;
		public CancellationTokenSource abort;
		public Dictionary<string, bool> questionItems;

		/// <summary>
		/// Updates are switched off before the stop request, so transcription still arriving is
		/// dropped instead of being written into text the user has just edited.
		/// </summary>
		internal void RequestStop()
		{
			userEdited = true;
			acceptUpdates = false;
			window.RequestDictationStop(true);
		}

		/// <summary>
		/// Called when the target cannot take an update; insertFailed records this reason apart
		/// from userEdited.
		/// </summary>
		internal void FailInsert()
		{
			insertFailed = true;
			acceptUpdates = false;
			window.RequestDictationStop(true);
		}

		/// <summary>
		/// Captured audio goes straight to session.AppendAudio, so session must be set before this
		/// call.
		/// </summary>
		internal MicrophoneCapture StartMicrophone()
		{
			if (!OperatingSystem.IsWindows())
			{
				throw new PlatformNotSupportedException();
			}

			return MicrophoneCapture.Start(window.microphoneId, session!.AppendAudio);
		}
	}

	sealed class DictationBinding
	{
		public DictationTextSession? textSession;
		public Func<int> caret;
		public TextEditor editor;
		public Func<bool> valid;
		public DictationRun run;

		/// <summary>
		/// The guard keeps the session's own Apply, a smart edit, or a stopped run from being read
		/// as the user moving the insertion point.
		/// </summary>
		internal void MoveCaret()
		{
			if (textSession == null || textSession.Applying || run.window.smartApplying || !run.acceptUpdates)
			{
				return;
			}

			var position = textSession.Move(caret());
			run.session?.ChangePosition(position);
		}

		internal void Insert()
		{
			if (textSession == null || textSession.Applying || run.window.smartApplying || !run.acceptUpdates)
			{
				return;
			}

			if (run.window.stopDictationOnEdit)
			{
				run.RequestStop();
				return;
			}

			var position = textSession.AcceptManualText(true);
			run.session?.ChangePosition(position);
			// The caret may still move after the change event, so it is read again once queued
			// input work has run. This is skipped if an apply started or the active position
			// changed in the meantime.
			Dispatcher.UIThread.Post(() =>
			{
				if (run.acceptUpdates && !textSession.Applying && textSession.ActivePosition == position)
				{
					MoveCaret();
				}
			}, DispatcherPriority.Input);
		}

		internal int EditorCaret() => editor.CaretOffset;

		internal void DocumentChanged(object? sender, DocumentChangeEventArgs e) => Insert();

		internal void CaretPositionChanged(object? sender, EventArgs e) => MoveCaret();

		/// <summary>
		/// TextBox has no separate document or caret events, so both arrive here and are split by
		/// property.
		/// </summary>
		internal void InputPropertyChanged(object? sender, AvaloniaPropertyChangedEventArgs args)
		{
			if ((textSession?.Applying ?? false) || run.window.smartApplying)
			{
				return;
			}

			if (args.Property == TextBox.TextProperty)
			{
				Insert();
				return;
			}

			if (args.Property == TextBox.CaretIndexProperty)
			{
				MoveCaret();
			}
		}

		/// <summary>
		/// May be called off the UI thread; the whole update is marshalled there and dropped once
		/// updates are off or the run is aborted.
		/// </summary>
		internal async Task ApplyTranscriptionUpdateAsync(TranscriptionUpdate update)
		{
			await Dispatcher.UIThread.InvokeAsync(() =>
			{
				if (!run.acceptUpdates || run.abort.IsCancellationRequested)
				{
					return;
				}

				if (run.window.intelligentDictationEnabled && run.window.smartTarget == run.target)
				{
					// The first update of an item fixes its route. If the controller had a
					// question open then, every later update with that id goes to the answer box.
					// With no controller the lifted comparison is false and the item stays
					// ordinary text.
					if (!run.questionItems.TryGetValue(update.ItemId, out var usesQuestions))
					{
						run.questionItems[update.ItemId] = usesQuestions = run.window.smartController?.Question.Length > 0;
					}

					if (usesQuestions)
					{
						run.window.ReceiveSmartQuestionSpeech(update);
						return;
					}
				}

				// A failed validity check or a refused Apply stops the whole run instead of
				// skipping one update.
				if (!valid() || !textSession!.Apply(update))
				{
					run.FailInsert();
					return;
				}

				if (run.window.intelligentDictationEnabled && run.window.smartTarget == run.target)
				{
					run.window.smartController?.Submit(update);
				}
			});
		}
	}

	sealed class EditorDictationTarget
	{
		public TextDocument document;
		public EventHandler<DocumentChangeEventArgs>? changed;
		public EventHandler? moved;
		public DictationBinding binding;

		internal string GetText() => document.Text;

		internal void Replace(int offset, int length, string value) => document.Replace(offset, length, value);

		internal void Cleanup()
		{
			document.Changed -= changed;
			binding.editor.TextArea.Caret.PositionChanged -= moved;
		}

		/// <summary>
		/// Valid only while the editor still shows this document, is writable and belongs to one of
		/// the window's open documents.
		/// </summary>
		internal bool IsValid()
		{
			if (binding.editor.Document == document && !binding.editor.IsReadOnly)
			{
				return binding.run.window.documents.Any(d => d.Editor == binding.editor);
			}

			return false;
		}
	}

	sealed class InputDictationTarget
	{
		public TextBox input;
		public DictationBinding binding;

		internal string GetText() => input.Text ?? "";

		internal int GetCaret() => input.CaretIndex;

		/// <summary>
		/// Setting Text replaces the whole string, so caret and selection are captured as
		/// DictationPosition values, shifted over the replaced range and written back. For "abc",
		/// Replace(1, 1, "XY") gives "aXYc".
		/// </summary>
		internal void Replace(int offset, int length, string value)
		{
			var caret = new DictationPosition(input.CaretIndex, true);
			var selectionStart = new DictationPosition(input.SelectionStart, true);
			var selectionEnd = new DictationPosition(input.SelectionEnd, true);

			caret.Replace(offset, length, value.Length, false);
			selectionStart.Replace(offset, length, value.Length, false);
			selectionEnd.Replace(offset, length, value.Length, false);

			input.Text = (input.Text ?? "").Remove(offset, length).Insert(offset, value);
			input.CaretIndex = caret.Offset;
			input.SelectionStart = selectionStart.Offset;
			input.SelectionEnd = selectionEnd.Offset;
		}

		internal bool IsValid()
			=> !input.IsReadOnly && TopLevel.GetTopLevel(input) == binding.run.window;
	}

	sealed class InputDictationCleanup
	{
		public EventHandler<AvaloniaPropertyChangedEventArgs>? changed;
		public InputDictationTarget target;

		internal void Cleanup() => target.input.PropertyChanged -= changed;
	}
	#endregion

	private sealed class SmartAnswerPanel
	{
		public MainWindow owner;
		public Button answer;

		/// <summary>
		/// Blank answers are ignored. The ids of the voice items behind this answer are moved into
		/// smartSubmittedAnswers before the voice state is cleared.
		/// </summary>
		internal void SubmitAnswer()
		{
			if (!string.IsNullOrWhiteSpace(this.owner.smartAnswer.Text))
			{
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
			// Only a plain Return submits; Return with a modifier is left to the TextBox.
			if (e.Key == Key.Return && e.KeyModifiers == KeyModifiers.None)
			{
				e.Handled = true;
				this.SubmitAnswer();
			}
		}

		internal void MicrophoneClicked(object? sender, RoutedEventArgs e)
		{
			// A null dictationAbort means no dictation is running, so the button starts one on the
			// smart target.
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
			// Dismissing keeps the typed text but marks the voice items as submitted, as a submit
			// does.
			foreach (string key in this.owner.smartVoiceAnswers.Keys)
			{
				this.owner.smartSubmittedAnswers.Add(key);
			}
			this.owner.smartController?.DismissQuestion();
		}
	}

	/// <summary>
	/// read, caret, replace and valid are delegates for one target control. The journal records
	/// each text version so that replies computed on an older snapshot can be rebased.
	/// </summary>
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
				// A replaced controller or an invalid target gets OperationCanceledException
				// instead of a snapshot.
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
				// False means the reply could not be mapped onto the current text; nothing is
				// changed.
				if (!this.journal.TryRebase(snapshot, response, this.read(), out var edits))
				{
					return false;
				}
				// The finally clears the flag on every exit, including false returns and
				// exceptions.
				this.owner.smartApplying = true;
				try
				{
					using IDisposable? update = ((this.target is TextEditor textEditor) ? textEditor.Document.RunUpdate() : null);
					TextBox? input = this.target as TextBox;
					Action? direct = (input != null) ? () => ReplaceSmartInput(input, edits) : null;
					// While dictation runs on this same target, the edits go through its text
					// session so its positions follow them. If the session refuses them, the apply
					// reports failure.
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
						foreach (SmartTextEdit edit in edits)
						{
							this.replace(edit.Start, edit.OldText.Length, edit.NewText);
						}
					}
					// The result is recorded so that the next snapshot starts from it.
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
				if (this.owner.smartController != this.controller)
				{
					return;
				}
				// A question counts as new only when it is non-empty and differs from the one
				// shown. Only then is the answer state cleared and focus moved. The same question
				// with a new status keeps a half-typed answer.
				bool isNewQuestion = question.Length > 0 && question != this.owner.smartDisplayedQuestion;
				if (isNewQuestion)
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
				if (isNewQuestion)
				{
					this.owner.smartAnswer.Focus();
				}
				this.owner.messageStatus.Text = status;
			});
		}
	}
}
