/*
 * Opens the clipboard, locks the memory behind its Unicode text handle, copies the string out,
 * then unlocks and closes in reverse order; the nested finally blocks pair each successful open
 * with CloseClipboard and each successful lock with GlobalUnlock.
 */
using System.Runtime.InteropServices;

namespace ElriTra;

/// <summary>
/// Reads the Windows clipboard's Unicode text directly, for when the platform transfer gives no text; null elsewhere or
/// when the clipboard holds no text.
/// </summary>
internal static class WindowsClipboardText
{
    private const uint UnicodeText = 13;

    internal static string? TryRead()
    {
        // When another window holds the clipboard, opening fails and null returns before the try,
        // so CloseClipboard is not called for an open that never happened.
        if (!OperatingSystem.IsWindows() || !OpenClipboard(IntPtr.Zero))
            return null;
        try
        {
            var handle = GetClipboardData(UnicodeText);
            // A zero handle means the clipboard holds no Unicode text; GlobalLock is skipped, and
            // a failed lock also ends in null.
            var text = handle == IntPtr.Zero ? IntPtr.Zero : GlobalLock(handle);
            if (text == IntPtr.Zero)
                return null;
            try
            {
                // The text is copied up to its first null character into a managed string before
                // the memory is unlocked.
                return Marshal.PtrToStringUni(text);
            }
            finally
            {
                GlobalUnlock(handle);
            }
        }
        finally
        {
            CloseClipboard();
        }
    }

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool OpenClipboard(IntPtr owner);

    [DllImport("user32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool CloseClipboard();

    [DllImport("user32.dll")]
    private static extern IntPtr GetClipboardData(uint format);

    [DllImport("kernel32.dll")]
    private static extern IntPtr GlobalLock(IntPtr memory);

    [DllImport("kernel32.dll")]
    [return: MarshalAs(UnmanagedType.Bool)]
    private static extern bool GlobalUnlock(IntPtr memory);
}
