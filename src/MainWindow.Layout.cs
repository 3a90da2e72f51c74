/*
 * Builds the main window's interface in code and creates each document's editor and tab.
 * BuildLayout puts the menus, toolbar, status bar, search results, side and overlay panels into
 * one DockPanel under a root Grid, with the handlers in a LayoutActions object. NewDocument makes
 * an editor, joins it to a new Document through AttachView, and adds both to the documents list
 * and the tab control. Current is always derived from the selected tab, so status text, headers
 * and highlighting follow the tab that is shown. Edits and tab changes go through SessionChanged.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Input;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using AvaloniaEdit;
using AvaloniaEdit.Highlighting;
using ElriTra.Camera;
using ElriTra.Remote;
using ElriTra.Share;

namespace ElriTra;

public sealed partial class MainWindow
{
    /// <summary>
    /// The same folder name is used under the roaming application data (the constructor) and the
    /// local application data (RemoteCopyRoot).
    /// </summary>
    internal const string StateFolderName = "ElriTra";
    private static readonly IBrush WindowBackground = new SolidColorBrush(Color.FromRgb(243, 245, 247));
    private static readonly IBrush ErrorBrush = new SolidColorBrush(Color.FromRgb(175, 48, 41));
    private static readonly IBrush HintBrush = new SolidColorBrush(Color.FromRgb(53, 84, 111));
    private static readonly IBrush PickerHint = new SolidColorBrush(Color.FromRgb(98, 112, 126));
    private static readonly IBrush ShareBannerBackground = new SolidColorBrush(Color.FromRgb(0x25, 0x4A, 0x70));
    private static readonly FontFamily DigitsFont = EditorAppearance.EditorFont;
    /// <summary>Working copies of server files, apart from the user's own documents.</summary>
    private static readonly string RemoteCopyRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), StateFolderName, "RemoteCopies");
    /// <summary>AvaloniaEdit's marker format of a rectangular selection, and Visual Studio's of a column selection.</summary>
    private static readonly string RectangleFormat = AvaloniaEdit.Editing.RectangleSelection.RectangularSelectionDataType;
    private const string ColumnSelectFormat = "MSDEVColumnSelect";
    /// <summary>
    /// Takes its value from ShareSession, so the PIN length asked for here cannot drift from what
    /// the session requires.
    /// </summary>
    private const int minPinDigits = ShareSession.MinSecretDigits;
    private static string[] Languages => LanguageDetector.Languages;

    private readonly string recentFilesPath;
    private readonly string editorSettingsPath;
    private readonly FileHistory history;
    private readonly RemoteConnector remote;
    /// <summary>
    /// Holds every open document; Current and ActiveSourceDocument search it by the tab object.
    /// </summary>
    private readonly List<Document> documents = [];
    private readonly List<string> recent = [];
    private readonly SearchWindow searchWindow = new();
    private SessionStore? sessionStore;
    private bool sessionChanged;
    private readonly DispatcherTimer sessionTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    private readonly DispatcherTimer historyCleanupTimer = new() { Interval = TimeSpan.FromHours(1) };
    /// <summary>
    /// At 60 ms the pulse timer ticks about sixteen times a second.
    /// </summary>
    private readonly DispatcherTimer sharePulseTimer = new() { Interval = TimeSpan.FromMilliseconds(60) };
    private bool altUsedWithPointer;
    private bool showInvisibles;
    private bool textAiBusy;
    /// <summary>
    /// New editors take this as their indentation size in CreateEditor.
    /// </summary>
    private int tabWidth = 4;
    /// <summary>
    /// New editors start at this size; Ctrl+wheel in BindKeys moves it one point per notch, clamped
    /// to 8 to 48, and applies it to every view.
    /// </summary>
    private double fontSize = 15;
    /// <summary>
    /// NewDocument recomputes this as the lowest free number each time.
    /// </summary>
    private int untitled;
    private string? microphoneId;
    private bool stopDictationOnEdit;
    private bool intelligentDictationEnabled;
    private CameraSettings cameraSettings = new();
    private string shareName = "";

    private readonly Menu mainMenu = new();
    private readonly MenuItem recentMenu = new() { Header = "_Zuletzt geöffnet" };
    private readonly MenuItem wrapMenuItem = new() { Header = "_Zeilenumbruch", ToggleType = MenuItemToggleType.CheckBox };
    private readonly MenuItem invisiblesMenuItem = new() { Header = "_Unsichtbare Zeichen", ToggleType = MenuItemToggleType.CheckBox };
    private readonly ToggleButton wrapButton = new();
    private readonly ToggleButton shareButton = new();
    private readonly TextBlock messageStatus = new() { TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center };
    private readonly TextBlock positionStatus = new() { VerticalAlignment = VerticalAlignment.Center, Foreground = HintBrush };
    private readonly TabControl tabs = new() { Padding = new Thickness(0) };

    private readonly Button languageButton = new() { Padding = new Thickness(10, 3), VerticalAlignment = VerticalAlignment.Center };
    private readonly ListBox languageTable = new();
    private readonly TextBlock languageCurrent = new() { TextWrapping = TextWrapping.Wrap, Foreground = PickerHint };
    private readonly TextBox languageFilter = new() { PlaceholderText = "Filtern: Endung, Beschreibung oder Sprache" };
    private readonly Border languagePickerCard = new();
    /// <summary>
    /// The overlay's alpha of 0x60 is 96 of 255, so about 38 % of the backdrop colour lies over the
    /// window.
    /// </summary>
    private readonly Border languagePickerHost = new() { IsVisible = false, Background = new SolidColorBrush(Color.FromArgb(0x60, 0x20, 0x30, 0x40)), Padding = new Thickness(40) };
    private LanguageDetector.FileType? languagePreferred;

    private readonly Border shareOverlay = new() { IsVisible = false, Background = new SolidColorBrush(Color.FromArgb(0x60, 0x20, 0x30, 0x40)) };
    private Document? sharePanelDocument;
    private CancellationTokenSource? shareConnecting;
    private string? shareKeyDraft;

    private readonly Border aiChatHost = new() { IsVisible = false, Width = 520 };
    private readonly Border smartQuestionHost = new() { IsVisible = false, Background = new SolidColorBrush(Color.FromArgb(0x60, 0x20, 0x30, 0x40)), Padding = new Thickness(40) };
    private readonly TextBlock smartQuestion = new() { FontSize = 17, TextWrapping = TextWrapping.Wrap };
    private readonly TextBlock smartListening = new();
    private readonly TextBox smartAnswer = new() { AcceptsReturn = true, TextWrapping = TextWrapping.Wrap, MinHeight = 60 };
    private readonly Button smartSpeak = new();

    /// <summary>The window the program opens: its state lives in the user's application data.</summary>
    internal MainWindow(string[] args)
        : this(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.Create), StateFolderName), args)
    {
    }

    /// <summary>
    /// Compares by reference with the selected tab, so the result is null when no tab is selected
    /// or no document owns the selected tab.
    /// </summary>
    private Document? Current => documents.FirstOrDefault(d => ReferenceEquals(d.Tab, tabs.SelectedItem));

    /// <summary>The document that save commands act on.</summary>
    private Document? ActiveSourceDocument => Current ?? CurrentComparison?.Source;

    private void BuildLayout()
    {
        // LayoutActions gets the window so its handlers can reach it, and the toolbar panel that
        // AddButton and AddSeparator fill in call order.
        var actions = new LayoutActions
        {
            window = this,
            toolbar = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 2, Margin = new Thickness(4, 3) },
        };
        // These two menu items are fields because their check state is set from outside the menu;
        // TabChanged sets the wrap item to the current editor's WordWrap.
        wrapMenuItem.Click += actions.WrapMenuClicked;
        invisiblesMenuItem.Click += actions.InvisiblesMenuClicked;
        var split = new MenuItem { Header = "_Geteilte Ansicht" };
        split.Click += actions.SplitMenuClicked;
        // The gesture strings are shown in the menu; the keys themselves are handled by the tunnel
        // handler in BindKeys and by Editor_KeyDown.
        mainMenu.Items.Add(MenuOf("_Datei",
            Item("_Neu", actions.MenuNew, "Ctrl+N"),
            Item("Ö_ffnen …", actions.MenuOpen, "Ctrl+O"),
            Item("Öffnen via _FTP …", actions.MenuOpenRemote),
            recentMenu,
            new Separator(),
            Item("_Speichern", actions.MenuSave, "Ctrl+S"),
            Item("Speichern _unter …", actions.MenuSaveAs, "Ctrl+Shift+S"),
            new Separator(),
            Item("Tab _schließen", CloseTab, "Ctrl+W"),
            Item("_Beenden", Close)));
        mainMenu.Items.Add(MenuOf("_Bearbeiten",
            Item("_Ausschneiden", actions.MenuCut, "Ctrl+X"),
            Item("_Kopieren", actions.MenuCopy, "Ctrl+C"),
            Item("_Einfügen", actions.MenuPaste, "Ctrl+V"),
            new Separator(),
            Item("_Suchen und Ersetzen …", ShowSearch, "Ctrl+F"),
            new Separator(),
            Item("Bild mit _OCR erkennen …", actions.MenuOcr),
            Item("Zeilen _verbinden", actions.MenuJoinLines),
            Item("Zeilen _löschen", actions.MenuDeleteLines),
            Item("Aus_kommentieren (Strg+K, Strg+C)", actions.MenuComment),
            Item("Kommentar _entfernen (Strg+K, Strg+U)", actions.MenuUncomment)));
        mainMenu.Items.Add(MenuOf("_Ansicht",
            wrapMenuItem,
            split,
            invisiblesMenuItem,
            new Separator(),
            MenuOf("An_ordnung",
                Item("_Reiter", () => SetLayout(WindowLayout.Tabs)),
                Item("_Nebeneinander", () => SetLayout(WindowLayout.SideBySide)),
                Item("_Untereinander", () => SetLayout(WindowLayout.Stacked)),
                Item("_Kacheln", () => SetLayout(WindowLayout.Tiles))),
            new Separator(),
            Item("_Falten an der Einfügemarke", actions.MenuToggleFold),
            Item("_Alles falten", actions.MenuFoldAll),
            Item("Alles _aufklappen", actions.MenuUnfoldAll)));
        mainMenu.Items.Add(MenuOf("E_xtras",
            Item("_Einstellungen …", actions.MenuSettings),
            Item("Alte _Versionen wiederherstellen …", () => ShowHistory())));

        actions.AddButton("New", "Neu (Strg+N)", actions.ToolbarNew);
        actions.AddButton("Open", "Öffnen (Strg+O)", actions.ToolbarOpen);
        actions.AddButton("Save", "Speichern (Strg+S)", actions.ToolbarSave);
        actions.AddButton("SaveAs", "Speichern unter", actions.ToolbarSaveAs);
        actions.AddSeparator();
        // wrapButton and shareButton are fields passed to ToolButton so their toggle state can be
        // changed later; TabChanged keeps wrapButton in step with the current editor.
        actions.toolbar.Children.Add(ToolButton(wrapButton, "Wrap", "Zeilenumbruch", actions.ToolbarWrap));
        actions.AddButton("Dictation", "Diktat starten oder beenden", actions.ToolbarDictation);
        actions.AddButton("Webcam", "Foto mit der Webcam aufnehmen und den Text erkennen", actions.ToolbarWebcam);
        actions.AddSeparator();
        actions.toolbar.Children.Add(ToolButton(shareButton, "Share", "Dokument live teilen oder einer Sitzung beitreten", ToggleSharePanel));
        actions.AddButton("Settings", "Einstellungen", actions.ToolbarSettings);

        var top = new DockPanel { Background = Brushes.White };
        // A DockPanel lets its last child fill the rest, so the docked language button is added
        // before the toolbar, which takes the remaining width.
        DockPanel.SetDock(languageButton, Dock.Right);
        languageButton.Margin = new Thickness(0, 0, 8, 0);
        top.Children.Add(languageButton);
        top.Children.Add(actions.toolbar);

        tabs.SelectionChanged += actions.TabSelectionChanged;
        tabs.Tapped += actions.EmptyAreaTapped;

        // The position text is docked right and added first, so the message fills what is left and
        // is cut with an ellipsis when too long.
        var status = new DockPanel { Margin = new Thickness(8, 3), LastChildFill = true };
        DockPanel.SetDock(positionStatus, Dock.Right);
        status.Children.Add(positionStatus);
        status.Children.Add(messageStatus);

        var closeResults = new Button { Content = "×", Padding = new Thickness(6, 0), Background = Brushes.Transparent };
        // Closing only hides the result panel; its list keeps its items.
        closeResults.Click += (_, _) => resultPanel.IsVisible = false;
        var resultTitle = new DockPanel { Margin = new Thickness(8, 2), Children = { closeResults, new TextBlock { Text = "Suchergebnisse", FontWeight = FontWeight.SemiBold, VerticalAlignment = VerticalAlignment.Center } } };
        DockPanel.SetDock(closeResults, Dock.Right);
        DockPanel.SetDock(resultTitle, Dock.Top);
        resultPanel.Children.Add(resultTitle);
        resultPanel.Children.Add(resultList);
        resultList.Tapped += actions.OpenResultTapped;

        var main = new DockPanel();
        // DockPanel docks in child order: the menu takes the top edge first, then the toolbar row;
        // the status bar is outermost at the bottom with the results above it; the banner added
        // last spans only the width left of the chat panel.
        foreach (var (part, dock) in new (Control, Dock)[] { (mainMenu, Dock.Top), (top, Dock.Top), (status, Dock.Bottom), (resultPanel, Dock.Bottom), (aiChatHost, Dock.Right), (externalBanner, Dock.Top) })
        {
            DockPanel.SetDock(part, dock);
            main.Children.Add(part);
        }
        // Added last, this Grid fills the remaining space, with the tab control and the tile host
        // in the same cell.
        main.Children.Add(new Grid { Children = { tabs, tiles } });

        // Later Grid children draw above earlier ones, so the share overlay, language picker and
        // question panel cover the main area when shown.
        Content = new Grid
        {
            Children = { main, shareOverlay, BuildLanguagePicker(), BuildSmartQuestionPanel() },
        };
    }

    private static MenuItem MenuOf(string header, params Control[] items)
    {
        var menu = new MenuItem { Header = header };
        foreach (var item in items)
            menu.Items.Add(item);
        return menu;
    }

    private static MenuItem Item(string header, Action action, string? gesture = null)
    {
        // A null gesture leaves the item with no shortcut text; otherwise the string must parse as
        // a KeyGesture.
        var item = new MenuItem { Header = header, InputGesture = gesture is null ? null : KeyGesture.Parse(gesture) };
        item.Click += (_, _) => action();
        return item;
    }

    /// <summary>Turns <paramref name="button"/> into a toolbar button with the icon of <paramref name="icon"/>.</summary>
    private static Button ToolButton(Button button, string icon, string tip, Action action)
    {
        button.Content = new Image { Source = Icon(icon), Width = 20, Height = 20 };
        button.Padding = new Thickness(6, 4);
        button.Background = Brushes.Transparent;
        // Not focusable, so a click leaves keyboard focus in the editor it was in.
        button.Focusable = false;
        ToolTip.SetTip(button, tip);
        // The tip also becomes the automation name, so screen readers announce the same text.
        Avalonia.Automation.AutomationProperties.SetName(button, tip);
        button.Click += (_, _) => action();
        return button;
    }

    /// <summary>A new empty document in a tab of its own, selected.</summary>
    private Document NewDocument()
    {
        var editor = CreateEditor();
        // The share marker starts hidden in front of the title.
        var icon = new TextBlock { Text = "⇄", FontWeight = FontWeight.Bold, Foreground = ShareBannerBackground, IsVisible = false, VerticalAlignment = VerticalAlignment.Center };
        var title = new TextBlock { FontSize = 14, VerticalAlignment = VerticalAlignment.Center };
        var close = new Button { Content = "×", Padding = new Thickness(5, 0), Background = Brushes.Transparent, Focusable = false, VerticalAlignment = VerticalAlignment.Center };
        ToolTip.SetTip(close, "Schließen (Strg+W)");
        // RefreshHeader finds the title as the header panel's second child, so the order icon,
        // title, close must stay.
        var tab = new TabItem { Header = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 6, Children = { icon, title, close } } };
        // Picks the lowest number not in use: with "Unbenannt 1" and "Unbenannt 3" open, the range
        // 1 to 3 yields 2; the range always holds a free number, since Count names cannot use
        // Count + 1 values.
        untitled = Enumerable.Range(1, documents.Count + 1).First(n => documents.All(o => o.Name != $"Unbenannt {n}"));
        var d = new Document(editor, tab, icon, new Border { IsVisible = false }) { Name = $"Unbenannt {untitled}" };
        // The close button starts closing without awaiting it in the click handler.
        close.Click += (_, _) => _ = CloseDocumentAsync(d);
        // Every change to the text goes through Edited, which marks the document dirty and flags
        // the session.
        editor.Document.Changed += (_, _) => Edited(d);
        AttachView(d, editor);
        var content = new DockPanel();
        DockPanel.SetDock(d.ShareBanner, Dock.Top);
        content.Children.Add(d.ShareBanner);
        // The overview reads the markers through a delegate at draw time and repaints whenever the
        // change list reports an update.
        content.Children.Add(new Grid { Children = { MarkerOverview.Wrap(editor, () => d.Changes.Markers, out var overview) } });
        d.Changes.Updated += overview.InvalidateVisual;
        // The content stays in Tag while another window layout shows it outside the tab.
        tab.Content = tab.Tag = content;
        // The document is listed before its tab is selected, so anything run by the selection
        // change already finds it through Current.
        documents.Add(d);
        tabs.Items.Add(tab);
        tabs.SelectedItem = tab;
        SetHighlighting(d);
        RefreshHeader(d);
        // In any other layout the layout is applied again so the new content is placed there too.
        if (windowLayout != WindowLayout.Tabs)
            SetLayout(windowLayout);
        SessionChanged();
        return d;
    }

    private TextEditor CreateEditor()
    {
        var editor = new TextEditor
        {
            FontFamily = EditorAppearance.EditorFont,
            FontSize = fontSize,
            Background = Brushes.White,
            ShowLineNumbers = true,
            HorizontalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
            VerticalScrollBarVisibility = Avalonia.Controls.Primitives.ScrollBarVisibility.Auto,
        };
        // Indentation width comes from the window setting, not from the editor default.
        editor.Options.IndentationSize = tabWidth;
        ApplyShowInvisibles(editor);
        return editor;
    }

    /// <summary>Joins one editor view to its document: links, auto-closing, keys, status and focus.</summary>
    private void AttachView(Document d, TextEditor editor)
    {
        // Runs once for each view, so a document shown in more than one editor gets the same
        // links, closing, menu and keys in each.
        EditorLinks.Attach(editor);
        EditorAutoClosing.Attach(editor, () => d.EditorLanguage);
        editor.ContextMenu = EditorMenu(editor);
        // Tunnel routing lets Editor_KeyDown see the clipboard and undo keys before the editor's
        // own handling.
        editor.AddHandler(KeyDownEvent, Editor_KeyDown, RoutingStrategies.Tunnel);
        // A caret move in a background document does not overwrite the status of the document
        // shown.
        editor.TextArea.Caret.PositionChanged += (_, _) =>
        {
            if (ReferenceEquals(Current, d))
                UpdateStatus();
        };
        // d.Editor follows the view that last had focus, so commands on the document act on that
        // view.
        editor.GotFocus += (_, _) => d.Editor = editor;
    }

    private void Edited(Document d)
    {
        // Only the first change after a save rewrites the header; every change still marks the
        // session as changed.
        if (!d.Dirty)
        {
            d.Dirty = true;
            RefreshHeader(d);
        }
        SessionChanged();
    }

    /// <summary>The tab title shows the name and a dot while there are unsaved changes.</summary>
    private void RefreshHeader(Document d)
    {
        // Matches the header built in NewDocument: any panel whose second child is a TextBlock.
        if (d.Tab.Header is Panel { Children: [_, TextBlock title, ..] })
        {
            title.Text = d.Name + (d.Dirty ? " •" : "");
            // The tooltip shows the remote URL if there is one, else the file path, else a note
            // that the document was never saved.
            ToolTip.SetTip(title, d.Remote?.Url.ToString() ?? d.Path ?? "Noch nicht gespeichert");
        }
        // Tag is always set in NewDocument; when another layout has put the content into a
        // DockPanel whose first child is a TextBlock, that tile title gets the name too.
        if (((Control)d.Tab.Tag!).Parent is DockPanel { Children: [TextBlock tileTitle, ..] })
            tileTitle.Text = d.Name;
        UpdateShareBanner(d);
    }

    private void TabChanged()
    {
        // The banner is updated even when no document is current.
        UpdateExternalBanner();
        if (Current is not { } d)
            return;
        wrapMenuItem.IsChecked = d.Editor.WordWrap;
        wrapButton.IsChecked = d.Editor.WordWrap;
        UpdateStatus();
        SessionChanged();
        // Posting defers the focus until the selection change has finished, when the new tab's
        // editor is in place.
        Dispatcher.UIThread.Post(() => d.Editor.TextArea.Focus());
    }

    private void UpdateStatus()
    {
        if (Current is not { } d)
        {
            positionStatus.Text = "";
            return;
        }
        var caret = d.Editor.TextArea.Caret;
        positionStatus.Text = $"Zeile {caret.Line}, Spalte {caret.Column} · {d.Encoding.WebName.ToUpperInvariant()}{(d.HasBom ? " mit BOM" : "")}";
        languageButton.Content = d.EditorLanguage;
    }

    /// <summary>Colours the document's views for its language and folds what the language allows.</summary>
    private void SetHighlighting(Document d)
    {
        var name = HighlightingName(d.EditorLanguage);
        // A null definition clears the colouring of every view.
        var definition = name is null ? null : HighlightingManager.Instance.GetDefinition(name);
        foreach (var editor in d.Views)
            editor.SyntaxHighlighting = definition;
        // Folding is kept per view, so each folding manager is told the language on its own.
        foreach (var folding in d.Foldings.Values)
            folding.SetLanguage(d.EditorLanguage);
    }
}
