/*
 * Opens MainWindow headless and reaches its non-public fields, methods and Current property
 * through reflection. After each step that queues UI work, it runs the dispatcher's pending jobs
 * so that tests see the settled state.
 */
using System.Reflection;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;

namespace ElriTra.Tests;

/// <summary>Opens the main window as the program does, with a state folder of the test's own, and reads its parts.</summary>
internal static class WindowHarness
{
    private const BindingFlags Members = BindingFlags.NonPublic | BindingFlags.Instance;

    public static MainWindow Open(string state, params string[] args)
    {
        var window = new MainWindow(state, args);
        window.Show();
        // RunJobs runs work queued during Show before the window is handed back.
        Dispatcher.UIThread.RunJobs();
        return window;
    }

    /// <summary>
    /// GetField returns null for a name that does not exist, so a misspelt name ends in a
    /// NullReferenceException from the null-forgiving access.
    /// </summary>
    public static T Field<T>(this MainWindow window, string name) => (T)typeof(MainWindow).GetField(name, Members)!.GetValue(window)!;

    public static object? Call(this MainWindow window, string name, params object?[] args) => typeof(MainWindow).GetMethod(name, Members)!.Invoke(window, args);

    public static Document Current(this MainWindow window) => (Document)typeof(MainWindow).GetProperty("Current", Members)!.GetValue(window)!;

    public static TextEditor Focused(this MainWindow window)
    {
        var editor = window.Current().Editor;
        editor.TextArea.Focus();
        Dispatcher.UIThread.RunJobs();
        return editor;
    }

    /// <summary>
    /// First throws if no button in the visual tree has exactly this content.
    /// </summary>
    public static Button ButtonOf(this Visual root, string content)
        => root.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, content));

    public static void Press(this Button button)
    {
        // Raising Click directly skips pointer input; RunJobs then lets handlers finish their
        // queued work.
        button.RaiseEvent(new Avalonia.Interactivity.RoutedEventArgs(Button.ClickEvent));
        Dispatcher.UIThread.RunJobs();
    }
}
