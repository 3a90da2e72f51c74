using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace ElriTra;

// Excel pastes its highlighted cells as CF_HTML (with class= rules emitted in a <style> block)
// and as tab-delimited text. Render that text as a monospace table: every field starts at its
// column, merged cells span the columns and rows they cover, and alignment follows the HTML,
// with general-aligned numbers right-aligned.
internal static class ExcelClipboardTable {
	static MatchCollection Matches(string text, string pattern) => Regex.Matches(text, pattern,
		RegexOptions.IgnoreCase | RegexOptions.Singleline);

	// Lay the values out into columns `table` measures, from the fragment's style= and class=
	internal static string Format(string text, string? html) {
		var values = Parse(text);
		if (values.Count == 0) return text;
		var tableColumns = values.Max(r => r.Count);
		var table = ReadLayout(html, values.Count, tableColumns);

		// A cell covers every column up to its colspan and every row up to its rowspan;
		// the cells it stands over are skipped
		var covered = new HashSet<(int Row, int Column)>();
		foreach (var (at, cell) in table)
			for (var row = at.Row; row < at.Row + cell.Rows; row++)
				for (var column = at.Column; column < at.Column + cell.Columns; column++)
					if ((row, column) != at) covered.Add((row, column));

		var widths = new int[tableColumns];
		var heights = Enumerable.Repeat(1, values.Count).ToArray();
		var cells = new List<(int Row, int Column, Cell Style, string[] Lines, string Value)>();
		for (var row = 0; row < values.Count; row++)
		for (var column = 0; column < tableColumns; column++) {
			if (covered.Contains((row, column))) continue;
			// Cells the HTML didn't describe, or every cell when there is no HTML, span one slot
			// and have no explicit alignment.
			var style = table.GetValueOrDefault((row, column), new(1, 1, null, null));
			var value = column < values[row].Count ? values[row][column] : "";
			var lines = value.Split('\n');
			cells.Add((row, column, style, lines, value));
			// colspan=1 cells don't overflow their columns, so their length sets theirs
			if (style.Columns == 1) widths[column] = Math.Max(widths[column], lines.Max(line => line.Length));
			if (style.Rows == 1) heights[row] = Math.Max(heights[row], lines.Length);
		}

		// Spanning cells wider or taller than what they cover widen their last column
		// and heighten their last row by the difference
		foreach (var (row, column, style, lines, _) in cells) {
			// The one-space gap between each of the spanned columns counts toward the room
			// available, e.g. widths 3 and 4 spanned by two columns give 3 + 4 + 1 = 8 characters
			// before the last column has to grow.
			var spannedWidth = widths.Skip(column).Take(style.Columns).Sum() + style.Columns - 1;
			widths[column + style.Columns - 1] += Math.Max(0, lines.Max(line => line.Length) - spannedWidth);
			// Runs in cell order, so a later spanning cell sees the widths and heights earlier
			// ones already enlarged; colspan=1 and rowspan=1 cells add nothing here because the
			// first pass already sized them.
			var spannedHeight = heights.Skip(row).Take(style.Rows).Sum();
			heights[row + style.Rows - 1] += Math.Max(0, lines.Length - spannedHeight);
		}

		var columnAt = new int[tableColumns + 1];
		var rowAt = new int[values.Count + 1];
		for (var column = 0; column < tableColumns; column++) columnAt[column + 1] = columnAt[column] + widths[column] + 1;
		for (var row = 0; row < values.Count; row++) rowAt[row + 1] = rowAt[row] + heights[row];
		// Each column is followed by one separator space, so the last one is dropped from the row
		// length; a table with no columns gives a zero-length row rather than a negative one.
		var grid = Enumerable.Range(0, rowAt[^1]).Select(_ => Enumerable.Repeat(' ', Math.Max(0, columnAt[^1] - 1)).ToArray()).ToArray();

		foreach (var (row, column, style, lines, value) in cells) {
			var width = columnAt[column + style.Columns] - columnAt[column] - 1;
			var height = rowAt[row + style.Rows] - rowAt[row];
			var horizontal = style.Horizontal is null or "general" ? IsNumber(value) ? "right" : "left" : style.Horizontal;
			// Excel's default for a merged block is bottom, which differs from the top default
			// used for single rows here.
			var vertical = style.Vertical ?? (style.Rows > 1 ? "bottom" : "top");
			var down = vertical is "middle" or "center" ? (height - lines.Length) / 2 : vertical == "bottom" ? height - lines.Length : 0;
			for (var i = 0; i < lines.Length; i++) {
				var line = lines[i];
				var slack = width - line.Length;
				var right = horizontal == "right" ? slack : horizontal == "center" ? slack / 2 : 0;
				line.CopyTo(0, grid[rowAt[row] + down + i], columnAt[column] + right, line.Length);
			}
		}
		// Trailing padding is trimmed per line, and lines are joined with CRLF whenever the pasted
		// text used it anywhere.
		var body = string.Join(text.Contains("\r\n") ? "\r\n" : "\n", grid.Select(line => new string(line).TrimEnd(' ')));
		// A trailing line break on the input is kept so that pasting in the middle of a document
		// doesn't join the table to the next line.
		return body + (text.EndsWith('\n') || text.EndsWith('\r')
			? (text.Contains("\r\n") ? "\r\n" : "\n")
			: "");
	}

