using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Input;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Platform.Storage;
using Avalonia.Styling;
using Avalonia.Threading;
using AvaloniaEdit;
namespace ElriTra;

public sealed partial class MainWindow : Window
{
    internal void CompareVersionForCheck(int index)
    {
        FileHistory.FileVersion? version = history.All().ElementAtOrDefault(index);
        if (version != null)
            CompareWithVersion(version);
    }

    // Sprache: Knopf öffnet den Dialog – Liste aller Grammatiken, Filter oben,
    // Doppelklick auf einen Eintrag übernimmt die Sprache.
    private Control BuildLanguagePicker()
    {
        ToolTip.SetTip(languageButton, "Sprache (Syntaxfärbung) des Dokuments wählen – wird beim Öffnen meist automatisch erkannt");
        languageButton.Click += (_, _) => ShowLanguagePicker();

        languageTable.ItemTemplate = new FuncDataTemplate<LanguageDetector.FileType>(
            (t, _) => PickerRow(t?.Extension ?? "", t?.Description ?? "", t?.Language ?? "", false));
        languageTable.Styles.Add(new Style(x => x.OfType<ListBoxItem>())
        {
            Setters = { new Setter(TemplatedControl.PaddingProperty, new Thickness(8, 3)),
                        new Setter(Layoutable.MinHeightProperty, 0d) }
        });

        Button apply = new() { Content = "Übernehmen", IsDefault = true, Padding = new Thickness(14, 5) };
        Button cancel = new() { Content = "Abbrechen", Padding = new Thickness(14, 5) };

        Grid header = PickerRow("Endung", "Beschreibung", "Sprache", header: true);
        header.Margin = new Thickness(8, 6, 8, 3);

        Grid layout = new()
        {
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,*,Auto"),
            RowSpacing = 6
        };
        Place(new TextBlock { Text = "Sprache", FontSize = 22, FontWeight = FontWeight.SemiBold }, 0);
        Place(languageCurrent, 1);
        Place(languageFilter, 2);
        Place(header, 3);
        Place(languageTable, 4);
        Place(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Margin = new Thickness(0, 6, 0, 0),
            Children = { apply, cancel }
        }, 5);

        languagePickerCard.Background = Brushes.White;
        languagePickerCard.BorderBrush = Brushes.LightSlateGray;
        languagePickerCard.BorderThickness = new Thickness(1);
        languagePickerCard.CornerRadius = new CornerRadius(12);
        languagePickerCard.Padding = new Thickness(22);
        languagePickerCard.MaxWidth = 900;
        languagePickerCard.VerticalAlignment = VerticalAlignment.Center;
        languagePickerCard.Child = layout;
        languagePickerHost.Child = languagePickerCard;

