/*
 * Merges the text and codes reported by a recognizer with codes decoded locally from the same
 * image, labelling each code by its source, and appends them as a block under the recognized text.
 * Both sources can be replaced through optional delegates. The defaults call
 * OpenAiClient.RecognizeDocumentAsync and DecodeCodes, the latter on a worker thread.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using ZXing;

namespace ElriTra;
/// <summary>A decoded image code.</summary>
/// <param name="Format">Barcode or matrix format reported by the decoder.</param>
/// <param name="Text">Decoded payload.</param>
internal sealed record DecodedImageCode(string Format,string Text);

internal static partial class OcrRecognition
{
    /// <summary>
    /// Display names for common formats; any other format uses its enum name with underscores
    /// turned into spaces.
    /// </summary>
    private static string Label(BarcodeFormat format)=>format switch
    {
        BarcodeFormat.QR_CODE=>"QR-Code",BarcodeFormat.DATA_MATRIX=>"Data Matrix",BarcodeFormat.EAN_13=>"EAN-13",
        BarcodeFormat.EAN_8=>"EAN-8",BarcodeFormat.CODE_128=>"Code 128",BarcodeFormat.CODE_39=>"Code 39",
        BarcodeFormat.PDF_417=>"PDF417",BarcodeFormat.AZTEC=>"Aztec",BarcodeFormat.UPC_A=>"UPC-A",
        BarcodeFormat.UPC_E=>"UPC-E",_=>format.ToString().Replace('_',' ')
    };

    internal static string Combine(string text,IReadOnlyList<DecodedImageCode> codes)
    {
        if(codes.Count==0)return text;
        string block="Erkannte Codes:"+Environment.NewLine+string.Join(Environment.NewLine,codes.Select(code=>$"{code.Format}: {code.Text.ReplaceLineEndings(Environment.NewLine)}"));
        // Blank text yields only the code block; otherwise trailing line breaks are trimmed, and
        // one blank line separates the text from the block.
        return string.IsNullOrWhiteSpace(text)?block:text.TrimEnd('\r','\n')+Environment.NewLine+Environment.NewLine+block;
    }

    internal static async Task<string> RecognizeAsync(
        byte[] image,
        CancellationToken token,
        Func<byte[],CancellationToken,Task<OcrDocument>>? recognizeText=null,
        Func<byte[],CancellationToken,IReadOnlyList<DecodedImageCode>>? decode=null
    )
    {
        token.ThrowIfCancellationRequested();
        var result=await(recognizeText??((png,ct)=>OpenAiClient.RecognizeDocumentAsync(png,ct,true)))(image,token);
        token.ThrowIfCancellationRequested();
        var certain=result.Codes.Where(c=>c.Certain&&!string.IsNullOrWhiteSpace(c.Text)).ToArray();
        // Local decoding runs only when the recognizer reported no codes, or at least one code
        // that is uncertain or blank; when every reported code is certain, decoding is skipped.
        var localCodes=certain.Length!=result.Codes.Count||result.Codes.Count==0
            ?await Task.Run(()=>(decode??DecodeCodes)(image,token),token)
            :Array.Empty<DecodedImageCode>();
        token.ThrowIfCancellationRequested();
        var remaining=new List<DecodedImageCode>(localCodes);
        var all=certain.Select(c=>new DecodedImageCode(c.Format+" (KI)",c.Text)).ToList();
        // Local results that repeat a certain code with the same text and format are dropped, so
        // they are not listed twice.
        foreach(OcrCode code in certain)remaining.RemoveAll(c=>c.Text==code.Text&&SameFormat(c.Format,code.Format));
        foreach(OcrCode code in result.Codes.Except(certain))
        {
            // Each uncertain code claims the first remaining local result of the same format, or
            // any remaining result if its format is the generic Barcode. Without a match it is
            // listed as unreadable.
            int match=remaining.FindIndex(c=>SameFormat(c.Format,code.Format)||code.Format=="Barcode");
            if(match>=0)
            {
                var local=remaining[match];
                remaining.RemoveAt(match);
                all.Add(local with{Format=local.Format+" (decodiert)"});
            }
            else all.Add(new DecodedImageCode(code.Format,"[nicht lesbar]"));
        }
        all.AddRange(remaining.Select(c=>c with{Format=c.Format+" (decodiert)"}));
        if(all.Count==0&&string.IsNullOrWhiteSpace(result.Text))throw new InvalidOperationException("Im Bild wurde kein lesbarer Text oder Code erkannt.");
        // Distinct relies on record value equality, so it removes entries with identical format
        // and text.
        return Combine(result.Text,all.Distinct().ToArray());
    }
    private static bool SameFormat(string a,string b)=>Normalize(a)==Normalize(b);
    /// <summary>
    /// Keeps only letters and digits, in upper case, so Code 128 and CODE_128 both become CODE128.
    /// </summary>
    private static string Normalize(string format)=>new(format.Where(char.IsLetterOrDigit).Select(char.ToUpperInvariant).ToArray());
}
