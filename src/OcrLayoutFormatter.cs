/*
 * Turns a JSON table layout into tab-separated text plus an HTML table skeleton and hands both to
 * ExcelClipboardTable.Format. The layout is a lines array of rows whose cells are strings or
 * objects with text, alignment and spans. Rows shorter than the widest are padded with empty
 * cells. A set of covered positions keeps spanned cells out of the HTML, while the TSV still lists
 * every position.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.Json;

namespace ElriTra;
internal static class OcrLayoutFormatter
{
    internal static string Format(string json,bool allowEmpty=false)
    {
        using var document=JsonDocument.Parse(json);
        var rows=document.RootElement.GetProperty("lines").EnumerateArray().Select(row=>row.GetProperty("cells").EnumerateArray().ToArray()).ToArray();
        // Without rows the call throws, unless allowEmpty is set, in which case it returns an
        // empty string.
        if(rows.Length==0)return allowEmpty?string.Empty:throw new InvalidOperationException("Im Bild wurde kein lesbarer Text erkannt.");
        int columns=rows.Max(row=>row.Length);
        HashSet<(int Row,int Column)> consumed=[];
        var html=new StringBuilder("<table>");
        var tsv=new List<string>();
        for(int rowIndex=0;rowIndex<rows.Length;rowIndex++)
        {
            var line=new List<string>();
            html.Append("<tr>");
            for(int column=0;column<columns;column++)
            {
                // A padded position yields a default element, which reads as empty text, default
                // alignment and spans of 1.
                JsonElement cell=column<rows[rowIndex].Length?rows[rowIndex][column]:default;
                string text=cell.ValueKind switch{JsonValueKind.String=>cell.GetString()??"",JsonValueKind.Object=>cell.GetProperty("text").GetString()??"",_=>""};
                text=text.ReplaceLineEndings("\n").Replace('\t',' ');
                // Each TSV field is quoted with embedded quotes doubled, and tabs were turned into
                // spaces above so they cannot split fields.
                line.Add("\""+text.Replace("\"","\"\"")+"\"");
                if(consumed.Contains((rowIndex,column)))continue;
                string horizontal=Property(cell,"horizontal","general"),vertical=Property(cell,"vertical","top");
                // Spans are capped at what is left of the table: at column 2 of 4, a columnSpan of
                // 5 becomes 2.
                int columnSpan=Span(cell,"columnSpan",columns-column),rowSpan=Span(cell,"rowSpan",rows.Length-rowIndex);
                html.Append($"<td colspan='{columnSpan}' rowspan='{rowSpan}' align='{WebUtility.HtmlEncode(horizontal)}' valign='{WebUtility.HtmlEncode(vertical)}'></td>");
                for(int rowOffset=rowIndex;rowOffset<rowIndex+rowSpan;rowOffset++)
                    for(int columnOffset=column;columnOffset<column+columnSpan;columnOffset++)
                        if(rowOffset!=rowIndex||columnOffset!=column)consumed.Add((rowOffset,columnOffset));
            }
            tsv.Add(line.Count==0?"\"\"":string.Join('\t',line));
            html.Append("</tr>");
        }
        html.Append("</table>");
        // The TSV gets a trailing newline, the formatted result loses its final character, and its
        // line endings are converted to the platform's.
        return ExcelClipboardTable.Format(string.Join('\n',tsv)+"\n",html.ToString())[..^1].ReplaceLineEndings(Environment.NewLine);
    }
    private static string Property(JsonElement cell,string name,string fallback)
    {
        return cell.ValueKind==JsonValueKind.Object&&cell.TryGetProperty(name,out var value)?value.GetString()??fallback:fallback;
    }
    private static int Span(JsonElement cell,string name,int remaining)
    {
        // Like Property, a null or missing span counts as 1.
        return cell.ValueKind==JsonValueKind.Object&&cell.TryGetProperty(name,out var value)&&value.ValueKind==JsonValueKind.Number&&value.TryGetInt32(out int span)?Math.Clamp(span,1,remaining):1;
    }
}
