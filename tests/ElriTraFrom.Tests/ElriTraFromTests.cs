using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;
using ElriTra.My;
using Xunit;

// One form at a time: Windows Forms under Mono and the shared settings are not for parallel tests.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ElriTra.Tests;

/// <summary>Drives the form's own menu items and text box; no file dialog is shown (the file name is set directly).</summary>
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

    [Fact]
    public void TypingAutosavesOnceThereIsAFileName()
    {
        string path = Path.Combine(folder, "notiz.txt");
        form.savedFileName = path;
        form.Show();
        form.MainRichTextBox.Select(form.MainRichTextBox.TextLength, 0);

        // Keys typed reach the text box as WM_CHAR messages.
        var wndProc = typeof(Control).GetMethod("WndProc", BindingFlags.Instance | BindingFlags.NonPublic);
        foreach (char c in "Hallo")
            wndProc.Invoke(form.MainRichTextBox, new object[] { Message.Create(form.MainRichTextBox.Handle, 0x0102, (IntPtr)c, IntPtr.Zero) });

        Assert.EndsWith("Hallo", form.MainRichTextBox.Text);
        Assert.Equal(form.MainRichTextBox.Text, File.ReadAllText(path));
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
}
