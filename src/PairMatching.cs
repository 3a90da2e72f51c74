namespace ElriTra;

/// <summary>
/// Pairs HTML start and end tags for folding. Names match case-insensitively; void elements,
/// self-closing tags, comments, doctypes and processing instructions open nothing, a quoted '>'
/// inside attributes does not end a tag, and script and style content is raw text. For ASP.NET,
/// server blocks (&lt;% %&gt;, &lt;%-- --%&gt;) are skipped and prefixed names such as asp:Button pair.
/// </summary>
internal static class PairMatching
{
    /// <summary>Start tag offset and whole start-tag length, end tag offset and length.</summary>
    internal readonly record struct Pair(int Start, int StartLength, int End, int EndLength);

    internal static readonly HashSet<string> VoidElements = new(StringComparer.OrdinalIgnoreCase)
    {
        "area", "base", "br", "col", "embed", "hr", "img", "input", "keygen", "link", "meta", "param",
        "source", "track", "wbr"
    };

    internal static IEnumerable<Pair> Build(string text, string language)
    {
        var open = new List<(string Name, int Start, int Length)>();
        int i = 0;
        while ((i = text.IndexOf('<', i)) >= 0)
        {
            if (Skip(text, i, language == "ASP.NET") is int skipped)
            {
                i = skipped;
                continue;
            }

            bool closing = i + 1 < text.Length && text[i + 1] == '/';
            int nameStart = i + (closing ? 2 : 1);
            int nameEnd = nameStart;
            while (nameEnd < text.Length && (char.IsLetterOrDigit(text[nameEnd]) || text[nameEnd] is ':' or '-' or '_' or '.'))
                nameEnd++;
            // A '<' not followed by a name, such as "a < b", is plain text.
            if (nameEnd == nameStart || !char.IsLetter(text[nameStart]))
            {
                i++;
                continue;
            }

            int end = TagEnd(text, nameEnd);
            if (end < 0) yield break;
            string name = text[nameStart..nameEnd];
            if (closing)
            {
                // Elements left open inside the closed one (an unclosed <li> or <p>) are dropped.
                int index = open.FindLastIndex(o => string.Equals(o.Name, name, StringComparison.OrdinalIgnoreCase));
                if (index >= 0)
                {
                    yield return new Pair(open[index].Start, open[index].Length, i, end - i);
                    open.RemoveRange(index, open.Count - index);
                }
            }
            else if (text[end - 2] != '/' && !VoidElements.Contains(name))
            {
                if (name.Equals("script", StringComparison.OrdinalIgnoreCase) ||
                    name.Equals("style", StringComparison.OrdinalIgnoreCase))
                {
                    // Raw text: only the matching end tag ends the element.
                    int close = text.IndexOf("</" + name, end, StringComparison.OrdinalIgnoreCase);
                    int closeEnd = close < 0 ? -1 : text.IndexOf('>', close);
                    if (closeEnd < 0) yield break;
                    yield return new Pair(i, end - i, close, closeEnd + 1 - close);
                    i = closeEnd + 1;
                    continue;
                }
                open.Add((name, i, end - i));
            }
            i = end;
        }
    }

    /// <summary>The offset after a comment, doctype, processing instruction or server block at i; null for anything else.</summary>
    private static int? Skip(string text, int i, bool aspNet)
    {
        (string Start, string End)? block =
            Starts("<!--") ? ("<!--", "-->") :
            aspNet && Starts("<%--") ? ("<%--", "--%>") :
            aspNet && Starts("<%") ? ("<%", "%>") :
            Starts("<?") ? ("<?", "?>") :
            Starts("<!") ? ("<!", ">") : null;
        if (block is not { } b) return null;
        int end = text.IndexOf(b.End, i + b.Start.Length, StringComparison.Ordinal);
        return end < 0 ? text.Length : end + b.End.Length;

        bool Starts(string value) => string.CompareOrdinal(text, i, value, 0, value.Length) == 0;
    }

    /// <summary>The offset after the '>' that ends a tag, stepping over quoted attribute values; -1 when none.</summary>
    private static int TagEnd(string text, int i)
    {
        for (; i < text.Length; i++)
        {
            char c = text[i];
            if (c is '"' or '\'')
            {
                int quote = text.IndexOf(c, i + 1);
                if (quote < 0) return -1;
                i = quote;
            }
            else if (c == '>') return i + 1;
        }
        return -1;
    }
}
