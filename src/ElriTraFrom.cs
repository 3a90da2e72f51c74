/*
 * A borderless, topmost, maximized text editor form built around one rich text box, with a
 * right-click menu for file, theme, font, clipboard, print, about and exit actions. The shared
 * state is savedFileName: Open, Save As and Save set or clear it, and the TextChanged handler
 * rewrites that file on every edit while it is set. A ".rtf" name is written as RTF; any other
 * name is written as plain lines. Colours and font come from application settings at Load and are
 * written back after each theme or font change.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Data;
using System.Drawing;
using System.Windows.Forms;
using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
using System.IO;
using System.Drawing.Printing;

namespace ElriTra
{
    /// <summary>
    /// The form's only visible control is MainRichTextBox. The clipboard handlers reach it through
    /// ActiveControl, which Load sets.
    /// </summary>
    public class ElriTraFrom: Form
    {
        /// <summary>
        /// Owns the context menu strip, so disposing this container in Dispose releases it together
        /// with the form.
        /// </summary>
        private System.ComponentModel.IContainer components;
        internal System.Windows.Forms.RichTextBox MainRichTextBox;
        internal System.Windows.Forms.ContextMenuStrip ContextMenuStrip1;
        internal System.Windows.Forms.ToolStripMenuItem FontMenuItem;
        internal System.Windows.Forms.ToolStripSeparator ToolStripSeparator1;
        internal System.Windows.Forms.ToolStripMenuItem ExitToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem ColorSettingsToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem SaveAsToolStripMenuItem;
        internal System.Windows.Forms.ToolStripSeparator ToolStripSeparator2;
        internal System.Windows.Forms.ToolStripMenuItem BlackGreenToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem BlackWhiteToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem WhiteBlackToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem BlueWhiteToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem AboutToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem BlackOrangeToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem PrintToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem CutToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem PasteToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem CopyToolStripMenuItem;
        internal System.Windows.Forms.ToolStripSeparator ToolStripSeparator3;
        internal System.Windows.Forms.PrintDialog PrintDialog1;
        internal System.Drawing.Printing.PrintDocument PrintDocument1;
        internal System.Windows.Forms.SaveFileDialog SaveFileDialog1;
        internal System.Windows.Forms.ToolStripMenuItem OpenToolStripMenuItem;
        internal System.Windows.Forms.ToolStripMenuItem SaveToolStripMenuItem;
        internal System.Windows.Forms.OpenFileDialog OpenFileDialog1;

        /// <summary>
        /// savedFileName is null from the start, so the welcome text is never written to disk.
        /// InitializeComponent assigns that text before the TextChanged handler is attached, so
        /// building the form fires no autosave.
        /// </summary>
        public ElriTraFrom()
        {
            this.Load += this.ElriTra_Load;
            this.savedFileName = null;
            this.InitializeComponent();
        }

        /// <summary>
        /// The finally block makes the base Form dispose even if disposing the container throws.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            try
            {
                if (disposing && components != null)
                {
                    components.Dispose();
                }
            }
            finally
            {
                base.Dispose(disposing);
            }
        }

        /// <summary>
        /// Builds the controls in their starting state: black background, lime text and the
        /// Black/Green item ticked. LoadSettings then replaces these values during Load.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            System.ComponentModel.ComponentResourceManager resources = new System.ComponentModel.ComponentResourceManager(typeof(ElriTraFrom));
            this.MainRichTextBox = new System.Windows.Forms.RichTextBox();
            this.ContextMenuStrip1 = new System.Windows.Forms.ContextMenuStrip(this.components);
            this.OpenToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SaveToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.SaveAsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripSeparator2 = new System.Windows.Forms.ToolStripSeparator();
            this.FontMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ColorSettingsToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.BlackGreenToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.BlackWhiteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.BlackOrangeToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.WhiteBlackToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.BlueWhiteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripSeparator1 = new System.Windows.Forms.ToolStripSeparator();
            this.CutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.CopyToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.PasteToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.PrintToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ToolStripSeparator3 = new System.Windows.Forms.ToolStripSeparator();
            this.AboutToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.ExitToolStripMenuItem = new System.Windows.Forms.ToolStripMenuItem();
            this.PrintDialog1 = new System.Windows.Forms.PrintDialog();
            this.PrintDocument1 = new System.Drawing.Printing.PrintDocument();
            this.SaveFileDialog1 = new System.Windows.Forms.SaveFileDialog();
            this.OpenFileDialog1 = new System.Windows.Forms.OpenFileDialog();
            this.ContextMenuStrip1.SuspendLayout();
            this.SuspendLayout();
            //
            // MainRichTextBox
            //
            this.MainRichTextBox.Anchor = System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Left | System.Windows.Forms.AnchorStyles.Right;
            this.MainRichTextBox.BackColor = System.Drawing.Color.Black;
            this.MainRichTextBox.BorderStyle = System.Windows.Forms.BorderStyle.None;
            this.MainRichTextBox.ContextMenuStrip = this.ContextMenuStrip1;
            this.MainRichTextBox.Font = new System.Drawing.Font("Times New Roman", 14.25F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            this.MainRichTextBox.ForeColor = System.Drawing.Color.Lime;
            this.MainRichTextBox.Location = new System.Drawing.Point(92, 25);
            this.MainRichTextBox.Name = "MainRichTextBox";
            this.MainRichTextBox.ScrollBars = System.Windows.Forms.RichTextBoxScrollBars.None;
            this.MainRichTextBox.Size = new System.Drawing.Size(670, 618);
            this.MainRichTextBox.TabIndex = 0;
            this.MainRichTextBox.TabStop = false;
            this.MainRichTextBox.Text = "Welcome to ElriTra, the distraction free text editor.\n--------------------------------------------------------------------------\n• Right click for help and options";
            this.MainRichTextBox.TextChanged += new System.EventHandler(this.MainRichTextBox_TextChanged);
            //
            // ContextMenuStrip1
            //
            this.ContextMenuStrip1.Items.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.OpenToolStripMenuItem,
                this.SaveToolStripMenuItem,
                this.SaveAsToolStripMenuItem,
                this.ToolStripSeparator2,
                this.FontMenuItem,
                this.ColorSettingsToolStripMenuItem,
                this.ToolStripSeparator1,
                this.CutToolStripMenuItem,
                this.CopyToolStripMenuItem,
                this.PasteToolStripMenuItem,
                this.PrintToolStripMenuItem,
                this.ToolStripSeparator3,
                this.AboutToolStripMenuItem,
                this.ExitToolStripMenuItem});
            this.ContextMenuStrip1.Name = "ContextMenuStrip1";
            this.ContextMenuStrip1.RenderMode = System.Windows.Forms.ToolStripRenderMode.System;
            this.ContextMenuStrip1.Size = new System.Drawing.Size(147, 264);
            //
            // OpenToolStripMenuItem
            //
            this.OpenToolStripMenuItem.Name = "OpenToolStripMenuItem";
            this.OpenToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.O | System.Windows.Forms.Keys.Control;
            this.OpenToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.OpenToolStripMenuItem.Text = "Open";
            this.OpenToolStripMenuItem.Click += new System.EventHandler(this.OpenToolStripMenuItem_Click);
            //
            // SaveToolStripMenuItem
            //
            this.SaveToolStripMenuItem.Name = "SaveToolStripMenuItem";
            this.SaveToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.S | System.Windows.Forms.Keys.Control;
            this.SaveToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.SaveToolStripMenuItem.Text = "Save";
            this.SaveToolStripMenuItem.Click += new System.EventHandler(this.SaveToolStripMenuItem_Click);
            //
            // SaveAsToolStripMenuItem
            //
            this.SaveAsToolStripMenuItem.Name = "SaveAsToolStripMenuItem";
            this.SaveAsToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.SaveAsToolStripMenuItem.Text = "Save As...";
            this.SaveAsToolStripMenuItem.Click += new System.EventHandler(this.SaveAsToolStripMenuItem_Click);
            //
            // ToolStripSeparator2
            //
            this.ToolStripSeparator2.Name = "ToolStripSeparator2";
            this.ToolStripSeparator2.Size = new System.Drawing.Size(143, 6);
            //
            // FontMenuItem
            //
            this.FontMenuItem.Name = "FontMenuItem";
            this.FontMenuItem.Size = new System.Drawing.Size(146, 22);
            this.FontMenuItem.Text = "Font";
            this.FontMenuItem.Click += new System.EventHandler(this.FontMenuItem_Click);
            //
            // ColorSettingsToolStripMenuItem
            //
            this.ColorSettingsToolStripMenuItem.DropDownItems.AddRange(new System.Windows.Forms.ToolStripItem[] {
                this.BlackGreenToolStripMenuItem,
                this.BlackWhiteToolStripMenuItem,
                this.BlackOrangeToolStripMenuItem,
                this.WhiteBlackToolStripMenuItem,
                this.BlueWhiteToolStripMenuItem});
            this.ColorSettingsToolStripMenuItem.Name = "ColorSettingsToolStripMenuItem";
            this.ColorSettingsToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.ColorSettingsToolStripMenuItem.Text = "Theme";
            //
            // BlackGreenToolStripMenuItem
            //
            this.BlackGreenToolStripMenuItem.Checked = true;
            this.BlackGreenToolStripMenuItem.CheckState = System.Windows.Forms.CheckState.Checked;
            this.BlackGreenToolStripMenuItem.Name = "BlackGreenToolStripMenuItem";
            this.BlackGreenToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.BlackGreenToolStripMenuItem.Text = "Black/Green";
            this.BlackGreenToolStripMenuItem.Click += new System.EventHandler(this.BlackGreenToolStripMenuItem_Click);
            //
            // BlackWhiteToolStripMenuItem
            //
            this.BlackWhiteToolStripMenuItem.Name = "BlackWhiteToolStripMenuItem";
            this.BlackWhiteToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.BlackWhiteToolStripMenuItem.Text = "Black/White";
            this.BlackWhiteToolStripMenuItem.Click += new System.EventHandler(this.BlackWhiteToolStripMenuItem_Click);
            //
            // BlackOrangeToolStripMenuItem
            //
            this.BlackOrangeToolStripMenuItem.Name = "BlackOrangeToolStripMenuItem";
            this.BlackOrangeToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.BlackOrangeToolStripMenuItem.Text = "Black/Orange";
            this.BlackOrangeToolStripMenuItem.Click += new System.EventHandler(this.BlackOrangeToolStripMenuItem_Click);
            //
            // WhiteBlackToolStripMenuItem
            //
            this.WhiteBlackToolStripMenuItem.Name = "WhiteBlackToolStripMenuItem";
            this.WhiteBlackToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.WhiteBlackToolStripMenuItem.Text = "White/Black";
            this.WhiteBlackToolStripMenuItem.Click += new System.EventHandler(this.WhiteBlackToolStripMenuItem_Click);
            //
            // BlueWhiteToolStripMenuItem
            //
            this.BlueWhiteToolStripMenuItem.Name = "BlueWhiteToolStripMenuItem";
            this.BlueWhiteToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.BlueWhiteToolStripMenuItem.Text = "Blue/White";
            this.BlueWhiteToolStripMenuItem.Click += new System.EventHandler(this.BlueWhiteToolStripMenuItem_Click);
            //
            // ToolStripSeparator1
            //
            this.ToolStripSeparator1.Name = "ToolStripSeparator1";
            this.ToolStripSeparator1.Size = new System.Drawing.Size(143, 6);
            //
            // CutToolStripMenuItem
            //
            this.CutToolStripMenuItem.Name = "CutToolStripMenuItem";
            this.CutToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.X | System.Windows.Forms.Keys.Control;
            this.CutToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.CutToolStripMenuItem.Text = "Cut";
            this.CutToolStripMenuItem.Click += new System.EventHandler(this.CutToolStripMenuItem_Click);
            //
            // CopyToolStripMenuItem
            //
            this.CopyToolStripMenuItem.Name = "CopyToolStripMenuItem";
            this.CopyToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.C | System.Windows.Forms.Keys.Control;
            this.CopyToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.CopyToolStripMenuItem.Text = "Copy";
            this.CopyToolStripMenuItem.Click += new System.EventHandler(this.CopyToolStripMenuItem_Click);
            //
            // PasteToolStripMenuItem
            //
            this.PasteToolStripMenuItem.Name = "PasteToolStripMenuItem";
            this.PasteToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.V | System.Windows.Forms.Keys.Control;
            this.PasteToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.PasteToolStripMenuItem.Text = "Paste";
            this.PasteToolStripMenuItem.Click += new System.EventHandler(this.PasteToolStripMenuItem_Click);
            //
            // PrintToolStripMenuItem
            //
            this.PrintToolStripMenuItem.Name = "PrintToolStripMenuItem";
            this.PrintToolStripMenuItem.ShortcutKeys = System.Windows.Forms.Keys.P | System.Windows.Forms.Keys.Control;
            this.PrintToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.PrintToolStripMenuItem.Text = "Print";
            this.PrintToolStripMenuItem.Click += new System.EventHandler(this.PrintToolStripMenuItem_Click);
            //
            // ToolStripSeparator3
            //
            this.ToolStripSeparator3.Name = "ToolStripSeparator3";
            this.ToolStripSeparator3.Size = new System.Drawing.Size(143, 6);
            //
            // AboutToolStripMenuItem
            //
            this.AboutToolStripMenuItem.Name = "AboutToolStripMenuItem";
            this.AboutToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.AboutToolStripMenuItem.Text = "About";
            this.AboutToolStripMenuItem.Click += new System.EventHandler(this.AboutToolStripMenuItem_Click);
            //
            // ExitToolStripMenuItem
            //
            this.ExitToolStripMenuItem.Name = "ExitToolStripMenuItem";
            this.ExitToolStripMenuItem.Size = new System.Drawing.Size(146, 22);
            this.ExitToolStripMenuItem.Text = "Exit";
            this.ExitToolStripMenuItem.Click += new System.EventHandler(this.ExitToolStripMenuItem_Click);
            //
            // PrintDialog1
            //
            this.PrintDialog1.Document = this.PrintDocument1;
            this.PrintDialog1.UseEXDialog = true;
            //
            // PrintDocument1
            //
            this.PrintDocument1.DocumentName = "ElriTra Text";
            this.PrintDocument1.PrintPage += new System.Drawing.Printing.PrintPageEventHandler(this.PrintDocument1_PrintPage);
            //
            // SaveFileDialog1
            //
            this.SaveFileDialog1.DefaultExt = "txt";
            this.SaveFileDialog1.Filter = "Text File|*.txt|Rich Text File|*.rtf|All Files|*.*";
            //
            // OpenFileDialog1
            //
            this.OpenFileDialog1.Filter = "Text File|*.txt|All Files|*.*";
            this.OpenFileDialog1.RestoreDirectory = true;
            //
            // ElriTraFrom
            //
            this.AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.BackColor = System.Drawing.Color.Black;
            this.ClientSize = new System.Drawing.Size(862, 655);
            this.Controls.Add(this.MainRichTextBox);
            this.Cursor = System.Windows.Forms.Cursors.IBeam;
            this.Icon = ((System.Drawing.Icon)(resources.GetObject("$this.Icon")));
            this.Name = "ElriTraFrom";
            this.Text = "Full Screen Notepad";
            this.ContextMenuStrip1.ResumeLayout(false);
            this.ResumeLayout(false);
        }

        /// <summary>
        /// With the border removed and the window maximized, the editor covers the screen. TopMost
        /// keeps it above other windows.
        /// </summary>
        private void ElriTra_Load(object sender, EventArgs e)
        {
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.TopMost = true;
            this.FormBorderStyle = FormBorderStyle.None;
            this.WindowState = FormWindowState.Maximized;
            // The text box is no tab stop, so showing the form would leave it without an active
            // control, which Cut, Copy and Paste act on.
            this.ActiveControl = this.MainRichTextBox;

            // Runs last, so the saved colours and font override the defaults set in
            // InitializeComponent.
            this.LoadSettings();
        }

        /// <summary>
        /// Yes opens Save As and then exits; No exits without writing. Cancel, or closing the
        /// message box, matches neither branch and leaves the editor open.
        /// </summary>
        private void ExitToolStripMenuItem_Click(object sender, EventArgs e)
        {
            DialogResult result = MessageBox.Show("Save changes?", "ElriTra", MessageBoxButtons.YesNoCancel, MessageBoxIcon.Exclamation);
            if (result == DialogResult.No)
            {
                Application.Exit();
            }
            else if (result == DialogResult.Yes)
            {
                this.SaveFileAs();
                Application.Exit();
            }
        }

        /// <summary>
        /// The dialog opens with the current font and text colour and includes a colour picker.
        /// Both values are copied back to the text box and then saved to settings. No theme item is
        /// reticked here.
        /// </summary>
        private void FontMenuItem_Click(object sender, EventArgs e)
        {
            var fontDialog = new FontDialog();
            fontDialog.Font = this.MainRichTextBox.Font;
            fontDialog.Color = this.MainRichTextBox.ForeColor;
            fontDialog.ShowColor = true;
            fontDialog.ShowDialog();
            this.MainRichTextBox.Font = fontDialog.Font;
            this.MainRichTextBox.ForeColor = fontDialog.Color;

            this.SaveSettings();
        }

        /// <summary>
        /// Each theme handler clears every tick, ticks its own item, sets the text and background
        /// colours and persists them. Black/Green gives lime text on black.
        /// </summary>
        private void BlackGreenToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.UnCheckThemeMenuItems();
            BlackGreenToolStripMenuItem.Checked = true;
            this.MainRichTextBox.ForeColor = Color.Lime;
            this.MainRichTextBox.BackColor = Color.Black;
            // The text box sits at (92, 25) and is 670 by 618 inside an 862 by 655 client area.
            // The form's own background fills the margins, so it gets the same colour.
            this.BackColor = Color.Black;

            this.SaveSettings();
        }

        private void BlackWhiteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.UnCheckThemeMenuItems();
            BlackWhiteToolStripMenuItem.Checked = true;
            this.MainRichTextBox.ForeColor = Color.White;
            this.MainRichTextBox.BackColor = Color.Black;
            this.BackColor = Color.Black;

            this.SaveSettings();
        }

        private void WhiteBlackToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.UnCheckThemeMenuItems();
            WhiteBlackToolStripMenuItem.Checked = true;
            this.MainRichTextBox.ForeColor = Color.Black;
            this.MainRichTextBox.BackColor = Color.White;
            this.BackColor = Color.White;

            this.SaveSettings();
        }

        private void BlueWhiteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.UnCheckThemeMenuItems();
            BlueWhiteToolStripMenuItem.Checked = true;
            this.MainRichTextBox.ForeColor = Color.White;
            this.MainRichTextBox.BackColor = Color.Blue;
            this.BackColor = Color.Blue;

            this.SaveSettings();
        }

        /// <summary>
        /// The version shown comes from the application's assembly info, read through the VB My
        /// namespace.
        /// </summary>
        private void AboutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            MessageBox.Show("ElriTra is a distraction free text editor.\r\nVersion: " + My.MyProject.Application.Info.Version.ToString(), "About", MessageBoxButtons.OK, MessageBoxIcon.Asterisk);
        }

        /// <summary>
        /// Clears all five theme items, so after a theme click only the clicked item is ticked.
        /// </summary>
        public void UnCheckThemeMenuItems()
        {
            BlackWhiteToolStripMenuItem.Checked = false;
            BlackGreenToolStripMenuItem.Checked = false;
            BlackOrangeToolStripMenuItem.Checked = false;
            WhiteBlackToolStripMenuItem.Checked = false;
            BlueWhiteToolStripMenuItem.Checked = false;
        }

        /// <summary>
        /// Orange text on black. Like the other themes, this is saved straight away.
        /// </summary>
        private void BlackOrangeToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.UnCheckThemeMenuItems();
            BlackOrangeToolStripMenuItem.Checked = true;
            this.MainRichTextBox.ForeColor = Color.Orange;
            this.MainRichTextBox.BackColor = Color.Black;
            this.BackColor = Color.Black;

            this.SaveSettings();
        }

        /// <summary>
        /// Puts the selection on the clipboard as plain text, then deletes it by replacing the
        /// selection with an empty string.
        /// </summary>
        private void CutToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Clipboard.SetDataObject(((RichTextBox)this.ActiveControl).SelectedText);
            ((RichTextBox)this.ActiveControl).SelectedText = string.Empty;
        }

        /// <summary>
        /// Copies only the selected text as a plain string, so RTF formatting is not carried along.
        /// </summary>
        private void CopyToolStripMenuItem_Click(object sender, EventArgs e)
        {
            Clipboard.SetDataObject(((RichTextBox)this.ActiveControl).SelectedText);
        }

        /// <summary>
        /// Only the Text format is pasted; clipboard content without text is ignored. Setting
        /// SelectedText replaces the selection, or inserts at the caret when nothing is selected.
        /// </summary>
        private void PasteToolStripMenuItem_Click(object sender, EventArgs e)
        {
            var pasteFormat = Clipboard.GetDataObject();
            if (pasteFormat.GetDataPresent(DataFormats.Text))
            {
                ((RichTextBox)this.ActiveControl).SelectedText = Conversions.ToString(pasteFormat.GetData(DataFormats.Text));
            }
        }

        /// <summary>
        /// The printer chosen in the dialog is copied to the document, and Print then raises
        /// PrintPage.
        /// </summary>
        private void PrintToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (PrintDialog1.ShowDialog() == DialogResult.OK)
            {
                this.PrintDocument1.PrinterSettings = PrintDialog1.PrinterSettings;
                this.PrintDocument1.Print();
            }
        }

        /// <summary>
        /// The whole text is drawn in a single call at (100, 100) with the editor's font but always
        /// in black, whatever the theme. HasMorePages stays false, so the job ends after this page.
        /// </summary>
        private void PrintDocument1_PrintPage(object sender, PrintPageEventArgs e)
        {
            e.Graphics.DrawString(this.MainRichTextBox.Text, this.MainRichTextBox.Font, Brushes.Black, 100, 100);
        }

        /// <summary>
        /// Reads the whole file as text first, then decides how to load it based on its name and
        /// its first characters.
        /// </summary>
        private void OpenToolStripMenuItem_Click(object sender, EventArgs e)
        {
            if (OpenFileDialog1.ShowDialog() == DialogResult.OK)
            {
                var sr = new System.IO.StreamReader(OpenFileDialog1.FileName);
                // Cleared before the text is replaced, because assigning Text or Rtf raises
                // TextChanged. Otherwise the new file's content would be autosaved over the file
                // that was open before.
                this.savedFileName = null;
                string text = sr.ReadToEnd();
                string extension = Path.GetExtension(OpenFileDialog1.FileName);
                // Lowercasing lets ".RTF" and ".Rtf" match the ".rtf" test.
                extension = extension.ToLower();

                // rtf is an exception! A file that holds RTF is loaded as rich text, so the markup is
                // not shown as text and the autosave writes the document back rather than wrapping
                // its markup in new RTF. Plain text under a ".rtf" name is read as before: the RTF
                // reader would drop its line breaks, or throw.
                if (extension == ".rtf" && text.StartsWith(@"{\rtf", StringComparison.Ordinal))
                {
                    this.MainRichTextBox.Rtf = text;
                }
                else
                {
                    this.MainRichTextBox.Text = text;
                }
                sr.Close();
                // The name is set only after loading, so from now on edits autosave to this file.
                // If the dialog is cancelled, nothing changes.
                this.savedFileName = OpenFileDialog1.FileName;
            }
        }

        /// <summary>
        /// Unlike Save, this always asks for a file name, even when one is already set.
        /// </summary>
        private void SaveAsToolStripMenuItem_Click(object sender, EventArgs e)
        {
            this.SaveFileAs();
        }

        /// <summary>
        /// Runs only when the dialog returns OK; a cancelled dialog keeps the current name and
        /// writes nothing. For example, choosing "notes.RTF" takes the RTF branch because the
        /// extension is lowercased first.
        /// </summary>
        private void SaveFileAs()
        {
            if (SaveFileDialog1.ShowDialog() == DialogResult.OK)
            {
                string extension = Path.GetExtension(SaveFileDialog1.FileName);
                extension = extension.ToLower();

                // rtf is an exception!
                if (extension == ".rtf")
                {
                    // RichTextBox.SaveFile with only a path writes the content as RTF.
                    this.MainRichTextBox.SaveFile(SaveFileDialog1.FileName);
                    this.savedFileName = SaveFileDialog1.FileName;
                }
                else
                {
                    // FileMode.Create truncates an existing file, so shorter text leaves no
                    // leftover of the old content.
                    var fs = new FileStream(SaveFileDialog1.FileName, FileMode.Create, FileAccess.Write);
                    StreamWriter s = new StreamWriter(fs);
                    // The lines are joined with line breaks, so a file opened and saved keeps its
                    // text. The StreamWriter defaults to UTF-8.
                    s.Write(string.Join(s.NewLine, this.MainRichTextBox.Lines));
                    s.Close();

                    // From now on each edit rewrites this file through TextChanged.
                    this.savedFileName = SaveFileDialog1.FileName;
                }
            }
        }

        /// <summary>
        /// Uses the same format rule and the same failure handling as the autosave in TextChanged.
        /// </summary>
        private void SaveToolStripMenuItem_Click(object sender, EventArgs e)
        {
            // An unsaved document, with no file name, goes to SaveFileAs.
            if (!string.IsNullOrEmpty(this.savedFileName))
            {
                string extension = Path.GetExtension(this.savedFileName);
                extension = extension.ToLower();

                try
                {
                    // rtf is an exception!
                    if (extension == ".rtf")
                    {
                        this.MainRichTextBox.SaveFile(this.savedFileName);
                    }
                    else
                    {
                        var fs = new FileStream(this.savedFileName, FileMode.Create, FileAccess.Write);
                        StreamWriter s = new StreamWriter(fs);
                        s.Write(string.Join(s.NewLine, this.MainRichTextBox.Lines));
                        s.Close();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Cleared before the message, whose loop may still deliver typed keys, so the
                    // user is told once and autosave stops. Save then goes to Save As.
                    this.savedFileName = null;
                    MessageBox.Show("The file could not be saved: " + ex.Message + "\r\nUse Save As to save the text elsewhere.", "ElriTra", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
            else
            {
                this.SaveFileAs();
            }
        }

        /// <summary>
        /// While a file name is set, every edit rewrites the whole file: as RTF for a ".rtf" name,
        /// otherwise as plain lines. While it is null, edits are only kept in memory. A file that
        /// cannot be written clears the name.
        /// </summary>
        private void MainRichTextBox_TextChanged(object sender, EventArgs e)
        {
            // Each keystroke rewrites the whole file, so writing cost grows with the document's
            // length.
            if (!string.IsNullOrEmpty(this.savedFileName))
            {
                string extension = Path.GetExtension(this.savedFileName);
                extension = extension.ToLower();

                try
                {
                    // rtf is an exception!
                    if (extension == ".rtf")
                    {
                        this.MainRichTextBox.SaveFile(this.savedFileName);
                    }
                    else
                    {
                        var fs = new FileStream(this.savedFileName, FileMode.Create, FileAccess.Write);
                        StreamWriter s = new StreamWriter(fs);
                        s.Write(string.Join(s.NewLine, this.MainRichTextBox.Lines));
                        s.Close();
                    }
                }
                catch (Exception ex) when (ex is IOException || ex is UnauthorizedAccessException)
                {
                    // Cleared before the message, whose loop may still deliver typed keys, so the
                    // user is told once and autosave stops. Save then goes to Save As.
                    this.savedFileName = null;
                    MessageBox.Show("The file could not be saved: " + ex.Message + "\r\nUse Save As to save the text elsewhere.", "ElriTra", MessageBoxButtons.OK, MessageBoxIcon.Exclamation);
                }
            }
        }

        /// <summary>
        /// Holds the path that edits and Save write to. Null or empty means the text exists only in
        /// memory.
        /// </summary>
        public string savedFileName;

        /// <summary>
        /// The saved background colour is applied to both the text box and the form.
        /// </summary>
        private void LoadSettings()
        {
            this.MainRichTextBox.ForeColor = My.MySettingsProperty.Settings.fontColor;
            this.MainRichTextBox.BackColor = My.MySettingsProperty.Settings.backgroundColor;
            this.BackColor = My.MySettingsProperty.Settings.backgroundColor;
            this.MainRichTextBox.Font = My.MySettingsProperty.Settings.fontType;
            // Ticks the theme whose colours were restored.
            Color fore = this.MainRichTextBox.ForeColor, back = this.BackColor;
            // Each theme item is ticked only when both colours match exactly. For example, lime on
            // black ticks Black/Green. A colour picked in the font dialog may match none of them,
            // leaving every item unticked.
            BlackGreenToolStripMenuItem.Checked = fore == Color.Lime && back == Color.Black;
            BlackWhiteToolStripMenuItem.Checked = fore == Color.White && back == Color.Black;
            BlackOrangeToolStripMenuItem.Checked = fore == Color.Orange && back == Color.Black;
            WhiteBlackToolStripMenuItem.Checked = fore == Color.Black && back == Color.White;
            BlueWhiteToolStripMenuItem.Checked = fore == Color.White && back == Color.Blue;
        }

        /// <summary>
        /// Called after every theme or font change, and Save persists the values so the next
        /// LoadSettings restores them.
        /// </summary>
        private void SaveSettings()
        {
            My.MySettingsProperty.Settings.fontColor = this.MainRichTextBox.ForeColor;
            My.MySettingsProperty.Settings.backgroundColor = this.MainRichTextBox.BackColor;
            My.MySettingsProperty.Settings.backgroundColor = this.BackColor;
            My.MySettingsProperty.Settings.fontType = this.MainRichTextBox.Font;
            My.MySettingsProperty.Settings.Save();
        }
    }
}
