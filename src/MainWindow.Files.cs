/*
 * Opens, saves and closes documents, and keeps the recent list, the session and the editor
 * settings. Opening decodes the file's bytes, makes a document with NewDocument and hands the text
 * to Load, which treats it as the unchanged state. Saving picks a path, lets SaveToPath keep a
 * history version and write the encoded bytes, and then resets the change baseline. Any change to
 * the session only raises the sessionChanged flag; SaveSessionInBackground writes a snapshot while
 * the flag is set, RestoreSession rebuilds the documents from one, and Window_Closing writes a
 * last snapshot synchronously. Editor settings are the EditorSettings record stored as JSON, read
 * into fields and AiModelSettings, and written back from them.
 */
using System.Text;
using System.Text.Json;
using Avalonia.Controls;
using Avalonia.Platform.Storage;
using Avalonia.Threading;
using AvaloniaEdit;
using ElriTra.Camera;
using ElriTra.Remote;

namespace ElriTra;

public sealed partial class MainWindow
{
    /// <summary>What settings.json keeps; missing values take the program's defaults.</summary>
    private sealed record EditorSettings(
        int TabWidth = 4,
        bool ShowInvisibles = false,
        bool AutoClosing = true,
        int HistoryDays = FileHistory.DefaultRetentionDays,
        string Model = "gpt-5.5",
        string Reasoning = "low",
        string OcrModel = "gpt-5.5",
        string TranscriptionModel = "gpt-live-transcribe",
        int MaxTokensPerRequest = AiModelSettings.DefaultMaxTokens,
        IReadOnlyList<AiPrompt>? Prompts = null,
        string? MicrophoneId = null,
        bool StopDictationOnEdit = false,
        CameraSettings? Camera = null,
        bool IntelligentDictation = false,
        string ShareName = "");

    /// <summary>Opens a file in a tab of its own, or selects the tab it is already open in.</summary>
    /// <param name="remember">Puts the file on the recent list.</param>
    private void OpenFile(string path, bool remember = false)
    {
        // SamePath compares full paths, ignoring case on Windows, so there "a.txt" and "A.TXT"
        // select the same tab.
        if (documents.FirstOrDefault(d => SamePath(d.Path, path)) is { } open)
        {
            tabs.SelectedItem = open.Tab;
            return;
        }
        (string Text, Encoding Encoding, bool HasBom) file;
        try
        {
            // Decode gives the text, its encoding and whether a BOM was present; both are stored
            // on the document so a later save writes the same encoding back.
            file = TextFileEncoding.Decode(File.ReadAllBytes(path));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            // The error dialog is not awaited, so OpenFile returns while it is still shown.
            _ = Error("Datei konnte nicht geöffnet werden", error);
            return;
        }
        // The document and its tab are made only once the read has succeeded, so a failed open
        // leaves no empty tab behind.
        var d = NewDocument();
        d.Path = Path.GetFullPath(path);
        d.Name = Path.GetFileName(path);
        d.Encoding = file.Encoding;
        d.HasBom = file.HasBom;
        d.EditorLanguage = LanguageDetector.LanguageOf(path, file.Text);
        // Load clears the undo history and sets the change baseline, so the freshly opened text
        // shows no changes and is not dirty.
        Load(d, file.Text);
        RememberDisk(d);
        if (remember)
            AddRecent(d.Path);
        UpdateStatus();
        messageStatus.Text = "Geöffnet: " + d.Path;
    }

    /// <summary>Puts a text into a document as its unchanged state: no undo step, no change markers, not dirty.</summary>
    private void Load(Document d, string text)
    {
        d.Editor.Text = text;
        // Cleared after setting the text, otherwise one undo would bring back the editor's
        // previous content.
        d.Editor.Document.UndoStack.ClearAll();
        d.Changes.ResetBaseline(text);
        d.Dirty = false;
        SetHighlighting(d);
        RefreshHeader(d);
        SessionChanged();
    }