        languageFilter.TextChanged += (_, _) => FilterLanguages();
        languageFilter.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Down) { languageTable.Focus(); e.Handled = true; }
            else if (e.Key == Key.Enter) { ApplyPickedLanguage(); e.Handled = true; }
        };
        languageTable.DoubleTapped += (_, _) => ApplyPickedLanguage();
        languageTable.KeyDown += (_, e) => { if (e.Key == Key.Enter) { ApplyPickedLanguage(); e.Handled = true; } };
        apply.Click += (_, _) => ApplyPickedLanguage();
        cancel.Click += (_, _) => CloseLanguagePicker();
        languagePickerHost.KeyDown += (_, e) => { if (e.Key == Key.Escape) { CloseLanguagePicker(); e.Handled = true; } };
        // Klick ins abgedunkelte Umfeld schließt ebenfalls.
        languagePickerHost.PointerPressed += (_, e) => { if (e.Source == languagePickerHost) CloseLanguagePicker(); };
        return languagePickerHost;

        void Place(Control control, int row) { Grid.SetRow(control, row); layout.Children.Add(control); }
    }

    // Tabellenzeile des Sprachen-Dialogs: Endung, Beschreibung der Grammatik, Sprachname –
    // gleicher Zuschnitt in Kopf und Einträgen.
    private static Grid PickerRow(string extension, string description, string language, bool header)
    {
        TextBlock Cell(string text, int column)
        {
            TextBlock block = new()
            {
                Text = text,
                FontSize = header ? 12 : 13,
                TextTrimming = TextTrimming.CharacterEllipsis,
                FontWeight = header || column == 0 ? FontWeight.SemiBold : FontWeight.Normal,
                Margin = new Thickness(0, 0, 10, 0)
            };
            if (header || column == 2)
                block.Foreground = PickerHint;
            Grid.SetColumn(block, column);
            return block;
        }
        return new Grid
        {
            ColumnDefinitions = new ColumnDefinitions("130,*,150"),
            Children = { Cell(extension, 0), Cell(description, 1), Cell(language, 2) }
        };
    }

    private void ShowLanguagePicker()
    {
        Document? d = Current;
        if (d == null) return;
        string file = d.Remote?.Url.FileName ?? d.Path!;
        LanguageDetector.FileType? detected = file != null ? LanguageDetector.TypeOf(file) : null;
        languageCurrent.Text = "Aktuell: " + d.EditorLanguage + " · " + d.Name
                               + (detected != null ? " (" + detected.Description + ")" : "")
                               + "\n" + "Beim Öffnen wird die Sprache aus der Endung bzw. dem Inhalt erkannt; hier nur wählen, wenn das danebenliegt.";
        // The detected type is preselected only when it matches the active language, so among
        // several types of one language the one matching the file's extension is highlighted.
        languagePreferred = detected?.Language == d.EditorLanguage ? detected : null;
        languageFilter.Text = "";
        // Dialoghöhe richtet sich nach der Fensterhöhe, die Liste scrollt.
        languagePickerCard.Height = Math.Max(320, Math.Min(680, Bounds.Height - 80));
        FilterLanguages();
        languagePickerHost.IsVisible = true;
        // Focus is posted at background priority because the host has just become visible and the
        // filter box cannot yet take focus.
        Dispatcher.UIThread.Post(() => languageFilter.Focus(), DispatcherPriority.Background);
    }

    private void FilterLanguages()
    {
        // A leading asterisk is dropped so that typing a pattern like "*.cs" matches the extension
        // ".cs".
        string filter = (languageFilter.Text ?? "").Trim().TrimStart('*');
        List<LanguageDetector.FileType> matches = LanguageDetector.FileTypes
            .Where(t => filter.Length == 0 || t.Extension.Contains(filter, StringComparison.OrdinalIgnoreCase) || t.Description.Contains(filter, StringComparison.CurrentCultureIgnoreCase) || t.Language.Contains(filter, StringComparison.OrdinalIgnoreCase))
            .OrderBy(t => Array.IndexOf(LanguageDetector.Languages, t.Language))
            .ThenBy(t => t.Extension, StringComparer.OrdinalIgnoreCase)
            .ToList();
        languageTable.ItemsSource = matches;
        string? current = Current?.EditorLanguage;
        // Selection falls back from the preferred type to the first of the current language, then
        // to the first match, and stays empty only if nothing matches.
        languageTable.SelectedItem = languagePreferred != null && matches.Contains(languagePreferred) ? languagePreferred
            : matches.FirstOrDefault(t => t.Language == current) ?? matches.FirstOrDefault();
        if (languageTable.SelectedItem != null)
            languageTable.ScrollIntoView(languageTable.SelectedItem);
    }

    private void ApplyPickedLanguage()
    {
        if (languageTable.SelectedItem is not LanguageDetector.FileType type) return;
        // The picker is closed before applying so the editor has focus again when the status line
        // changes.
        CloseLanguagePicker();
        ApplyLanguage(type.Language);
        messageStatus.Text = "Sprache: " + type.Language;
    }

    private void CloseLanguagePicker()
    {
        languagePickerHost.IsVisible = false;
        if (Current is { } document)
            document.Editor.Focus();
    }

    private void ApplyLanguage(string language)
    {
        Document? d = Current;
        // Choosing the language already in use does nothing, so the session and any share are not
        // told of a change.
        if (d == null || d.EditorLanguage == language) return;
        d.EditorLanguage = language;
        SetHighlighting(d);
        SessionChanged();
        d.Share?.SetLanguage(language);
        UpdateStatus();
    }

    internal void ShowLanguagePickerForCheck(string? filter)
    {
        ShowLanguagePicker();
        if (filter != null)
            languageFilter.Text = filter;
    }

    private async Task OpenOcrImageAsync(TextEditor editor)
    {
        // The busy flag blocks a second OCR or text-AI run; it is set before the first await so a
        // repeated click during the file picker returns here, and the finally block always clears
        // it.
        if (textAiBusy || editor == null || editor.IsReadOnly) return;
        textAiBusy = true;
        try
        {
            // Dictation is stopped before the picker opens, so that it and the recognised text do
            // not both write into the editor.
            await StopDictationAsync();
            IReadOnlyList<IStorageFile> files = await StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
            {
                Title = "Bilddatei mit OCR erkennen",
                AllowMultiple = false,
                FileTypeFilter =
                [
                    new FilePickerFileType("Bilder (PNG, JPEG, BMP, WebP)")
                    {
                        Patterns = ["*.png", "*.jpg", "*.jpeg", "*.bmp", "*.webp"],
                        MimeTypes = ["image/png", "image/jpeg", "image/bmp", "image/webp"],
                        AppleUniformTypeIdentifiers = ["public.png", "public.jpeg", "com.microsoft.bmp", "org.webmproject.webp"]
                    }
                ]
            });
            // A cancelled picker yields an empty list; nothing is inserted and no error is shown.
            if (files.Count == 0) return;
            IStorageFile file = files[0];
            byte[] bytes;
            await using (Stream input = await file.OpenReadAsync())
            using (MemoryStream buffer = new())
            {
                await input.CopyToAsync(buffer);
                // The image is re-encoded off the UI thread; afterwards the editor may have been
                // closed while awaiting, so recognition only runs if a document still owns this
                // editor.
                bytes = await Task.Run(() => ElriTra.Camera.CameraImage.ForOcr(buffer.ToArray()));
                if (documents.All(d => d.Editor != editor)) return;
                await RecognizeAndInsertOcrAsync(editor, bytes, file.Name);
            }
        }
        catch (Exception error)
        {
            await ShowOcrErrorAsync(error);
        }
        finally
        {
            textAiBusy = false;
        }
    }

    private void ShowRemoteBrowser(Guid? site = null) =>
        new ElriTra.Remote.RemoteBrowserWindow(remote, OpenRemoteEntryAsync, site ?? ActiveSourceDocument?.Remote?.SiteId)
            .ShowDialog(this);

    private Document? FindRemote(ElriTra.Remote.RemoteUrl url) =>
        documents.FirstOrDefault(d => d.Remote is { } link && link.Url == url);

    // Öffnet einen Eintrag vom Server in einer lokalen Arbeitskopie.
    private async Task<bool> OpenRemoteEntryAsync(ElriTra.Remote.RemoteProfile profile, ElriTra.Remote.IRemoteClient client,
        ElriTra.Remote.RemoteEntry entry)
    {
        ElriTra.Remote.RemoteUrl url = profile.UrlOf(entry.Path);
        // An already open copy of the same URL is only brought to the front; a second download
        // would create a separate working copy.
        if (FindRemote(url) is { } existing)
        {
            tabs.SelectedItem = existing.Tab;
            return true;
        }
        try
        {
            // The content is downloaded before the state is read; the state stored in the link is
            // what the later upload compares against.
            byte[] content = await client.DownloadAsync(entry.Path, CancellationToken.None);
            ElriTra.Remote.RemoteFileState state = await client.StatAsync(entry.Path, CancellationToken.None);
            OpenRemoteCopy(profile, url, content, state);
            return true;
        }
        catch (Exception error)
        {
            DiagnosticLog.Exception("remote.open", error);
            await Dialogs.Message(this, "Datei konnte nicht geöffnet werden",
                ElriTra.Remote.RemoteConnector.Describe(error));
            return false;
        }
    }

    // Ein Remote-Link: passender gespeicherter Server – sonst muss er erst einmal angelegt werden.
    private async Task OpenRemoteUrlAsync(ElriTra.Remote.RemoteUrl url)
    {
        if (FindRemote(url) is { } existing)
        {
            tabs.SelectedItem = existing.Tab;
            return;
        }
        ElriTra.Remote.RemoteProfile? profile = remote.Find(url);
        if (profile == null)
        {
            await Dialogs.Message(this, "Server nicht gespeichert",
                $"Für {url.User}@{url.Host} ist kein Server gespeichert. Bitte unter Datei → Öffnen via FTP anlegen.");
            return;
        }
        messageStatus.Text = $"Öffne {url} …";
        (ElriTra.Remote.IRemoteClient client, ElriTra.Remote.RemoteProfile connected)? link = await
            remote.ConnectAsync(this, profile, location => messageStatus.Text = location, CancellationToken.None);
        // A null result means the connection was cancelled or failed; ConnectAsync handles
        // reporting, so this returns silently.
        if (link is not { } connection) return;
        ElriTra.Remote.IRemoteClient client = connection.client;
        try
        {
            // A fake entry is built from the URL because the file was not listed; size 0 and no
            // date are just placeholders for the download.
            if (await OpenRemoteEntryAsync(connection.connected, client,
                    new ElriTra.Remote.RemoteEntry(url.FileName, url.Path, false, 0, null)))
                messageStatus.Text = $"Geöffnet: {url}";
        }
        finally
        {
            // The client is used for a single open and disposed afterwards, even if opening
            // throws.
            if (client != null)
                await client.DisposeAsync();
        }
    }

    // Arbeitskopie im privaten Ordner der Notepad-Daten anlegen – getrennt von den
    // eigenen Dokumenten; das Hoch-/Herunterladen übernimmt der Remote-Link.
    private void OpenRemoteCopy(ElriTra.Remote.RemoteProfile profile, ElriTra.Remote.RemoteUrl url,
        byte[] content, ElriTra.Remote.RemoteFileState state)
    {
        // Each copy gets its own random folder, so two servers with the same file name never share
        // a local path, and deleting the copy can remove the whole folder.
        string folder = Path.Combine(RemoteCopyRoot, Guid.NewGuid().ToString("N"));
        // The root is created first, so on Unix it also gets owner-only permissions instead of
        // only the per-copy folder having them.
        CreatePrivateFolder(RemoteCopyRoot);
        CreatePrivateFolder(folder);
        string copy = Path.Combine(folder, SafeFileName(url.FileName));
        File.WriteAllBytes(copy, content);
        OpenFile(copy);
        // OpenFile may not produce a document for the copy; in that case no remote link is
        // attached and the copy stays on disk until cleanup.
        Document? document = documents.FirstOrDefault(d => SamePath(d.Path, copy));
        if (document == null) return;
        document.Remote = new RemoteLink(profile.Id, url, state);
        RefreshHeader(document);
        UpdateStatus();
        AddRecent(url.ToString());
        SessionChanged();
        messageStatus.Text = $"Geöffnet: {url} · Speichern lädt die Datei wieder hoch.";
    }

    private static string SafeFileName(string name)
    {
        char[] invalid = Path.GetInvalidFileNameChars();
        string clean = new(name.Select(c => invalid.Contains(c) ? '_' : c).ToArray());
        // A name made of nothing, such as an empty file name from the URL, falls back to a fixed
        // name so the path never ends in the folder itself.
        return clean.Length > 0 ? clean : "datei.txt";
    }

    private static void CreatePrivateFolder(string path)
    {
        // The overload with UnixFileMode is not supported on Windows, so Windows folders get the
        // default permissions.
        if (OperatingSystem.IsWindows())
            Directory.CreateDirectory(path);
        else
            Directory.CreateDirectory(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    // Arbeitskopie speichern und hochladen; ein eigener Upload-Weg kann übergeben werden.
    private async Task<bool> SaveRemoteAsync(Document d, Func<Task<bool>>? upload = null)
    {
        // Only documents with both a remote link and a local working copy path can be uploaded;
        // anything else reports false so the caller can fall back.
        if (d.Remote is not { } link || d.Path is not { } path) return false;
        // The Uploading flag keeps two saves of the same document from uploading in parallel; the
        // finally block always resets it, including after an exception.
        if (link.Uploading) { messageStatus.Text = "Die Datei wird gerade hochgeladen …"; return false; }
        link.Uploading = true;
        // The text is captured before the first await, so edits made during the upload are not
        // counted as saved.
        string savedText = d.Editor.Text;
        try
        {
            // Arbeitskopie kann fehlen (aufgeräumt, gelöscht): wieder anlegen.
            CreatePrivateFolder(Path.GetDirectoryName(path)!);
            SaveToPath(d, path);
            // A caller-supplied upload replaces the default one; when it reports false, the
            // baseline and dirty state stay unchanged so the document still shows as unsaved.
            if (!await (upload?.Invoke() ?? UploadAsync(d, link)))
                return false;
            d.Changes.ResetBaseline(savedText);
            // If the user typed while the upload ran, the document stays dirty and the method
            // returns false, even though the upload succeeded.
            d.Dirty = d.Editor.Text != savedText;
            RefreshHeader(d);
            SessionChanged();
            return !d.Dirty;
        }
        catch (Exception error)
        {
            await Error("Speichern fehlgeschlagen", error);
            return false;
        }
        finally
        {
            link.Uploading = false;
            RefreshHeader(d);
            SessionChanged();
        }
    }

    internal async Task<string> OpenRemoteForCheckAsync(string address)
    {
        ElriTra.Remote.RemoteUrl? url = ElriTra.Remote.RemoteUrl.TryParse(address);
        if (url == null) return "not an address: " + address;
        await OpenRemoteUrlAsync(url);
        Document? document = FindRemote(url);
        return document != null ? $"opened {url} ({document.Editor.Document.LineCount} lines, dirty={document.Dirty})"
            : "not opened: " + messageStatus.Text;
    }

    internal async Task<Window> ShowRemoteBrowserForCheckAsync()
    {
        ElriTra.Remote.RemoteBrowserWindow window = new(remote, OpenRemoteEntryAsync);
        window.Show(this);
        await window.ConnectForCheckAsync("/projekt");
        return window;
    }

    internal async Task<Window> ShowRemoteSiteForCheckAsync(bool test)
    {
        IReadOnlyList<ElriTra.Remote.RemoteProfile> profiles = remote.Store.Load();
        ElriTra.Remote.RemoteProfile? profile = test ? profiles.FirstOrDefault(p => p.Protocol == ElriTra.Remote.RemoteProtocol.Ftp)
            : profiles.FirstOrDefault();
        ElriTra.Remote.RemoteSiteWindow window = new(profile, profile != null && remote.Store.GetPassword(profile) != null,
            () => profile == null ? null : remote.Store.GetPassword(profile));
        window.Show(this);
        if (test) await window.TestAsync();
        return window;
    }

    // Arbeitskopie samt Ordner löschen – nur innerhalb des Privatordners.
    private static void DeleteRemoteCopy(string? copy)
    {
        // Deletion is limited to folders under RemoteCopyRoot; a document whose path lies
        // elsewhere never has its folder removed here.
        if (copy is not { } path || Path.GetDirectoryName(path) is not { } folder ||
            !folder.StartsWith(RemoteCopyRoot, StringComparison.OrdinalIgnoreCase))
            return;
        try
        {
            Directory.Delete(folder, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            DiagnosticLog.Exception("remote.copy.delete", error);
        }
    }

    private void CleanUpRemoteCopies()
    {
        // The folders in use are collected on the UI thread, because the documents list must not
        // be read from the background task.
        HashSet<string?> used = documents.Where(d => d.Remote != null && d.Path != null)
            .Select(d => Path.GetDirectoryName(d.Path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        Task.Run(() =>
        {
            try
            {
                if (!Directory.Exists(RemoteCopyRoot)) return;
                // A folder is removed only when no open document uses it and it has not been
                // written for 7 days, so a copy whose tab closed recently survives a while.
                foreach (string folder in Directory.EnumerateDirectories(RemoteCopyRoot))
                    if (!used.Contains(folder) && Directory.GetLastWriteTimeUtc(folder) < DateTime.UtcNow.AddDays(-7))
                        Directory.Delete(folder, true);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                DiagnosticLog.Exception("remote.copy.cleanup", error);
            }
        });
    }

    // Die Teilen-Steuerung spiegelt den Zustand des aktiven Dokuments: der Knopf ist aktiv,
    // sobald eine Freigabe läuft.
    private void InitializeSharing()
    {
        tabs.SelectionChanged += (_, e) =>
        {
            // SelectionChanged bubbles up from nested lists inside tabs; only the tab control's
            // own changes update the share state.
            if (!ReferenceEquals(e.Source, tabs)) return;
            UpdateShareButton();
            UpdateSharePulses();
        };
        shareOverlay.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape)
            {
                CloseSharePanel();
                e.Handled = true;
            }
        };
        sharePulseTimer.Tick += (_, _) => PulseShareTabs();
    }

    private void UpdateShareButton()
    {
        shareButton.IsChecked = Current?.Share != null;
    }

    private void ToggleSharePanel()
    {
        UpdateShareButton();
        if (shareOverlay.IsVisible)
            CloseSharePanel();
        else
            ShowSharePanel(Current);
    }

    // Freigabe-Dialog als Überlagerung: laufende Freigabe anzeigen oder eine neue starten.
    private void ShowSharePanel(Document? d)
    {
        sharePanelDocument = d;
        // A document with a running share shows its session panel; otherwise, including when no
        // document is active, the start panel is shown.
        shareOverlay.Child = d?.Share is { } session ? BuildSharedPanel(d, session)
            : BuildStartPanel(d);
        shareOverlay.IsVisible = true;
    }
}
