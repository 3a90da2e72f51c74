#pragma warning disable CA1416
using System;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Input;

namespace ElriTra;

public sealed partial class MainWindow
{
    /// <summary>
    /// Reads the clipboard as text and reports whether the source was a rectangular
    /// selection (range- or column-select) rather than a plain line selection.
    /// Spreadsheet data is reshaped into a table before it is returned.
    /// </summary>
    private async Task<(string Text, bool Rectangular, bool Excel)> ReadClipboardTextAsync(
        Avalonia.Input.Platform.IClipboard clipboard)
    {
        string text = null;
        string html = null;
        bool rectangular = false;
        bool excel = false;
        // The transfer can be null; every read below checks for that before touching it.
        IAsyncDataTransfer data = await clipboard.TryGetDataAsync();
        try
        {
            // The rectangular flag comes only from the advertised format identifiers, matched by
            // substring.
            rectangular = data is not null && data.Formats.Any(f =>
                f.Identifier.Contains(RectangleFormat) ||
                f.Identifier.Contains(ColumnSelectFormat));
            text = data is null ? null : await data.TryGetTextAsync();
            excel = data is not null && data.Formats.Any(f =>
                f.Identifier.Contains("Biff", StringComparison.OrdinalIgnoreCase) ||
                f.Identifier.Contains("XML Spreadsheet", StringComparison.OrdinalIgnoreCase));
            // A spreadsheet paste carries the rows as text and as an HTML table;
            // the table is read only to shape the text.
            if (data is not null && !rectangular)
            {
                // The HTML is fetched only for non-rectangular pastes, because a rectangular paste
                // is never reshaped.
                var htmlFormat = data.Formats.FirstOrDefault(f =>
                    f.Identifier.Contains("HTML Format", StringComparison.OrdinalIgnoreCase) ||
                    f.Identifier.Contains("text/html", StringComparison.OrdinalIgnoreCase));
                if (htmlFormat != null)
                    try
                    {
                        // The HTML is read as raw bytes and decoded as UTF-8. If this fails, it is
                        // logged and the paste goes on with the plain text alone.
                        var bytes = await data.TryGetValueAsync(
                            DataFormat.CreateBytesPlatformFormat(htmlFormat.Identifier));
                        if (bytes != null) html = System.Text.Encoding.UTF8.GetString(bytes);
                    }
                    catch (Exception ex)
                    {
                        DiagnosticLog.Exception("clipboard.html.error", ex);
                    }
            }
        }
        finally
        {
            // Disposed in finally so the transfer is released even when one of the reads throws.
            if (data is IDisposable d) d.Dispose();
        }
        // Without text from the platform transfer, the WindowsClipboardText fallback is used instead.
        text ??= WindowsClipboardText.TryRead();
        // The Office Excel namespace in the HTML also marks a spreadsheet source, even without a
        // Biff or XML Spreadsheet format.
        excel |= html?.Contains("urn:schemas-microsoft-com:office:excel",
            StringComparison.OrdinalIgnoreCase) == true;
        // A rectangular selection is never reshaped, even when it comes from a spreadsheet.
        if (!rectangular && excel && text is not null)
        {
            text = ExcelClipboardTable.Format(text, html);
        }
        return (text, rectangular, excel);
    }
}
#pragma warning restore CA1416
