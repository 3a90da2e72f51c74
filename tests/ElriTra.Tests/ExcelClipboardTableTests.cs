/*
 * Checks that tab-separated clipboard text becomes padded columns with numbers right-aligned, and
 * that the optional HTML form adds merged cells and class-based alignment while the input's line
 * endings are kept.
 */
namespace ElriTra.Tests;

public sealed class ExcelClipboardTableTests
{
    [Fact]
    public void AnExcelTablePastesAsAlignedTextWithNumbersToTheRight()
    {
        var text = ExcelClipboardTable.Format("Name\tWert\nA\t1\nLänger\t23\n", null);

        Assert.Equal("Name   Wert\nA         1\nLänger   23\n", text);
    }

    [Fact]
    public void MergedCellsSpanTheirColumnsAndClassAlignmentApplies()
    {
        const string html = "<style>.xl65{text-align:center}</style><table><tr><td colspan=2 class=xl65>Titel</td></tr><tr><td>A</td><td>1</td></tr></table>";

        var text = ExcelClipboardTable.Format("Titel\t\r\nA\t1\r\n", html);

        Assert.Equal("Titel\r\nA   1\r\n", text);
    }
}
