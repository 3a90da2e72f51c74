/*
 * Drives the webcam capture dialog, the settings window's camera tab and the OCR re-encoding
 * helper under Avalonia's headless platform. Controls are found by type, by automation name or by
 * button content. Until polls while camera frames arrive asynchronously. The capture test awaits
 * the dialog's result only after the photo button is clicked, because ShowDialog hands back its
 * task at once and completes it on that click.
 */
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.Media.Imaging;
using Avalonia.VisualTree;
using ElriTra.Camera;
using SkiaSharp;

namespace ElriTra.Tests;

/// <summary>Webcam photo and camera settings, run against the FlashCap stand-in's generated camera.</summary>
public sealed class CameraTests
{
    [AvaloniaFact]
    public async Task CaptureDialogListsCameraShowsLivePictureAndReturnsPhoto()
    {
        var owner = new Window();
        owner.Show();
        var dialog = new CameraCaptureWindow(new CameraSettings());
        // ShowDialog does not block. The returned task is awaited further down with a ten-second
        // limit, so a dialog that never closes fails the test instead of hanging it.
        var result = dialog.ShowDialog<byte[]?>(owner);
        var camera = dialog.GetVisualDescendants().OfType<ComboBox>().First();
        var preview = dialog.GetVisualDescendants().OfType<Image>().First();
        var photograph = dialog.GetVisualDescendants().OfType<Button>().First(b => AutomationProperties.GetName(b) == "Fotografieren");

        // Without a saved choice the dialog picks the only camera, its largest mode, and starts at once.
        await Until(() => preview.Source is Bitmap && photograph.IsEnabled);
        Assert.Equal("Ersatzkamera", Assert.IsType<CameraDevice>(camera.SelectedItem).Name);
        var first = preview.Source;
        // A second, different Bitmap proves the preview keeps replacing its frame rather than
        // showing one still image.
        await Until(() => preview.Source is Bitmap && preview.Source != first);

        photograph.RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
        var photo = await result.WaitAsync(TimeSpan.FromSeconds(10));

        // The photo is the full-size frame, not the scaled preview.
        using var decoded = SKBitmap.Decode(photo);
        Assert.Equal((640, 480), (decoded.Width, decoded.Height));
        Assert.False(dialog.IsVisible);
    }

    [AvaloniaFact]
    public async Task SettingsCameraTabSavesChosenDeviceAndMode()
    {
        CameraSettings? saved = null;
        var window = new SettingsWindow(4, "gpt-5.5", "default", [], 7,
            (_, _, _, _, _, _, _, _, _, camera, _) => saved = camera);
        window.ShowCameraTab();
        window.Show();
        var modes = window.GetVisualDescendants().OfType<ComboBox>().First(c => AutomationProperties.GetName(c) == "Kameraauflösung auswählen");
        // The mode list fills asynchronously. Index 1 of its two entries is the 320x240 mode that
        // the saved settings must name.
        await Until(() => modes.ItemCount == 2);

        modes.SelectedIndex = 1;
        window.GetVisualDescendants().OfType<Button>().First(b => Equals(b.Content, "Speichern")).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));

        Assert.Equal(new CameraSettings("StandIn:ersatzkamera", "320x240|Bmp|30"), saved);
        Assert.False(window.IsVisible);
    }

    [AvaloniaFact]
    public void ForOcrReencodesPhotoAsPng()
    {
        using var source = new SKBitmap(40, 30);
        source.Erase(new SKColor(200, 30, 60));
        // A solid colour of red 200 and blue 60 goes in as JPEG at quality 90. The ranges below
        // allow ten either way, because JPEG shifts colours slightly.
        var png = CameraImage.ForOcr(source.Encode(SKEncodedImageFormat.Jpeg, 90).ToArray());

        using var codec = SKCodec.Create(new MemoryStream(png));
        Assert.Equal(SKEncodedImageFormat.Png, codec.EncodedFormat);
        using var decoded = SKBitmap.Decode(png);
        Assert.Equal((40, 30), (decoded.Width, decoded.Height));
        var pixel = decoded.GetPixel(20, 15);
        Assert.InRange(pixel.Red, 190, 210);
        Assert.InRange(pixel.Blue, 50, 70);
        // Bytes that are no image throw, so the caller can show its OCR error.
        Assert.ThrowsAny<Exception>(() => CameraImage.ForOcr([1, 2, 3, 4]));
    }

    private static async Task Until(Func<bool> condition)
    {
        // Polls every 50 ms up to 300 times, about 15 seconds, then asserts once more so that a
        // timeout fails the test.
        for (var i = 0; i < 300 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }
}
