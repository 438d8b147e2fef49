/*
 * Runs a background loop that opens a DirectShow capture card through FlashCap, converts each
 * delivered buffer into a VideoFrame and raises it to subscribers, while publishing state, frame
 * size and measured fps in public fields. Run polls the settings a few times a second. It calls
 * Open when a card is selected, and Close when the card, format or source changes or when frames
 * stop for 2.5 seconds. Open and Close both bump a generation counter that OnBuffer checks, so
 * callbacks from a device being torn down are dropped. Static helpers share a 20-second cache of
 * device descriptors to list devices and formats and to grab a one-off thumbnail.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using FlashCap;
using FlashCap.Devices;

namespace BrimeDor.Capture;

public sealed class CaptureService
{
    /// <summary>
    /// Volatile because the capture thread and the device callback both write these fields.
    /// </summary>
    public volatile CaptureState State;
    public volatile bool NoSignal;
    public string FormatLabel = "";
    public double Fps;
    /// <summary>
    /// Starts at MinValue and is reset to now in Open, so the 2.5-second stall check in Run does
    /// not fire before the first frame arrives.
    /// </summary>
    public DateTime LastFrameAt = DateTime.MinValue;
    public int FrameW, FrameH;
    public event Action<string>? Log;
    public event Action<VideoFrame>? Frame;

    readonly Settings settings;
    /// <summary>
    /// Holds up to 8 spare frame buffers; poolSize is the size of the most recent allocation, and
    /// buffers of any other size are not kept.
    /// </summary>
    readonly ConcurrentBag<byte[]> pool = new();
    int poolSize;
    long frameIds;

    CaptureDevice? device;
    /// <summary>
    /// Incremented by every Open and Close; each device callback carries the value current when it
    /// was opened and ignores buffers once they differ.
    /// </summary>
    int generation;
    string openId = "", openKey = "";
    int badFrames, goodFrames;
    int fpsCount;
    Stopwatch fpsClock = Stopwatch.StartNew();
    int flatCheck;
    DateTime flatSince = DateTime.MaxValue;
    /// <summary>
    /// Serialises the open-and-start sequence so two opens never overlap.
    /// </summary>
    readonly SemaphoreSlim openGate = new(1, 1);

    public CaptureService(Settings settings) => this.settings = settings;

    // devices of our own are never offered as a capture source
    static bool IsOurs(string? name) => name != null && name.TrimStart().StartsWith("BrileTia", StringComparison.OrdinalIgnoreCase);

    // Enumerating DirectShow is slow; cache for a while, unless the caller forces a fresh look.
    static readonly object enumLock = new();
    static List<CaptureDeviceDescriptor> cache = new();
    static DateTime cacheAt = DateTime.MinValue;

    static List<CaptureDeviceDescriptor> Descriptors(bool refresh)
    {
        lock (enumLock)
        {
            // Returns the same cached list instance for up to 20 seconds unless refresh is set.
            if (!refresh && (DateTime.UtcNow - cacheAt).TotalSeconds < 20) return cache;
            var list = new List<CaptureDeviceDescriptor>();
            try
            {
                // Enumeration errors are swallowed and the possibly empty list is still cached, so
                // a failure reads as no devices until a refresh or 20 seconds pass.
                foreach (var d in new DirectShowDevices().EnumerateDescriptors())
                    if (!IsOurs(d.Name) && d.Identity is not null) list.Add(d);
            }
            catch { }
            cache = list; cacheAt = DateTime.UtcNow;
            return list;
        }
    }

    static string IdOf(CaptureDeviceDescriptor d) => d.Identity?.ToString() ?? "";

    public static List<CaptureDeviceInfo> ListDevices(bool refresh) =>
        Descriptors(refresh).Select(d => new CaptureDeviceInfo(IdOf(d), d.Name)).ToList();

    /// <summary>
    /// Ids match case-insensitively, the same way Run compares openId with the saved id.
    /// </summary>
    static CaptureDeviceDescriptor? Find(string id, bool refresh = false) =>
        Descriptors(refresh).FirstOrDefault(d => string.Equals(IdOf(d), id, StringComparison.OrdinalIgnoreCase));

    // Prefer an uncompressed format; only fall to MJPEG when the card has nothing else.
    static int PixelRank(PixelFormats p) => p switch
    {
        PixelFormats.NV12 => 0,
        PixelFormats.YUYV => 1,
        PixelFormats.UYVY => 2,
        PixelFormats.RGB24 => 3,
        PixelFormats.RGB32 => 4,
        PixelFormats.ARGB32 => 5,
        PixelFormats.JPEG => 8,
        _ => 9,
    };

    static IEnumerable<VideoCharacteristics> Usable(CaptureDeviceDescriptor d) =>
        d.Characteristics.Where(c => c.PixelFormat != PixelFormats.Unknown && c.Width > 0 && c.Height > 0);

    /// <summary>
    /// Rounds to two places, e.g. 60000/1001 gives 59.94; a zero denominator yields 0.
    /// </summary>
    static double FpsOf(VideoCharacteristics c) =>
        c.FramesPerSecond.Denominator != 0 ? Math.Round((double)c.FramesPerSecond.Numerator / c.FramesPerSecond.Denominator, 2) : 0;

    /// <summary>
    /// E.g. 1920x1080 at 30/1 in NV12 gives "1920x1080@30|NV12", since 0.## drops trailing zeros.
    /// </summary>
    static string KeyOf(VideoCharacteristics c) =>
        $"{c.Width}x{c.Height}@{FpsOf(c):0.##}|{c.PixelFormat}";

    public static List<CaptureFormat> ListFormats(string id)
    {
        var d = Find(id);
        if (d is null) return new();
        // Keeps the first entry per key, then orders by pixel area, fps and PixelRank, so the
        // largest, fastest, least compressed format comes first.
        return Usable(d)
            .GroupBy(KeyOf).Select(g => g.First())
            .OrderByDescending(c => c.Width * c.Height)
            .ThenByDescending(FpsOf)
            .ThenBy(c => PixelRank(c.PixelFormat))
            .Select(c => new CaptureFormat(KeyOf(c), c.Width, c.Height, FpsOf(c), c.PixelFormat.ToString(),
                $"{c.Width}x{c.Height} | {FpsOf(c):0.##} fps | {c.PixelFormat}"))
            .ToList();
    }

    public static string DefaultFormatKey(string id)
    {
        var d = Find(id);
        var c = d is null ? null : DefaultFormat(d);
        return c is null ? "" : KeyOf(c);
    }

    // The highest format up to 1080p60, preferring at least 23 fps;
    // if there is none, the smallest format the card has.
    static VideoCharacteristics? DefaultFormat(CaptureDeviceDescriptor d)
    {
        var all = Usable(d).ToList();
        // The 60.5 limit admits both 59.94 and 60. E.g. offers of 2160p30, 1080p60 and 720p60
        // leave 1080p60 and 720p60, and 1080p60 wins on area.
        var soft = all.Where(c => c.Width <= 1920 && c.Height <= 1080 && FpsOf(c) <= 60.5).ToList();
        var smooth = soft.Where(c => FpsOf(c) >= 23).ToList();
        // If every format within the limit is under 23 fps, the slow ones stay eligible rather
        // than falling back.
        if (smooth.Count > 0) soft = smooth;
        if (soft.Count == 0)
            return all.OrderBy(c => c.Width * c.Height).ThenByDescending(FpsOf).ThenBy(c => PixelRank(c.PixelFormat)).FirstOrDefault();
        return soft.OrderByDescending(c => c.Width * c.Height).ThenByDescending(FpsOf).ThenBy(c => PixelRank(c.PixelFormat)).First();
    }

    // the format the user saved, or a sensible default if it is not available any more
    VideoCharacteristics? ChosenFormat(CaptureDeviceDescriptor d)
    {
        // A width of 0 or less means no format has been saved.
        if (settings.CaptureWidth > 0)
        {
            // Fps matches within 0.05 so a saved 59.94 meets the rounded FpsOf value; among
            // matches the saved pixel format wins, then PixelRank.
            var c = Usable(d).Where(c => c.Width == settings.CaptureWidth && c.Height == settings.CaptureHeight &&
                                         Math.Abs(FpsOf(c) - settings.CaptureFps) < 0.05)
                .OrderBy(c => c.PixelFormat.ToString() == settings.CapturePixelFormat ? 0 : 1)
                .ThenBy(c => PixelRank(c.PixelFormat)).FirstOrDefault();
            if (c is not null) return c;
        }
        return DefaultFormat(d);
    }

    byte[] Rent(int size)
    {
        // Buffers of another size are taken out and dropped while searching, so after a resolution
        // change the old-size buffers drain away.
        while (pool.TryTake(out var b))
            if (b.Length == size) return b;
        poolSize = size;
        return GC.AllocateUninitializedArray<byte>(size, pinned: true);
    }

    void Return(byte[] b)
    {
        if (b.Length == poolSize && pool.Count < 8) pool.Add(b);
    }

    unsafe VideoFrame? MakeFrame(ArraySegment<byte> seg)
    {
        var a = seg.Array!;
        int off = seg.Offset, len = seg.Count;
        // 40 bytes is the smallest BITMAPINFOHEADER, so a shorter buffer cannot hold a usable
        // header.
        if (len < 40) return null;

        // MJPEG
        if (a[off] == 0xFF && a[off + 1] == 0xD8)
            return new VideoFrame(Interlocked.Increment(ref frameIds), seg.ToArray());

        int pix; // offset of the bitmap bits inside the buffer
        int hp = off;
        // A buffer starting with "BM" has a 14-byte file header whose field at byte 10 gives where
        // the pixel data starts; otherwise the info header begins at the buffer start.
        if (a[off] == (byte)'B' && a[off + 1] == (byte)'M')
        {
            hp = off + 14;
            pix = off + BitConverter.ToInt32(a, off + 10);
        }
        else pix = -1;

        int hdr = BitConverter.ToInt32(a, hp);
        if (hdr < 40 || hdr > 200) return null; // BITMAPINFOHEADER / V4 / V5

        int w = BitConverter.ToInt32(a, hp + 4);
        int hRaw = BitConverter.ToInt32(a, hp + 8);
        int bpp = BitConverter.ToInt16(a, hp + 14);
        int comp = BitConverter.ToInt32(a, hp + 16);
        // With BI_BITFIELDS and a plain 40-byte header, three 4-byte colour masks sit between
        // header and pixels, hence the extra 12.
        if (pix < 0) pix = hp + hdr + (comp == 3 && hdr == 40 ? 12 : 0);

        bool topDown = hRaw > 0; // a positive height means the rows are stored bottom-up and get flipped
        int h = Math.Abs(hRaw);
        if (w <= 0 || h <= 0 || w > 8192 || h > 8192) return null;
        if (bpp != 24 && bpp != 32) return null; // we only convert uncompressed 24/32-bit
        if (comp != 0 && comp != 3) return null; // BI_RGB / BI_BITFIELDS only (alpha ignored)
        // Rows are padded to 4 bytes, e.g. w=1366 at 24 bpp: (32784+31)/32*4 = 4100 bytes rather
        // than 4098.
        int srcStride = ((w * bpp + 31) / 32) * 4;
        // Computed in long so a large stride times height cannot overflow; frames whose pixels
        // would run past the buffer are rejected.
        if (pix + (long)srcStride * h > off + len) return null;

        // hand the viewer top-down 24-bit with Format24bppRgb's BMP-style stride
        int dstStride = VideoFrame.StrideFor(w);
        var dst = Rent(dstStride * h);
        fixed (byte* sp = a)
        fixed (byte* dp = dst)
        {
            for (int y = 0; y < h; y++)
            {
                // sy maps each destination row to its source row, reversing the order when topDown
                // is set.
                int sy = topDown ? h - 1 - y : y;
                byte* s = sp + pix + (long)sy * srcStride;
                byte* d = dp + (long)y * dstStride;
                // 24-bit rows copy as-is; 32-bit rows keep the first three bytes of each pixel in
                // the same order and drop the fourth.
                if (bpp == 24) Buffer.MemoryCopy(s, d, w * 3, w * 3);
                else for (int x = 0; x < w; x++)
                    {
                        d[x * 3] = s[x * 4];
                        d[x * 3 + 1] = s[x * 4 + 1];
                        d[x * 3 + 2] = s[x * 4 + 2];
                    }
            }
        }
        // Return is handed to the frame as the callback for giving dst back to the pool.
        return new VideoFrame(Interlocked.Increment(ref frameIds), dst, w, h, dstStride, Return);
    }

    /// <summary>
    /// A background thread, so the endless Run loop does not keep the process alive.
    /// </summary>
    public void Start() => new Thread(Run) { IsBackground = true, Name = "capture" }.Start();

    /// <summary>
    /// Only compared against openKey, which is itself WantedKey at open time, so any change to the
    /// saved format triggers a reopen.
    /// </summary>
    string WantedKey() => $"{settings.CaptureWidth}x{settings.CaptureHeight}@{settings.CaptureFps}|{settings.CapturePixelFormat}";

    void Run()
    {
        // Earliest time of the next open attempt; failures and stalls push it 4 seconds ahead.
        var retryAt = DateTime.MinValue;
        while (true)
        {
            try
            {
                if (settings.Source != "capture" || string.IsNullOrEmpty(settings.CaptureId))
                {
                    if (device is not null) Close();
                    State = CaptureState.Off;
                    NoSignal = false;
                    retryAt = DateTime.MinValue;
                    Thread.Sleep(300);
                    continue;
                }

                // changed the card or the format -> reopen
                if (device is not null && (!string.Equals(openId, settings.CaptureId, StringComparison.OrdinalIgnoreCase)
                                           || openKey != WantedKey()))
                {
                    Close();
                    retryAt = DateTime.MinValue;
                }

                if (device is not null)
                {
                    // frames stopped => the card was unplugged or is producing nothing
                    if ((DateTime.UtcNow - LastFrameAt).TotalSeconds > 2.5)
                    {
                        Close();
                        // A fresh enumeration tells an unplugged card apart from one that is
                        // present but silent.
                        bool still = Find(settings.CaptureId, refresh: true) is not null;
                        State = still ? CaptureState.NoSignal : CaptureState.Unplugged;
                        Log?.Invoke(still ? "Capture card stopped sending picture" : "Capture card unplugged");
                        retryAt = DateTime.UtcNow.AddSeconds(4);
                    }
                    Thread.Sleep(200);
                    continue;
                }

                if (DateTime.UtcNow < retryAt) { Thread.Sleep(200); continue; }
                Open();
                // Open leaves device null on every failure path, including the early Unplugged and
                // BadFormat returns.
                if (device is null) retryAt = DateTime.UtcNow.AddSeconds(4);
            }
            catch (Exception e)
            {
                Log?.Invoke("Capture: " + e.Message);
                Thread.Sleep(1000);
            }
        }
    }

    void Open()
    {
        var id = settings.CaptureId;
        State = CaptureState.Connecting;
        var desc = Find(id, refresh: true);
        if (desc is null) { State = CaptureState.Unplugged; return; }
        var chosen = ChosenFormat(desc);
        if (chosen is null) { State = CaptureState.BadFormat; return; }

        openGate.Wait();
        try
        {
            // The lambda below captures gen, tying its callbacks to this open.
            int gen = Interlocked.Increment(ref generation);
            // Counters reset before the device starts, since its callbacks may begin as soon as it
            // opens.
            badFrames = goodFrames = 0;
            fpsCount = 0; fpsClock.Restart();
            flatSince = DateTime.MaxValue; flatCheck = 0;
            NoSignal = false;
            LastFrameAt = DateTime.UtcNow;

            // The blocking waits time out after 10 seconds; a TimeoutException lands in the catch
            // below and reports Busy.
            var dev = desc.OpenAsync(chosen, TranscodeFormats.Auto, false, 2,
                scope => OnBuffer(gen, scope))
                .WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();
            // Held from here, so Close releases a device that opened but failed to start.
            device = dev;
            dev.StartAsync().WaitAsync(TimeSpan.FromSeconds(10)).GetAwaiter().GetResult();

            openId = id;
            openKey = WantedKey();
            FrameW = chosen.Width; FrameH = chosen.Height;
            FormatLabel = $"{chosen.Width}x{chosen.Height} | {FpsOf(chosen):0.##} fps | {chosen.PixelFormat}";
            Log?.Invoke($"Capture card opened: {desc.Name} {FormatLabel}");
        }
        catch (Exception e)
        {
            Log?.Invoke("Capture card could not be opened (busy?): " + e.Message);
            State = CaptureState.Busy;
            // Close disposes the device if it had been assigned and bumps generation again.
            Close();
        }
        finally { openGate.Release(); }
    }

    void Close()
    {
        var dev = device;
        device = null;
        // Bumping generation before stopping makes callbacks still in flight return early.
        Interlocked.Increment(ref generation);
        if (dev is null) return;
        try
        {
            // Stop and dispose run off this thread with at most a 3-second wait, so a hung driver
            // cannot block the capture loop for long.
            Task.Run(async () =>
            {
                try { await dev.StopAsync(); } catch { }
                try { await dev.DisposeAsync(); } catch { }
            }).Wait(3000);
        }
        catch { }
        // Only reached when a device was closed; the early return leaves Fps as it was.
        Fps = 0;
    }

    void OnBuffer(int gen, PixelBufferScope scope)
    {
        if (gen != generation) return; // frame that arrived while we were closing
        VideoFrame? frame;
        try { frame = MakeFrame(scope.Buffer.ReferImage()); }
        catch { frame = null; }
        if (frame is null)
        {
            // More than 30 failed conversions with no good frame since the open mark the format as
            // unreadable; after one good frame failures are only skipped.
            if (Interlocked.Increment(ref badFrames) > 30 && goodFrames == 0)
                State = CaptureState.BadFormat;
            return;
        }

        goodFrames++;
        LastFrameAt = DateTime.UtcNow;
        FrameW = frame.Width; FrameH = frame.Height;
        State = CaptureState.Running;

        fpsCount++;
        if (fpsClock.ElapsedMilliseconds >= 1000)
        {
            // E.g. 61 frames over 1017 ms gives 59.98 fps.
            Fps = fpsCount * 1000.0 / fpsClock.ElapsedMilliseconds;
            fpsCount = 0; fpsClock.Restart();
        }

        // a card with no recognised source still delivers frames, but they are (almost) black.
        // That counts as NO SIGNAL rather than RUNNING, and our own stream ignores such frames.
        if (Interlocked.Increment(ref flatCheck) % 6 == 0 && frame.IsRaw)
        {
            // Sampled on every 6th raw frame; the picture must stay flat for more than 2 seconds
            // before NoSignal is set, and one non-flat sample clears it.
            if (frame.IsFlat())
            {
                if (flatSince == DateTime.MaxValue) flatSince = DateTime.UtcNow;
                NoSignal = (DateTime.UtcNow - flatSince).TotalSeconds > 2;
            }
            else { flatSince = DateTime.MaxValue; NoSignal = false; }
        }

        // The handler is read once so an unsubscribe between check and call cannot cause a null
        // call; with no subscriber the frame is disposed here.
        var f = Frame;
        if (f is null) frame.Dispose();
        else f(frame); // subscriber owns it
    }

    // ---- thumbnail / check camera -------------------------------------------------

    // Opens the card briefly, grabs one frame and encodes it. null => could not grab.
    public static (byte[]? jpeg, string? error) Thumbnail(string id, Settings settings)
    {
        var desc = Find(id, refresh: true);
        if (desc is null) return (null, "gone");

        var all = Usable(desc).ToList();
        // Picks the smallest format at least 640 wide, or else the largest format available.
        VideoCharacteristics? chosen =
            all.Where(c => c.Width >= 640).OrderBy(c => c.Width * c.Height).ThenBy(c => PixelRank(c.PixelFormat)).ThenByDescending(FpsOf).FirstOrDefault()
            ?? all.OrderByDescending(c => c.Width * c.Height).FirstOrDefault();
        if (chosen is null) return (null, "busy");

        // a throwaway instance, only used to convert the grabbed frame
        var svc = new CaptureService(settings);
        var got = new TaskCompletionSource<VideoFrame?>();
        int seen = 0;
        CaptureDevice? dev = null;
        try
        {
            dev = desc.OpenAsync(chosen, TranscodeFormats.Auto, false, 2, scope =>
            {
                // The first two buffers are skipped, and once a frame has been taken later buffers
                // are ignored.
                if (Interlocked.Increment(ref seen) < 3 || got.Task.IsCompleted) return;
                VideoFrame? f = null;
                try { f = svc.MakeFrame(scope.Buffer.ReferImage()); } catch { }
                if (f is null) return;
                if (!got.TrySetResult(f)) f.Dispose(); // we gave up waiting — don't leak the frame
            }).WaitAsync(TimeSpan.FromSeconds(6)).GetAwaiter().GetResult();
            dev.StartAsync().WaitAsync(TimeSpan.FromSeconds(6)).GetAwaiter().GetResult();

            // a card that opened but never delivers a frame must not hang the caller
            if (!got.Task.Wait(4000)) return (null, "busy");
            var frame = got.Task.Result!;
            try { return (frame.ToJpeg(320, 80), null); }
            finally { frame.Dispose(); }
        }
        catch { return (null, "busy"); }
        finally
        {
            if (dev is not null)
            {
                try
                {
                    // Same bounded stop-and-dispose as Close, run whether the grab succeeded or
                    // not.
                    Task.Run(async () =>
                    {
                        try { await dev.StopAsync(); } catch { }
                        try { await dev.DisposeAsync(); } catch { }
                    }).Wait(3000);
                }
                catch { }
            }
        }
    }
}
