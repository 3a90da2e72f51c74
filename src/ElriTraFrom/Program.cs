/*
 * Runs an ElriTraFrom form as the Windows Forms application's main window.
 */
using System;
using System.Windows.Forms;

namespace ElriTra;

internal static class Program
{
    /// <summary>
    /// Windows Forms requires a single-threaded apartment UI thread.
    /// </summary>
    [STAThread]
    private static void Main() => Application.Run(new ElriTraFrom());
}
