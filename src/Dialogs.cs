/*
 * Builds small question dialogs in code. Each public helper passes its button labels to Show,
 * which puts a wrapped text above a right-aligned button row and completes a task with the pressed
 * button's index once the window closes. The helpers then turn that index into a bool or a
 * DialogAnswer.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElriTra;

/// <summary>Small modal questions and messages; without an owner the dialog is a window of its own.</summary>
internal static class Dialogs
{
    internal static Task Message(Window? owner, string title, string text) => Show(owner, title, text, "OK");

    internal static async Task<bool> OkCancel(Window? owner, string title, string text)
        => await Show(owner, title, text, "OK", "Abbrechen") == 0;

    internal static async Task<bool> Confirm(Window? owner, string title, string text, string yes, string no)
        => await Show(owner, title, text, yes, no) == 0;

    /// <summary>The first button answers Yes, the second No; the third or closing the dialog answers Cancel.</summary>
    internal static async Task<DialogAnswer> Choose(Window? owner, string title, string text, string yes, string no, string cancel)
        => await Show(owner, title, text, yes, no, cancel) switch
        {
            0 => DialogAnswer.Yes,
            1 => DialogAnswer.No,
            _ => DialogAnswer.Cancel,
        };

    /// <summary>Shows the dialog and returns the index of the pressed button, or -1 when it was closed.</summary>
    private static Task<int> Show(Window? owner, string title, string text, params string[] buttons)
    {
        // Stays -1 when the window is closed without a button, such as by its close box; a click
        // sets the index before Close, so the Closed handler sees it.
        var answer = -1;
        var dialog = new Window
        {
            Title = title,
            SizeToContent = SizeToContent.WidthAndHeight,
            MaxWidth = 560,
            CanResize = false,
            WindowStartupLocation = owner is null ? WindowStartupLocation.CenterScreen : WindowStartupLocation.CenterOwner,
        };
        var row = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8, HorizontalAlignment = HorizontalAlignment.Right };
        for (var i = 0; i < buttons.Length; i++)
        {
            // The for variable is shared by all iterations, so without this copy every handler
            // would report buttons.Length.
            var index = i;
            // With one button, as in Message, that button is both default (Enter) and cancel
            // (Escape). With three, Escape presses the third, which Choose maps to Cancel, the
            // same as closing the window.
            var button = new Button { Content = buttons[i], Padding = new Thickness(14, 5), IsDefault = i == 0, IsCancel = i == buttons.Length - 1 };
            button.Click += (_, _) => { answer = index; dialog.Close(); };
            row.Children.Add(button);
        }
        dialog.Content = new StackPanel
        {
            Margin = new Thickness(18),
            Spacing = 16,
            Children = { new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap }, row },
        };
        // The task completes from Closed, not from ShowDialog, so the modal and the non-modal path
        // finish the same way.
        var closed = new TaskCompletionSource<int>();
        dialog.Closed += (_, _) => closed.TrySetResult(answer);
        // A missing or hidden owner cannot hold a modal dialog, so the dialog then opens on its
        // own; the caller still waits on the task.
        if (owner is { IsVisible: true })
            dialog.ShowDialog(owner);
        else
            dialog.Show();
        return closed.Task;
    }
}

/// <summary>
/// Cancel comes first, so a default DialogAnswer is Cancel.
/// </summary>
internal enum DialogAnswer
{
    Cancel,
    Yes,
    No,
}
