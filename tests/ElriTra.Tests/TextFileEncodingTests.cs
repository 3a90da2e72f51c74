/*
 * Round-trips three byte arrays through TextFileEncoding. Each array must decode to the expected
 * text, code page and BOM flag, and encoding that result must give back exactly the original
 * bytes.
 */
using System.Text;

namespace ElriTra.Tests;

public sealed class TextFileEncodingTests
{
    [Fact]
    public void DecodingAndEncodingKeepsUtf8WithAndWithoutBomAndWindows1252()
    {
        // EF BB BF is the UTF-8 byte order mark, so this case expects 65001 with HasBom true,
        // while plain expects the same text without it.
        byte[] withBom = [0xEF, 0xBB, 0xBF, .. Encoding.UTF8.GetBytes("Grüße")];
        byte[] plain = Encoding.UTF8.GetBytes("Grüße");
        byte[] legacy = [0x47, 0x72, 0xFC, 0xDF, 0x65, 0x20, 0x80];

        foreach (var (bytes, text, codePage, bom) in new[] { (withBom, "Grüße", 65001, true), (plain, "Grüße", 65001, false), (legacy, "Grüße €", 1252, false) })
        {
            var decoded = TextFileEncoding.Decode(bytes);
            Assert.Equal((text, codePage, bom), (decoded.Text, decoded.Encoding.CodePage, decoded.HasBom));
            Assert.Equal(bytes, TextFileEncoding.Encode(decoded.Text, decoded.Encoding, decoded.HasBom));
        }
    }
}
