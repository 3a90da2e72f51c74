/*
 * Opens a webcam in a chosen mode and keeps only the newest decoded frame, plus any error raised
 * in the frame callback, for other threads to read. EnumerateDevices uses DirectShow on Windows
 * and the general device list elsewhere, and ranks each device's modes with GetModes. Callers get
 * an instance only through StartAsync, which opens and starts the device and then waits for the
 * first non-empty frame. If any of these steps fails, StartAsync disposes the instance before
 * rethrowing. DisposeAsync releases the device and clears the stored frame.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using FlashCap;
using FlashCap.Devices;

namespace ElriTra.Camera;

internal sealed record CameraMode(string Id, string Label, VideoCharacteristics Characteristics);
internal sealed record CameraDevice(string Id, string Name, CaptureDeviceDescriptor Descriptor, IReadOnlyList<CameraMode> Modes);
internal sealed record CameraFrame(byte[] Image, DateTime CapturedAt);

internal sealed class CameraCapture : IAsyncDisposable
{
    /// <summary>
    /// Completes on the first non-empty frame, or faults on the first callback exception.
    /// RunContinuationsAsynchronously keeps the awaiting StartAsync from resuming on the capture
    /// callback thread.
    /// </summary>
    private readonly TaskCompletionSource ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private CaptureDevice? device;
    private CameraFrame? latest;
    private Exception? error;
    /// <summary>
    /// Stopwatch timestamp of the last accepted frame. It starts at zero, so the first frame always
    /// passes the throttle.
    /// </summary>
    private long lastFrame;
    internal CameraFrame? LatestFrame => Volatile.Read(ref latest);
    internal Exception? Error => Volatile.Read(ref error);

    /// <summary>
    /// Drops modes with zero size or a default pixel format. The rest are ranked by pixel area,
    /// then uncompressed before compressed, then higher frame rate first. For example, 1920×1080
    /// (2,073,600 pixels) sorts before 1280×720 (921,600). DistinctBy keeps the best-ranked entry
    /// for each size, format and rate combination.
    /// </summary>
    internal static IReadOnlyList<CameraMode> GetModes(IEnumerable<VideoCharacteristics> characteristics)
        => characteristics.Where(c => c.Width > 0 && c.Height > 0 && c.PixelFormat != default)
            .OrderByDescending(c => (long)c.Width * c.Height).ThenBy(c => c.IsCompression ? 1 : 0)
            .ThenByDescending(c => (double)c.FramesPerSecond)
            .Select(c => new CameraMode($"{c.Width}x{c.Height}|{c.PixelFormat}|{c.FramesPerSecond}", $"{c.Width} × {c.Height} · {c.PixelFormat} · {(double)c.FramesPerSecond:0.##} Bilder/s", c))
            .DistinctBy(m => m.Id).ToArray();

    /// <summary>
    /// Devices with no usable modes are left out. The Id prefixes the device type, so identities
    /// from different device types stay distinct.
    /// </summary>
    internal static IReadOnlyList<CameraDevice> EnumerateDevices()
        => (OperatingSystem.IsWindows() ? new DirectShowDevices().EnumerateDescriptors() : new CaptureDevices().EnumerateDescriptors())
            .Select(d => new CameraDevice($"{d.DeviceType}:{d.Identity}", d.Name, d, GetModes(d.Characteristics)))
            .Where(d => d.Modes.Count > 0).OrderBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();

    internal static async Task<CameraCapture> StartAsync(CameraDevice camera, CameraMode mode, CancellationToken token)
    {
        var capture = new CameraCapture();
        try
        {
            capture.device = await camera.Descriptor.OpenAsync(mode.Characteristics, scope =>
            {
                try
                {
                    var ticks = Stopwatch.GetTimestamp();
                    // Frequency / 10 ticks is 100 ms, so at most about ten frames per second are
                    // extracted. At 30 fps, roughly one frame in three or four is kept.
                    if (ticks - capture.lastFrame < Stopwatch.Frequency / 10) return;
                    capture.lastFrame = ticks;
                    var image = scope.Buffer.ExtractImage().ToArray();
                    if (image.Length > 0)
                    {
                        // Each frame replaces the whole record, so readers of LatestFrame see
                        // either the old frame or the new one, never a mix.
                        Volatile.Write(ref capture.latest, new CameraFrame(image, DateTime.UtcNow));
                        capture.ready.TrySetResult();
                    }
                }
                catch (Exception ex)
                {
                    // An error before the first frame faults ready and makes StartAsync throw.
                    // Later errors are only visible through Error.
                    Volatile.Write(ref capture.error, ex);
                    capture.ready.TrySetException(ex);
                }
            }, token).ConfigureAwait(false);
            await capture.device.StartAsync(token).ConfigureAwait(false);
            // WaitAsync throws a TimeoutException after 12 seconds, or throws on cancellation.
            // Either way the catch below disposes the device.
            await capture.ready.Task.WaitAsync(TimeSpan.FromSeconds(12), token).ConfigureAwait(false);
            return capture;
        }
        catch
        {
            await capture.DisposeAsync();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Exchanging in null means repeated or overlapping calls dispose the device only once.
        var inner = Interlocked.Exchange(ref device, null);
        if (inner is not null) await inner.DisposeAsync().ConfigureAwait(false);
        Volatile.Write(ref latest, null);
    }
}
