using System.Text;
using Avalonia.Controls;
using AvaloniaEdit;
using ElriTra.Share;

namespace ElriTra;

/// <summary>
/// One open text: its tab, its editor views (the first is <see cref="Primary"/>, a second one exists in split view) and
/// what the window keeps about it: file, encoding, language, unsaved state, server link and live share.
/// </summary>
internal sealed class Document
{
    internal Document(TextEditor primary, TabItem tab, Control shareIcon, Border shareBanner)
    {
        Primary = Editor = primary;
        Views.Add(primary);
        Tab = tab;
        ShareIcon = shareIcon;
        ShareBanner = shareBanner;
        Changes = new ChangeTracker(primary.Document);
        Foldings[primary] = new EditorFolding(primary);
    }

    /// <summary>The view that had the focus last; sharing and saving read the text through it.</summary>
    internal TextEditor Editor { get; set; }

    internal TextEditor Primary { get; }

    internal List<TextEditor> Views { get; } = [];

    internal TabItem Tab { get; }

    internal Control ShareIcon { get; }

    internal Border ShareBanner { get; }

    internal string Name { get; set; } = "";

    internal string? Path { get; set; }

    internal string EditorLanguage { get; set; } = "Text";

    internal bool Dirty { get; set; }

    /// <summary>The encoding the file was read in and is written back in; a new document is UTF-8 without BOM.</summary>
    internal Encoding Encoding { get; set; } = new UTF8Encoding(false);

    internal bool HasBom { get; set; }

    internal ChangeTracker Changes { get; }

    /// <summary>The folds of the active view; every view folds on its own.</summary>
    internal EditorFolding Folding => Foldings[Editor];

    internal Dictionary<TextEditor, EditorFolding> Foldings { get; } = [];

    /// <summary>Time and length of the file as this program last read or wrote it; a difference means another program changed it.</summary>
    internal (DateTime Time, long Length)? DiskState { get; set; }

    /// <summary>Set while the file's change by another program waits for the user's answer.</summary>
    internal bool ExternalChange { get; set; }

    internal RemoteLink? Remote { get; set; }

    internal ShareSession? Share { get; set; }
}
