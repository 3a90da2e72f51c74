/*
 * Builds a find-and-replace window entirely in code and turns its buttons into argument-free
 * events. The owner subscribes to those events and reads the exposed text boxes, the check box and
 * the scope radio buttons itself to learn what to search for. Closing the window, by the close box
 * or by Escape, only hides it, so one instance can be shown again with its inputs kept.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;

namespace ElriTra;

/// <summary>Find/Replace window; closing only hides it unless AllowClose is set.</summary>
internal sealed class SearchWindow : Window
{
    /// <summary>
    /// While this is false, HandleWindowClosing cancels every close and hides the window instead,
    /// so the owner must set it to true before a real close can happen.
    /// </summary>
    internal bool AllowClose;

    internal readonly TextBox FindText;
    internal readonly TextBox ReplaceText;
    internal readonly CheckBox MatchCase;
    internal readonly RadioButton CurrentDocument;
    internal readonly RadioButton AllDocuments;
    internal readonly RadioButton SelectionOnly;
    internal readonly TextBlock StatusText;

    /// <summary>
    /// These events carry no data; handlers get the search text, replacement, case option and scope
    /// from the public controls above.
    /// </summary>
    internal event Action FindNextRequested;
    internal event Action FindAllRequested;
    internal event Action ReplaceRequested;
    internal event Action ReplaceAllRequested;
    internal event Action SelectionScopeRequested;

    internal SearchWindow()
    {
        Title = "Suchen und Ersetzen";
        Width = 480;
        // The width stays fixed at 480 while the height follows the content, so a long status
        // message that wraps makes the window taller.
        SizeToContent = SizeToContent.Height;
        CanResize = false;
        ShowInTaskbar = false;
        FindText = new TextBox();
        ReplaceText = new TextBox();
        MatchCase = new CheckBox { Content = "Groß-/Kleinschreibung beachten" };
        CurrentDocument = new RadioButton { Content = "Aktuelles Dokument", IsChecked = true };
        AllDocuments = new RadioButton { Content = "Alle offenen Dokumente" };
        SelectionOnly = new RadioButton { Content = "Nur in der Auswahl" };
        StatusText = new TextBlock { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) };

        // Row layout: 0 and 1 hold a label plus input, 2 the case option, 3 the scope group, 4 the
        // buttons and 5 the status text; column 1 takes the remaining width.
        Grid grid = new Grid
        {
            Margin = new Thickness(12),
            ColumnDefinitions = new ColumnDefinitions("Auto,*"),
            RowDefinitions = new RowDefinitions("Auto,Auto,Auto,Auto,Auto,Auto")
        };
        Add(new TextBlock { Text = "Suchen nach:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6) }, 0, grid: grid);
        Add(FindText, 0, 1, grid: grid);
        Add(new TextBlock { Text = "Ersetzen durch:", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 6) }, 1, grid: grid);
        Add(ReplaceText, 1, 1, grid: grid);
        FindText.Margin = ReplaceText.Margin = new Thickness(0, 0, 0, 6);
        Add(MatchCase, 2, 0, 2, grid);
        // The three scope options share one parent and so form one group.
        Add(new StackPanel
        {
            Orientation = Orientation.Horizontal,
            Spacing = 12,
            Children = { CurrentDocument, AllDocuments, SelectionOnly }
        }, 3, 0, 2, grid);

        WrapPanel buttons = new WrapPanel { Margin = new Thickness(0, 8, 0, 0), ItemSpacing = 6, LineSpacing = 6 };
        // Only this button is the default, so pressing Enter in the window raises
        // FindNextRequested.
        Button("Weitersuchen", RaiseFindNext, true, buttons);
        Button("Alle suchen", RaiseFindAll, buttons: buttons);
        Button("Ersetzen", RaiseReplace, buttons: buttons);
        Button("Alle ersetzen", RaiseReplaceAll, buttons: buttons);
        Add(buttons, 4, 0, 2, grid);
        Add(StatusText, 5, 0, 2, grid);
        Content = grid;

        SelectionOnly.IsCheckedChanged += SelectionScopeChanged;
        Closing += HandleWindowClosing;
        KeyDown += HandleKeyDown;
    }

    internal void FocusSearch()
    {
        FindText.Focus(Avalonia.Input.NavigationMethod.Unspecified);
        FindText.SelectAll();
    }

    /// <summary>
    /// A span of 2 lets a control cover both the label column and the input column.
    /// </summary>
    private static void Add(Control control, int row, int column = 0, int span = 1, Grid grid = null)
    {
        Grid.SetRow(control, row);
        Grid.SetColumn(control, column);
        Grid.SetColumnSpan(control, span);
        grid.Children.Add(control);
    }

    /// <summary>
    /// Each button is appended to the panel as it is created, so the call order above sets the
    /// order of the buttons.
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

    /// <summary>
    /// IsCheckedChanged fires on both checking and unchecking, so the event is raised only when the
    /// selection scope is turned on.
    /// </summary>
    private void SelectionScopeChanged(object sender, Avalonia.Interactivity.RoutedEventArgs args)
    {
        if (SelectionOnly.IsChecked == true)
            SelectionScopeRequested?.Invoke();
    }

    private void HandleWindowClosing(object sender, WindowClosingEventArgs e)
    {
        if (AllowClose) return;
        e.Cancel = true;
        Hide();
    }

    private void HandleKeyDown(object sender, Avalonia.Input.KeyEventArgs e)
    {
        // Escape hides the window directly and does not pass through the Closing handler.
        if (e.Key == Avalonia.Input.Key.Escape)
        {
            Hide();
            e.Handled = true;
        }
        else if (e.Key == Avalonia.Input.Key.F3)
        {
            // F3 raises the same event as the default button, so both paths run the same find-next
            // handler.
            FindNextRequested?.Invoke();
            e.Handled = true;
        }
    }
}
