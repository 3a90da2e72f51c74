using System.Text;

namespace ElriTra;

/// <summary>Reads a text file's encoding from its bytes and writes text back in the same encoding.</summary>
internal static class TextFileEncoding
{
    private static readonly UTF8Encoding StrictUtf8 = new(false, true);

    static TextFileEncoding() => Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);

    /// <summary>A byte order mark decides first (UTF-32 before UTF-16, whose mark begins the same way), then valid UTF-8; anything else is read as Windows-1252.</summary>
    internal static (string Text, Encoding Encoding, bool HasBom) Decode(byte[] bytes)
    {
        foreach (var encoding in new Encoding[] { Encoding.UTF8, Encoding.UTF32, Encoding.Unicode, Encoding.BigEndianUnicode })
        {
            var preamble = encoding.Preamble;
            if (bytes.AsSpan().StartsWith(preamble))
                return (encoding.GetString(bytes, preamble.Length, bytes.Length - preamble.Length), encoding, true);
        }
        try
        {
            return (StrictUtf8.GetString(bytes), Encoding.UTF8, false);
        }
        catch (DecoderFallbackException)
        {
            var legacy = Encoding.GetEncoding(1252);
            return (legacy.GetString(bytes), legacy, false);
        }
    }

    /// <summary>The bytes to save: <paramref name="text"/> in <paramref name="encoding"/>, with its byte order mark when <paramref name="hasBom"/>.</summary>
    internal static byte[] Encode(string text, Encoding encoding, bool hasBom)
    {
        var body = encoding.GetBytes(text);
        return hasBom ? [.. encoding.Preamble, .. body] : body;
    }
}
