using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Controls.Shapes;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Threading;
using ElriTra.Share;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace ElriTra;

public sealed partial class MainWindow : Window
{
    /// <summary>
    /// The control for a shared document: its room in large digits, a copy button, and the participants with
    /// their colors. This is the <b>owner's</b> view — they manage the document — so for a guest only the
    /// participants and which cursor belongs to whom matter.
    /// </summary>
    private Control BuildSharedPanel(Document d, ShareSession share)
    {
        StackPanel panel = new();

        panel.Children.Add(PanelHeader(share.IsOwner ? "Dokument geteilt" : "Geteiltes Dokument"));
        panel.Children.Add(Hint(share.IsOwner
            ? $"„{d.Name}“ ist unter dieser Nummer freigegeben. Gib sie an die weiter, die mitarbeiten sollen:"
            : "Du arbeitest an diesem geteilten Dokument mit. Nummer:"));

        // A PIN is shown only when the session has one.
        if (share.Pin != null)
            panel.Children.Add(LabeledValue("PIN zum Beitreten: ", share.Pin));

        Button copy = new()
        {
            Content = "Kopieren",
            Padding = new(12, 4),
            VerticalAlignment = VerticalAlignment.Center,
        };
        copy.Click += async (_, _) =>
        {
            if (GetTopLevel(this)?.Clipboard is { } clipboard)
                await clipboard.SetTextAsync(ShareSession.FormatRoom(share.RoomId));
        };
        // The panel's handlers for the browser view and for stopping live in SharePanelState and its helpers.
        SharePanelState state = new() { owner = this, share = share, copy = copy };

        DockPanel room = new() { Margin = new(0, 0, 0, 10) };
        DockPanel.SetDock(copy, Dock.Right);
        room.Children.Add(copy);
        room.Children.Add(new TextBlock
        {
            Text = ShareSession.FormatRoom(share.RoomId),
            FontSize = 30,
            FontWeight = FontWeight.Bold,
            FontFamily = DigitsFont,
            Foreground = new SolidColorBrush(Color.FromRgb(0x25, 0x4A, 0x70)),
        });
        panel.Children.Add(room);

        panel.Children.Add(new TextBlock
        {
            Text = share.IsConnected ? "Verbunden" : "Verbindung unterbrochen – verbinde neu …",
            Foreground = share.IsConnected ? new SolidColorBrush(Color.FromRgb(0x2C, 0x7A, 0x2C)) : ErrorBrush,
            Margin = new(0, 0, 0, 10),
        });

        panel.Children.Add(Heading("Im Browser mitlesen", 0));
        if (share.IsOwner)
        {
            // Only the sharer may stop others watching.
            CheckBox allowWeb = new()
            {
                Content = "Erlauben (nur lesen, ohne ElriTra)",
                IsChecked = share.WebViewersAllowed,
            };
            ToolTip.SetTip(allowWeb, "Ausschalten trennt alle, die gerade im Browser mitlesen.");
            allowWeb.Click += new WebViewerToggle { allowWeb = allowWeb, panel = state }.AllowWebChanged;
            panel.Children.Add(allowWeb);
        }
        else
        {
            panel.Children.Add(new TextBlock { Text = share.WebViewersAllowed ? "Vom Besitzer erlaubt." : "Nicht erlaubt." });
        }

        // The viewer link and its key only exist while others may be watching.
        if (share.WebViewersAllowed && share.WebViewerKey != null)
        {
            if (share.IsOwner)
            {
                // The owner may change the code at any time; a guest only reads the key that is set.
                TextBox keyBox = DigitsBox("Wer nur die Nummer eintippt, wird im Browser nach diesem Code gefragt. Ein neuer Code sperrt alte Links aus; wer schon mitliest, bleibt.");
                // A pending draft wins over the stored key, so a rebuild keeps what the owner was
                // typing.
                keyBox.Text = shareKeyDraft ?? share.WebViewerKey;
                AutomationProperties.SetName(keyBox, "Code fürs Mitlesen");

                Button apply = new()
                {
                    Content = "Übernehmen",
                    Padding = new(10, 2),
                    Margin = new(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                };

                // The apply button needs a valid code (4 to 12 digits) that differs from the key in
                // force. For example, "12345" against a current "1234" enables it, while "123" or the
                // same "1234" does not.
                void refreshApply() => apply.IsEnabled = ShareSession.NormalizeViewKey(keyBox.Text ?? "") is { } key && key != share.WebViewerKey;

                refreshApply();
                keyBox.TextChanged += (_, _) =>
                {
                    // The typed draft is kept outside the panel, because the panel is rebuilt on
                    // every session change and a half-typed code would otherwise be replaced by
                    // the current key.
                    shareKeyDraft = keyBox.Text;
                    refreshApply();
                };
                apply.Click += new ViewKeyEditor { apply = apply, keyBox = keyBox, linkScope = new ShareLinkCopy { panel = state } }.ApplyClicked;

                panel.Children.Add(LabeledRow("Code", keyBox, apply));
            }
            else
            {
                panel.Children.Add(LabeledValue("Code fürs Mitlesen: ", ShareSession.FormatViewKey(share.WebViewerKey)));
            }

            string link = share.ViewerLink.ToString();

            DockPanel linkLine = new() { Margin = new(0, 6, 0, 0) };

            Button copyLink = new() { Content = "Link kopieren", Padding = new(10, 2), Margin = new(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            copyLink.Click += async (_, _) =>
            {
                if (GetTopLevel(this)?.Clipboard is { } clipboard)
                    await clipboard.SetTextAsync(link);
            };
            DockPanel.SetDock(copyLink, Dock.Right);

            linkLine.Children.Add(copyLink);
            linkLine.Children.Add(new TextBox { Text = link, IsReadOnly = true, BorderThickness = new(0), Background = Brushes.Transparent, VerticalAlignment = VerticalAlignment.Center });
            panel.Children.Add(linkLine);

            panel.Children.Add(new TextBlock
            {
                Text = share.WebViewerCount switch
                {
                    0 => "Gerade liest niemand im Browser mit.",
                    1 => "1 Person liest im Browser mit.",
                    _ => $"{share.WebViewerCount} Personen lesen im Browser mit.",
                },
                Margin = new(0, 4, 0, 0),
            });
        }

        panel.Children.Add(Heading("Teilnehmer", 12));
        foreach (ShareParticipant p in share.Participants)
        {
            StackPanel line = new() { Orientation = Orientation.Horizontal, Margin = new(0, 2) };

            line.Children.Add(new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = new SolidColorBrush(RemoteCursorRenderer.ColorOf(p.Color)),
                Margin = new(0, 0, 8, 0),
                VerticalAlignment = VerticalAlignment.Center,
                Opacity = p.Online ? 1 : 0.35,
            });

            List<string> tags = [];
            if (p.Id == share.MyId) tags.Add("du");
            if (p.Owner) tags.Add("Besitzer");
            if (!p.Online) tags.Add("nicht verbunden");

            line.Children.Add(new TextBlock
            {
                Text = p.Name + (tags.Count > 0 ? $" ({string.Join(", ", tags)})" : ""),
                Foreground = p.Online ? Brushes.Black : Brushes.Gray,
            });

            panel.Children.Add(line);
        }

        Button stop = new()
        {
            Content = share.IsOwner ? "Teilen beenden" : "Verlassen",
            Padding = new(14, 5),
            HorizontalAlignment = HorizontalAlignment.Right,
            Margin = new(0, 18, 0, 0),
        };
        // The owner ends the session for everyone, a guest leaves it; the document lives on as a plain local one.
        state.stop = stop;
        stop.Click += state.StopClicked;

        panel.Children.Add(stop);

        if (share.IsOwner)
        {
            panel.Children.Add(Hint("„Teilen beenden“ trennt alle; sie behalten ihre Kopie des Texts. Schließen mit × oder Esc."));
        }

        // A surface responds only when it can be shown: the panel is positioned first.
        Dispatcher.UIThread.Post(() =>
        {
            if (copy.IsVisible)
                SetAccessibilityHelp(copy, "Kopiert die Nummer, unter der das Dokument geteilt wird.");

            if (stop.IsVisible)
                SetAccessibilityHelp(stop, share.IsOwner
                    ? "Beendet das Teilen; das Dokument bleibt offen, die Teilnehmer behalten ihre Kopie."
                    : "Verlässt die Sitzung; das Dokument bleibt offen, wird aber nicht mehr geteilt.");
        });

        return Card(panel);
    }

    /// <summary>The joined document opens like any tab: its text and its room stay together.</summary>
    private void OpenJoined(ShareSession.JoinResult joined)
    {
        Document d = NewDocument();
        d.Name = (joined.Title.Length > 0 ? joined.Title : "Dokument") + " (geteilt)";

        // An unknown language from the room falls back to plain text.
        d.EditorLanguage = Languages.Contains(joined.Language) ? joined.Language : "Text";
        SetHighlighting(d);
        d.Editor.Text = joined.Text;
        // The joined text becomes the baseline, with an empty undo history and a clean state, so
        // the received document does not count as a local edit and cannot be undone back to an
        // empty tab.
        d.Changes.ResetBaseline(joined.Text);
        d.Editor.Document.UndoStack.ClearAll();
        d.Dirty = false;

        // The session is attached only after the text has been set, so loading the text is not
        // sent to the room as an edit.
        joined.Session.Attach(d.Primary);
        BindShare(d, joined.Session);
        UpdateStatus();
    }

    private void BindShare(Document d, ShareSession share)
    {
        d.Share = share;

        share.Changed += () =>
        {
            RefreshHeader(d);

            // Keep an open panel under the current markers: a cursor, a connection change, a join —
            // all of this changes the panel, and it must not stay behind.
            if (ReferenceEquals(sharePanelDocument, d) && shareOverlay.IsVisible && shareOverlay.Child != null && d.Share == share)
                ShowSharePanel(d);
        };

        share.Notice += message => messageStatus.Text = message;

        share.LanguageChanged += language =>
        {
            // A language the editor does not know, or one that is already set, is ignored; this
            // also stops the change from looping back as a new broadcast.
            if (d.Share == share && Languages.Contains(language) && d.EditorLanguage != language)
            {
                d.EditorLanguage = language;
                SetHighlighting(d);
                SessionChanged();
                if (ReferenceEquals(Current, d))
                    UpdateStatus();     // the current language is in the status bar
            }
        };

        share.Ended += reason =>
        {
            // Events from a session that is no longer bound to the document are ignored, so a late
            // "ended" event cannot detach a newer session.
            if (d.Share != share)
                return;

            d.Share = null;

            // A new document that has not yet been saved would be lost; as a local document it stays.
            if (!share.IsOwner && d.Path == null)
                d.Dirty = true;

            messageStatus.Text = reason;
            RefreshHeader(d);
            UpdateShareButton();
            SessionChanged();

            // A document that is no longer shared does not need its panel.
            if (ReferenceEquals(sharePanelDocument, d) && shareOverlay.IsVisible)
                ShowSharePanel(d);
        };

        RefreshHeader(d);
        UpdateShareButton();
    }

    /// <summary>
    /// Shared documents show that on their tab — otherwise someone editing another document would not notice
    /// that their collaborator is typing at the same time. Documents that are not taking part keep their look.
    /// </summary>
    private void UpdateSharePulses()
    {
        bool anyPulsing = false;

        foreach (Document d in documents)
        {
            if (d.Tab.Header is not Panel header)
                continue;

            // Only shared tabs that are not selected pulse; the selected tab shows its state in
            // the banner instead.
            if (d.Share != null && !ReferenceEquals(tabs.SelectedItem, d.Tab))
            {
                anyPulsing = true;
                // A transparent brush is set once so the pulse timer has a brush to animate; an
                // existing brush is kept.
                header.Background ??= new SolidColorBrush(Colors.Transparent);
            }
            else
            {
                // Back to the theme tab — do not leave a stray rectangle behind after the break.
                header.Background = null;
            }
        }

        // The timer runs only while at least one tab pulses, and it is not restarted while it is
        // already running.
        if (anyPulsing && !sharePulseTimer.IsEnabled)
            sharePulseTimer.Start();
        else if (!anyPulsing)
            sharePulseTimer.Stop();
    }

    /// <summary>
    /// Shows on the tab and above the editor that the document is shared, with how many others and whether
    /// the browser view is open; "Details …" opens the share panel.
    /// </summary>
    private void UpdateShareBanner(Document d)
    {
        UpdateSharePulses();

        d.ShareIcon.IsVisible = d.Share != null;
        ToolTip.SetTip(d.ShareIcon, d.Share is { } session
            ? "Geteilt unter " + ShareSession.FormatRoom(session.RoomId) + (session.IsOwner ? "" : " (beigetreten)")
            : null);

        Border banner = d.ShareBanner;

        if (d.Share is not { } share)
        {
            banner.IsVisible = false;
            return;
        }

        // The banner content is built once and then reused; later calls only replace the text of
        // the second child of the row, the note.
        if (banner.Child is not DockPanel)
        {
            banner.Background = ShareBannerBackground;
            banner.Padding = new(10, 5, 8, 5);

            Button details = new() { Content = "Details …", Padding = new(10, 1), Margin = new(10, 0, 0, 0), Focusable = false };
            ToolTip.SetTip(details, "Nummer, Teilnehmer, Teilen beenden bzw. verlassen");
            details.Click += (_, _) =>
            {
                if (!ReferenceEquals(Current, d))
                    tabs.SelectedItem = d.Tab;

                ShowSharePanel(d);
            };
            DockPanel.SetDock(details, Dock.Right);

            TextBlock note = new()
            {
                Foreground = Brushes.White,
                FontWeight = FontWeight.SemiBold,
                VerticalAlignment = VerticalAlignment.Center,
                TextTrimming = TextTrimming.CharacterEllipsis,
            };

            AutomationProperties.SetName(note, "Hinweis: geteiltes Dokument");

            DockPanel row = new();
            row.Children.Add(details);
            row.Children.Add(note);
            banner.Child = row;
        }

        // The count includes only online participants other than this user.
        int others = share.Participants.Count(p => p.Online && p.Id != share.MyId);

        string text = (share.IsOwner ? "Dieses Dokument wird in der Sitzung " + ShareSession.FormatRoom(share.RoomId) + " geteilt" : "Geteiltes Dokument der Sitzung " + ShareSession.FormatRoom(share.RoomId)) + " – Änderungen sehen alle Teilnehmer sofort."
            + (!share.IsConnected && !share.IsFinished ? "  ·  Verbindung unterbrochen, verbinde neu …"
                : others switch
                {
                    0 => "  ·  Noch niemand sonst verbunden.",
                    1 => "  ·  1 weiterer Teilnehmer.",
                    _ => $"  ·  {others} weitere Teilnehmer.",
                });

        if (share.WebViewersAllowed)
            text += share.WebViewerCount == 0 ? "  ·  Mitlesen im Browser erlaubt." : $"  ·  {share.WebViewerCount} im Browser.";

        ((TextBlock)((DockPanel)banner.Child).Children[1]).Text = text;
        banner.IsVisible = true;
    }

    /// <summary>
    /// True when the document may close: an unshared document does as usual. The owner of a shared document
    /// is asked first, because closing it ends the whole session for everyone. Guests can switch themselves
    /// off without asking; what they have seen, they keep.
    /// </summary>
    private async Task<bool> ConfirmCloseShareAsync(Document d)
    {
        ShareSession? share = d.Share;
        if (share == null)
            return true;

        if (share.IsOwner)
        {
            // The tab is selected first so the question appears over the document it is about.
            tabs.SelectedItem = d.Tab;      // the enquiry is asked of the document it is about

            bool stop = await Dialogs.OkCancel(this, StateFolderName, $"„{d.Name}“ ist unter {ShareSession.FormatRoom(share.RoomId)} geteilt. Beim Schließen wird das Teilen für alle beendet.\n\nTrotzdem schließen?");
            // The owner must confirm ending the share and then the usual unsaved-changes check;
            // cancelling either keeps both the session and the document.
            if (!stop || !await ConfirmCloseAsync(d))
                return false;
        }

        // Guests reach this point without being asked; closing leaves their local text in place.
        share.Close();
        d.Share = null;
        return true;
    }

    /// <summary>Joins the given room directly, without the dialog, and opens the document.</summary>
    internal async Task JoinForCheckAsync(string room, string pin)
    {
        try
        {
            ShareSession.JoinResult joined = await ShareSession.JoinAsync(room, "Avalonia", null, default, pin);
            OpenJoined(joined);
        }
        catch (ShareException exception)
        {
            messageStatus.Text = exception.Message;
        }
    }

    /// <summary>Opens the share panel for the current document.</summary>
    internal void ShowSharePanelForCheck() => ShowSharePanel(Current);

    /// <summary>
    /// The name that participants see. It is put into the settings right away, and only when it changes;
    /// a failure to save is logged and does not stop sharing.
    /// </summary>
    private void SaveShareName(string name)
    {
        // An unchanged name returns early and avoids rewriting every setting.
        if (name == shareName)
            return;

        shareName = name;
        try
        {
            // All settings are written together, so every current value is passed back along with
            // the new name.
            ApplyAllSettings(tabWidth, AiModelSettings.Model, AiModelSettings.Reasoning, AiModelSettings.Prompts, history.RetentionDays, microphoneId, AiModelSettings.OcrModel, AiModelSettings.TranscriptionModel, stopDictationOnEdit, cameraSettings, intelligentDictationEnabled);
        }
        catch (Exception exception)
        {
            DiagnosticLog.Write("share.save-name-failed", exception.Message);
        }
    }

}
