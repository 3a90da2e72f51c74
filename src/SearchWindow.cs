using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElriTra;

/// <summary>Find/Replace window; closing only hides it unless AllowClose is set.</summary>
internal sealed class SearchWindow : Window
{
    /// <summary>
    /// Lets the owner really close the window, for example at shutdown; otherwise closing only
    /// hides it.
    /// </summary>
    internal bool AllowClose;

    internal readonly TextBox FindText;
    internal readonly TextBox ReplaceText;
    internal readonly CheckBox MatchCase;
    internal readonly RadioButton CurrentDocument;
    internal readonly RadioButton AllDocuments;
    internal readonly RadioButton SelectionOnly;
    internal readonly TextBlock StatusText;

    internal event Action FindNextRequested;
    internal event Action FindAllRequested;
    internal event Action ReplaceRequested;
    internal event Action ReplaceAllRequested;
    internal event Action SelectionScopeRequested;

    internal void FocusSearch()
    {
        FindText.Focus(Avalonia.Input.NavigationMethod.Unspecified);
        FindText.SelectAll();
    }

    /// <summary>
    /// The grid parameter defaults to null but is always dereferenced, so callers have to pass one.
    /// </summary>
    private static void Add(Control control, int row, int column = 0, int span = 1, Grid grid = null)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        Grid.SetColumnSpan(control, span);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Like Add, the buttons panel has to be passed even though it defaults to null.
    /// </summary>
    private static Button Button(string label, Action action, bool isDefault = false, WrapPanel buttons = null)
    {
        Button b = new Button { Content = label, IsDefault = isDefault, Padding = new Thickness(10, 5) };
        b.Click += (_, _) => action();
        buttons.Children.Add(b);
        return b;
    }

    private void RaiseFindNext() => FindNextRequested?.Invoke();
    private void RaiseFindAll() => FindAllRequested?.Invoke();
    private void RaiseReplace() => ReplaceRequested?.Invoke();
    private void RaiseReplaceAll() => ReplaceAllRequested?.Invoke();

    private void SelectionScopeChanged(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        // Fires only when the selection option becomes checked, not when it is cleared.
        if (SelectionOnly.IsChecked == true)
            SelectionScopeRequested?.Invoke();
    }

    private void HandleWindowClosing(object sender, WindowClosingEventArgs e)
    {
        if (AllowClose) return;
        // Cancelling keeps the window and its entered text alive for the next search.
        e.Cancel = true;
        Hide();
    }

    private void HandleKeyDown(object sender, Avalonia.Input.KeyEventArgs e)
    {
        // Escape hides the window like closing does, and F3 repeats Find Next while focus stays
        // here.
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            Hide();
            e.Handled = true;
        }
        else if (e.Key == Avalonia.Input.Key.F3)
        {
            FindNextRequested?.Invoke();
            e.Handled = true;
        }
    }
}
