/*
 * Builds a settings window with tabs for editor options, AI models and token limit, audio, camera
 * and reusable AI prompts, filled from the constructor's arguments and a few static settings.
 * Prompts are edited in a private list of mutable rows, kept in step with the two text boxes by
 * selection and text-change handlers that share the loadingPrompt guard. Switching tabs, opening
 * the window and closing it start and stop the audio and camera panels. On save, TrySave checks
 * the inputs in order, jumps to the tab of the first bad one, applies two static settings and
 * passes all values to the save callback, rolling those two back if it throws.
 */
using System.Collections.ObjectModel;
using System.Globalization;

using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Controls.Templates;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Styling;
using ElriTra.Audio;
using ElriTra.Camera;

namespace ElriTra;

sealed class SettingsWindow : Window
{
    /// <summary>
    /// Receives, in this order, tab width, model, reasoning level, prompts, history days,
    /// microphone id, OCR model, transcription model, stop-on-edit flag, camera selection and
    /// intelligent-dictation flag; it is called only from TrySave, after every check has passed.
    /// </summary>
    private readonly Action<int, string, string, IReadOnlyList<AiPrompt>, int, string?, string, string, bool, CameraSettings, bool> save;
    /// <summary>
    /// Working copy of the prompts; the caller's list is only read once, so edits made here reach
    /// the caller only through the save callback and are dropped on cancel.
    /// </summary>
    private readonly ObservableCollection<PromptRow> prompts = [];
    private readonly TabControl tabs = new();
    private readonly TabItem promptsTab = new() { Header = "Prompts" };
    private readonly TextBox tabWidthInput;
    private readonly TextBox historyDaysInput;
    private readonly CheckBox autoCloseInput;
    private readonly ComboBox modelInput;
    private readonly ComboBox ocrModelInput;
    private readonly ComboBox transcriptionModelInput;
    private readonly ComboBox reasoningInput;
    private readonly TextBox maxTokensInput;
    private readonly ListBox promptList;
    private readonly TextBox promptNameInput;
    private readonly TextBox promptTextInput;
    private readonly Button deletePrompt;
    private readonly Button promptUp;
    private readonly Button promptDown;
    private readonly TextBlock errorText;
    private readonly AudioSettingsPanel audioPage;
    private readonly TabItem audioTab;
    private readonly CameraPreviewPanel cameraPage;
    private readonly TabItem cameraTab;
    /// <summary>
    /// Re-entrancy guard: true while code writes into the prompt text boxes or replaces a list
    /// item, so the TextChanged and SelectionChanged handlers do not feed those programmatic
    /// changes back into the rows.
    /// </summary>
    private bool loadingPrompt;
    /// <summary>
    /// Blue-grey brush used for explanatory texts and, in StyleTabs, for tab text and the selected
    /// tab's background.
    /// </summary>
    private static readonly IBrush Hint = new SolidColorBrush(Color.FromRgb(53, 84, 111));

    /// <summary>
    /// Optional arguments default to no chosen microphone, both dictation flags off and a fresh
    /// CameraSettings; results leave the window only through the save callback.
    /// </summary>
    internal SettingsWindow(
        int tabWidth,
        string model,
        string reasoning,
        IReadOnlyList<AiPrompt> savedPrompts,
        int historyDays,
        Action<int, string, string, IReadOnlyList<AiPrompt>, int, string, string, string, bool, CameraSettings, bool> save,
        string? microphoneId = null,
        bool stopOnEdit=false,
        CameraSettings? cameraSettings=null,
        bool intelligent=false)
    {
        this.save = save;

        Title = "Einstellungen";
        Width = 640;
        Height = 660;
        MinWidth = 520;
        MinHeight = 420;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(243, 245, 247));

