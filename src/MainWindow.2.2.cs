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

namespace ElriTra;

/// <summary>
/// Main editor window: tabs of documents, menus, remote sync, sharing, OCR and more.
/// </summary>
public sealed partial class MainWindow : Window
{
	#region Dictation
	/// <summary>
	/// State of one dictation run: its target, the realtime session and flags that gate incoming
	/// updates.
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

		internal void RequestStop()
		{
			// Marking the run as user-edited and closing the gate stops further transcription text
			// before the stop is requested.
			userEdited = true;
			acceptUpdates = false;
			window.RequestDictationStop(true);
		}

		internal void FailInsert()
		{
			insertFailed = true;
			acceptUpdates = false;
			window.RequestDictationStop(true);
		}

		/// <summary>
		/// Microphone capture is available only on Windows; session must already be set because
		/// audio goes straight to it.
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

	/// <summary>
	/// Keeps dictation text and the user's own edits in step for one target.
	/// </summary>
	sealed class DictationBinding
	{
		public DictationTextSession? textSession;
		public Func<int> caret;
		public TextEditor editor;
		public Func<bool> valid;
		public DictationRun run;

		internal void MoveCaret()
		{
			// Changes made while dictation or smart text is being applied are the run's own and
			// must not move the insertion point.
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

			// A manual edit is taken as fixed text, and the recognizer continues from the returned
			// position.
			var position = textSession.AcceptManualText(true);
			run.session?.ChangePosition(position);
			// Posted at input priority so the caret has settled; it only moves if no update has
			// replaced the position in between.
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
					// Whether an item goes to the question flow is decided once per item id, so
					// later updates of the same utterance follow the first decision.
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

				// An invalid target or a rejected update ends the run instead of writing to a
				// stale document.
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

		internal bool IsValid()
		{
			// The editor must still show the same document, be writable and belong to an open tab.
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

		internal void Replace(int offset, int length, string value)
		{
			// Caret and selection ends are shifted by the same replacement so they stay on the
			// same text after the text is reassigned.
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
}
