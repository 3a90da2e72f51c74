using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Styling;
using AvaloniaEdit;
using ElriTra.Share;

namespace ElriTra;

// Members that the open issues "Main window: sharing and remote files" (issue 11) and "Main window: dictation, AI,
// OCR and webcam" (issue 12) own; they throw until those issues are done.
public sealed partial class MainWindow
{
    private CancellationTokenSource? dictationAbort;
    private bool dictationConnecting;
    private TaskCompletionSource? dictationStop;

    private void ToggleDictation(Control? target) => throw new NotImplementedException("issue 12");
    private void RequestDictationStop(bool discard) => throw new NotImplementedException("issue 12");
    private Task StopDictationAsync() => throw new NotImplementedException("issue 12");
    private Task RecognizeAndInsertOcrAsync(TextEditor editor, byte[] png, string source) => throw new NotImplementedException("issue 12");
    private Task ShowOcrErrorAsync(Exception error) => throw new NotImplementedException("issue 12");
    private Task CaptureWebcamAsync() => throw new NotImplementedException("issue 12");
    private void CompleteSmartQuestion() => throw new NotImplementedException("issue 12");
    private Task ToggleListeningAsync() => throw new NotImplementedException("issue 12");
    private void HideSmartQuestionPanel() => throw new NotImplementedException("issue 12");
    internal Task RunAiAndClipboardCheckAsync(bool clipboard, bool chat, bool spelling) => throw new NotImplementedException("issue 12");
}
