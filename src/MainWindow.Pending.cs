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
    private static Style StateStyle(Func<Selector?, Selector> selector, IBrush background, IBrush border, BoxShadows shadow) => throw new NotImplementedException("issue 11");
    private static void SetAccessibilityHelp(Control control, string help) => throw new NotImplementedException("issue 11");
    private void SelectMode(bool starting) => throw new NotImplementedException("issue 11");
    private Task StartFromPanel(Document d) => throw new NotImplementedException("issue 11");
    private Task Connect(string? room, string pin) => throw new NotImplementedException("issue 11");
    private Task SetWebViewersAllowedAsync(ShareSession share, bool allowed) => throw new NotImplementedException("issue 11");
    private Task ApplyViewKeyAsync(ShareSession share, TextBox keyBox) => throw new NotImplementedException("issue 11");
    private void HideSharePanel() => throw new NotImplementedException("issue 11");
    private void PulseShareTabs() => throw new NotImplementedException("issue 11");
}
