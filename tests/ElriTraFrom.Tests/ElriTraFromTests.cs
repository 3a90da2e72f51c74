using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using ElriTra.My;
using Xunit;

// One form at a time: Windows Forms under Mono and the shared settings are not for parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElriTra.Tests;

/// <summary>Drives the form's own menu items and text box; the file name is mostly set directly, and a test that shows a
/// dialog answers it from a timer.</summary>
public sealed class ElriTraFromTests : IDisposable
{
    private readonly string folder = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "elritrafrom-test-" + Guid.NewGuid().ToString("N"))).FullName;
    private readonly ElriTraFrom form = new ElriTraFrom();

    public void Dispose()
    {
        form.Dispose();
        Directory.Delete(folder, true);
    }

    [Fact]
    public void OpenedFileIsSavedUnchanged()
    {
        string path = Path.Combine(folder, "brief.txt");
        File.WriteAllText(path, "Zeile eins\nZeile zwei\n\nEnde\n");
        // What Open does once its dialog returns a file.
        form.savedFileName = null;
        form.MainRichTextBox.Text = File.ReadAllText(path);
        form.savedFileName = path;

        form.SaveToolStripMenuItem.PerformClick();
        form.SaveToolStripMenuItem.PerformClick();

        Assert.Equal("Zeile eins\nZeile zwei\n\nEnde\n", File.ReadAllText(path));
    }

    [Fact]
    public void ThemeFromMenuIsBackAfterRestart()
    {
        MySettingsProperty.Settings.Reset();
        form.Show();
        Assert.Equal(Color.Lime, form.MainRichTextBox.ForeColor);

        form.BlueWhiteToolStripMenuItem.PerformClick();
        Assert.Equal(Color.White, form.MainRichTextBox.ForeColor);
        Assert.Equal(Color.Blue, form.MainRichTextBox.BackColor);
        Assert.Equal(Color.Blue, form.BackColor);
        form.Close();

        // A restart: the settings are read back from user.config, and a new form loads them.
        MySettingsProperty.Settings.Reload();
        using (var restarted = new ElriTraFrom())
        {
            restarted.Show();
            Assert.Equal(Color.White, restarted.MainRichTextBox.ForeColor);
            Assert.Equal(Color.Blue, restarted.MainRichTextBox.BackColor);
            Assert.Equal(Color.Blue, restarted.BackColor);
            Assert.True(restarted.BlueWhiteToolStripMenuItem.Checked);
            Assert.False(restarted.BlackGreenToolStripMenuItem.Checked);
            restarted.Close();
        }
        MySettingsProperty.Settings.Reset();
    }

    /// <summary>Keys typed reach the text box as WM_CHAR messages.</summary>
    private void Type(string text)
    {
        var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (char c in text)
            wndProc.Invoke(form.MainRichTextBox, new object[] { Message.Create(form.MainRichTextBox.Handle, 0x0102, (IntPtr)c, IntPtr.Zero) });
    }

    [Fact]
    public void TypingAutosavesOnceThereIsAFileName()
    {
        string path = Path.Combine(folder, "notiz.txt");
        form.savedFileName = path;
        form.Show();
        form.MainRichTextBox.Select(form.MainRichTextBox.TextLength, 0);

        Type("Hallo");

        Assert.EndsWith("Hallo", form.MainRichTextBox.Text);
        Assert.Equal(form.MainRichTextBox.Text, File.ReadAllText(path));
        form.Close();
    }

    [Fact]
    public void TypingIntoAFileThatCannotBeWrittenWarnsOnceAndStopsAutosave()
    {
        // A folder that is gone: not even root can write there.
        form.savedFileName = Path.Combine(folder, "weg", "notiz.txt");
        form.Show();
        form.MainRichTextBox.Select(form.MainRichTextBox.TextLength, 0);
        // The warning is modal; under Mono it is a form of its own, closed here once shown.
        var warnings = new List<string>();
        using var closer = new Timer { Interval = 100 };
        closer.Tick += (s, e) =>
        {
            foreach (Form box in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
            {
                warnings.Add((string)box.GetType().GetField("msgbox_text", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(box));
                box.Close();
            }
        };
        closer.Start();

        Type("Hallo");
        closer.Stop();

        Assert.EndsWith("Hallo", form.MainRichTextBox.Text);
        Assert.Null(form.savedFileName);
        Assert.Contains("Save As", Assert.Single(warnings));
        form.Close();
    }

    [Fact]
    public void PasteFromTheMenuWorksRightAfterTheStart()
    {
        form.Show();
        Clipboard.SetText("hello");

        // No click into the text first: the menu acts on the form's active control.
        form.PasteToolStripMenuItem.PerformClick();

        Assert.Contains("hello", form.MainRichTextBox.Text);
        Assert.True(form.Visible);
        form.Close();
    }

    [Fact]
    public void RtfSaveKeepsFormattingReadableBack()
    {
        string path = Path.Combine(folder, "brief.rtf");
        form.savedFileName = path;
        var box = form.MainRichTextBox;
        box.Text = "fett normal";
        box.Select(0, 4);
        box.SelectionFont = new Font(box.Font, FontStyle.Bold);

        form.SaveToolStripMenuItem.PerformClick();

        using (var readBack = new RichTextBox())
        {
            readBack.LoadFile(path);
            Assert.Equal("fett normal", readBack.Text.TrimEnd('\n'));
            readBack.Select(0, 4);
            Assert.True(readBack.SelectionFont.Bold);
            readBack.Select(5, 6);
            Assert.False(readBack.SelectionFont.Bold);
            Assert.Equal(box.Font.Name, readBack.SelectionFont.Name);
        }
    }

    [Fact]
    public void RtfFileOpenedFromTheMenuStaysRtfWhenTyping()
    {
        string path = Path.Combine(folder, "brief.rtf");
        File.WriteAllText(path, @"{\rtf1\ansi\deff0{\fonttbl{\f0 Times New Roman;}}\f0\fs24 Hallo {\b fett}}");
        string original;
        using (var readBack = new RichTextBox())
        {
            readBack.LoadFile(path);
            original = readBack.Text.TrimEnd('\n');
        }
        form.Show();
        // The Open dialog is modal; under Mono it is a form of its own, answered here as a user would: the path
        // typed into its file name box, then its Open button.
        using var answer = new Timer { Interval = 100 };
        answer.Tick += (s, e) =>
        {
            foreach (Form dialog in Application.OpenForms.Cast<Form>().Where(f => f != form && f.Visible).ToList())
            {
                answer.Stop();
                dialog.Controls.OfType<ComboBox>().Single(c => c.DropDownStyle != ComboBoxStyle.DropDownList).Text = path;
                dialog.Controls.OfType<Button>().Single(b => b.Text == "Open").PerformClick();
            }
        };
        answer.Start();
        form.OpenToolStripMenuItem.PerformClick();
        answer.Stop();
        Assert.Equal(path, form.savedFileName);

        form.MainRichTextBox.Select(form.MainRichTextBox.TextLength, 0);
        Type("!");

        Assert.DoesNotContain(@"\rtf", form.MainRichTextBox.Text);
        Assert.StartsWith(@"{\rtf", File.ReadAllText(path));
        using (var readBack = new RichTextBox())
        {
            readBack.LoadFile(path);
            Assert.Equal(original + "!", readBack.Text.TrimEnd('\n'));
        }
        form.Close();
    }
}
