/*
 * Tests capture-card handling in which each folder under a temporary root named by
 * `MELVEVO_CAPTURE_DIR` is a card, and the image files inside it are its frames. `Card` writes
 * such a folder, and `Join` builds `Settings`, `CaptureService` and `PictureSource` for one card,
 * optionally with one listed format. The tests then poll the service's state, the source's status
 * JSON and frames. They cover listing, format order and defaults, frame rate, thumbnails,
 * no-signal and unplug detection, the "none" route, picture orientation across pixel formats, and
 * the refusal of malformed BMP files. `Dispose` idles every service that `Join` started before it
 * deletes the root.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Text.Json;
using BrimeDor;
using BrimeDor.Camera;
using BrimeDor.Capture;
using Xunit;

// Capture cards (jobs 26, 28) through the FlashCap stand-in: each folder under MELVEVO_CAPTURE_DIR
// is a card whose pictures are its input. PictureSource.Start is left out: it only drives the USB lane.
public class CaptureTests : IDisposable
{
    /// <summary>
    /// A unique root per instance, named from a fresh Guid.
    /// </summary>
    readonly string root = Path.Combine(Path.GetTempPath(), "mv-cap-" + Guid.NewGuid().ToString("N"));
    readonly string? before = Environment.GetEnvironmentVariable("MELVEVO_CAPTURE_DIR");
    /// <summary>
    /// Every `Settings` made by `Join`, kept so that `Dispose` can clear their card choice.
    /// </summary>
    readonly List<Settings> used = new();

    public CaptureTests() { Directory.CreateDirectory(root); Environment.SetEnvironmentVariable("MELVEVO_CAPTURE_DIR", root); }

    public void Dispose()
    {
        foreach (var s in used) s.CaptureId = ""; // each service's loop closes its card and idles
        // Gives the loops time to close their cards before the folder is deleted.
        Thread.Sleep(500);
        Environment.SetEnvironmentVariable("MELVEVO_CAPTURE_DIR", before);
        // Deletion is best effort; any error is swallowed.
        try { Directory.Delete(root, true); } catch { }
    }

    /// <summary>
    /// A byte array is written as it is; a `Bitmap` is saved as JPEG for a .jpg name and as PNG
    /// otherwise, and then disposed.
    /// </summary>
    string Card(string name, params (string file, object pic)[] pics)
    {
        var dir = Path.Combine(root, name);
        Directory.CreateDirectory(dir);
        foreach (var (file, pic) in pics)
        {
            var path = Path.Combine(dir, file);
            if (pic is byte[] b) File.WriteAllBytes(path, b);
            else using (var bmp = (Bitmap)pic) bmp.Save(path, file.EndsWith(".jpg") ? ImageFormat.Jpeg : ImageFormat.Png);
        }
        // `ListDevices(true)` is called once the files exist; its result is not used here.
        CaptureService.ListDevices(true);
        return dir;
    }

    // top half red, bottom half blue
    static Bitmap Pic(int w, int h, bool black = false)
    {
        // Always 24-bit, so the PNG written from it is RGB.
        var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bmp);
        g.Clear(black ? Color.Black : Color.Blue);
        if (!black) g.FillRectangle(Brushes.Red, 0, 0, w, h / 2);
        return bmp;
    }

    // the same picture as a .bmp file written by hand, with a gap before the pixels
    static byte[] BmpFile(int w, int h, int bpp, bool topDown, int gap)
    {
        // Each row is padded to a multiple of 4 bytes: 30 pixels at 24 bpp are 720 bits, giving
        // (720+31)/32 = 23 words, or 92 bytes, which is 2 bytes of padding. The pixels start after
        // the 14-byte file header and the 40-byte info header, plus `gap`.
        int stride = ((w * bpp + 31) / 32) * 4, off = 54 + gap;
        var b = new byte[off + stride * h];
        // Standard BMP fields: the "BM" signature, file size at 2, pixel offset at 10, header size
        // 40 at 14, width at 18, height at 22 (negative for top-down), planes at 26, bits per
        // pixel at 28. Compression at 30 stays 0.
        b[0] = (byte)'B'; b[1] = (byte)'M';
        BitConverter.TryWriteBytes(b.AsSpan(2), b.Length);
        BitConverter.TryWriteBytes(b.AsSpan(10), off);
        BitConverter.TryWriteBytes(b.AsSpan(14), 40);
        BitConverter.TryWriteBytes(b.AsSpan(18), w);
        BitConverter.TryWriteBytes(b.AsSpan(22), topDown ? -h : h);
        b[26] = 1; b[28] = (byte)bpp;
        for (int y = 0; y < h; y++)
            for (int x = 0; x < w; x++)
            {
                // Bottom-up files store the last row first, so row y sits at h-1-y.
                int o = off + (topDown ? y : h - 1 - y) * stride + x * bpp / 8;
                // Pixels are in BGR order, so o+2 is red and o is blue; the top half is red and
                // the bottom half blue. For 32 bpp the fourth byte stays 0.
                if (y < h / 2) b[o + 2] = 255; else b[o] = 255;
            }
        return b;
    }

    (PictureSource src, CaptureService cap, Settings s) Join(string id, string key = "")
    {
        var s = new Settings { Source = "capture", CaptureId = id };
        used.Add(s);
        if (key != "")
        {
            // `Single` throws unless exactly one listed format has this key; its size, rate and
            // pixel format go into the settings.
            var f = CaptureService.ListFormats(id).Single(x => x.Key == key);
            s.CaptureWidth = f.Width; s.CaptureHeight = f.Height; s.CaptureFps = f.Fps; s.CapturePixelFormat = f.Pixel;
        }
        var cap = new CaptureService(s);
        // A disabled camera lane keeps the source off USB.
        var src = new PictureSource(new CameraService { Disabled = true }, cap, s);
        cap.Start();
        return (src, cap, s);
    }

    /// <summary>
    /// Polls every 50 ms and checks once more after the deadline, so a condition that turns true at
    /// the last moment still counts.
    /// </summary>
    static bool Until(Func<bool> ok, double seconds = 8)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (DateTime.UtcNow < end) { if (ok()) return true; Thread.Sleep(50); }
        return ok();
    }

    /// <summary>
    /// Serialises whatever `Status` returns, so tests read its fields by their JSON names.
    /// </summary>
    static JsonElement Status(PictureSource src) => JsonSerializer.SerializeToElement(src.Status());
    static string Csvc(PictureSource src) => Status(src).GetProperty("csvc").GetString()!;

    [Fact]
    public Task Devices_AreTheFoldersButNotOurOwnCamera() => Task.Run(() =>
    {
        var b = Card("Cam B", ("a.png", Pic(64, 48)));
        var a = Card("Cam A", ("a.png", Pic(64, 48)));
        Card("BrileTia Camera", ("a.png", Pic(64, 48)));
        var list = CaptureService.ListDevices(true);
        // Folders are made B before A, yet the list comes back sorted by name, and the third
        // folder is not in it.
        Assert.Equal(new[] { ("Cam A", a), ("Cam B", b) }, list.Select(d => (d.Name, d.Id)));
    });

    [Fact]
    public Task Formats_BiggestFirst_DefaultUpTo1080p60_ElseSmallest() => Task.Run(() =>
    {
        var big = Card("Big", ("1.png", Pic(2560, 1440)), ("2.jpg", Pic(1280, 720)));
        var uhd = Card("Uhd", ("1.png", Pic(3840, 2160)));
        var f = CaptureService.ListFormats(big);
        // The largest format comes first. The PNG card lists RGB24 at 60 fps, and the JPEG file
        // gives a 30 fps JPEG format.
        Assert.Equal("2560x1440@60|RGB24", f[0].Key);
        Assert.Equal("1280x720 | 30 fps | JPEG", f.Single(x => x.Key == "1280x720@30|JPEG").Label);
        // The default is the largest format up to 1080p60, here 1280x720@60. A card with only
        // bigger formats falls back to its smallest, which for the one-format card is
        // 3840x2160@60. A missing folder lists nothing.
        Assert.Equal("1280x720@60|RGB24", CaptureService.DefaultFormatKey(big));
        Assert.Equal("3840x2160@60|RGB24", CaptureService.DefaultFormatKey(uhd));
        Assert.Empty(CaptureService.ListFormats(Path.Combine(root, "nothing")));
    });

    [Fact]
    public Task Chosen_FramesArriveAtItsFormatAndRate() => Task.Run(() =>
    {
        var (src, cap, _) = Join(Card("Cam", ("a.png", Pic(640, 360))), "640x360@30|RGB32");
        Assert.True(Until(() => src.CaptureActive));
        // Leaves time for the frame rate to be measured over more than two seconds; the 24..36
        // range allows for timing jitter around 30.
        Thread.Sleep(2200);
        var st = Status(src);
        Assert.Equal("ok", src.CameraStatus());
        Assert.Equal("640x360 | 30 fps | RGB32", st.GetProperty("captureBadge").GetString());
        Assert.Equal(640, st.GetProperty("captureW").GetInt32());
        Assert.InRange(src.Fps, 24, 36);
        Assert.InRange(cap.Fps, 24, 36);
        using var held = src.Acquire();
        // A JPEG always begins FF D8, so the second byte shows the held frame encodes.
        Assert.Equal(0xD8, held!.ToJpeg(320, 80)[1]);
    });

    [Fact]
    public Task Thumbnail_OfAnotherCardIsAJpeg_OfAGoneOneIsGone() => Task.Run(() =>
    {
        // Another card's thumbnail comes back as JPEG bytes 320 wide from an 800-wide picture, and
        // a missing folder gives the error "gone".
        var (jpg, err) = CaptureService.Thumbnail(Card("Other", ("a.png", Pic(800, 600))), new Settings());
        Assert.Null(err);
        using (var img = Image.FromStream(new MemoryStream(jpg!))) Assert.Equal(320, img.Width);
        Assert.Equal("gone", CaptureService.Thumbnail(Path.Combine(root, "nothing"), new Settings()).error);
    });

    [Fact]
    public Task BlackPicture_IsNoSignalAfterAboutTwoSeconds() => Task.Run(() =>
    {
        var (src, _, _) = Join(Card("Dark", ("a.png", Pic(320, 240, black: true))));
        Assert.True(Until(() => src.CaptureActive));
        // An all-black card is first reported "ok" and turns to "noSignal" within the 8 s poll.
        Assert.Equal("ok", Csvc(src));
        Assert.True(Until(() => Csvc(src) == "noSignal"));
    });

    [Fact]
    public Task SilentCardIsNoSignal_RemovedCardIsUnplugged() => Task.Run(() =>
    {
        var dir = Card("Cam", ("a.png", Pic(320, 240)));
        var (src, cap, _) = Join(dir);
        Assert.True(Until(() => src.CaptureActive));
        // Removing the only picture leaves the card present but silent (`NoSignal`); removing its
        // folder makes it "unplugged" and drops it from the list.
        File.Delete(Path.Combine(dir, "a.png"));
        Assert.True(Until(() => cap.State == CaptureState.NoSignal));
        Directory.Delete(dir, true);
        Assert.True(Until(() => Csvc(src) == "unplugged"));
        Assert.Empty(CaptureService.ListDevices(true));

        // A second card, unplugged straight from the active state.
        var dir2 = Card("Cam2", ("a.png", Pic(320, 240)));
        (src, _, _) = Join(dir2);
        Assert.True(Until(() => src.CaptureActive));
        Directory.Delete(dir2, true);
        Assert.True(Until(() => Csvc(src) == "unplugged"));
    });

    [Fact]
    public Task None_ClearsTheChoiceAndClosesTheCard() => Task.Run(() =>
    {
        // Uses the process-wide shared app, so its settings change for other users of
        // `App.Shared`.
        var a = App.Shared;
        a.Settings.UsbCameraId = "sony"; a.Settings.Source = "capture"; a.Settings.CaptureId = Card("Cam", ("a.png", Pic(320, 240)));
        Assert.True(Until(() => a.Picture.CaptureActive));
        a.Post("/api/cameras/none");
        Assert.True(Until(() => a.Capture.State == CaptureState.Off));
        // `LastFrameAt` staying the same over 500 ms shows no frames arrive after the card is
        // closed.
        var last = a.Capture.LastFrameAt;
        Thread.Sleep(500);
        Assert.Equal(last, a.Capture.LastFrameAt);
        Assert.Equal("none", a.Picture.CameraStatus());
        // The route also clears the USB camera id and sets `UsbCameraNone`.
        Assert.Equal(("", true), (a.Settings.UsbCameraId, a.Settings.UsbCameraNone));
    });

    [Theory]
    [InlineData("a.png", "RGB24")]   // bare DIB, 24-bit bottom-up, padded rows
    [InlineData("a.png", "RGB32")]   // bare DIB, 32-bit bottom-up
    [InlineData("a.jpg", "JPEG")]
    [InlineData("td24.bmp", "RGB24")] // BM file, 24-bit top-down, pixels after a gap
    [InlineData("bu32.bmp", "RGB24")] // BM file, 32-bit bottom-up
    public Task Frames_ComeOutTopDownWhateverTheCardSends(string file, string pixel) => Task.Run(() =>
    {
        // Every case is 30x20 with a red top half and a blue bottom half; the two .bmp cases are
        // written by hand, and the rest are saved from `Pic`.
        object pic = file == "td24.bmp" ? BmpFile(30, 20, 24, true, 10) : file == "bu32.bmp" ? BmpFile(30, 20, 32, false, 0) : Pic(30, 20);
        var (src, _, _) = Join(Card("Cam", (file, pic)), "30x20@30|" + pixel);
        Assert.True(Until(() => src.CaptureActive));
        using var f = src.Acquire()!;
        // Only the JPEG card gives a frame that is not raw.
        Assert.Equal(pixel != "JPEG", f.IsRaw);
        // `Scaled(0)` keeps the full 30x20 size here.
        using var bmp = f.Scaled(0);
        Assert.Equal((30, 20), (bmp.Width, bmp.Height));
        // Row 4 lies in the red top half (rows 0–9) and row 15 in the blue bottom half. The loose
        // thresholds allow for JPEG colour error.
        Color top = bmp.GetPixel(15, 4), bottom = bmp.GetPixel(15, 15);
        Assert.True(top.R > 200 && top.B < 60 && bottom.B > 200 && bottom.R < 60, $"{top} {bottom}");
    });

    [Theory]
    [InlineData("stub")]      // shorter than any header
    [InlineData("core")]      // 12-byte BITMAPCOREHEADER
    [InlineData("bpp16")]
    [InlineData("rle")]
    [InlineData("wide")]      // wider than 8192
    [InlineData("truncated")] // rows run past the end
    public Task BadHeaders_AreRefusedAndTheCardIsBadFormat(string kind) => Task.Run(() =>
    {
        // Each case spoils one part of a valid 24-bit file: cut to 30 bytes, header size 12, 16
        // bpp, compression 1, width 9000, or the last 10 bytes removed so the final row is
        // incomplete.
        var b = BmpFile(30, 20, 24, false, 0);
        switch (kind)
        {
            case "stub": b = b[..30]; break;
            case "core": b[14] = 12; break;
            case "bpp16": b[28] = 16; break;
            case "rle": b[30] = 1; break;
            case "wide": BitConverter.TryWriteBytes(b.AsSpan(18), 9000); break;
            case "truncated": b = b[..^10]; break;
        }
        var (src, cap, _) = Join(Card("Cam", ("a.bmp", b)));
        // A refused file moves the card to `BadFormat`, shown as "badFormat", and no frame is ever
        // available.
        Assert.True(Until(() => cap.State == CaptureState.BadFormat));
        Assert.Equal("badFormat", Csvc(src));
        Assert.Null(src.Acquire());
    });
}
