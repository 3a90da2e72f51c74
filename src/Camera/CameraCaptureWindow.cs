/*
 * Shows a live camera preview with a round shutter button on top of it. The window closes with the
 * photo bytes as its result, or with no result when cancelled. The shutter is enabled only while
 * the preview reports a current frame and no photo is already being taken. Opening the window
 * starts the preview, and closing it calls CloseAsync on the preview. CameraImage.ForOcr decodes
 * photo bytes and re-encodes them as PNG.
 */
using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Controls.Templates;

namespace ElriTra.Camera;

internal sealed class CameraCaptureWindow : Window
{
    private readonly CameraPreviewPanel camera;
    private readonly Button photograph;
    /// <summary>
    /// Set on the first accepted click and never cleared. It blocks a second photo while the
    /// preview stops.
    /// </summary>
    private bool takingPhoto;

    internal CameraCaptureWindow(CameraSettings settings)
    {
        Title = "Webcam-Capture";
        Width = 1000;
        Height = 760;
        MinWidth = 600;
        MinHeight = 550;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        Background = new SolidColorBrush(Color.FromRgb(243, 245, 247));

        camera = new CameraPreviewPanel(settings, autoStart: true);
        // Starts disabled until UpdatePhotographButton runs. The corner radius 46 is half the
        // 92-pixel size, giving a white circle. The inner radius 39 is 46 minus the 7-pixel
        // padding, giving a concentric red disk.
        photograph = new Button
        {
            IsEnabled = false, Width = 92, Height = 92, Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Bottom,
            Margin = new Thickness(22),
            Template = new FuncControlTemplate<Button>((_, _) =>
                new Border
                {
                    CornerRadius = new CornerRadius(46), Background = Brushes.White,
                    Padding = new Thickness(7),
                    Child = new Border
                    {
                        CornerRadius = new CornerRadius(39),
                        Background = new SolidColorBrush(Color.FromRgb(229, 41, 53))
                    }
                })
        };
        ToolTip.SetTip(photograph, "Fotografieren");
        AutomationProperties.SetName(photograph, "Fotografieren");
        camera.AddPreviewOverlay(photograph);

        var root = new DockPanel { Margin = new Thickness(14) };
        var footer = new DockPanel { Margin = new Thickness(14, 8) };
        var buttons = new StackPanel { Orientation = Orientation.Horizontal, Spacing = 8 };
        var cancel = new Button { Content = "Abbrechen", IsCancel = true, Padding = new Thickness(14, 7) };
        buttons.Children.Add(cancel);
        DockPanel.SetDock(buttons, Dock.Right);
        footer.Children.Add(buttons);
        footer.Children.Add(new TextBlock
        {
            Text = "\u201eFotografieren\u201c sendet dieses Bild an die OCR von OpenAI.",
            TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 14, 0)
        });
        // The footer is docked and added before the camera, so the camera, as the panel's last
        // child, fills the remaining space.
        DockPanel.SetDock(footer, Dock.Bottom);
        root.Children.Add(footer);
        root.Children.Add(camera);
        Content = root;

        camera.StateChanged += () => UpdatePhotographButton();
        photograph.Click += async (_, _) =>
        {
            // A null result means no frame is available, and nothing happens.
            var photo = camera.Photograph();
            if (photo is null || takingPhoto) return;
            takingPhoto = true; photograph.IsEnabled = false;
            // The preview is stopped before closing. The IsVisible check skips Close if the window
            // was already closed during the await.
            await camera.StopAsync();
            if (IsVisible) Close(photo);
        };
        cancel.Click += (_, _) => Close();
        Opened += async (_, _) => await camera.ShowAsync();
        Closed += async (_, _) => await camera.CloseAsync();
    }

    private void UpdatePhotographButton()
    {
        photograph.IsEnabled = !takingPhoto && camera.HasCurrentFrame;
        // The custom template has no disabled look of its own, so reduced opacity shows the state
        // instead.
        photograph.Opacity = photograph.IsEnabled ? 1 : 0.40;
    }
}

internal static class CameraImage
{
    /// <summary>
    /// Accepts any image format the Bitmap decoder reads and returns the same image PNG-encoded.
    /// All three streams and the bitmap are disposed on return.
    /// </summary>
    internal static byte[] ForOcr(byte[] photo)
    {
        using var source = new System.IO.MemoryStream(photo);
        using var bitmap = new Bitmap(source);
        using var destination = new System.IO.MemoryStream();
        bitmap.Save(destination, PngBitmapEncoderOptions.Default);
        return destination.ToArray();
    }
}