        tabWidthInput = new TextBox
        {
            Width = 90,
            Padding = new Thickness(5),
            HorizontalContentAlignment = HorizontalAlignment.Right
        };
        historyDaysInput = new TextBox
        {
            Width = 90,
            Padding = new Thickness(5),
            HorizontalContentAlignment = HorizontalAlignment.Right
        };
        autoCloseInput = new CheckBox
        {
            Content = "Tags, Klammern und Anführungszeichen automatisch schließen",
            Margin = new Thickness(0, 18, 0, 0)
        };
        // The three model boxes are editable so any model name can be typed; their item lists are
        // only suggestions, and TrySave checks the text with AiModelSettings.IsValid.
        modelInput = new ComboBox
        {
            Margin = new Thickness(0, 8, 0, 12),
            MinWidth = 200,
            IsEditable = true
        };
        ocrModelInput = new ComboBox
        {
            Margin = new Thickness(0, 6, 0, 10),
            MinWidth = 200,
            IsEditable = true
        };
        transcriptionModelInput = new ComboBox
        {
            Margin = new Thickness(0, 6, 0, 10),
            MinWidth = 200,
            IsEditable = true
        };
        // Not editable, so the reasoning level can only be one of the AiModelSettings.Efforts
        // entries.
        reasoningInput = new ComboBox
        {
            Margin = new Thickness(0, 8, 0, 12),
            MinWidth = 200
        };
        maxTokensInput = new TextBox
        {
            Width = 110,
            Padding = new Thickness(5),
            HorizontalContentAlignment = HorizontalAlignment.Right
        };
        promptList = new ListBox();
        // MaxLength uses the same limits that CollectPrompts names in its error message, so typing
        // past them is blocked before any validation.
        promptNameInput = new TextBox { Padding = new Thickness(5), Margin = new Thickness(0, 6, 0, 12), MaxLength = AiPrompt.MaxNameLength };
        promptTextInput = new TextBox
        {
            Padding = new Thickness(5),
            Margin = new Thickness(0, 6, 0, 0),
            AcceptsReturn = true,
            TextWrapping = TextWrapping.Wrap,
            MaxLength = AiPrompt.MaxPromptLength
        };
        deletePrompt = new Button { Content = "Löschen", Padding = new Thickness(10, 3) };
        promptUp = new Button { Content = "↑", Width = 28 };
        promptDown = new Button { Content = "↓", Width = 28 };
        errorText = new TextBlock { Foreground = new SolidColorBrush(Color.FromRgb(175, 48, 41)), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 10, 0, 8) };
        audioTab = new TabItem { Header = "Audio" };
        cameraTab = new TabItem { Header = "Kamera" };

        // In each of these DockPanel rows the text box is docked right and the label, added as the
        // last child, fills the remaining width.
        var form = new DockPanel
        {
            Children =
            {
                tabWidthInput,
                new TextBlock { Text = "Tabulatorweite (Zeichen)", VerticalAlignment = VerticalAlignment.Center }
            }
        };
        DockPanel.SetDock(tabWidthInput, Dock.Right);

        var firstPage = new StackPanel { Margin = new Thickness(14) };
        firstPage.Children.Add(form);
        firstPage.Children.Add(new TextBlock
        {
            Text = "Gilt für alle offenen und neuen Dokumente.",
            Margin = new Thickness(0, 10, 0, 0),
            Foreground = Hint
        });
        firstPage.Children.Add(autoCloseInput);
        firstPage.Children.Add(new TextBlock
        {
            Text = "In XML wird zu <abc> gleich </abc> ergänzt, in Code und JSON zu { [ ( \" das Gegenstück. Tippt man das Gegenstück selbst, wird es übersprungen; Rücktaste in einem leeren Paar löscht beide.",
            Margin = new Thickness(20, 4, 0, 0),
            Foreground = Hint,
            TextWrapping = TextWrapping.Wrap
        });
        var historyForm = new DockPanel
        {
            Margin = new Thickness(0, 22, 0, 0),
            Children =
            {
                historyDaysInput,
                new TextBlock { Text = "Alte Versionen aufbewahren (Tage)", VerticalAlignment = VerticalAlignment.Center }
            }
        };
        DockPanel.SetDock(historyDaysInput, Dock.Right);
        firstPage.Children.Add(historyForm);
        firstPage.Children.Add(new TextBlock
        {
            Text = "Vor jedem Speichern sichert ElriTra den bisherigen Stand der Datei in einen nur für Sie lesbaren Ordner; Extras → Alte Versionen wiederherstellen zeigt und vergleicht sie. Mit 0 werden keine alten Versionen gesichert und die vorhandenen gelöscht.",
            Margin = new Thickness(0, 4, 0, 0),
            Foreground = Hint,
            TextWrapping = TextWrapping.Wrap
        });
        // The Editor tab is added first, so it has index 0, which TrySave selects for tab-width
        // and history errors.
        tabs.Items.Add(new TabItem { Header = "Editor", Content = firstPage });

        var aiPage = new StackPanel { Margin = new Thickness(14) };
        aiPage.Children.Add(new TextBlock { Text = "Chat und Textaufträge – OpenAI-Modell" });
        aiPage.Children.Add(modelInput);
        aiPage.Children.Add(new TextBlock { Text = "OCR – Modell mit Bilderkennung" });
        aiPage.Children.Add(ocrModelInput);
        aiPage.Children.Add(new TextBlock { Text = "Live-Diktat – Realtime-Transkriptionsmodell" });
        aiPage.Children.Add(transcriptionModelInput);
        aiPage.Children.Add(new TextBlock { Text = "Reasoning-Level für Chat, Text und OCR" });
        aiPage.Children.Add(reasoningInput);
        aiPage.Children.Add(new TextBlock
        {
            Text = "Die Modelle werden getrennt gespeichert. Eigene API-Modellnamen sind möglich. OCR benötigt Bilderkennung und strukturierte Antworten. Für Live-Diktat muss das Modell laufendes Audio vor dem Satzende transkribieren; der Reasoning-Level gilt dafür nicht.",
            Foreground = Hint,
            TextWrapping = TextWrapping.Wrap
        });
        var tokenLimit = new DockPanel
        {
            Margin = new Thickness(0, 22, 0, 0),
            Children =
            {
                maxTokensInput,
                new TextBlock { Text = "Höchstens Tokens je KI-Auftrag", VerticalAlignment = VerticalAlignment.Center }
            }
        };
        DockPanel.SetDock(maxTokensInput, Dock.Right);
        aiPage.Children.Add(tokenLimit);
        aiPage.Children.Add(new TextBlock
            {
                Text = $"Eingabe und Antwort zusammen, je Anfrage (Rechtschreibung, Übersetzung, Chat-Frage, OCR, jede Sprechpause im intelligenten Diktat). Die Eingabe wird vor dem Senden geschätzt; was nicht passt, wird gar nicht erst gesendet. Der markierte Text darf höchstens die Hälfte belegen, weil die Antwort etwa genauso lang wird. Standard {AiModelSettings.DefaultMaxTokens:N0} (etwa 100 KB Text), erlaubt {AiModelSettings.MinMaxTokens:N0} bis {AiModelSettings.MaxMaxTokens:N0}. Das Live-Diktat selbst wird nach Audiominuten abgerechnet und fällt nicht darunter.",
                Margin = new Thickness(0, 4, 0, 0),
                Foreground = Hint,
                TextWrapping = TextWrapping.Wrap
            });
        // The KI tab is added second; ShowAiTab relies on it sitting at index 1.
        tabs.Items.Add(new TabItem { Header = "KI", Content = new ScrollViewer { Content = aiPage } });
        audioPage = new AudioSettingsPanel(microphoneId, stopOnEdit, intelligent);
        audioTab.Content = audioPage;
        tabs.Items.Add(audioTab);
        cameraPage = new CameraPreviewPanel(cameraSettings ?? new CameraSettings());
        cameraTab.Content = cameraPage;
        tabs.Items.Add(cameraTab);
        tabs.SelectionChanged += async (_, e) =>
        {
            // SelectionChanged is a routed event that also bubbles up from the list and combo
            // boxes inside the tabs; only changes of the TabControl itself may start or stop
            // devices.
            if (!ReferenceEquals(e.Source, tabs))
                return;
            // Leaving the Audio tab stops its panel; the camera panel runs only while its own tab
            // is selected, so any other tab stops it and the camera tab shows it.
            if (!ReferenceEquals(tabs.SelectedItem, audioTab))
                await audioPage.StopAsync();
            if (!ReferenceEquals(tabs.SelectedItem, cameraTab))
                await cameraPage.StopAsync();
            else
                await cameraPage.ShowAsync();
        };
        Opened += async (_, _) =>
        {
            // If the camera tab is already selected when the window opens, for example through
            // ShowCameraTab, the preview is shown here.
            await audioPage.RefreshAsync();
            if (ReferenceEquals(tabs.SelectedItem, cameraTab))
                await cameraPage.ShowAsync();
        };
        Closed += async (_, _) =>
        {
            // Both panels are closed concurrently after the window has closed; the handler is
            // async void, so nothing waits for them to finish.
            await Task.WhenAll(audioPage.CloseAsync(), cameraPage.CloseAsync());
        };

        // Three columns: a 190-unit prompt list, a 14-unit gap and the editor taking the rest; the
        // rows hold the intro text, the list, and the buttons below it.
        var promptsPage = new Grid
        {
            Margin = new Thickness(14),
            ColumnDefinitions = new ColumnDefinitions("190,14,*"),
            RowDefinitions = new RowDefinitions("Auto,*,Auto")
        };
        var promptIntro = new TextBlock
        {
            Text = "Häufig verwendete KI-Anweisungen. Sie erscheinen im Kontextmenü unter KI → Eigene Prompts und arbeiten mit der Auswahl, sonst mit dem ganzen Dokument; das Ergebnis kommt in den Vergleich.",
            TextWrapping = TextWrapping.Wrap,
            Foreground = Hint,
            Margin = new Thickness(0, 0, 0, 10)
        };
        Grid.SetColumnSpan(promptIntro, 3);
        promptsPage.Children.Add(promptIntro);

        // PromptRow raises no change notifications, so this template only picks up a new name when
        // the row is replaced in the collection, as the promptNameInput.TextChanged handler does.
        promptList.ItemTemplate = new FuncDataTemplate<PromptRow>((row, _) => new TextBlock { Text = row?.Name });
        Grid.SetRow(promptList, 1);
        promptsPage.Children.Add(promptList);

        var addPrompt = new Button { Content = "Neu", Padding = new Thickness(10, 3) };
        ToolTip.SetTip(promptUp, "Nach oben");
        ToolTip.SetTip(promptDown, "Nach unten");
        var promptButtons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 6,
            Margin = new Thickness(0, 8, 0, 0),
            Children = { addPrompt, deletePrompt, promptUp, promptDown }
        };
        Grid.SetRow(promptButtons, 2);
        promptsPage.Children.Add(promptButtons);

        // The labels and the name box are docked to the top; the prompt text box, added last,
        // fills the rest of the column and grows with the window.
        var promptEditor = new DockPanel();
        foreach (var label in new Control[]
                 {
                     new TextBlock { Text = "Kurzbeschreibung (Menütext)" },
                     promptNameInput,
                     new TextBlock { Text = "Prompt" }
                 })
        {
            DockPanel.SetDock(label, Dock.Top);
            promptEditor.Children.Add(label);
        }
        promptEditor.Children.Add(promptTextInput);
        Grid.SetRow(promptEditor, 1);
        Grid.SetRowSpan(promptEditor, 2);
        // The editor spans the list and button rows in column 2.
        Grid.SetColumn(promptEditor, 2);
        promptsPage.Children.Add(promptEditor);
        promptsTab.Content = promptsPage;
        tabs.Items.Add(promptsTab);

        var saveButton = new Button { Content = "Speichern", IsDefault = true, Padding = new Thickness(14, 5) };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Padding = new Thickness(14, 5) };

        var buttons = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            HorizontalAlignment = HorizontalAlignment.Right,
            Spacing = 8,
            Children = { saveButton, cancel }
        };

        // Children docked to the bottom must be added before tabs, the last child, which fills the
        // remaining space; the buttons end up at the very bottom with the error text just above
        // them.
        var root = new DockPanel { Margin = new Thickness(18) };
        DockPanel.SetDock(buttons, Dock.Bottom);
        root.Children.Add(buttons);
        DockPanel.SetDock(errorText, Dock.Bottom);
        root.Children.Add(errorText);
        root.Children.Add(tabs);

        Content = root;
        StyleTabs(tabs);

        // Written with the invariant culture; TrySave reads these back with plain int.TryParse,
        // which gives the same value for small integers without separators.
        tabWidthInput.Text = tabWidth.ToString(CultureInfo.InvariantCulture);
        autoCloseInput.IsChecked = EditorAutoClosing.Enabled;
        historyDaysInput.Text = historyDays.ToString(CultureInfo.InvariantCulture);
        modelInput.ItemsSource = new[] { "gpt-6-luna", "gpt-5.5", "gpt-4.1" };
        // Setting Text after ItemsSource keeps the current model even when it is not one of the
        // suggestions.
        modelInput.Text = model;
        ocrModelInput.ItemsSource = new[] { "gpt-5.5", "gpt-4.1", "gpt-6-luna" };
        ocrModelInput.Text = AiModelSettings.OcrModel;
        transcriptionModelInput.ItemsSource = new[] { "gpt-live-transcribe" };
        transcriptionModelInput.Text = AiModelSettings.TranscriptionModel;
        reasoningInput.ItemsSource = AiModelSettings.Efforts;
        // If reasoning is not among the Efforts entries, the box stays unselected and TrySave
        // falls back to "default".
        reasoningInput.SelectedItem = reasoning;
        // Formatted with group separators in the current culture, e.g. 16000 shows as "16,000" in
        // English or "16.000" in German; TrySave parses with the same culture and AllowThousands
        // to accept that form.
        maxTokensInput.Text = AiModelSettings.MaxTokensPerRequest.ToString("N0", CultureInfo.CurrentCulture);
        foreach (var saved in savedPrompts)
            prompts.Add(new PromptRow { Name = saved.Name, Prompt = saved.Prompt });
        promptList.ItemsSource = prompts;
        // Selection is set before the SelectionChanged handler is attached, so the first prompt is
        // shown by the direct ShowSelectedPrompt call.
        promptList.SelectedIndex = prompts.Count > 0 ? 0 : -1;
        ShowSelectedPrompt();
        promptList.SelectionChanged += (_, _) => ShowSelectedPrompt();
        promptNameInput.TextChanged += (_, _) =>
        {
            // Ignores changes made by ShowSelectedPrompt and changes while no row is selected.
            if (loadingPrompt || SelectedPrompt is not { } named) return;
            named.Name = promptNameInput.Text ?? "";
            // Writing the row back to its own index makes the ObservableCollection raise a
            // replace, which redraws the name in the list; the guard keeps the resulting selection
            // traffic from reloading the text boxes while the user types, and the index is set
            // again so the row stays selected.
            var selected = promptList.SelectedIndex;
            loadingPrompt = true;
            prompts[selected] = named;
            promptList.SelectedIndex = selected;
            loadingPrompt = false;
        };
        promptTextInput.TextChanged += (_, _) =>
        {
            // Only the row is updated: the list shows names alone, so no redraw is needed.
            if (!loadingPrompt && SelectedPrompt is { } prompt) prompt.Prompt = promptTextInput.Text ?? "";
        };
        addPrompt.Click += (_, _) =>
        {
            var row = new PromptRow { Name = "Neuer Prompt" };
            prompts.Add(row);
            // Selecting the new row raises SelectionChanged, which loads its default name into the
            // box; focusing and selecting all lets the user type over it at once.
            promptList.SelectedItem = row;
            promptNameInput.Focus();
            promptNameInput.SelectAll();
        };
        deletePrompt.Click += (_, _) =>
        {
            if (SelectedPrompt is not { } prompt) return;
            var index = promptList.SelectedIndex;
            prompts.Remove(prompt);
            // Keeps the same position after removal, or the new last row when the last one was
            // deleted; e.g. deleting index 2 of three rows selects index 1, and deleting the only
            // row gives -1, which disables the editor through ShowSelectedPrompt.
            promptList.SelectedIndex = Math.Min(index, prompts.Count - 1);
        };
        promptUp.Click += (_, _) => MovePrompt(-1);
        promptDown.Click += (_, _) => MovePrompt(1);
        saveButton.Click += (_, _) =>
        {
            // The window stays open with the message shown when validation or the callback fails.
            if (TrySave()) Close();
        };
        cancel.Click += (_, _) => Close();
        KeyDown += (_, e) =>
        {
            // Escape closes without saving, like the Abbrechen button.
            if (e.Key == Avalonia.Input.Key.Escape) Close();
        };
        Opened += (_, _) =>
        {
            // Focus goes to the first input of the preselected tab; the camera and KI tabs fall
            // through to the tab-width box on the Editor tab.
            if (ReferenceEquals(tabs.SelectedItem, promptsTab))
                promptNameInput.Focus();
            else if (ReferenceEquals(tabs.SelectedItem, audioTab))
                audioPage.Focus();
            else
            {
                tabWidthInput.Focus();
                tabWidthInput.SelectAll();
            }
        };
    }

    /// <summary>
    /// These select a tab and can be called before the window is shown so it opens there; ShowAiTab
    /// goes by index because the KI tab item is not kept in a field.
    /// </summary>
    internal void ShowPromptsTab() => tabs.SelectedItem = promptsTab;
    internal void ShowCameraTab() => tabs.SelectedItem = cameraTab;
    internal void ShowAudioTab() => tabs.SelectedItem = audioTab;
    internal void ShowAiTab() => tabs.SelectedIndex = 1;

    /// <summary>
    /// Null when nothing is selected or the list is empty.
    /// </summary>
    private PromptRow? SelectedPrompt => promptList.SelectedItem as PromptRow;

    /// <summary>
    /// Mutable, list-only copy of an AiPrompt; edits go straight into these objects and are trimmed
    /// and validated only in CollectPrompts.
    /// </summary>
    private sealed class PromptRow
    {
        public string Name { get; set; } = "";
        public string Prompt { get; set; } = "";
    }

    /// <summary>
    /// Loads the selected row into the editor and sets which buttons apply; with three rows and
    /// index 2 selected, up is enabled and down is not, and with no selection (-1) both are
    /// disabled along with the editor. The guard is raised while the text boxes are written so
    /// their TextChanged handlers do not copy the values back, and the method returns at once when
    /// another update already holds it.
    /// </summary>
    private void ShowSelectedPrompt()
    {
        if (loadingPrompt) return;
        loadingPrompt = true;
        promptNameInput.Text = SelectedPrompt?.Name ?? "";
        promptTextInput.Text = SelectedPrompt?.Prompt ?? "";
        promptNameInput.IsEnabled = promptTextInput.IsEnabled =
            deletePrompt.IsEnabled = SelectedPrompt is not null;
        promptUp.IsEnabled = promptList.SelectedIndex > 0;
        promptDown.IsEnabled = promptList.SelectedIndex >= 0 &&
                               promptList.SelectedIndex < prompts.Count - 1;
        loadingPrompt = false;
    }

    /// <summary>
    /// Moves the selected row by delta (-1 up, 1 down) and keeps it selected; a move out of range,
    /// such as up from index 0, does nothing. ShowSelectedPrompt is called directly so the arrow
    /// buttons match the new position.
    /// </summary>
    private void MovePrompt(int delta)
    {
        var index = promptList.SelectedIndex;
        if (index < 0 || index + delta < 0 || index + delta >= prompts.Count) return;
        prompts.Move(index, index + delta);
        promptList.SelectedIndex = index + delta;
        ShowSelectedPrompt();
    }

    /// <summary>
    /// Turns the rows into trimmed AiPrompt values in list order, silently dropping rows empty in
    /// both fields. The first row that is invalid, or whose name equals an earlier accepted name
    /// ignoring case in the current culture (e.g. "Kürzen" and "kürzen"), is selected and yields an
    /// error message with a null result. Trimming is not written back into the rows.
    /// </summary>
    private IReadOnlyList<AiPrompt>? CollectPrompts(out string? error)
    {
        error = null;
        var result = new List<AiPrompt>();
        foreach (var row in prompts)
        {
            var prompt = new AiPrompt(row.Name.Trim(), row.Prompt.Trim());
            if (prompt.Name.Length == 0 && prompt.Prompt.Length == 0) continue;
            if (!prompt.IsValid)
            {
                error = $"Prompt „{(prompt.Name.Length > 0 ? prompt.Name : "ohne Namen")}“: Bitte Kurzbeschreibung (bis {AiPrompt.MaxNameLength} Zeichen) und Prompt (bis {AiPrompt.MaxPromptLength} Zeichen) ausfüllen.";
                promptList.SelectedItem = row;
                return null;
            }
            if (result.Any(p => string.Equals(p.Name, prompt.Name, StringComparison.CurrentCultureIgnoreCase)))
            {
                error = $"Die Kurzbeschreibung „{prompt.Name}“ kommt doppelt vor.";
                promptList.SelectedItem = row;
                return null;
            }
            result.Add(prompt);
        }
        return result;
    }

    /// <summary>
    /// Restyles the tab headers as rounded buttons: a base TabItem style, then background and
    /// border colours per state, header text colours, and the selection bar hidden. The template
    /// selectors act only on parts named PART_LayoutRoot, PART_ContentPresenter and
    /// PART_SelectedPipe in the theme's TabItem template.
    /// </summary>
    private static void StyleTabs(TabControl tabs)
    {
        var normal = new SolidColorBrush(Color.FromRgb(228, 234, 240));
        var hover = new SolidColorBrush(Color.FromRgb(211, 222, 233));
        var active = new SolidColorBrush(Color.FromRgb(53, 84, 111));
        var border = new SolidColorBrush(Color.FromRgb(184, 197, 209));
        tabs.Styles.Add(new Style(x => x.OfType<TabItem>())
        {
            Setters =
            {
                new Setter(TemplatedControl.FontSizeProperty, 14.0),
                new Setter(TemplatedControl.FontWeightProperty, FontWeight.SemiBold),
                new Setter(MinHeightProperty, 34.0),
                new Setter(TemplatedControl.PaddingProperty, new Thickness(14, 6)),
                new Setter(MarginProperty, new Thickness(0, 0, 6, 8)),
                new Setter(TemplatedControl.CornerRadiusProperty, new CornerRadius(6)),
                new Setter(TemplatedControl.BorderThicknessProperty, new Thickness(1)),
                new Setter(TemplatedControl.BorderBrushProperty, border),
                new Setter(TemplatedControl.BackgroundProperty, normal),
                new Setter(TemplatedControl.ForegroundProperty, Hint)
            }
        });
        tabs.Styles.Add(TabColor(x => x, normal, border));
        tabs.Styles.Add(TabColor(x => x.Class(":pointerover"), hover, border));
        tabs.Styles.Add(TabColor(x => x.Class(":selected"), active, active));
        // The combined selected-and-hovered rule is added after the single-state rules, so a
        // hovered selected tab keeps the active colours.
        tabs.Styles.Add(TabColor(x => x.Class(":selected").Class(":pointerover"), active, active));
        // Selected headers get white text and hovered ones the Hint colour; the rule added right
        // after this loop keeps white text on a selected tab under the pointer.
        foreach (var state in new[] { ":selected", ":pointerover" })
            tabs.Styles.Add(new Style(x => x
                    .OfType<TabItem>()
                    .Class(state)
                    .Template()
                    .OfType<ContentPresenter>()
                    .Name("PART_ContentPresenter"))
            {
                Setters = { new Setter(ContentPresenter.ForegroundProperty, state == ":selected" ? Brushes.White : Hint) }
            });
        tabs.Styles.Add(new Style(x => x
                .OfType<TabItem>()
                .Class(":selected")
                .Class(":pointerover")
                .Template()
                .OfType<ContentPresenter>()
                .Name("PART_ContentPresenter"))
        { Setters = { new Setter(ContentPresenter.ForegroundProperty, Brushes.White) } });
        // Hides the theme's selection indicator, since the selected tab is marked by its filled
        // background.
        tabs.Styles.Add(new Style(x => x.OfType<TabItem>().Template().OfType<Border>().Name("PART_SelectedPipe"))
        {
            Setters = { new Setter(IsVisibleProperty, false) }
        });
    }

    /// <summary>
    /// Builds a style for the Border named PART_LayoutRoot inside a TabItem's template; state
    /// narrows the TabItem selector, e.g. x =&gt; x.Class(":selected") targets that border only on
    /// selected tabs.
    /// </summary>
    internal static Style TabColor(Func<Selector?, Selector> state, IBrush background, IBrush border) =>
        new(x => state(x.OfType<TabItem>()).Template().OfType<Border>().Name("PART_LayoutRoot"))
        {
            Setters = { new Setter(Border.BackgroundProperty, background), new Setter(Border.BorderBrushProperty, border) }
        };

    /// <summary>
    /// Checks tab width, history days, models, token limit and prompts in that order and stops at
    /// the first failure with a message, mostly also selecting that input's tab and focusing it.
    /// Returns true only after the save callback returns without throwing.
    /// </summary>
    private bool TrySave()
    {
        // int.TryParse without styles accepts surrounding spaces and a sign, so " 4 " passes as 4
        // and "-1" parses but fails the range check.
        if (!int.TryParse(tabWidthInput.Text, out var tabWidth) || tabWidth is < 1 or > 32)
        {
            errorText.Text = "Bitte eine ganze Zahl zwischen 1 und 32 eingeben.";
            tabs.SelectedIndex = 0;
            tabWidthInput.Focus();
            tabWidthInput.SelectAll();
            return false;
        }

        if (!int.TryParse(historyDaysInput.Text, out var historyDays) || historyDays is < 0 or > FileHistory.MaxRetentionDays)
        {
            errorText.Text = $"Bitte für die alten Versionen eine ganze Zahl von 0 bis {FileHistory.MaxRetentionDays} Tagen eingeben.";
            tabs.SelectedIndex = 0;
            historyDaysInput.Focus();
            historyDaysInput.SelectAll();
            return false;
        }

        // Model names are trimmed before validation and passed on trimmed.
        var model = (modelInput.Text ?? "").Trim();
        if (!AiModelSettings.IsValid(model))
        {
            errorText.Text = "Bitte einen gültigen API-Modellnamen eingeben.";
            return false;
        }
        var ocrModel = (ocrModelInput.Text ?? "").Trim();
        var transcriptionModel = (transcriptionModelInput.Text ?? "").Trim();
        if (!AiModelSettings.IsValid(ocrModel) || !AiModelSettings.IsValid(transcriptionModel))
        {
            errorText.Text = "Bitte gültige Modellnamen für OCR und Live-Diktat eingeben.";
            ShowAiTab();
            return false;
        }

        // No selection means "default".
        var effort = reasoningInput.SelectedItem as string ?? "default";
        // Only group separators are allowed here, so "16.000" in a German culture reads as 16000,
        // while leading spaces or a sign make parsing fail.
        if (!int.TryParse(maxTokensInput.Text, NumberStyles.AllowThousands, CultureInfo.CurrentCulture, out var maxTokens)
            || maxTokens is < AiModelSettings.MinMaxTokens or > AiModelSettings.MaxMaxTokens)
        {
            errorText.Text = $"Bitte für die Tokens je KI-Auftrag eine Zahl von {AiModelSettings.MinMaxTokens:N0} bis {AiModelSettings.MaxMaxTokens:N0} eingeben.";
            ShowAiTab();
            maxTokensInput.Focus();
            maxTokensInput.SelectAll();
            return false;
        }

        var aiPrompts = CollectPrompts(out var promptError);
        if (aiPrompts is null)
        {
            errorText.Text = promptError;
            ShowPromptsTab();
            return false;
        }

        // Both static settings take their new values before save runs; if save throws they are
        // reset to their earlier values, and the exception message is shown with the window left
        // open.
        var previousAutoClosing = EditorAutoClosing.Enabled;
        EditorAutoClosing.Enabled = autoCloseInput.IsChecked == true;
        var previousMaxTokens = AiModelSettings.MaxTokensPerRequest;
        AiModelSettings.MaxTokensPerRequest = maxTokens;
        try
        {
            save(
                tabWidth, model, effort, aiPrompts, historyDays, audioPage.SelectedMicrophoneId,
                ocrModel, transcriptionModel, audioPage.StopDictationOnEdit, cameraPage.Selection,
                audioPage.IntelligentDictation);
            // Clears any message left by an earlier failed attempt.
            errorText.Text="";
            return true;
        }
        catch (Exception ex)
        {
            EditorAutoClosing.Enabled = previousAutoClosing;
            AiModelSettings.MaxTokensPerRequest = previousMaxTokens;
            errorText.Text = "Einstellungen konnten nicht gespeichert werden: " + ex.Message;
            return false;
        }
    }
}
