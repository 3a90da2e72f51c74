using NAudio.CoreAudioApi;
using NAudio.Wave;
using System.Runtime.Versioning;

namespace ElriTra.Audio;

/// <summary>One production audio input. <see cref="Id"/> is WASAPI's immutable endpoint ID, unlike
/// <see cref="Name"/> which Windows may localize or duplicate.</summary>
internal sealed record MicrophoneDevice(string Id, string Name, bool IsDefault);

/// <summary>A live capture. Owns the endpoint and its whole WASAPI lifecycle. onAudio, whose pool
/// buffer is valid only for the call, gets a private copy for the dictation pipeline.</summary>
[SupportedOSPlatform("windows")]
internal sealed class MicrophoneCapture : IAsyncDisposable
{
    /// <summary>Active capture endpoints, the default one first, then by name.</summary>
    internal static IReadOnlyList<MicrophoneDevice> EnumerateDevices()
    {
        using var enumerator = new MMDeviceEnumerator();
        string? defaultId = null;
        // With no default capture device WASAPI throws; the list is still returned with no entry
        // marked default.
        try { using var defaultDevice = enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia); defaultId = defaultDevice.ID; }
        catch (System.Runtime.InteropServices.COMException) { }
        var result = new List<MicrophoneDevice>();
        foreach (var device in enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active))
            using (device) result.Add(new(device.ID, device.FriendlyName, device.ID == defaultId));
        return result.OrderByDescending(d => d.IsDefault).ThenBy(d => d.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
    }

    internal static MicrophoneCapture Start(string? deviceId, Action<byte[]>? onAudio = null)
    {
        using var enumerator = new MMDeviceEnumerator();
        MMDevice device = string.IsNullOrEmpty(deviceId)
            ? enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Multimedia)
            : enumerator.GetDevice(deviceId);
        // The device is disposed here if construction fails; on success the capture owns it.
        try { return new(device, onAudio); }
        catch { device.Dispose(); throw; }
    }

    private readonly MMDevice device;
    private readonly WasapiRecorder recorder;
    private float peak;
    private bool stopped;
    private Exception? error;
    internal bool IsStopped => Volatile.Read(ref stopped);
    internal Exception? Error => Volatile.Read(ref error);

    /// <summary>
    /// Reading resets the peak to zero, so each level reading covers only packets since the last
    /// one.
    /// </summary>
    internal float TakePeak() => Interlocked.Exchange(ref peak, 0f);

    private MicrophoneCapture(MMDevice device, Action<byte[]>? onAudio)
    {
        this.device = device;
        // 50 ms packets keep the level meter and the streamed audio responsive; 24 kHz/16-bit/mono PCM.
        recorder = new WasapiRecorderBuilder().WithDevice(device)
            .WithFormat(new WaveFormat(24000, 16, 1)).WithBufferLength(50).Build();
        recorder.DataAvailable += (buffer, flags, _, _) =>
        {
            // A silent packet's payload must be both metered and streamed as silence, never as
            // whatever stale samples sit in the buffer.
            float value = (flags & AudioClientBufferFlags.Silent) != 0 ? 0f : AudioLevel.PeakPcm16(buffer);
            // Keep the highest undrained peak: a missed timer beat must still let speech reach near full level.
            float current;
            do { current = Volatile.Read(ref peak); }
            while (value > current && Interlocked.CompareExchange(ref peak, value, current) != current);
            if (onAudio is not null && buffer.Length > 0)
            {
                // A private copy, because the buffer is valid only during this callback.
                var copy = buffer.ToArray();
                if ((flags & AudioClientBufferFlags.Silent) != 0) Array.Clear(copy);
                onAudio(copy);
            }
        };
        // A recorder can stop without DisposeAsync (device removed, driver reset); record that so
        // the owner can notice.
        recorder.RecordingStopped += (_, args) =>
        {
            Volatile.Write(ref error, args.Exception);
            Volatile.Write(ref stopped, true);
        };
        try { recorder.StartRecording(); }
        catch { recorder.Dispose(); throw; }
    }

    public async ValueTask DisposeAsync()
    {
        // The device is disposed even if stopping the recorder throws.
        try { await recorder.DisposeAsync().ConfigureAwait(false); } finally { device.Dispose(); }
    }
}

internal static class AudioLevel
{
    internal static float PeakPcm16(ReadOnlySpan<byte> samples)
    {
        int peak = 0;
        // An odd trailing byte is ignored; each sample is 16-bit little-endian.
        for (int i = 0; i + 1 < samples.Length; i += 2)
            peak = Math.Max(peak, Math.Abs((int)System.Buffers.Binary.BinaryPrimitives.ReadInt16LittleEndian(samples[i..])));
        // Dividing by 32768 maps -32768 to 1.0 and full positive scale just below it.
        return peak / 32768f;
    }

    /// <summary>
    /// Zero, negative or NaN peaks report the -60 dB floor; e.g. 0.5 gives about -6 dB.
    /// </summary>
    internal static double Decibels(float peak) => !(peak > 0) ? -60 : Math.Max(-60, 20 * Math.Log10(peak));
}