    private async Task OpenFilesAsync()
    {
        // Picked files that have no local path are skipped without a message.
        var files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions { Title = "Öffnen", AllowMultiple = true });
        foreach (var file in files)
            if (file.TryGetLocalPath() is { } path)
                OpenFile(path, true);
    }

    /// <summary>Files handed over by a later start of the program.</summary>
    internal void ReceiveHandOff(string[] files)
    {
        // Each argument is tried both ways: existing files open locally, and any argument that
        // parses as a remote address is opened remotely without awaiting it.
        foreach (var file in files.Where(File.Exists))
            OpenFile(file, true);
        foreach (var url in files.Select(RemoteUrl.TryParse).OfType<RemoteUrl>())
            _ = OpenRemoteUrlAsync(url);
        Activate();
    }

    /// <summary>Saves the document to its file, or asks for one; a working copy of a server file goes back to the server.</summary>
    private async Task<bool> SaveAsync(Document? d, bool saveAs)
    {
        if (d is null)
            return false;
        // A plain save of a server file's working copy goes back to the server; Save As falls
        // through to a local save.
        if (!saveAs && d.Remote is not null)
            return await SaveRemoteAsync(d);
        var path = d.Path;
        if (saveAs || path is null)
        {
            var file = await StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
            {
                Title = "Speichern unter",
                SuggestedFileName = d.Remote?.Url.FileName ?? d.Name,
                ShowOverwritePrompt = true,
            });
            // A cancelled picker, or a choice with no local path, returns false and nothing is
            // written.
            if (file?.TryGetLocalPath() is not { } chosen)
                return false;
            path = chosen;
        }
        // The baseline is set from this captured text, and Dirty compares the editor with it
        // afterwards, so the document stays dirty only if its text differs from what was written.
        var text = d.Editor.Text;
        try
        {
            // IO and access errors from the write are shown and turn into false, leaving the
            // document's path and state unchanged.
            SaveToPath(d, path);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            await Error("Speichern fehlgeschlagen", error);
            return false;
        }
        if (!SamePath(d.Path, path))
        {
            // A copy saved elsewhere is a local file from now on.
            d.Remote = null;
            d.Path = Path.GetFullPath(path);
            d.Name = Path.GetFileName(path);
            // An unknown file type keeps the language the document already had.
            if (LanguageDetector.TypeOf(path) is { } type)
                d.EditorLanguage = type.Language;
            SetHighlighting(d);
            RememberDisk(d);
        }
        d.Changes.ResetBaseline(text);
        d.Dirty = d.Editor.Text != text;
        RefreshHeader(d);
        AddRecent(d.Path!);
        UpdateStatus();
        SessionChanged();
        messageStatus.Text = $"Gespeichert: {d.Path} ({DateTime.Now:HH:mm:ss})";
        return true;
    }

    /// <summary>
    /// Writes the text in the document's encoding; the content the file had before is kept as a version first. Leaves
    /// the document's unsaved state alone.
    /// </summary>
    private void SaveToPath(Document d, string path)
    {
        // The bytes are encoded with the document's own encoding and BOM choice, not a fixed one.
        var content = TextFileEncoding.Encode(d.Editor.Text, d.Encoding, d.HasBom);
        // A server file keeps its versions under its address, not under the name of its changing working copy.
        history.Keep(path, content, d.Remote?.Url.ToString());
        try
        {
            // History is kept before this write, so a version exists even when the write then
            // fails.
            FileWriting.WriteKeepingIt(path, content);
        }
        catch (UnauthorizedAccessException) when (OperatingSystem.IsWindows())
        {
            // On Windows a denied write is retried through ElevatedWriter; if that also fails, the
            // original exception is rethrown for the caller to report.
            if (!ElevatedWriter.Write(path, content))
                throw;
        }
        // For Save As to another path d.Path still holds the old path here, so SaveAsync calls
        // RememberDisk itself after updating the path.
        if (SamePath(d.Path, path))
            RememberDisk(d);
    }

    private Task<bool> UploadAsync(Document d, RemoteLink link) => SaveToRemoteAsync(link, d);

    /// <summary>True when the document may close: unsaved changes are saved, dropped or the close is cancelled.</summary>
    private async Task<bool> ConfirmCloseAsync(Document d)
    {
        // A clean document closes without asking.
        if (!d.Dirty)
            return true;
        // The tab is selected first so the user sees which document the question is about.
        tabs.SelectedItem = d.Tab;
        // Yes closes only if the save succeeds; No closes and drops the changes; any other answer,
        // Cancel included, keeps the document open.
        return await Dialogs.Choose(this, StateFolderName, $"„{d.Name}“ wurde geändert. Änderungen speichern?", "Speichern", "Nicht speichern", "Abbrechen") switch
        {
            DialogAnswer.Yes => await SaveAsync(d, false),
            DialogAnswer.No => true,
            _ => false,
        };
    }

    private async Task CloseDocumentAsync(Document? d)
    {
        // A shared document is confirmed through ConfirmCloseShareAsync instead of the save
        // question.
        if (d is null || !(d.Share is null ? await ConfirmCloseAsync(d) : await ConfirmCloseShareAsync(d)))
            return;
        documents.Remove(d);
        tabs.Items.Remove(d.Tab);
        d.Changes.Dispose();
        foreach (var folding in d.Foldings.Values)
            folding.Dispose();
        // A server file's local working copy is deleted together with its tab.
        if (d.Remote is not null)
            DeleteRemoteCopy(d.Path);
        // Closing the last document opens a new empty one, so a document is always left open.
        if (documents.Count == 0)
            NewDocument();
        else if (windowLayout != WindowLayout.Tabs)
            SetLayout(windowLayout);
        SessionChanged();
    }

    private void CloseTab()
    {
        // An open comparison is closed in preference to the current document.
        if (CurrentComparison is { } comparison)
            CloseComparison(comparison);
        else
            _ = CloseDocumentAsync(Current);
    }

    /// <summary>
    /// A null path on either side gives false, so two never-saved documents never count as the same
    /// file.
    /// </summary>
    private static bool SamePath(string? a, string? b)
        => a is not null && b is not null && string.Equals(Path.GetFullPath(a), Path.GetFullPath(b),
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);

    private async Task Error(string title, Exception error)
    {
        DiagnosticLog.Exception("error", error);
        messageStatus.Text = title + ": " + error.Message;
        await Dialogs.Message(this, title, error.Message);
    }

    private void AddRecent(string entry)
    {
        // An entry already on the list, matched without regard to case, moves to the front instead
        // of appearing twice; the list then keeps only its first 12 entries.
        recent.RemoveAll(r => string.Equals(r, entry, StringComparison.OrdinalIgnoreCase));
        recent.Insert(0, entry);
        if (recent.Count > 12)
            recent.RemoveRange(12, recent.Count - 12);
        try
        {
            // A failed write is only logged; the list in memory stays updated.
            File.WriteAllText(recentFilesPath, JsonSerializer.Serialize(recent));
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Exception("recent.save", error);
        }
        // Rebuilt once the menu has closed: an entry clicked in the open list must stay in it until then.
        Dispatcher.UIThread.Post(UpdateRecent);
    }

    private void UpdateRecent()
    {
        recentMenu.Items.Clear();
        foreach (var entry in recent)
            recentMenu.Items.Add(Item(entry.Replace("_", "__"), () =>
            {
                if (RemoteUrl.TryParse(entry) is { } url)
                    _ = OpenRemoteUrlAsync(url);
                else
                    OpenFile(entry, true);
            }));
        recentMenu.IsEnabled = recent.Count > 0;
    }

    /// <summary>
    /// Only a flag is set here; SaveSessionInBackground does the actual writing.
    /// </summary>
    private void SessionChanged() => sessionChanged = true;

    /// <summary>
    /// FindIndex gives -1 when no tab matches the selection, which Math.Max turns into 0.
    /// </summary>
    private SavedSession SessionSnapshot() => new(1,
        documents.Select(d => new SavedDocument(d.Path ?? "", d.Name, d.Editor.Text, d.EditorLanguage, d.Encoding.CodePage, d.HasBom,
            d.Dirty, d.Editor.CaretOffset, d.Primary.WordWrap, d.Changes.BaselineText, d.Remote?.Url.ToString(), d.Remote?.SiteId,
            d.Remote?.State?.Size, d.Remote?.State?.ModifiedUtc)).ToList(),
        Math.Max(0, documents.FindIndex(d => ReferenceEquals(d.Tab, tabs.SelectedItem))), fontSize);

    private async Task SaveSessionInBackground()
    {
        if (sessionStore is not { } store || !sessionChanged)
            return;
        // The flag is cleared before the await so that changes made during the save raise it
        // again; a failed save sets it back so the next call retries.
        sessionChanged = false;
        try
        {
            await store.SaveAsync(SessionSnapshot());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or ObjectDisposedException)
        {
            sessionChanged = true;
            DiagnosticLog.Exception("session.save", error);
        }
    }

    private void RestoreSession(SavedSession? session)
    {
        if (session is null)
            return;
        fontSize = session.FontSize;
        foreach (var saved in session.Documents)
        {
            var d = NewDocument();
            d.Name = saved.Name;
            // An empty saved path stands for a document that was never saved.
            d.Path = saved.Path.Length > 0 ? saved.Path : null;
            d.Encoding = Encoding.GetEncoding(saved.CodePage);
            d.HasBom = saved.HasBom;
            // A saved language that is no longer known falls back to "Text".
            d.EditorLanguage = Languages.Contains(saved.Language) ? saved.Language : "Text";
            // The server link comes back only if the address parses and a site was saved; its file
            // state only if a size was saved.
            if (saved.RemoteUrl is { } address && RemoteUrl.TryParse(address) is { } url && saved.RemoteSite is { } site)
                d.Remote = new RemoteLink(site, url, saved.RemoteSize is { } size ? new RemoteFileState(size, saved.RemoteModified) : null);
            Load(d, saved.Text);
            // Load has just made the text its baseline and cleared Dirty; restoring the saved
            // baseline and flag afterwards brings back unsaved edits with their change markers.
            d.Changes.ResetBaseline(saved.BaselineText ?? saved.Text);
            d.Dirty = saved.Dirty;
            // Clamped in case the saved offset lies beyond the saved text, e.g. 120 in a
            // 100-character text becomes 100.
            d.Editor.CaretOffset = Math.Clamp(saved.CaretOffset, 0, saved.Text.Length);
            d.Editor.WordWrap = saved.WordWrap;
            // A file that another program changed while this one was closed differs from what the document last loaded or saved.
            if (d.Path is not null && File.Exists(d.Path))
            {
                RememberDisk(d);
                try
                {
                    // The file on disk is compared with the baseline, not with the possibly edited
                    // text; a read failure is logged and leaves ExternalChange as it was.
                    d.ExternalChange = TextFileEncoding.Decode(File.ReadAllBytes(d.Path)).Text != d.Changes.BaselineText;
                }
                catch (Exception error) when (error is IOException or UnauthorizedAccessException)
                {
                    DiagnosticLog.Exception("session.disk", error);
                }
            }
            RefreshHeader(d);
        }
        if (documents.Count > 0)
            tabs.SelectedItem = documents[Math.Clamp(session.ActiveTab, 0, documents.Count - 1)].Tab;
    }

    private void Window_Closing(object? sender, WindowClosingEventArgs e)
    {
        // The timers are stopped first so no background save or cleanup runs during the final
        // synchronous save.
        sessionTimer.Stop();
        historyCleanupTimer.Stop();
        try
        {
            sessionStore?.Save(SessionSnapshot());
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Exception("session.save", error);
        }
        sessionStore?.Dispose();
        sessionStore = null;
        // Open shares are closed before the window goes.
        foreach (var d in documents)
            d.Share?.Close();
        // The search window is allowed to close so that closing it here goes through.
        searchWindow.AllowClose = true;
        searchWindow.Close();
    }

    private void LoadEditorSettings()
    {
        EditorSettings settings;
        try
        {
            // A file holding JSON null gives defaults instead of a null record.
            settings = JsonSerializer.Deserialize<EditorSettings>(File.ReadAllText(editorSettingsPath)) ?? new();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException or JsonException)
        {
            // A missing file or folder is the usual first start and is not logged.
            if (error is not (FileNotFoundException or DirectoryNotFoundException))
                DiagnosticLog.Exception("settings.load", error);
            settings = new();
        }
        tabWidth = settings.TabWidth;
        showInvisibles = settings.ShowInvisibles;
        EditorAutoClosing.Enabled = settings.AutoClosing;
        history.RetentionDays = settings.HistoryDays;
        AiModelSettings.Model = settings.Model;
        AiModelSettings.Reasoning = settings.Reasoning;
        AiModelSettings.OcrModel = settings.OcrModel;
        AiModelSettings.TranscriptionModel = settings.TranscriptionModel;
        AiModelSettings.MaxTokensPerRequest = settings.MaxTokensPerRequest;
        AiModelSettings.Prompts = settings.Prompts ?? [];
        microphoneId = settings.MicrophoneId;
        stopDictationOnEdit = settings.StopDictationOnEdit;
        cameraSettings = settings.Camera ?? new();
        intelligentDictationEnabled = settings.IntelligentDictation;
        shareName = settings.ShareName;
        // The tab width goes to every view of every document, not only the current one.
        foreach (var editor in documents.SelectMany(d => d.Views))
            editor.Options.IndentationSize = tabWidth;
    }

    private void SaveEditorSettings()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(editorSettingsPath)!);
        // Write errors are not caught here; SetShowInvisibles catches them, while ApplyAllSettings
        // lets them pass to its caller.
        File.WriteAllText(editorSettingsPath, JsonSerializer.Serialize(new EditorSettings(tabWidth, showInvisibles, EditorAutoClosing.Enabled,
            history.RetentionDays, AiModelSettings.Model, AiModelSettings.Reasoning, AiModelSettings.OcrModel, AiModelSettings.TranscriptionModel,
            AiModelSettings.MaxTokensPerRequest, AiModelSettings.Prompts, microphoneId, stopDictationOnEdit, cameraSettings,
            intelligentDictationEnabled, shareName), new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>The settings window's save callback: takes every setting and writes them all to settings.json.</summary>
    private void ApplyAllSettings(int tabWidth, string model, string reasoning, IReadOnlyList<AiPrompt> prompts, int historyDays,
        string? microphoneId, string ocrModel, string transcriptionModel, bool stopOnEdit, CameraSettings camera, bool intelligent)
    {
        // Compared before the new value is stored: going from 30 to 7 days cleans up, going from 7
        // to 30 does not.
        var cleanUp = historyDays < history.RetentionDays;
        this.tabWidth = tabWidth;
        AiModelSettings.Model = model;
        AiModelSettings.Reasoning = reasoning;
        AiModelSettings.Prompts = prompts;
        history.RetentionDays = historyDays;
        this.microphoneId = microphoneId;
        AiModelSettings.OcrModel = ocrModel;
        AiModelSettings.TranscriptionModel = transcriptionModel;
        stopDictationOnEdit = stopOnEdit;
        cameraSettings = camera;
        intelligentDictationEnabled = intelligent;
        foreach (var editor in documents.SelectMany(d => d.Views))
            editor.Options.IndentationSize = tabWidth;
        SaveEditorSettings();
        // A shorter retention removes what it no longer covers at once; 0 removes every version.
        if (cleanUp)
            CleanUpHistory();
    }

    private void ShowSettings(bool prompts)
    {
        // ApplyAllSettings is handed over as the window's save callback.
        var settings = new SettingsWindow(tabWidth, AiModelSettings.Model, AiModelSettings.Reasoning, AiModelSettings.Prompts,
            history.RetentionDays, ApplyAllSettings, microphoneId, stopDictationOnEdit, cameraSettings, intelligentDictationEnabled);
        if (prompts)
            settings.ShowPromptsTab();
        settings.ShowDialog(this);
    }

    internal void SetWordWrap(bool wrap)
    {
        // Wrapping changes only the current document's views, while the menu and button show the
        // new state.
        if (Current is { } d)
            foreach (var editor in d.Views)
                editor.WordWrap = wrap;
        wrapMenuItem.IsChecked = wrap;
        wrapButton.IsChecked = wrap;
        SessionChanged();
    }

    private void SetShowInvisibles(bool show)
    {
        showInvisibles = show;
        invisiblesMenuItem.IsChecked = show;
        foreach (var editor in documents.SelectMany(d => d.Views))
            ApplyShowInvisibles(editor);
        try
        {
            SaveEditorSettings();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Exception("settings.save", error);
        }
    }

    private void ApplyShowInvisibles(TextEditor editor)
    {
        // Tabs, spaces and line ends are all shown or all hidden together.
        editor.Options.ShowTabs = showInvisibles;
        editor.Options.ShowSpaces = showInvisibles;
        editor.Options.ShowEndOfLine = showInvisibles;
    }
}
