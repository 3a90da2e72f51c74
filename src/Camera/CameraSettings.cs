/*
 * Pairs an optional camera device identifier with an optional mode string, both defaulting to
 * null.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Primitives;
using Avalonia.Layout;
using Avalonia.Media;
using SkiaSharp;
using FlashCap;

namespace ElriTra.Camera
{
    /// <summary>
    /// Being a record, two instances with equal strings compare equal.
    /// </summary>
    internal sealed record CameraSettings(string? DeviceId = null, string? Mode = null);
}
