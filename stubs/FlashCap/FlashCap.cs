// Stand-in for the FlashCap capture library (DirectShow capture cards), which is not served here.
// Each subfolder of the folder named by the MELVEVO_CAPTURE_DIR environment variable is one capture
// card, named after the subfolder; the pictures in it (.png, .jpg, .bmp, in name order) are what is
// plugged into it. A card offers each of its pictures' sizes at common rates as RGB24 and RGB32, and
// as JPEG when it holds a .jpg. Opened and started, it delivers real frames at the chosen rate,
// cycling through the pictures: a DIB (BITMAPINFOHEADER + bottom-up rows) for the raw formats, a .bmp
// file's own bytes as the user made it, JPEG bytes for JPEG. A removed folder is an unplugged card.
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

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

    public sealed class PixelBuffer
    {
        internal ArraySegment<byte> Image;
        public ArraySegment<byte> ReferImage() => Image;
    }

    public sealed class PixelBufferScope { public PixelBuffer Buffer { get; } = new(); }

    public sealed class CaptureDeviceDescriptor
    {
        readonly string folder;
        public string Name { get; }
        public object? Identity { get; }
        public VideoCharacteristics[] Characteristics { get; }

        static readonly Fraction[] Rates = [new(60, 1), new(50, 1), new(30, 1), new(25, 1)];

        internal CaptureDeviceDescriptor(string folder)
        {
            this.folder = folder;
            Name = Path.GetFileName(folder);
            Identity = folder;
            var pics = Pictures(folder);
            var formats = new List<PixelFormats> { PixelFormats.RGB24, PixelFormats.RGB32 };
            if (pics.Any(p => p.EndsWith(".jpg", StringComparison.OrdinalIgnoreCase))) formats.Add(PixelFormats.JPEG);
            Characteristics = pics.Select(SizeOf).OfType<Size>().Distinct()
                .SelectMany(s => Rates.SelectMany(r => formats.Select(f =>
                    new VideoCharacteristics { PixelFormat = f, Width = s.Width, Height = s.Height, FramesPerSecond = r })))
                .ToArray();
        }

        internal static string[] Pictures(string folder) =>
            Directory.GetFiles(folder)
                .Where(p => Path.GetExtension(p).ToLowerInvariant() is ".png" or ".jpg" or ".bmp")
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();

        static Size? SizeOf(string path)
        {
            try
            {
                // A .bmp's size comes from its header fields alone, so a file whose header the
                // program will refuse still gives the card a format to open.
                if (path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                {
                    var b = new byte[26];
                    using (var fs = File.OpenRead(path)) fs.ReadExactly(b);
                    int w = BitConverter.ToInt32(b, 18), h = Math.Abs(BitConverter.ToInt32(b, 22));
                    return w > 0 && h > 0 ? new Size(w, h) : null;
                }
                using var s = File.OpenRead(path);
                using var img = Image.FromStream(s, false, false);
                return img.Size;
            }
            catch { return null; }
        }

        public Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, TranscodeFormats transcodeFormat,
            bool isScattering, int maxQueuingFrames, Action<PixelBufferScope> pixelBufferArrived)
        {
            if (!Directory.Exists(folder)) throw new IOException("capture device is gone: " + Name);
            return Task.FromResult(new CaptureDevice(folder, characteristics, pixelBufferArrived));
        }
    }

    public sealed class CaptureDevice
    {
        readonly string folder;
        readonly VideoCharacteristics format;
        readonly Action<PixelBufferScope> arrived;
        Thread? thread;
        volatile bool running;

        internal CaptureDevice(string folder, VideoCharacteristics format, Action<PixelBufferScope> arrived)
        {
            this.folder = folder; this.format = format; this.arrived = arrived;
        }

        public Task StartAsync()
        {
            if (thread is null)
            {
                running = true;
                thread = new Thread(Run) { IsBackground = true, Name = "capture-card" };
                thread.Start();
            }
            return Task.CompletedTask;
        }

        public Task StopAsync()
        {
            running = false;
            var t = thread;
            thread = null;
            if (t is not null && t != Thread.CurrentThread) t.Join();
            return Task.CompletedTask;
        }

        public ValueTask DisposeAsync() => new(StopAsync());

        void Run()
        {
            double period = 1000.0 * format.FramesPerSecond.Denominator / format.FramesPerSecond.Numerator;
            var clock = Stopwatch.StartNew();
            var scope = new PixelBufferScope();
            var frames = new List<byte[]>();
            string seen = "";
            long lookedAt = -1000;
            double due = 0;
            int next = 0;
            while (running)
            {
                // The folder is looked at once a second: pictures the user changes come through, and
                // a removed folder (an unplugged card) stops the frames.
                if (clock.ElapsedMilliseconds - lookedAt >= 1000)
                {
                    lookedAt = clock.ElapsedMilliseconds;
                    string now;
                    string[] pics;
                    try
                    {
                        pics = CaptureDeviceDescriptor.Pictures(folder);
                        now = string.Join("|", pics.Select(p => p + File.GetLastWriteTimeUtc(p).Ticks + ":" + new FileInfo(p).Length));
                    }
                    catch { pics = []; now = ""; }
                    if (now != seen)
                    {
                        seen = now;
                        frames = pics.Select(Encode).OfType<byte[]>().ToList();
                        next = 0;
                    }
                }
                if (frames.Count > 0)
                {
                    scope.Buffer.Image = new ArraySegment<byte>(frames[next]);
                    next = (next + 1) % frames.Count;
                    try { arrived(scope); } catch { }
                }
                due += period;
                double wait = due - clock.Elapsed.TotalMilliseconds;
                // A card that falls behind drops frames rather than sending a burst.
                if (wait < -period) due = clock.Elapsed.TotalMilliseconds;
                else if (wait > 0) Thread.Sleep(TimeSpan.FromMilliseconds(wait));
            }
        }

        // One picture as this format delivers it; null for a picture that cannot be read.
        byte[]? Encode(string path)
        {
            try
            {
                var bytes = File.ReadAllBytes(path);
                if (format.PixelFormat != PixelFormats.JPEG && path.EndsWith(".bmp", StringComparison.OrdinalIgnoreCase))
                    return bytes;
                using var ms = new MemoryStream(bytes);
                using var img = Image.FromStream(ms);
                var pf = format.PixelFormat == PixelFormats.RGB32 ? PixelFormat.Format32bppRgb : PixelFormat.Format24bppRgb;
                using var bmp = new Bitmap(format.Width, format.Height, pf);
                using (var g = Graphics.FromImage(bmp)) g.DrawImage(img, 0, 0, format.Width, format.Height);
                if (format.PixelFormat == PixelFormats.JPEG)
                {
                    using var o = new MemoryStream();
                    bmp.Save(o, ImageFormat.Jpeg);
                    return o.ToArray();
                }
                return Dib(bmp, pf == PixelFormat.Format32bppRgb ? 32 : 24);
            }
            catch { return null; }
        }

        // BITMAPINFOHEADER (BI_RGB, positive height) followed by the rows bottom-up, each padded to
        // whole 32-bit words.
        static byte[] Dib(Bitmap bmp, int bpp)
        {
            int w = bmp.Width, h = bmp.Height, stride = ((w * bpp + 31) / 32) * 4;
            var dib = new byte[40 + stride * h];
            BitConverter.TryWriteBytes(dib.AsSpan(0), 40);
            BitConverter.TryWriteBytes(dib.AsSpan(4), w);
            BitConverter.TryWriteBytes(dib.AsSpan(8), h);
            BitConverter.TryWriteBytes(dib.AsSpan(12), (short)1);
            BitConverter.TryWriteBytes(dib.AsSpan(14), (short)bpp);
            BitConverter.TryWriteBytes(dib.AsSpan(20), stride * h);
            var d = bmp.LockBits(new Rectangle(0, 0, w, h), ImageLockMode.ReadOnly, bmp.PixelFormat);
            try
            {
                for (int y = 0; y < h; y++)
                    Marshal.Copy(d.Scan0 + (h - 1 - y) * d.Stride, dib, 40 + y * stride, w * bpp / 8);
            }
            finally { bmp.UnlockBits(d); }
            return dib;
        }
    }
}

namespace FlashCap.Devices
{
    public sealed class DirectShowDevices
    {
        // Read on every enumeration, so a change of the variable or of its folders shows at once.
        public IEnumerable<FlashCap.CaptureDeviceDescriptor> EnumerateDescriptors()
        {
            var root = Environment.GetEnvironmentVariable("MELVEVO_CAPTURE_DIR");
            if (string.IsNullOrEmpty(root) || !Directory.Exists(root)) return [];
            var list = new List<FlashCap.CaptureDeviceDescriptor>();
            foreach (var dir in Directory.GetDirectories(root).OrderBy(d => d, StringComparer.OrdinalIgnoreCase))
            {
                // a folder removed while it is being read is a card unplugged meanwhile
                try { list.Add(new FlashCap.CaptureDeviceDescriptor(dir)); } catch (IOException) { }
            }
            return list;
        }
    }
}
