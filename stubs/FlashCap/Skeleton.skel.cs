// SKELETON (temporary, never lands): signatures only, so MelveVo compiles. Replace with the real stand-in and delete this file.
namespace FlashCap
{
    public enum PixelFormats { Unknown, NV12, YUYV, UYVY, RGB24, RGB32, ARGB32, JPEG }
    public enum TranscodeFormats { Auto }
    public readonly record struct Fraction(int Numerator, int Denominator);
    public sealed class VideoCharacteristics
    {
        public PixelFormats PixelFormat { get; init; }
        public int Width { get; init; }
        public int Height { get; init; }
        public Fraction FramesPerSecond { get; init; }
    }
    public sealed class PixelBuffer { public ArraySegment<byte> ReferImage() => throw new NotImplementedException(); }
    public sealed class PixelBufferScope { public PixelBuffer Buffer { get; } = new(); }
    public sealed class CaptureDevice
    {
        public Task StartAsync() => throw new NotImplementedException();
        public Task StopAsync() => throw new NotImplementedException();
        public ValueTask DisposeAsync() => throw new NotImplementedException();
    }
    public sealed class CaptureDeviceDescriptor
    {
        public string Name { get; } = "";
        public object? Identity { get; }
        public VideoCharacteristics[] Characteristics { get; } = [];
        public Task<CaptureDevice> OpenAsync(VideoCharacteristics c, TranscodeFormats t, bool scattering, int maxQueue, Action<PixelBufferScope> cb) => throw new NotImplementedException();
    }
}
namespace FlashCap.Devices
{
    public sealed class DirectShowDevices { public IEnumerable<FlashCap.CaptureDeviceDescriptor> EnumerateDescriptors() => throw new NotImplementedException(); }
}
