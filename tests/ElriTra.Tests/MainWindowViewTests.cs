/*
 * Headless tests of the main window's secondary views: the search window, the version history with
 * its comparison, the two-document comparison with its line detail panel, the layout modes, and
 * the banner for files changed on disk. Like the other window tests, they open files from a
 * temporary folder through WindowHarness, press buttons by their label and read private fields by
 * name. Many steps call Dispatcher.UIThread.RunJobs or wait briefly, so that work the window has
 * posted to the UI thread is finished before anything is asserted.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless;
using Avalonia.Headless.XUnit;
using Avalonia.Input;
using Avalonia.Input.Platform;
using Avalonia.Threading;
using Avalonia.VisualTree;
using AvaloniaEdit;

namespace ElriTra.Tests;

public sealed class MainWindowViewTests
{
    [AvaloniaFact]
    public void FindNextSelectsTheNextHitAndReplaceAllChangesEveryDocument()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("a.txt"), "Foo und foo");
        File.WriteAllText(temp.File("b.txt"), "noch ein foo");
        var window = WindowHarness.Open(temp.File("state"), temp.File("a.txt"), temp.File("b.txt"));
        var search = window.Field<SearchWindow>("searchWindow");
        // The search starts in the first tab, so the first hit is expected in a.txt.
        window.Field<TabControl>("tabs").SelectedIndex = 0;
        window.KeyPressQwerty(PhysicalKey.F, RawInputModifiers.Control);
        search.FindText.Text = "foo";

        // MatchCase is still off at this point, so the first hit is "Foo" at offset 0; the second
        // press moves on to "foo" at offset 8, just after "Foo und ".
        search.ButtonOf("Weitersuchen").Press();
        var first = (window.Current().Editor.SelectionStart, window.Current().Name);
        search.ButtonOf("Weitersuchen").Press();
        var second = window.Current().Editor.SelectionStart;
        // With MatchCase on, only the lower-case "foo" is replaced and "Foo" stays; AllDocuments
        // carries the replacement into b.txt as well.
        search.MatchCase.IsChecked = true;
        search.ReplaceText.Text = "bar";
        search.AllDocuments.IsChecked = true;
        search.ButtonOf("Alle ersetzen").Press();

        Assert.Equal((0, "a.txt"), first);
        Assert.Equal(8, second);
        Assert.Equal(["Foo und bar", "noch ein bar"], window.Field<List<Document>>("documents").Select(d => d.Editor.Text));
        window.Close();
    }

    [AvaloniaFact]
    public void ASavedFilesOldVersionIsListedAndComparedWithTheFile()
    {
        using var temp = new TempFolder();
        var file = temp.File("brief.txt");
        File.WriteAllText(file, "Hallo\nWelt\n");
        var window = WindowHarness.Open(temp.File("state"), file);
        // Offset 6 is right after "Hallo\n", and a length of 4 replaces "Welt" with "Erde".
        window.Focused().Document.Replace(6, 4, "Erde");
        // Saving records the previous content "Hallo\nWelt\n" as a version, which then appears in
        // the history list.
        window.KeyPressQwerty(PhysicalKey.S, RawInputModifiers.Control);

        var history = window.ShowHistoryForCheck();
        var list = history.GetVisualDescendants().OfType<ListBox>().Single();
        // Index 0 selects the one version this save created.
        list.SelectedIndex = 0;
        history.ButtonOf("Vergleichen").Press();

        // Only visible editors without a fixed Height count as comparison panes; the old version
        // must be on the left and the current file on the right.
        var panes = window.GetVisualDescendants().OfType<TextEditor>().Where(e => e.IsEffectivelyVisible && e.Height is double.NaN).ToList();
        Assert.Equal(["Hallo\nWelt\n", "Hallo\nErde\n"], panes.Take(2).Select(e => e.Text));
        history.Close();
        window.Close();
    }

    [AvaloniaFact]
    public async Task ComparingTwoDocumentsShowsTheirDifferencesAndAnEditOnTheRightOrInItsDetailRowChangesThatDocument()
    {
        using var temp = new TempFolder();
        File.WriteAllText(temp.File("a.txt"), "eins\nzwei\ndrei");
        File.WriteAllText(temp.File("b.txt"), "eins\ndrei");
        var window = WindowHarness.Open(temp.File("state"), temp.File("a.txt"), temp.File("b.txt"));

        await window.CompareFirstTwo(1, null, null);
        var panes = window.GetVisualDescendants().OfType<TextEditor>().Where(e => e.IsEffectivelyVisible && e.Height is double.NaN).ToList();
        // The right pane shows an empty line where a.txt has "zwei", so both panes line up line by
        // line even though b.txt has only two lines.
        Assert.Equal(["eins\nzwei\ndrei", "eins\n\ndrei"], panes.Select(e => e.Text));

        // Offset 5 is the start of that empty line; typing there must reach document b as a real
        // new line, making it "eins\nZWEI\ndrei".
        panes[1].Document.Insert(5, "ZWEI");
        Dispatcher.UIThread.RunJobs();
        var afterPaneEdit = window.Field<List<Document>>("documents")[1].Editor.Text;
        panes[1].CaretOffset = panes[1].Document.TextLength;
        var detail = window.GetVisualDescendants().OfType<LineDetailPanel>().Single();
        detail.PlaceCaretForCheck(false, 4);
        // The keys typed now go to the detail row and are appended to "drei"; together with the
        // next key, the line becomes "dreist".
        window.KeyTextInput("s");
        // The wait and the run of queued jobs between the two keystrokes make sure the first key
        // is fully processed before the second is typed.
        await Task.Delay(400);
        Dispatcher.UIThread.RunJobs();
        window.KeyTextInput("t");
        // Multi-line clipboard text pasted into the detail row is refused: the line stays "dreist"
        // and the status bar asks for the paste to be done in the large compare editor.
        await window.Clipboard!.SetTextAsync("x\ny");
        window.KeyPressQwerty(PhysicalKey.V, RawInputModifiers.Control);
        await Task.Delay(100);
        Dispatcher.UIThread.RunJobs();

        Assert.Equal("eins\nZWEI\ndrei", afterPaneEdit);
        Assert.Equal("eins\nZWEI\ndreist", window.Field<List<Document>>("documents")[1].Editor.Text);
        // The right pane and the detail row's second editor must both show the change made through
        // the detail row.
        Assert.Equal(("eins\nZWEI\ndreist", "dreist"), (panes[1].Text, detail.GetVisualDescendants().OfType<TextEditor>().ElementAt(1).Text));
        Assert.Equal("Mehrzeiligen Text bitte im großen Vergleichseditor einfügen.", window.Field<TextBlock>("messageStatus").Text);
        window.Close();
    }

    [AvaloniaFact]
    public void EveryLayoutChangeKeepsEachDocumentsTextShownAndCtrlWClosesTheTileInUse()
    {
        using var temp = new TempFolder();
        string[] files = [temp.File("a.txt"), temp.File("b.txt"), temp.File("c.txt")];
        foreach (var file in files)
            File.WriteAllText(file, Path.GetFileName(file));
        var window = WindowHarness.Open(temp.File("state"), files);
        // Shown collects the text of every editor that is currently visible; its order is the
        // order in the visual tree.
        List<string> Shown() => [.. window.GetVisualDescendants().OfType<TextEditor>().Where(e => e.IsEffectivelyVisible).Select(e => e.Text)];

        void Click(Visual target)
        {
            // UpdateLayout brings positions up to date first, so that TranslatePoint maps the
            // point onto where the target is now.
            window.UpdateLayout();
            var root = TopLevel.GetTopLevel(target)!;
            // The point (8, 8) lies just inside the target's top-left corner, so the mouse press
            // hits the target itself.
            var point = target.TranslatePoint(new Point(8, 8), root)!.Value;
            root.MouseDown(point, MouseButton.Left);
            root.MouseUp(point, MouseButton.Left);
            Dispatcher.UIThread.RunJobs();
        }

        var tabs = window.Field<TabControl>("tabs");
        var changes = 0;
        // The test fails on the 50th selection change, which catches two tiles that keep taking
        // the current document from each other.
        tabs.SelectionChanged += (_, _) => Assert.True(++changes < 50, "Two tiles take the current document from each other.");
        window.SetLayout(MainWindow.WindowLayout.Tiles);
        Click(window.Field<List<Document>>("documents")[0].Editor.TextArea);
        var fileMenu = window.Field<Menu>("mainMenu").Items.OfType<MenuItem>().First();
        Click(fileMenu);
        // The first File menu item adds a fourth, empty document and focuses it; that document
        // then receives "neu".
        Click(fileMenu.Items.OfType<MenuItem>().First());
        window.Focused().Document.Insert(0, "neu");
        window.SetLayout(MainWindow.WindowLayout.Stacked);
        window.SetLayout(MainWindow.WindowLayout.SideBySide);
        var sideBySide = Shown();
        Click(window.Field<List<Document>>("documents")[1].Editor.TextArea);
        // Clicking b.txt's editor makes it the tile in use, so Ctrl+W closes b.txt and not another
        // document.
        window.KeyPressQwerty(PhysicalKey.W, RawInputModifiers.Control);
        var recentMenu = fileMenu.Items.OfType<MenuItem>().Single(item => Equals(item.Header, "_Zuletzt geöffnet"));
        Click(fileMenu);
        Click(recentMenu);
        // The recent-files entry is found by a header ending in "b.txt"; reopening the file must
        // make it current and close the File menu.
        Click(recentMenu.Items.OfType<MenuItem>().First(item => ((string)item.Header!).EndsWith("b.txt")));
        var reopened = (window.Current().Name, fileMenu.IsSubMenuOpen);
        window.SetLayout(MainWindow.WindowLayout.Tabs);
        // In the Tabs layout exactly one editor must be visible per selected tab; b.txt comes last
        // because it was reopened after the others.
        var inTabs = Enumerable.Range(0, 4).Select(i => { tabs.SelectedIndex = i; Dispatcher.UIThread.RunJobs(); return Shown().Single(); }).ToList();

        Assert.Equal(["a.txt", "b.txt", "c.txt", "neu"], sideBySide);
        Assert.Equal(("b.txt", false), reopened);
        Assert.Equal(["a.txt", "c.txt", "neu", "b.txt"], inTabs);
        window.Close();
    }

    [AvaloniaFact]
    public void AFileChangedOnDiskOffersReloadAndReloadShowsTheNewText()
    {
        using var temp = new TempFolder();
        var file = temp.File("log.txt");
        File.WriteAllText(file, "alt");
        var window = WindowHarness.Open(temp.File("state"), file);
        File.WriteAllText(file, "neu von außen");
        // Moving the write time a minute ahead makes the file's timestamp clearly differ from the
        // one seen at open, even when the write happens within the same timestamp tick.
        File.SetLastWriteTimeUtc(file, DateTime.UtcNow.AddMinutes(1));

        // CheckExternalChanges is called directly, so the test does not wait for the window to
        // check on its own.
        window.Call("CheckExternalChanges");
        var banner = window.Field<Border>("externalBanner");
        Assert.True(banner.IsVisible);
        banner.ButtonOf("Neu laden").Press();

        // After the reload the document holds the new text, is no longer dirty, and the banner is
        // hidden again.
        Assert.Equal(("neu von außen", false, false), (window.Current().Editor.Text, window.Current().Dirty, banner.IsVisible));
        window.Close();
    }
}
