// Stand-in for the FlashCap camera library (not served by the package registry here). It holds only the
// types and members ElriTra calls (src/Camera/CameraCapture.cs) and offers a single camera, "Ersatzkamera".
// Its frames are encoded images: the file named by the environment variable ELRITRA_CAMERA_IMAGE (PNG, JPEG
// or BMP) when set, so a photo of real text can be "captured", else a generated BMP test picture with a
// moving bar.
using System.Buffers.Binary;

namespace FlashCap
{
    public enum DeviceTypes { StandIn }

    /// <summary>Encoding of the frames of a mode; the default value means unusable.</summary>
    public enum FrameFormat { None, Bmp, Png, Jpeg }

    public sealed record VideoCharacteristics(int Width, int Height, FrameFormat PixelFormat, double FramesPerSecond)
    {
        public bool IsCompression => PixelFormat is not FrameFormat.Bmp;
    }

    public sealed class FrameBuffer(byte[] image)
    {
        /// <summary>A copy of the frame as an encoded image.</summary>
        public byte[] ExtractImage() => (byte[])image.Clone();
    }

    public sealed class FrameScope(FrameBuffer buffer)
    {
        public FrameBuffer Buffer { get; } = buffer;
    }

    public class CaptureDevices
    {
        internal const string ImageVariable = "ELRITRA_CAMERA_IMAGE";

        /// <summary>The one stand-in camera; with an image file its only mode is the file's size and format.</summary>
        public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors()
        {
            var path = Environment.GetEnvironmentVariable(ImageVariable);
            VideoCharacteristics[] modes = string.IsNullOrEmpty(path)
                ? [new(640, 480, FrameFormat.Bmp, 15), new(320, 240, FrameFormat.Bmp, 30)]
                : [ImageFile.Characteristics(File.ReadAllBytes(path))];
            return [new CaptureDeviceDescriptor(DeviceTypes.StandIn, "ersatzkamera", "Ersatzkamera", modes, path)];
        }
    }

    public sealed class CaptureDeviceDescriptor
    {
        private readonly string? imagePath;

        internal CaptureDeviceDescriptor(DeviceTypes type, object identity, string name, IReadOnlyList<VideoCharacteristics> characteristics, string? imagePath)
        {
            DeviceType = type;
            Identity = identity;
            Name = name;
            Characteristics = characteristics;
            this.imagePath = imagePath;
        }

        public DeviceTypes DeviceType { get; }
        public object Identity { get; }
        public string Name { get; }
        public IReadOnlyList<VideoCharacteristics> Characteristics { get; }

