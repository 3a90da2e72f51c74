/*
 * Runs the sharing dialog and the share panel for the window. It covers joining a room by number,
 * starting a shared session for the open document, and the panel buttons for copying the room
 * number, stopping, and managing web viewers. Join and share first check the name, room and
 * optional PIN. A failed check shows a status message and focuses the box at fault. Only then is a
 * new CancellationTokenSource stored in window.shareConnecting and the server awaited. The small
 * holder classes chain ViewKeyEditor → ShareLinkCopy → SharePanelState → window, so each handler
 * can reach the live session and the unsaved key draft.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Editing;
using ElriTra.Audio;
using ElriTra.Share;

namespace ElriTra;

public sealed partial class MainWindow : Window
{
    private sealed partial class ShareDialog
    {
        internal async void JoinClicked(object? sender, RoutedEventArgs e)
        {
            // A null name ends the click here, with no status set by this method.
            string? name = ReadName();
            if (name == null)
            {
                return;
            }
            // Missing box text counts as empty, and NormalizeRoom returns null for it like any
            // other invalid room.
            string? room = ShareSession.NormalizeRoom(roomBox.Text ?? "");
            if (room == null)
            {
                SetStatus(false, "Bitte die Nummer eingeben (4 bis 12 Ziffern), z. B. 123 456 789.", true);
                roomBox.Focus();
                return;
            }
            string pin = (joinPinBox.Text ?? "").Trim();
            // An empty PIN is allowed when joining; only a non-empty one is checked with IsPin.
            if (pin.Length > 0 && !ShareSession.IsPin(pin))
            {
                SetStatus(false, "Die PIN besteht aus 4 bis 12 Ziffern.", true);
                joinPinBox.Focus();
                joinPinBox.SelectAll();
                return;
            }
            // If a tab already holds a session for this room, that tab is selected instead of
            // opening a second connection to the same room.
            Document? existing = window.documents.FirstOrDefault(x => x.Share?.RoomId == room);
            if (existing != null)
            {
                window.CloseSharePanel();
                window.tabs.SelectedItem = existing.Tab;
                return;
            }
            using CancellationTokenSource cancel = window.shareConnecting = new CancellationTokenSource();
            // The token source is published in window.shareConnecting so it can be reached outside
            // this handler; the using disposes it when the handler finishes.
            SetStatus(true, "Verbinde mit dem Teilen-Server …", false);
            try
            {
                // On success the name is saved, the joined document opened, the panel closed and
                // the status bar updated, in that order.
                ShareSession.JoinResult result = await ShareSession.JoinAsync(room, name, null, cancel.Token, pin);
                window.SaveShareName(name);
                window.OpenJoined(result);
                window.CloseSharePanel();
                window.messageStatus.Text = "Geteiltem Dokument " + ShareSession.FormatRoom(result.Session.RoomId) + " beigetreten";
            }
            catch (OperationCanceledException)
            {
            }
            catch (ShareException ex)
            {
                // Cancellation above is swallowed with no message; only ShareException text is
                // shown in the dialog.
                SetStatus(false, ex.Message, true);
            }
            finally
            {
                // The field is cleared only if it still holds this attempt's source, because a
                // newer attempt may have replaced it and must keep its own.
                if (window.shareConnecting == cancel)
                {
                    window.shareConnecting = null;
                }
            }
        }

        internal async void ShareClicked(object? sender, RoutedEventArgs e)
        {
            if (document == null)
            {
                return;
            }
            string? name = ReadName();
            if (name == null)
            {
                return;
            }
            string? room = ShareSession.NormalizeRoom(shareRoomBox.Text ?? "");
            if (room == null)
            {
                SetStatus(false, "Die Nummer muss aus 4 bis 12 Ziffern bestehen (Leerzeichen dazwischen sind erlaubt).", true);
                shareRoomBox.Focus();
                shareRoomBox.SelectAll();
                return;
            }
            string pin = (sharePinBox.Text ?? "").Trim();
            // && binds tighter than ||, so this reads (no PIN and too short a room) or (PIN given
            // but invalid). Example: a 5-digit room with an empty PIN is rejected whenever
            // MinUnprotectedRoomDigits exceeds 5.
            if (pin.Length == 0 && room.Length < ShareSession.MinUnprotectedRoomDigits || pin.Length > 0 && !ShareSession.IsPin(pin))
            {
                SetStatus(false, (pin.Length == 0) ? "Eigene Nummern mit weniger als 9 Ziffern brauchen eine PIN (4 bis 12 Ziffern) – sonst sind sie zu leicht zu erraten." : "Die PIN besteht aus 4 bis 12 Ziffern.", true);
                sharePinBox.Focus();
                sharePinBox.SelectAll();
                return;
            }
            // viewKey stays null unless web viewing is checked, and CreateAsync receives that
            // null.
            string? viewKey = null;
            if (allowWeb.IsChecked == true)
            {
                viewKey = ShareSession.NormalizeViewKey(shareKeyBox.Text ?? "");
                if (viewKey == null)
                {
                    SetStatus(false, "Der Code fürs Mitlesen besteht aus 4 bis 12 Ziffern.", true);
                    shareKeyBox.Focus();
                    shareKeyBox.SelectAll();
                    return;
                }
            }
            using CancellationTokenSource cancel = window.shareConnecting = new CancellationTokenSource();
            SetStatus(true, "Verbinde mit dem Teilen-Server …", false);
            try
            {
                // document.Primary, along with the document's name and editor language, is handed
                // to the session as the shared content.
                ShareSession session = await ShareSession.CreateAsync(document.Primary, name, document.Name, document.EditorLanguage, null, cancel.Token, room, allowWeb.IsChecked == true, pin, viewKey);
                window.SaveShareName(name);
                window.BindShare(document, session);
                window.messageStatus.Text = "Geteilt unter " + ShareSession.FormatRoom(session.RoomId);
                window.CloseSharePanel();
            }
            catch (OperationCanceledException)
            {
            }
            catch (ShareException ex)
            {
                SetStatus(false, ex.Message, true);
                // Server error codes pick the input box to focus; any other code only shows the
                // message.
                switch (ex.Code)
                {
                    case "room-taken":
                    case "bad-room":
                        shareRoomBox.Focus();
                        shareRoomBox.SelectAll();
                        break;
                    case "pin-required":
                    case "bad-pin":
                        sharePinBox.Focus();
                        sharePinBox.SelectAll();
                        break;
                    case "bad-key":
                        shareKeyBox.Focus();
                        shareKeyBox.SelectAll();
                        break;
                }
            }
            finally
            {
                if (window.shareConnecting == cancel)
                {
                    window.shareConnecting = null;
                }
            }
        }
    }

    /// <summary>
    /// Holds the window, the live session and the panel's buttons for the handlers wired to them.
    /// </summary>
    private sealed class SharePanelState
    {
        public MainWindow owner;
        public ShareSession share;
        public Button copy;
        public Button stop;

        internal async void CopyRoomClicked(object? sender, RoutedEventArgs e)
        {
            await this.owner.CopyText(ShareSession.FormatRoom(this.share.RoomId), this.copy);
        }

        internal async void StopClicked(object? sender, RoutedEventArgs e)
        {
            // The button is disabled first so repeated clicks cannot start a second end or leave
            // while one is awaited.
            this.stop.IsEnabled = false;
            // The owner of the session calls EndAsync, and a joiner calls LeaveAsync.
            if (this.share.IsOwner)
            {
                await this.share.EndAsync();
            }
            else
            {
                await this.share.LeaveAsync();
            }
            this.owner.CloseSharePanel();
        }

        internal void FocusCopy()
        {
            this.copy.Focus();
        }
    }

    private sealed class WebViewerToggle
    {
        public CheckBox allowWeb;
        public SharePanelState panel;

        internal void AllowWebChanged(object? sender, RoutedEventArgs e)
        {
            // Toggling discards any typed key draft. Turning web viewers on assigns a fresh random
            // key, and turning them off passes null.
            this.panel.owner.shareKeyDraft = null;
            this.panel.share.SetWebViewers(this.allowWeb.IsChecked == true, (this.allowWeb.IsChecked != true) ? null : ShareSession.RandomViewKey());
        }
    }

    private sealed class ShareLinkCopy
    {
        public string link;
        public Button copyLink;
        public SharePanelState panel;

        internal async void CopyLinkClicked(object? sender, RoutedEventArgs e)
        {
            await this.panel.owner.CopyText(this.link, this.copyLink);
        }
    }

    private sealed class ViewKeyEditor
    {
        public Button apply;
        public TextBox keyBox;
        public ShareLinkCopy linkScope;

        internal void UpdateApply()
        {
            string? key = ShareSession.NormalizeViewKey(this.keyBox.Text ?? "");
            // Apply is enabled only when the text normalizes to a valid key that differs from the
            // current one.
            this.apply.IsEnabled = key != null && key != this.linkScope.panel.share.WebViewerKey;
        }

        internal void KeyChanged(object? sender, TextChangedEventArgs e)
        {
            // The draft is null when the box matches the current key, so only differing text is
            // kept as unsaved.
            this.linkScope.panel.owner.shareKeyDraft = ((this.keyBox.Text == this.linkScope.panel.share.WebViewerKey) ? null : this.keyBox.Text);
            this.UpdateApply();
        }

        internal void ApplyClicked(object? sender, RoutedEventArgs e)
        {
            string? key = ShareSession.NormalizeViewKey(this.keyBox.Text ?? "");
            // Text that does not normalize is ignored without a message.
            if (key != null)
            {
                this.linkScope.panel.owner.shareKeyDraft = null;
                this.linkScope.panel.share.SetWebViewers(true, key);
            }
        }
    }
}
