/*
 * Hosts the chat panel for one selection: a read-only transcript, an instruction box, a web-search
 * checkbox and the Send, Compare and Cancel buttons. Sending trims the instruction, marks the
 * panel busy, runs AiInstructionChat.SendAsync through the runInline callback supplied by the
 * owner, then writes the exchange to the transcript and keeps the latest result for Compare. The
 * owner handles CompareRequested and CloseRequested and may add a dictation button whose state it
 * reports through SetDictating. While dictation runs, sending stops it instead of sending. The
 * busy and dictating flags together gate the Send and Compare buttons.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Utils;
using Avalonia.Threading;

namespace ElriTra;

/// <summary>
/// Single-selection AI clarification. This is intentionally not a general
/// assistant conversation: each user may create one chat for one selection and
/// can keep refining that same chat until the replacement is accepted.
/// </summary>
internal sealed class AiInstructionPanel : UserControl
{
    private readonly TextBox instruction;
    private readonly CheckBox web;
    private readonly TextEditor transcript;
    private readonly Button send, compare;
    private readonly AiInstructionChat chat;
    private readonly Func<string, Func<CancellationToken, Task<AiChatReply>>, Task<AiChatReply>> runInline;
    /// <summary>
    /// True while a request runs; it blocks new sends, line insertion and Compare.
    /// </summary>
    private bool busy;
    private bool dictating;
    /// <summary>
    /// Set only by ConfigureDictation; SendAsync awaits it when Send or Enter is used during
    /// dictation.
    /// </summary>
    private Func<Task>? stopDictation;
    private readonly StackPanel actionButtons;

    internal TextBox InstructionInput => instruction;

    internal event Action<string>? CompareRequested;
    internal event Action? CloseRequested;

    /// <summary>
    /// Replacement text from the latest reply; it is empty before the first result and after a
    /// question, which keeps Compare disabled.
    /// </summary>
    internal string Result { get; private set; } = "";
    internal Button? DictationButton { get; private set; }

    /// <summary>
    /// Builds the chat for one selection. runInline shows its status text while the request runs
    /// and returns the reply.
    /// </summary>
    internal AiInstructionPanel(string selection,
        Func<string, Func<CancellationToken, Task<AiChatReply>>, Task<AiChatReply>> runInline)
    {
        this.runInline = runInline;
        chat = new AiInstructionChat(selection);
        var close = new Button { Content = "✕", Background = Brushes.Transparent, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        ToolTip.SetTip(close, "KI-Chat schließen");
        Avalonia.Automation.AutomationProperties.SetName(close, "KI-Chat schließen");
        close.Click += OnCloseClick;
        var header = new DockPanel { Margin = new Thickness(0, 0, 0, 6) };
        DockPanel.SetDock(close, Dock.Right);
        header.Children.Add(close);
        header.Children.Add(new TextBlock
        {
            Text = selection.Length > 0 ? "KI-Chat zur Auswahl" : "KI-Chat: neuen Text erstellen",
            FontWeight = FontWeight.SemiBold,
            VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center
        });

        transcript = new TextEditor
        {
            IsReadOnly = true,
            WordWrap = true,
            MinHeight = 120,
            Text = "Beschreibe, was die KI mit dem markierten Text tun soll. Rückfragen und Ergebnisse erscheinen hier; „Vergleichen“ zeigt das Ergebnis neben dem Original.\n"
        };
        instruction = new TextBox
        {
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MinHeight = 56,
            MaxHeight = 160,
            PlaceholderText = "Anweisung an die KI · Enter sendet, Umschalt+Enter neue Zeile"
        };
        Avalonia.Automation.AutomationProperties.SetName(instruction, "Anweisung an die KI");
        // Tunnelled so Enter reaches the handler before the text box inserts a line break itself.
        instruction.AddHandler(KeyDownEvent, OnInstructionKeyDown, RoutingStrategies.Tunnel);
        instruction.TextChanged += OnInstructionTextChanged;
        web = new CheckBox { Content = "Websuche erlauben", VerticalAlignment = Avalonia.Layout.VerticalAlignment.Center };
        ToolTip.SetTip(web, "Die KI darf für aktuelle Fakten im Web suchen und nennt ihre Quellen.");

        // Stays disabled until the instruction box holds non-whitespace text, as
        // OnInstructionTextChanged enforces.
        send = new Button { Content = "Senden", IsEnabled = false };
        send.Click += OnSendClick;
        compare = new Button { Content = "Vergleichen", IsEnabled = false };
        ToolTip.SetTip(compare, "Ergebnis mit dem Original vergleichen und übernehmen");
        compare.Click += OnCompareClick;
        var cancel = new Button { Content = "Abbrechen" };
        cancel.Click += OnCancelClick;
        actionButtons = new StackPanel { Orientation = Avalonia.Layout.Orientation.Horizontal, Spacing = 8, HorizontalAlignment = Avalonia.Layout.HorizontalAlignment.Right };
        actionButtons.Children.Add(send);
        actionButtons.Children.Add(compare);
        actionButtons.Children.Add(cancel);
        var actions = new DockPanel { Margin = new Thickness(0, 6, 0, 0) };
        DockPanel.SetDock(web, Dock.Left);
        actions.Children.Add(web);
        actions.Children.Add(actionButtons);

        // DockPanel stretches its last child, so the header docks at the top, the actions at the
        // bottom, the instruction box just above them, and the transcript border fills the space
        // left over.
        var layout = new DockPanel();
        DockPanel.SetDock(header, Dock.Top);
        DockPanel.SetDock(actions, Dock.Bottom);
        DockPanel.SetDock(instruction, Dock.Bottom);
        layout.Children.Add(header);
        layout.Children.Add(actions);
        layout.Children.Add(instruction);
        layout.Children.Add(new Border
        {
            BorderBrush = Brushes.LightGray,
            BorderThickness = new Thickness(1),
            Margin = new Thickness(0, 0, 0, 6),
            Child = transcript
        });
        Content = new Border { Padding = new Thickness(10), Background = Brushes.White, Child = layout };
        AttachedToVisualTree += OnAttachedToVisualTree;
    }

    internal void FocusInstruction() => instruction.Focus();

    /// <summary>
    /// The button goes first in the action row, before Send; stop is what Send or Enter runs while
    /// dictation is active.
    /// </summary>
    internal void ConfigureDictation(
        Button button,
        Func<Task> stop)
    {
        DictationButton = button;
        stopDictation = stop;
        actionButtons.Children.Insert(0, button);
    }

    internal void SetDictating(bool value)
    {
        dictating = value;
        // Same rule as OnInstructionTextChanged, so ending dictation re-enables Send when text is
        // already waiting.
        send.IsEnabled = !busy && !dictating &&
            !string.IsNullOrWhiteSpace(
                instruction.Text);
        if (DictationButton != null)
        {
            // A light red background marks an active recording.
            DictationButton.Background = value
                ? new SolidColorBrush(
                    Color.FromRgb(255, 216, 212))
                : Brushes.Transparent;
            ToolTip.SetTip(
                DictationButton,
                value
                    ? "Diktieren stoppen"
                    : "Eigene KI-Anweisung diktieren · Mikrofonaufnahme an OpenAI senden");
            Avalonia.Automation.AutomationProperties.SetName(
                DictationButton,
                value
                    ? "Diktieren stoppen"
                    : "Eigene KI-Anweisung diktieren");
        }
    }

    private async Task SendAsync()
    {
        // During dictation, Send and Enter only stop the recording; nothing is sent in this call.
        if (dictating)
        {
            if (stopDictation != null)
            {
                await stopDictation();
            }
            return;
        }
        var message = (instruction.Text ?? "").Trim();
        if (busy || message.Length == 0)
        {
            return;
        }

        // Set before the await, so a second Enter during the request returns early instead of
        // sending twice.
        busy = true;
        send.IsEnabled = compare.IsEnabled = false;
        try
        {
            // The checkbox is read once here, so toggling it during a request affects only the
            // next message.
            var useWeb = web.IsChecked == true;
            var reply = await runInline("KI beantwortet deine Nachricht …",
                token => chat.SendAsync(message, useWeb, token));
            PresentReply(message, reply);
            // Cleared only after success; on failure the message stays in the box and can be sent
            // again.
            instruction.Clear();
        }
        catch (Exception ex)
        {
            // Cancellation and timeout share one message. InvalidOperationException messages, such
            // as the chat's validation errors, are shown as they are, and any other exception
            // becomes a generic connection hint.
            var error = ex is OperationCanceledException
                ? "Anfrage abgebrochen oder Zeitlimit erreicht."
                : ex is InvalidOperationException ? ex.Message
                : "KI-Anfrage fehlgeschlagen. Bitte Internetverbindung prüfen.";
            transcript.AppendText("\n" + error + "\n");
            transcript.ScrollToEnd();
        }
        finally
        {
            busy = false;
            send.IsEnabled = !string.IsNullOrWhiteSpace(instruction.Text);
            // A failed request leaves Result at the previous reply's value, so an earlier result
            // can still be compared.
            compare.IsEnabled = Result.Length > 0;
            instruction.Focus();
        }
    }

    /// <summary>
    /// Inserts a line break at the caret, replacing any selection, and continues a "- " bullet
    /// list; Enter with Shift or Control ends up here.
    /// </summary>
    internal void InsertNewLine()
    {
        if (busy)
        {
            return;
        }
        var value = instruction.Text ?? "";
        // The selection ends can come in either order, so the range is normalised: start 5 and end
        // 2 give start 2, length 3.
        var start = Math.Min(instruction.SelectionStart, instruction.SelectionEnd);
        var length = Math.Abs(instruction.SelectionEnd - instruction.SelectionStart);
        // With no line break before the caret, LastIndexOf returns -1, so lineStart becomes 0.
        var lineStart = start == 0 ? 0 : value.LastIndexOf(
            '\n', start - 1) + 1;
        var prefix = value[lineStart..start];
        // Matches indentation followed by "- " at the start of the current line.
        var bullet = Regex.Match(prefix,
            @"\A([ \t]*)- ");
        // An empty bullet item ends the list. That is a marker with only whitespace up to and
        // after the caret and no selection. The marker and the rest of the line are removed and
        // the indentation stays, so "  - " becomes "  " with the caret after the two spaces.
        if (bullet.Success
            && prefix[bullet.Length..].Trim().Length == 0
            && length == 0)
        {
            var lineEnd = value.IndexOfAny(
                ['\r', '\n'], start);
            if (lineEnd < 0)
            {
                lineEnd = value.Length;
            }
            if (value[start..lineEnd].Trim().Length == 0)
            {
                var markerStart = lineStart + bullet.Groups[1].Length;
                instruction.Text = value.Remove(
                    markerStart, lineEnd - markerStart);
                instruction.CaretIndex = markerStart;
                return;
            }
        }
        // Otherwise the break repeats the line's indentation and marker, so Enter at the end of "
        // - eins" starts "  - " on the next line. Environment.NewLine makes the break \r\n on
        // Windows.
        var insert = Environment.NewLine +
            (bullet.Success ? bullet.Groups[1].Value + "- " : "");
        instruction.Text = value.Remove(start, length)
            .Insert(start, insert);
        instruction.CaretIndex = start + insert.Length;
    }

    internal void PresentReply(string message, AiChatReply reply)
    {
        transcript.AppendText("\nDu:\n" + message + "\n\nKI" + (reply.Kind == "question" ? " – Rückfrage" : " – Ergebnis") + ":\n" + reply.Text + "\n");
        transcript.ScrollToEnd();
        // A question clears Result, so Compare stays disabled until a new result arrives.
        Result = reply.Kind == "result" ? reply.Text : "";
        // Inside SendAsync busy is still true here, so Compare is enabled later by SendAsync's
        // finally block.
        compare.IsEnabled = !busy && Result.Length > 0;
    }

    private void OnCloseClick(object? sender, RoutedEventArgs e)
    {
        CloseRequested?.Invoke();
    }

    private async void OnSendClick(object? sender, RoutedEventArgs e)
    {
        await SendAsync();
    }

    private void OnInstructionTextChanged(object? sender, TextChangedEventArgs e)
    {
        send.IsEnabled = !busy && !dictating && !string.IsNullOrWhiteSpace(instruction.Text);
    }

    private async void OnInstructionKeyDown(object? sender, KeyEventArgs e)
    {
        if (e.Key != Key.Enter)
        {
            return;
        }
        // Every Enter is marked handled, so the text box never adds its own break; only Shift or
        // Control leads to a new line.
        e.Handled = true;
        if ((e.KeyModifiers & (KeyModifiers.Control | KeyModifiers.Shift)) != 0)
        {
            InsertNewLine();
        }
        else
        {
            await SendAsync();
        }
    }

    private void OnCompareClick(object? sender, RoutedEventArgs e)
    {
        // Same condition as the button's enabled state: no comparison while a request runs or
        // before a result exists.
        if (!busy && Result.Length > 0)
        {
            CompareRequested?.Invoke(Result);
        }
    }

    private void OnCancelClick(object? sender, RoutedEventArgs e)
    {
        // Cancel raises the same event as the close button; the owner decides what closing does.
        CloseRequested?.Invoke();
    }

    private void OnAttachedToVisualTree(object? sender, VisualTreeAttachmentEventArgs e)
    {
        // Focus is set on attach, so typing can start at once.
        instruction.Focus();
    }
}