        public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, Action<FrameScope> onFrame, CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            var file = imagePath is null ? null : File.ReadAllBytes(imagePath);
            Func<int, byte[]> frame = file is null ? n => ImageFile.TestPicture(characteristics.Width, characteristics.Height, n) : _ => file;
            return Task.FromResult(new CaptureDevice(frame, TimeSpan.FromSeconds(1 / characteristics.FramesPerSecond), onFrame));
        }
    }

    /// <summary>An opened camera; after StartAsync it calls the frame callback on a worker thread at the mode's rate.</summary>
    public sealed class CaptureDevice : IAsyncDisposable
    {
        private readonly Func<int, byte[]> frame;
        private readonly TimeSpan interval;
        private readonly Action<FrameScope> onFrame;
        private readonly CancellationTokenSource stop = new();
        private Task running = Task.CompletedTask;

        internal CaptureDevice(Func<int, byte[]> frame, TimeSpan interval, Action<FrameScope> onFrame)
        {
            this.frame = frame;
            this.interval = interval;
            this.onFrame = onFrame;
        }

        public Task StartAsync(CancellationToken token)
        {
            token.ThrowIfCancellationRequested();
            if (running.IsCompleted) running = Task.Run(RunAsync);
            return Task.CompletedTask;
        }

        private async Task RunAsync()
        {
            using var timer = new PeriodicTimer(interval);
            var count = 0;
            do onFrame(new FrameScope(new FrameBuffer(frame(count++))));
            while (await timer.WaitForNextTickAsync(stop.Token).ConfigureAwait(false));
        }

        /// <summary>Stops the frames and waits for the last callback; safe when never started.</summary>
        public async ValueTask DisposeAsync()
        {
            stop.Cancel();
            try { await running.ConfigureAwait(false); }
            catch (OperationCanceledException) { }
        }
    }

    internal static class ImageFile
    {
        /// <summary>Reads the size and format from the header of a PNG, BMP or JPEG file.</summary>
        internal static VideoCharacteristics Characteristics(byte[] data)
        {
            var span = data.AsSpan();
            if (span.StartsWith((ReadOnlySpan<byte>)[0x89, 0x50, 0x4E, 0x47]) && span.Length >= 24)
                return new(BinaryPrimitives.ReadInt32BigEndian(span[16..]), BinaryPrimitives.ReadInt32BigEndian(span[20..]), FrameFormat.Png, 5);
            if (span.StartsWith("BM"u8) && span.Length >= 26)
                return new(BinaryPrimitives.ReadInt32LittleEndian(span[18..]), Math.Abs(BinaryPrimitives.ReadInt32LittleEndian(span[22..])), FrameFormat.Bmp, 5);
            if (span.StartsWith((ReadOnlySpan<byte>)[0xFF, 0xD8]))
            {
                // Walks the JPEG segments to the start-of-frame marker (C0-CF except C4, C8, CC), which holds the size.
                for (var i = 2; i + 9 <= span.Length && span[i] == 0xFF;)
                {
                    var marker = span[i + 1];
                    if (marker is >= 0xC0 and <= 0xCF and not 0xC4 and not 0xC8 and not 0xCC)
                        return new(BinaryPrimitives.ReadUInt16BigEndian(span[(i + 7)..]), BinaryPrimitives.ReadUInt16BigEndian(span[(i + 5)..]), FrameFormat.Jpeg, 5);
                    i += 2 + BinaryPrimitives.ReadUInt16BigEndian(span[(i + 2)..]);
                }
            }
            throw new InvalidDataException($"{CaptureDevices.ImageVariable}: not a PNG, JPEG or BMP image.");
        }

        /// <summary>A 24-bit BMP: a colour gradient with a dark bar that moves a little with every frame.</summary>
        internal static byte[] TestPicture(int width, int height, int frame)
        {
            var stride = (width * 3 + 3) & ~3;
            var data = new byte[54 + stride * height];
            var span = data.AsSpan();
            "BM"u8.CopyTo(span);
            BinaryPrimitives.WriteInt32LittleEndian(span[2..], data.Length);
            BinaryPrimitives.WriteInt32LittleEndian(span[10..], 54);
            BinaryPrimitives.WriteInt32LittleEndian(span[14..], 40);
            BinaryPrimitives.WriteInt32LittleEndian(span[18..], width);
            BinaryPrimitives.WriteInt32LittleEndian(span[22..], height);
            BinaryPrimitives.WriteInt16LittleEndian(span[26..], 1);
            BinaryPrimitives.WriteInt16LittleEndian(span[28..], 24);
            var bar = frame * 8 % width;
            for (var y = 0; y < height; y++)
            for (var x = 0; x < width; x++)
            {
                var pixel = 54 + y * stride + x * 3;
                var dark = Math.Abs(x - bar) < width / 40 + 1;
                data[pixel] = (byte)(dark ? 40 : 255 * y / height);
                data[pixel + 1] = (byte)(dark ? 40 : 160);
                data[pixel + 2] = (byte)(dark ? 40 : 255 * x / width);
            }
            return data;
        }
    }
}

namespace FlashCap.Devices
{
    /// <summary>On Windows the code asks this class; the stand-in offers the same camera there.</summary>
    public sealed class DirectShowDevices : CaptureDevices;
}
