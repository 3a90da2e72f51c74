// MainWindow.cs — layout, documents, editing, settings, session
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Interactivity;
using Avalonia.Media;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.CodeCompletion;
using AvaloniaEdit.Document;
using AvaloniaEdit.Highlighting;
using AvaloniaEdit.Indentation;
using AvaloniaEdit.Indentation.CSharp;
using AvaloniaEdit.Rendering;
using AvaloniaEdit.Utils;
using ElriTra.Camera;
using ElriTra.Remote;

namespace ElriTra;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// Builds the editor window and its state: file paths under the state directory, extra
    /// syntax-highlighting definitions, layout, saved settings, the recent-files list, search
    /// handlers, the recovered session, files and server addresses from the command line, and
    /// periodic saving and cleanup timers. The session store is kept only if recovery succeeds, and
    /// the window still opens without one. An Alt key release that follows an Alt+click is
    /// swallowed, so the menu does not take focus. RegisterHighlighting reads an embedded XSHD
    /// definition into the shared highlighting manager. Icon looks up image resources under the
    /// light theme.
    /// </summary>
    internal MainWindow(string stateDirectory, string[] args)
    {
        // Makes code-page encodings available to Encoding.GetEncoding, which .NET does not provide
        // by default.
        Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        recentFilesPath = Path.Combine(stateDirectory, "recent.json");
        editorSettingsPath = Path.Combine(stateDirectory, "settings.json");
        history = new(Path.Combine(stateDirectory, "History"));
        remote = new RemoteConnector(new RemoteSiteStore(stateDirectory));
        RegisterHighlighting("ElriTra.Json.xshd", "JSON", [".json"]);
        RegisterHighlighting("ElriTra.Batch.xshd", "MS-DOS / Batch", [".bat", ".cmd"]);
        RegisterHighlighting("ElriTra.Css.xshd", "CSS", [".css"]);
        Title = StateFolderName;
        Width = 1200; Height = 800; Background = WindowBackground;
        // Settings load after the layout exists, so the menu item and the editor views built by
        // BuildLayout can reflect the loaded showInvisibles value.
        BuildLayout(); LoadEditorSettings(); invisiblesMenuItem.IsChecked = showInvisibles;
        foreach (var editor in documents.SelectMany(d => d.Views)) ApplyShowInvisibles(editor);
        BindKeys();
        // A missing or unreadable recent.json is ignored and the list starts empty.
        try { recent.AddRange(JsonSerializer.Deserialize<List<string>>(File.ReadAllText(recentFilesPath)) ?? []); } catch { }
        UpdateRecent();
        searchWindow.FindNextRequested += FindNext; searchWindow.FindAllRequested += FindAll;
        searchWindow.ReplaceRequested += Replace; searchWindow.ReplaceAllRequested += ReplaceAll;
        searchWindow.SelectionScopeRequested += CaptureSearchSelection;
        try
        {
            var store = new SessionStore(Path.Combine(stateDirectory, "Sessions"));
            // If restoring fails, the store is disposed and the error goes to the outer catch,
            // which shows it in the status bar and leaves sessionStore unset.
            try
            {
                RestoreSession(store.Recover());
                CleanUpRemoteCopies();
                // Assigned only after restore and remote-copy cleanup have both succeeded.
                sessionStore = store;
                if (store.RecoveryWarning is { } warning) messageStatus.Text = warning;
             }
            catch { store.Dispose(); throw; }
         }
        catch (Exception ex) { messageStatus.Text = "Sitzungssicherung nicht verfügbar: " + ex.Message; }
        // Command-line arguments that name existing files are opened, and the rest are tried as
        // server addresses below.
        foreach (var path in args.Where(File.Exists)) OpenFile(path, true);
        // Server addresses open once the window is shown, since connecting may ask for a password.
        foreach (var url in args.Select(RemoteUrl.TryParse).OfType<RemoteUrl>()) Opened += async (_, _) => await OpenRemoteUrlAsync(url);
        // Ensures at least one document is open, whether or not restore or arguments opened
        // anything.
        if (documents.Count == 0) NewDocument();
        sessionTimer.Tick += async (_,_) => await SaveSessionInBackground(); sessionTimer.Start();
        historyCleanupTimer.Tick += (_,_) => CleanUpHistory(); historyCleanupTimer.Start();
        CleanUpHistory();
        InitializeExternalWatching();
        InitializeSharing();
        AddHandler(KeyDownEvent, CommentChord_KeyDown, RoutingStrategies.Tunnel);
        // Registered with handledEventsToo, so Alt+click is noticed even when an editor has
        // already handled the press.
        AddHandler(PointerPressedEvent, (_, e) => { if (e.KeyModifiers.HasFlag(KeyModifiers.Alt)) altUsedWithPointer = true; }, RoutingStrategies.Tunnel, true);
        AddHandler(KeyUpEvent, (_, e) =>
        {
            if (e.Key is not (Key.LeftAlt or Key.RightAlt) || !altUsedWithPointer) return;
            altUsedWithPointer = false;
            e.Handled = true;
            var focused = FocusManager?.GetFocusedElement();
            // Posted so the menu closes and focus returns only after the current key-up handling
            // has finished.
            Dispatcher.UIThread.Post(() =>
            {
                mainMenu?.Close();
                if (focused is InputElement input && FocusManager?.GetFocusedElement() != input) input.Focus();
            });
        }, RoutingStrategies.Tunnel, true);
        Deactivated += async (_,_) => await SaveSessionInBackground();
        Closing += Window_Closing;
    }
    static void RegisterHighlighting(string resource, string name, string[] extensions)
    {
        using var stream = typeof(MainWindow).Assembly.GetManifestResourceStream(resource)!;
        using var reader = System.Xml.XmlReader.Create(stream);
        HighlightingManager.Instance.RegisterHighlighting(name, extensions,
            AvaloniaEdit.Highlighting.Xshd.HighlightingLoader.Load(reader, HighlightingManager.Instance));
    }
    internal static IImage? Icon(string key) =>
        Application.Current!.TryGetResource(key, ThemeVariant.Light, out var value) ? value as IImage : null;
}
