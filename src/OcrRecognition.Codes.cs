using SkiaSharp;
using ZXing;

namespace ElriTra;

internal static partial class OcrRecognition
{
    /// <summary>
    /// Reads every QR code and barcode in the image locally with ZXing; the pixels come from
    /// SkiaSharp. An image Skia cannot decode has no codes.
    /// </summary>
    private static IReadOnlyList<DecodedImageCode> DecodeCodes(byte[] image, CancellationToken token)
    {
        using var codec = SKCodec.Create(new MemoryStream(image));
        if (codec == null) return [];
        var info = new SKImageInfo(codec.Info.Width, codec.Info.Height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        using var bitmap = SKBitmap.Decode(codec, info);
        if (bitmap == null) return [];
        token.ThrowIfCancellationRequested();
        var reader = new BarcodeReaderGeneric { AutoRotate = true };
        reader.Options.TryHarder = true;
        reader.Options.TryInverted = true;
        var results = reader.DecodeMultiple(new RGBLuminanceSource(bitmap.Bytes, info.Width, info.Height, RGBLuminanceSource.BitmapFormat.RGBA32)) ?? [];
        token.ThrowIfCancellationRequested();
        return results.Select(result => new DecodedImageCode(Label(result.BarcodeFormat), result.Text)).Distinct().ToArray();
    }
}
