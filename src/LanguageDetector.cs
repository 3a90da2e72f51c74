/*
 * Maps file names and texts to the editor's language names. FileTypes ties each extension to a
 * description and to one of the names in Languages. TypeOf looks an extension up in that list.
 * LanguageOf uses that lookup first and falls back to the first characters of the text when no
 * extension matches.
 */
namespace ElriTra;

/// <summary>
/// The languages the editor knows and the file types that select them; a file's language comes from its extension,
/// else from its first characters.
/// </summary>
internal static class LanguageDetector
{
    /// <summary>
    /// Language holds one of the names in Languages; every entry below uses one of them.
    /// </summary>
    internal sealed record FileType(string Extension, string Description, string Language);

    /// <summary>In the order the language picker lists them.</summary>
    internal static readonly string[] Languages =
    [
        "Text", "C#", "VB.NET", "VBA", "JavaScript", "C++", "SQL", "PowerShell", "Python", "MS-DOS / Batch",
        "XML", "HTML", "ASP.NET", "CSS", "JSON", "Markdown",
    ];

    /// <summary>
    /// Several extensions share a language: for example .ts opens as JavaScript, and .csproj and
    /// .svg open as XML. TypeOf searches the list in order and takes the first match.
    /// </summary>
    internal static readonly IReadOnlyList<FileType> FileTypes =
    [
        new(".txt", "Textdatei", "Text"),
        new(".log", "Protokolldatei", "Text"),
        new(".ini", "Konfigurationsdatei", "Text"),
        new(".cs", "C#-Quelltext", "C#"),
        new(".csx", "C#-Skript", "C#"),
        new(".vb", "Visual Basic .NET", "VB.NET"),
        new(".bas", "VBA-Modul", "VBA"),
        new(".cls", "VBA-Klassenmodul", "VBA"),
        new(".frm", "VBA-Formular", "VBA"),
        new(".vbs", "VBScript", "VBA"),
        new(".js", "JavaScript", "JavaScript"),
        new(".mjs", "JavaScript-Modul", "JavaScript"),
        new(".ts", "TypeScript", "JavaScript"),
        new(".cpp", "C++-Quelltext", "C++"),
        new(".c", "C-Quelltext", "C++"),
        new(".h", "C/C++-Header", "C++"),
        new(".hpp", "C++-Header", "C++"),
        new(".sql", "SQL-Skript", "SQL"),
        new(".ps1", "PowerShell-Skript", "PowerShell"),
        new(".psm1", "PowerShell-Modul", "PowerShell"),
        new(".py", "Python-Skript", "Python"),
        new(".bat", "Stapelverarbeitung", "MS-DOS / Batch"),
        new(".cmd", "Befehlsskript", "MS-DOS / Batch"),
        new(".xml", "XML-Dokument", "XML"),
        new(".xaml", "XAML", "XML"),
        new(".axaml", "Avalonia-XAML", "XML"),
        new(".csproj", "C#-Projekt", "XML"),
        new(".config", "Konfiguration (XML)", "XML"),
        new(".xshd", "Syntaxfärbung (XML)", "XML"),
        new(".svg", "SVG-Grafik", "XML"),
        new(".html", "HTML-Seite", "HTML"),
        new(".htm", "HTML-Seite", "HTML"),
        new(".aspx", "ASP.NET-Seite", "ASP.NET"),
        new(".ascx", "ASP.NET-Steuerelement", "ASP.NET"),
        new(".ashx", "ASP.NET-Handler", "ASP.NET"),
        new(".css", "Stylesheet", "CSS"),
        new(".json", "JSON-Daten", "JSON"),
        new(".md", "Markdown", "Markdown"),
    ];

    internal static FileType? TypeOf(string file)
    {
        // GetExtension keeps the dot and only the last extension, so "notes.old.TXT" gives ".TXT".
        // The comparison below ignores case, so that name finds the .txt entry.
        var extension = Path.GetExtension(file);
        return FileTypes.FirstOrDefault(t => t.Extension.Equals(extension, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>The language for a file: by its extension, else by how its text begins, else "Text".</summary>
    internal static string LanguageOf(string file, string text)
    {
        if (TypeOf(file) is { } type)
            return type.Language;
        // A leading BOM, blank lines and indentation are skipped, so a file whose text starts with
        // a BOM and a newline before <?xml still counts as XML.
        var start = text.TrimStart('\uFEFF', ' ', '\t', '\r', '\n');
        // HTML is tested before XML and ignores case. An XHTML text that opens with <?xml and not
        // with <html is therefore reported as XML.
        if (start.StartsWith("<!DOCTYPE html", StringComparison.OrdinalIgnoreCase) || start.StartsWith("<html", StringComparison.OrdinalIgnoreCase))
            return "HTML";
        // The comparison is ordinal, so only lower-case <?xml matches.
        if (start.StartsWith("<?xml", StringComparison.Ordinal))
            return "XML";
        // Any other beginning, including a text with only whitespace, gives Text.
        return "Text";
    }
}
