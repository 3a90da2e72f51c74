/*
 * Makes links in the editor open on Ctrl+click through the window's launcher.
 */
using Avalonia.Controls;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Indentation.CSharp;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Search;
using System.Runtime.Versioning;

namespace ElriTra;

internal static class EditorLinks
{
    internal static void Attach(TextEditor editor)
    {
        editor.Options.EnableHyperlinks = true;
        editor.Options.RequireControlModifierForHyperlinkClick = true;
        editor.AddHandler(VisualLineLinkText.OpenUriEvent, (_, e) =>
        {
            e.Handled = true;
            // Every link event is marked handled, but only absolute http and https links are
            // opened; other schemes do nothing.
            if (e.Uri.IsAbsoluteUri && e.Uri.Scheme is "http" or "https")
            {
                // The launch is not awaited, and a control without a top level opens nothing.
                _ = TopLevel.GetTopLevel(editor)?.Launcher.LaunchUriAsync(e.Uri);
            }
        }, Avalonia.Interactivity.RoutingStrategies.Direct | Avalonia.Interactivity.RoutingStrategies.Bubble, false);
    }
}
