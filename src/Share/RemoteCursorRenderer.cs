using System.Globalization;
using Avalonia;
using Avalonia.Media;
using AvaloniaEdit;
using AvaloniaEdit.Document;
using AvaloniaEdit.Rendering;

namespace ElriTra.Share;

/// <summary>
/// Draws the other participants of a shared document into one editor: each one's selection, caret and name in
/// their colour. Positions are held as text anchors, so they move along while local edits come in between two
/// of the participant's "sel" messages.
/// </summary>
internal sealed class RemoteCursorRenderer : IBackgroundRenderer
{
    private static readonly Color[] Palette =
    [
        Color.FromRgb(0x1F, 0x77, 0xB4), Color.FromRgb(0xD6, 0x27, 0x28), Color.FromRgb(0x2C, 0xA0, 0x2C),
        Color.FromRgb(0x94, 0x67, 0xBD), Color.FromRgb(0xFF, 0x7F, 0x0E), Color.FromRgb(0x17, 0xBE, 0xCF),
        Color.FromRgb(0x8C, 0x56, 0x4B), Color.FromRgb(0xE3, 0x77, 0xC2),
    ];

    private readonly TextEditor editor;
    private readonly Dictionary<string, (ShareParticipant Participant, List<(TextAnchor From, TextAnchor To)> Ranges)> remote = [];

    public RemoteCursorRenderer(TextEditor editor) => this.editor = editor;

    /// <summary>Above the text, so the name labels stay readable.</summary>
    public KnownLayer Layer => KnownLayer.Caret;

    /// <summary>The colour for a participant's colour index.</summary>
    public static Color ColorOf(int index) => Palette[(index % Palette.Length + Palette.Length) % Palette.Length];

    /// <summary>The participant's current selections (anchor, caret), as offsets into the editor's text.</summary>
    public void Set(ShareParticipant participant, List<(int From, int To)> ranges)
    {
        TextDocument document = editor.Document;
        TextAnchor Anchor(int offset)
        {
            TextAnchor anchor = document.CreateAnchor(Math.Clamp(offset, 0, document.TextLength));
            anchor.SurviveDeletion = true;
            return anchor;
        }
        remote[participant.Id] = (participant, ranges.Select(r => (Anchor(r.From), Anchor(r.To))).ToList());
        editor.TextArea.TextView.InvalidateLayer(Layer);
    }

    /// <summary>Keeps only the given participants (by id), with their current names and colours.</summary>
    public void Keep(Dictionary<string, ShareParticipant> participants)
    {
        foreach (string id in remote.Keys.ToList())
        {
            if (participants.TryGetValue(id, out ShareParticipant? current)) remote[id] = (current, remote[id].Ranges);
            else remote.Remove(id);
        }
        editor.TextArea.TextView.InvalidateLayer(Layer);
    }

    public void Draw(TextView textView, DrawingContext drawingContext)
    {
        if (textView.Document is null || !textView.VisualLinesValid) return;
        int length = textView.Document.TextLength;
        foreach ((ShareParticipant participant, List<(TextAnchor From, TextAnchor To)> ranges) in remote.Values)
        {
            Color color = ColorOf(participant.Color);
            IBrush selection = new SolidColorBrush(color, 0.3), solid = new SolidColorBrush(color);
            bool named = false;
            foreach ((TextAnchor from, TextAnchor to) in ranges)
            {
                int start = Math.Min(from.Offset, length), caret = Math.Min(to.Offset, length);
                if (start != caret)
                {
                    TextSegment segment = new() { StartOffset = Math.Min(start, caret), EndOffset = Math.Max(start, caret) };
                    foreach (Rect rect in BackgroundGeometryBuilder.GetRectsForSegment(textView, segment))
                        drawingContext.FillRectangle(selection, rect);
                }
                Rect? at = BackgroundGeometryBuilder.GetRectsForSegment(textView, new TextSegment { StartOffset = caret }).Cast<Rect?>().FirstOrDefault();
                if (at is not { } spot) continue;                          // caret scrolled out of view
                drawingContext.FillRectangle(solid, new Rect(spot.X - 1, spot.Y, 2, spot.Height));
                if (named) continue;
                // The name once per participant, in a small label above the caret (below it on the first line).
                named = true;
                FormattedText name = new(participant.Name, CultureInfo.CurrentCulture, FlowDirection.LeftToRight,
                    new Typeface(editor.FontFamily), Math.Max(8, editor.FontSize * 0.75), Brushes.White);
                double top = spot.Y - name.Height >= 0 ? spot.Y - name.Height : spot.Bottom;
                drawingContext.FillRectangle(solid, new Rect(spot.X - 1, top, name.Width + 6, name.Height));
                drawingContext.DrawText(name, new Point(spot.X + 2, top));
            }
        }
    }
}