	// Excel right-aligns number cells whose alignment is general
	static bool IsNumber(string value) =>
		double.TryParse(value, NumberStyles.Any, CultureInfo.CurrentCulture, out _)
		|| double.TryParse(value, NumberStyles.Any, CultureInfo.InvariantCulture, out _);

	// Rows of tab-separated fields; quoted fields may hold tabs, newlines and doubled quotes
	static List<List<string>> Parse(string text) {
		// The clipboard can hand the pasted text segmented by ("\r") as well as separated by ("\n")
		text = text.Replace("\r\n", "\n").Replace('\r', '\n');
		var grid = new List<List<string>>();
		var row = new List<string>();
		var cell = new StringBuilder();
		var quoted = false;
		for (var i = 0; i < text.Length; i++) {
			var c = text[i];
			// A quote only opens a field when it is the field's first character; one met mid-field
			// is kept as text.
			if (c == '"' && (quoted || cell.Length == 0)) {
				// "" is an escaped quote inside a quoted field
				if (quoted && i + 1 < text.Length && text[i + 1] == '"') {
					cell.Append('"');
					i++;
				} else quoted = !quoted;
				continue;
			}
			if (quoted) cell.Append(c);
			else if (c is '\t' or '\n') {
				row.Add(cell.ToString()); cell.Clear();
				if (c == '\n') {
					grid.Add(row); row = [];
				}
			}
			else cell.Append(c);
		}
		// A final row with no closing newline is still kept, but a trailing newline does not add
		// an empty row.
		if (cell.Length > 0 || row.Count > 0) {
			row.Add(cell.ToString());
			grid.Add(row);
		}
		return grid;
	}

	// A cell's rowspan and colspan and its horizontal and vertical alignment, if any
	sealed record Cell(int Rows, int Columns, string? Horizontal, string? Vertical);

	static Dictionary<(int Row, int Column), Cell> ReadLayout(string? html, int rowCount, int columnCount) {
		var table = new Dictionary<(int Row, int Column), Cell>();
		var covered = new HashSet<(int Row, int Column)>();
		if (html is null) return table;

		var classes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		var styles = string.Join("\n", Matches(html, @"<style\b[^>]*>(.*?)</style\s*>")
			.Cast<Match>().Select(m => m.Groups[1].Value.Replace("<!--", "").Replace("-->", "")));
		foreach (Match rule in Matches(styles, @"(?<selector>[^{}]+)\{(?<body>[^{}]*)\}"))
			foreach (var selector in rule.Groups["selector"].Value.Split(','))
				classes[selector.Trim()] = rule.Groups["body"].Value;

		var row = 0;
		foreach (Match rowMatch in Matches(html, @"<tr\b[^>]*>(.*?)</tr\s*>")) {
			// Only as many HTML rows are read as the text has, so spans and alignment stay aligned
			// to the parsed values.
			if (row >= rowCount) break;
			var column = 0;
			foreach (Match cellMatch in Matches(rowMatch.Groups[1].Value, @"<(td|th)\b(?<attrs>[^>]*)>")) {
				while (covered.Contains((row, column))) column++;
				if (column >= columnCount) break;
				var attrs = cellMatch.Groups["attrs"].Value;
				// An exporter putting the alignment on the class instead of the element must not lose it
				var style = classes.GetValueOrDefault(cellMatch.Groups[1].Value, "");
				foreach (var name in Attribute(attrs, "class").Split(' ', StringSplitOptions.RemoveEmptyEntries))
					style += ";" + classes.GetValueOrDefault("." + name, "");
				var align = Attribute(attrs, "align");
				if (align.Length > 0) style += ";text-align:" + align;
				var vertical = Attribute(attrs, "valign");
				if (vertical.Length > 0) style += ";vertical-align:" + vertical;
				style += ";" + Attribute(attrs, "style");
				// Anchoring to the start or a semicolon keeps a property such as mso-text-align
				// from being read as text-align.
				var horizontalMatches = Matches(style, @"(?:^|;)\s*text-align\s*:\s*(left|right|center|general)\b");
				var verticalMatches = Matches(style, @"(?:^|;)\s*vertical-align\s*:\s*(top|middle|center|bottom)\b");

				// A malformed span must not travel off the copied region
				var columns = int.TryParse(Attribute(attrs, "colspan"), out var span) ? Math.Clamp(span, 1, columnCount - column) : 1;
				var rows = int.TryParse(Attribute(attrs, "rowspan"), out span) ? Math.Clamp(span, 1, rowCount - row) : 1;
				table[(row, column)] = new(rows, columns,
					horizontalMatches.Count > 0 ? horizontalMatches[^1].Groups[1].Value.ToLowerInvariant() : null,
					verticalMatches.Count > 0 ? verticalMatches[^1].Groups[1].Value.ToLowerInvariant() : null);
				for (var r = row; r < row + rows; r++)
				for (var c = column; c < column + columns; c++)
					covered.Add((r, c));
				column += columns;
			}
			row++;
		}
		return table;
	}

	/// <summary>
	/// Only one of the three groups (double-quoted, single-quoted, bare) can match, so
	/// concatenating them yields the value, or an empty string when the attribute is absent.
	/// </summary>
	static string Attribute(string attrs, string name) => WebUtility.HtmlDecode(string.Concat(Regex.Match(
		attrs, $@"(?:^|\s){name}\s*=\s*(?:""([^""]*)""|'([^']*)'|([^\s>]+))", RegexOptions.IgnoreCase)
		.Groups.Cast<Group>().Skip(1)
		.Select(g => g.Value)));
}
