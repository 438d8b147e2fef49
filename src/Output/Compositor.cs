using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Drawing.Text;
using System.Runtime.InteropServices;
using BrimeDor.AI;
using BrimeDor.Camera;
using BrimeDor.Capture;

namespace BrimeDor.Output;

/// <summary>The output: one thread draws every frame at settings.Width x Height x Fps - the live
/// picture with its effects, or the screen that is on - and hands it to the virtual camera, the
/// recorder and the panel's preview.</summary>
public sealed class Compositor
{
    readonly PictureSource src;
    readonly Settings settings;
    public FaceService? Faces { get; set; }
    public Segmenter? Segmenter { get; set; }
    public ScreenShare? Sharer { get; set; }
    public event Action<string>? Log;

    public double OutFps, OutTargetFps;
    public int OutW, OutH;
    public volatile string DrawError = "";
    public volatile bool ShowingLive, ViewerConnected;
    /// <summary>"" = the live camera.</summary>
    public volatile string ShownId = "", ShownReason = "";
    public double ShownSeconds;
    public Recorder Recorder { get; } = new();
    /// <summary>Moves on with every new PreviewJpeg; read with Interlocked.</summary>
    public long PreviewCounter;
    public volatile byte[]? PreviewJpeg;

    Thread? thread;
    volatile bool restart;
    long previewAt = long.MinValue, previewSeen = long.MinValue;

    readonly Cleanup cleanup = new();
    readonly Backgrounds backgrounds = new();

    // The camera layer (picture + effects) of the last frame that had a picture; RenderThumb and
    // the "picture" look freeze it, so it is only touched under liveGate.
    readonly object liveGate = new();
    Bitmap? live;
    bool liveValid;

    // What is on air and what it came from, for the transition between them.
    sealed class Layer : IDisposable
    {
        public string Id = "";
        public Bitmap? Frozen, Bg;
        public string BgKey = "";
        public long Since = Stopwatch.GetTimestamp();
        public void Dispose() { Frozen?.Dispose(); Bg?.Dispose(); }
    }
    Layer cur = new(), prev = new();
    long transStart;
    string transKind = "cut";
    DateTime awaySince = DateTime.MaxValue;

    const string Family = "Segoe UI";
    const double TransSeconds = 0.6;

    public Compositor(PictureSource src, CameraService cam, Settings settings)
    {
        this.src = src; this.settings = settings;
        Recorder.Log += s => Log?.Invoke(s);
    }

    public void Start()
    {
        if (thread != null) return;
        thread = new Thread(Run) { IsBackground = true, Name = "compositor", Priority = ThreadPriority.AboveNormal };
        thread.Start();
    }

    /// <summary>Picks up a new size or rate: the virtual camera is made again for it.</summary>
    public void Restart() => restart = true;

    /// <summary>Shows the last screen for a moment with its transition in and out, or plays the
    /// entrance of the screen that is on again; settings are left as they are.</summary>
    public void PreviewTransition() => Interlocked.Exchange(ref previewAt, Stopwatch.GetTimestamp());

    static double Since(long ts) => Stopwatch.GetElapsedTime(ts).TotalSeconds;

    void Run()
    {
        while (true)
        {
            restart = false;
            int W = settings.Width, H = settings.Height, fps = settings.Fps;
            OutW = W; OutH = H; OutTargetFps = fps;
            IntPtr vcam = IntPtr.Zero;
            try
            {
                vcam = VirtualCamera.Create(W, H, fps);
                Log?.Invoke(vcam != IntPtr.Zero ? $"Output {W}x{H} at {fps} fps" : "Virtual camera driver missing - output to the preview only");
            }
            catch (Exception e) { Log?.Invoke("Virtual camera failed: " + e.Message); }
            // A recording can't take frames of another size or rate: it is saved and goes on in a new file.
            if (Recorder.Active && !Recorder.Matches(W, H, fps)) { Recorder.Stop(); Recorder.Start(settings.VideoFolder, W, H, fps); }

            // The driver and the recorder take packed top-down BGR rows.
            var packed = new byte[W * H * 3];
            var pin = GCHandle.Alloc(packed, GCHandleType.Pinned);
            IntPtr ptr = pin.AddrOfPinnedObject();
            using var frame = new Bitmap(W, H, PixelFormat.Format24bppRgb);
            lock (liveGate)
            {
                // The old camera layer is kept at the new size, so a screen still has a picture to freeze.
                var nl = new Bitmap(W, H, PixelFormat.Format24bppRgb);
                if (live != null) { using (var g = Graphics.FromImage(nl)) g.DrawImage(live, new Rectangle(0, 0, W, H)); live.Dispose(); }
                live = nl;
            }
            // The screen that is on stays on; its background is made again at the new size.
            cur.Bg?.Dispose(); cur.Bg = null; cur.BgKey = "";
            prev.Dispose(); prev = new Layer();
            transStart = 0;

            long period = Stopwatch.Frequency / fps, next = Stopwatch.GetTimestamp(), lastPreview = 0;
            int count = 0; long countAt = Stopwatch.GetTimestamp();
            while (!restart)
            {
                try { Draw(frame, W, H); DrawError = ""; }
                catch (Exception e) { DrawError = e.Message; }

                var d = frame.LockBits(new Rectangle(0, 0, W, H), ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
                for (int y = 0; y < H; y++) Marshal.Copy(d.Scan0 + y * d.Stride, packed, y * W * 3, W * 3);
                frame.UnlockBits(d);

                try
                {
                    if (vcam != IntPtr.Zero) { VirtualCamera.Send(vcam, ptr); ViewerConnected = VirtualCamera.IsConnected(vcam); }
                    else ViewerConnected = false;
                }
                catch (Exception e) { DrawError = "virtual camera: " + e.Message; }
                if (Recorder.Active) Recorder.Push(ptr, W, H);

                long now = Stopwatch.GetTimestamp();
                // The panel's picture needs far less than the output: about 12 a second, 640 wide.
                if (now - lastPreview >= Stopwatch.Frequency / 12)
                {
                    lastPreview = now;
                    using var small = new Bitmap(640, 640 * H / W, PixelFormat.Format24bppRgb);
                    using (var g = Graphics.FromImage(small)) { g.InterpolationMode = InterpolationMode.Bilinear; g.DrawImage(frame, new Rectangle(0, 0, small.Width, small.Height)); }
                    PreviewJpeg = VideoFrame.Jpeg(small, 75);
                    Interlocked.Increment(ref PreviewCounter);
                }

                count++;
                double dt = Stopwatch.GetElapsedTime(countAt).TotalSeconds;
                if (dt >= 1) { OutFps = count / dt; count = 0; countAt = Stopwatch.GetTimestamp(); }

                // Paced to the clock; a frame that ran long doesn't make the next ones rush.
                next += period;
                long wait = next - Stopwatch.GetTimestamp();
                if (wait > 0) Thread.Sleep(TimeSpan.FromTicks(wait * TimeSpan.TicksPerSecond / Stopwatch.Frequency));
                else if (-wait > period) next = Stopwatch.GetTimestamp();
            }
            VirtualCamera.Delete(vcam);
            pin.Free();
        }
    }

    /// <summary>Which screen goes out and why: the screen put on by hand first, then no picture,
    /// then the face rules (FaceService already ranks stranger over stand-up over away).
    /// ("", "") = the live camera.</summary>
    public static (string Id, string Reason) Pick(Settings s, bool noPicture, string cover, double awaySeconds)
    {
        if (s.FindScreen(s.ActiveScreen) != null) return (s.ActiveScreen, "manual");
        var r = s.Rules;
        (string, string) Rule(string id, string why) => s.FindScreen(id) != null ? (id, why) : ("", "");
        // Without a picture the face rules see nothing new, so their last answer is stale.
        if (noPicture) return Rule(r.NoSignal, "noSignal");
        if (cover == "away" && r.LongAwayMinutes > 0 && s.FindScreen(r.LongAwayScreen) != null && awaySeconds >= r.LongAwayMinutes * 60.0)
            return (r.LongAwayScreen, "longAway");
        return cover switch
        {
            // "standby" and "both" cover others beside you with no Stranger rule: the privacy screen.
            "stranger" => Rule(r.Stranger is "" ? "privacy" : r.Stranger, "stranger"),
            "standUp" => Rule(r.StandUp, "standUp"),
            "away" => Rule(r.Away, "away"),
            _ => ("", ""),
        };
    }

    /// <summary>The timer's text: counting down from TimerMinutes (stopping at 0), else up.</summary>
    public static string TimerText(ScreenDef s, double seconds)
    {
        int t = s.TimerMinutes > 0 ? (int)Math.Ceiling(Math.Max(0, s.TimerMinutes * 60 - seconds)) : (int)seconds;
        return t >= 3600 ? $"{t / 3600}:{t / 60 % 60:00}:{t % 60:00}" : $"{t / 60:00}:{t % 60:00}";
    }

    void Draw(Bitmap frame, int W, int H)
    {
        var faces = Faces;
        string cover = faces != null && faces.Cover ? faces.Reason : "";
        if (cover == "away") { if (awaySince == DateTime.MaxValue) awaySince = DateTime.UtcNow; }
        else awaySince = DateTime.MaxValue;
        bool noPicture = !src.HasPicture || (settings.Source == "capture" && src.Capture.NoSignal);
        var (id, reason) = Pick(settings, noPicture, cover, awaySince == DateTime.MaxValue ? 0 : (DateTime.UtcNow - awaySince).TotalSeconds);

        // A preview shows the last screen for a moment; over a screen that is on, it plays that
        // screen's entrance again.
        long pv = Interlocked.Read(ref previewAt);
        if (pv != long.MinValue && Since(pv) < 3)
        {
            if (id == "") { id = settings.FindScreen(settings.LastScreen)?.Id ?? "brb"; reason = "preview"; }
            else if (pv != previewSeen && id == cur.Id)
            {
                prev.Dispose(); prev = new Layer();
                transStart = Stopwatch.GetTimestamp();
                transKind = TransitionOf(id);
            }
            previewSeen = pv;
        }

        if (id != cur.Id) Switch(id, W, H);
        ShownId = id; ShownReason = reason;
        ShownSeconds = Since(cur.Since);

        double p = transStart == 0 ? 1 : Math.Min(1, Since(transStart) / (transKind == "shutter" ? TransSeconds * 1.4 : TransSeconds));
        bool moving = p < 1 && transKind != "cut";
        bool needLive = cur.Id == "" || (moving && prev.Id == "") || BlurLook(cur.Id) || (moving && BlurLook(prev.Id));
        bool havePic = needLive && DrawCamera(W, H);
        ShowingLive = cur.Id == "" && havePic;

        if (!moving) { DrawLayer(frame, cur, havePic, W, H); return; }
        using var a = new Bitmap(W, H, PixelFormat.Format24bppRgb);
        using var b = new Bitmap(W, H, PixelFormat.Format24bppRgb);
        DrawLayer(a, prev, havePic, W, H);
        DrawLayer(b, cur, havePic, W, H);
        using var g = Graphics.FromImage(frame);
        Mix(g, a, b, transKind, (float)(p * p * (3 - 2 * p)), W, H);
    }

    bool BlurLook(string id) => settings.FindScreen(id) is { } s && s.Look == "blur" && s.Image == "";

    // A screen goes on (or off): the old one stays for the transition; a screen freezes the last
    // live picture as it comes on.
    void Switch(string to, int W, int H)
    {
        prev.Dispose();
        prev = cur;
        cur = new Layer { Id = to, Frozen = to == "" ? null : Snapshot(W, H) };
        // Its background first (recolouring takes a while), so the transition plays from its start.
        Prepare(cur, W, H);
        transStart = Stopwatch.GetTimestamp();
        // Coming on: the new screen's transition; going back to live: the leaving screen's.
        transKind = TransitionOf(to != "" ? to : prev.Id);
    }

    string TransitionOf(string id) => settings.FindScreen(id)?.Transition is { Length: > 0 } t ? t : "fade";

    /// <summary>The camera layer of this frame into `live`; false when there is no picture.</summary>
    bool DrawCamera(int W, int H)
    {
        using var f = src.Acquire();
        if (f == null || f.Width <= 0 || f.Height <= 0) return false;
        // Cover-crop: the picture fills the frame, the longer side is cut evenly.
        int cw = Math.Max(W, (int)Math.Ceiling(f.Width * (double)H / f.Height));
        using var pic = f.Scaled(cw);
        int ox = (W - pic.Width) / 2, oy = (H - pic.Height) / 2;
        bool mirror = settings.Mirror;
        lock (liveGate)
        {
            var bmp = live!;
            if (pic.Width == W && pic.Height == H) Copy(pic, bmp);
            else
                using (var g = Graphics.FromImage(bmp))
                {
                    g.CompositingMode = CompositingMode.SourceCopy;
                    g.DrawImage(pic, new Rectangle(ox, oy, pic.Width, pic.Height));
                }
            if (mirror) bmp.RotateFlip(RotateFlipType.RotateNoneFlipX);
            if (settings.HideAreasOn) cleanup.Apply(bmp, settings.HideAreas);

            // Other people's bodies, from the face finder's picture into this frame.
            var faces = Faces;
            var regions = new List<RectangleF>();
            if (faces != null && faces.HideRegions is { Count: > 0 } hr && faces.FrameW > 0)
            {
                float k = pic.Width / (float)faces.FrameW;
                foreach (var r in hr)
                {
                    float x = ox + r.X * k, w = r.Width * k;
                    regions.Add(new RectangleF(mirror ? W - x - w : x, oy + r.Y * k, w, r.Height * k));
                }
            }
            var matte = Segmenter?.Current;
            if (settings.Effects.Background == "blur" && matte != null)
            {
                var m = matte.Data;
                if (mirror)
                {
                    m = new float[m.Length];
                    for (int y = 0; y < matte.H; y++)
                        for (int x = 0; x < matte.W; x++) m[y * matte.W + x] = matte.Data[y * matte.W + matte.W - 1 - x];
                }
                // With the room blurred, the others simply become part of the blurred room.
                backgrounds.Apply(bmp, m, matte.W, matte.H, "blur", settings.Effects.Blur, null, regions);
            }
            else if (regions.Count > 0)
            {
                using var g = Graphics.FromImage(bmp);
                foreach (var r in regions) g.FillRectangle(Brushes.Black, r);
            }
            liveValid = true;
        }
        return true;
    }

    /// <summary>The last camera layer at w x h, or null when there has never been a picture.</summary>
    Bitmap? Snapshot(int w, int h)
    {
        lock (liveGate)
        {
            if (!liveValid || live == null) return null;
            var b = new Bitmap(w, h, PixelFormat.Format24bppRgb);
            using var g = Graphics.FromImage(b);
            g.InterpolationMode = InterpolationMode.HighQualityBilinear;
            g.DrawImage(live, new Rectangle(0, 0, w, h));
            return b;
        }
    }

    /// <summary>Same-size 24-bit pictures, row by row: GDI+ resamples even at 1:1, and slowly under Wine.</summary>
    static unsafe void Copy(Bitmap from, Bitmap to)
    {
        var r = new Rectangle(0, 0, to.Width, to.Height);
        var s = from.LockBits(r, ImageLockMode.ReadOnly, PixelFormat.Format24bppRgb);
        var d = to.LockBits(r, ImageLockMode.WriteOnly, PixelFormat.Format24bppRgb);
        for (int y = 0; y < r.Height; y++)
            Buffer.MemoryCopy((byte*)s.Scan0 + y * (long)s.Stride, (byte*)d.Scan0 + y * (long)d.Stride, d.Stride, r.Width * 3);
        from.UnlockBits(s); to.UnlockBits(d);
    }

    // The layer's screen, with its background made for its look, image and tint as they are now.
    ScreenDef? Prepare(Layer l, int W, int H)
    {
        var s = settings.FindScreen(l.Id);
        if (s == null) return null;
        string key = BgKey(s);
        if (l.BgKey != key) { l.Bg?.Dispose(); l.Bg = Background(s, l.Frozen, W, H); l.BgKey = key; }
        return s;
    }

    void DrawLayer(Bitmap target, Layer l, bool havePic, int W, int H)
    {
        var s = Prepare(l, W, H);
        if (s == null) { DrawLive(target, havePic, W, H); return; }
        if (l.Bg == null)
            lock (liveGate) DrawScreen(target, s, null, liveValid ? live : l.Frozen, Since(l.Since));
        else DrawScreen(target, s, l.Bg, null, Since(l.Since));
    }

    /// <summary>The live camera, with the shared screen beside it (or it beside the shared screen).</summary>
    void DrawLive(Bitmap target, bool havePic, int W, int H)
    {
        var sh = settings.Share;
        float aspect = 0;
        bool share = sh.On && Sharer != null && Sharer.Ready(out aspect);
        if (havePic && !(share && sh.Swap)) lock (liveGate) Copy(live!, target);
        using var g = Graphics.FromImage(target);
        if (share && sh.Swap)
        {
            // The shared picture fills the frame, its own shape kept.
            g.Clear(Color.Black);
            float k = Math.Min(W / aspect, H);
            Sharer!.DrawTo(g, Rect((W - k * aspect) / 2, (H - k) / 2, k * aspect, k), null);
        }
        else if (!havePic) g.Clear(Color.Black);
        if (!share) return;

        var box = ShareBox(sh, W, H, sh.Swap ? W / (float)H : aspect);
        if (sh.Border)
        {
            int t = Math.Max(2, W / 400);
            using var pen = new Pen(Color.White, t) { Alignment = PenAlignment.Outset };
            g.DrawRectangle(pen, box.X - t / 2, box.Y - t / 2, box.Width + t - 1, box.Height + t - 1);
        }
        if (!sh.Swap) Sharer!.DrawTo(g, box, null);
        else if (havePic) { g.InterpolationMode = InterpolationMode.HighQualityBilinear; lock (liveGate) g.DrawImage(live!, box); }
        else g.FillRectangle(Brushes.Black, box);
    }

    static Rectangle Rect(float x, float y, float w, float h) => new((int)Math.Round(x), (int)Math.Round(y), (int)Math.Round(w), (int)Math.Round(h));

    /// <summary>The small box: Size of the frame's width, at its Place, moved by X/Y, kept inside.</summary>
    static Rectangle ShareBox(Share sh, int W, int H, float aspect)
    {
        float bw = (float)sh.Size * W, bh = bw / aspect;
        if (bh > H) { bh = H; bw = bh * aspect; }
        float m = W * 0.03f;
        float x = sh.Place.EndsWith("left") ? m : sh.Place.EndsWith("right") ? W - bw - m : (W - bw) / 2;
        float y = sh.Place.StartsWith("top") ? m : sh.Place.StartsWith("bottom") ? H - bh - m : (H - bh) / 2;
        x = Math.Clamp(x + (float)sh.X * W, 0, W - bw);
        y = Math.Clamp(y + (float)sh.Y * H, 0, H - bh);
        return Rect(x, y, bw, bh);
    }

    string BgKey(ScreenDef s)
    {
        var t = settings.Tint;
        string img = s.Image != "" && File.Exists(s.Image) ? s.Image + File.GetLastWriteTimeUtc(s.Image).Ticks : "";
        return $"{s.Look}|{img}|{Settings.FullColour.Contains(s.Id)}|{t.Mode}|{t.Hue}|{t.Strength}";
    }

    /// <summary>A screen's fixed background: its image (cover-crop), else by its look - the frozen
    /// picture recoloured, or a plain one. Null for the "blur" look, which follows the live picture.</summary>
    Bitmap? Background(ScreenDef s, Bitmap? frozen, int W, int H)
    {
        var bg = new Bitmap(W, H, PixelFormat.Format24bppRgb);
        using var g = Graphics.FromImage(bg);
        g.InterpolationMode = InterpolationMode.HighQualityBicubic;
        if (s.Image != "" && File.Exists(s.Image))
        {
            using var img = Image.FromFile(s.Image);
            ImageOrient.Apply(img);
            float k = Math.Max(W / (float)img.Width, H / (float)img.Height);
            g.DrawImage(img, (W - img.Width * k) / 2, (H - img.Height * k) / 2, img.Width * k, img.Height * k);
            return bg;
        }
        if (s.Look == "blur") { g.Dispose(); bg.Dispose(); return null; }
        if (s.Look == "picture" && frozen != null)
        {
            g.DrawImage(frozen, new Rectangle(0, 0, W, H));
            if (!Settings.FullColour.Contains(s.Id)) Recolor.Apply(bg, settings.Tint);
            // Darkened a little so the white words stay readable on a light picture.
            using var shade = new SolidBrush(Color.FromArgb(100, 0, 0, 0));
            g.FillRectangle(shade, 0, 0, W, H);
            return bg;
        }
        var t = settings.Tint;
        g.Clear(Tint.FromHsl(t.Hue, t.Mode == "color" ? 0.35 : 0, 0.12));
        return bg;
    }

    /// <summary>A screen over its background: title, subtitle, timer, clock and brand.</summary>
    void DrawScreen(Bitmap target, ScreenDef s, Bitmap? bg, Bitmap? live, double seconds)
    {
        int W = target.Width, H = target.Height;
        var full = new Rectangle(0, 0, W, H);
        if (bg != null) Copy(bg, target);
        using var g = Graphics.FromImage(target);
        if (bg == null && live != null)
        {
            // "blur": the live picture, shrunk hard and stretched back.
            using var small = new Bitmap(Math.Max(4, W / 24), Math.Max(4, H / 24), PixelFormat.Format24bppRgb);
            using (var gs = Graphics.FromImage(small)) { gs.InterpolationMode = InterpolationMode.HighQualityBilinear; gs.DrawImage(live, new Rectangle(0, 0, small.Width, small.Height)); }
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.PixelOffsetMode = PixelOffsetMode.Half;
            g.DrawImage(small, new Rectangle(-2, -2, W + 4, H + 4));
            g.PixelOffsetMode = PixelOffsetMode.Default;
            using var shade = new SolidBrush(Color.FromArgb(90, 0, 0, 0));
            g.FillRectangle(shade, full);
        }
        else if (bg == null) g.Clear(Color.FromArgb(30, 30, 30));

        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.SmoothingMode = SmoothingMode.AntiAlias;
        bool ar = settings.ScreenLang != "en";
        string title = ar ? s.TitleAr : s.TitleEn, sub = ar ? s.SubAr : s.SubEn;
        Text(g, title, H * 0.085f, FontStyle.Bold, new RectangleF(W * 0.05f, H * 0.28f, W * 0.9f, H * 0.2f), StringAlignment.Center, ar);
        Text(g, sub, H * 0.042f, FontStyle.Regular, new RectangleF(W * 0.05f, H * 0.48f, W * 0.9f, H * 0.1f), StringAlignment.Center, ar);
        if (s.ShowTimer) Text(g, TimerText(s, seconds), H * 0.07f, FontStyle.Bold, new RectangleF(W * 0.05f, H * 0.6f, W * 0.9f, H * 0.12f), StringAlignment.Center, false);
        if (s.ShowClock) Text(g, DateTime.Now.ToString("HH:mm"), H * 0.045f, FontStyle.Regular, new RectangleF(W * 0.6f, H * 0.04f, W * 0.36f, H * 0.08f), StringAlignment.Far, false);

        // The brand: the logo top left, the title along the bottom.
        float logoH = H * 0.1f;
        lock (logoGate)
        {
            var logo = Logo();
            if (logo != null) g.DrawImage(logo, W * 0.04f, H * 0.04f, logoH * logo.Width / logo.Height, logoH);
        }
        var brand = settings.Brand.Title;
        if (brand != "") Text(g, brand, H * 0.035f, FontStyle.Regular, new RectangleF(W * 0.05f, H * 0.86f, W * 0.9f, H * 0.08f), StringAlignment.Center, ContainsArabic(brand));
    }

    static bool ContainsArabic(string s) => s.Any(c => c >= '\u0600' && c <= '\u06FF');

    static void Text(Graphics g, string text, float px, FontStyle style, RectangleF r, StringAlignment align, bool rtl)
    {
        if (string.IsNullOrEmpty(text)) return;
        using var font = new Font(Family, px, style, GraphicsUnit.Pixel);
        using var fmt = new StringFormat { Alignment = align, LineAlignment = StringAlignment.Center, Trimming = StringTrimming.EllipsisWord };
        if (rtl) fmt.FormatFlags |= StringFormatFlags.DirectionRightToLeft;
        g.DrawString(text, font, Brushes.White, r, fmt);
    }

    // The logo, loaded once per file and change; one that GDI+ can't read (the bundled SVG) is skipped.
    readonly object logoGate = new();
    Bitmap? logo;
    string logoKey = "";
    Bitmap? Logo()
    {
        string file = settings.Brand.LogoFile is string f && File.Exists(f) ? f : Path.Combine(AppContext.BaseDirectory, "wwwroot", "briletia-zv-logo.svg");
        string key = File.Exists(file) ? file + File.GetLastWriteTimeUtc(file).Ticks : "";
        if (key == logoKey) return logo;
        logoKey = key;
        logo?.Dispose(); logo = null;
        try
        {
            using var img = Image.FromFile(file);
            ImageOrient.Apply(img);
            logo = new Bitmap(img);
        }
        catch { }
        return logo;
    }

    static void Mix(Graphics g, Bitmap a, Bitmap b, string kind, float p, int W, int H)
    {
        var full = new Rectangle(0, 0, W, H);
        switch (kind)
        {
            case "wipe":
                g.DrawImage(a, full);
                int x = (int)(p * W);
                g.DrawImage(b, new Rectangle(0, 0, x, H), new Rectangle(0, 0, x, H), GraphicsUnit.Pixel);
                break;
            case "slide":
                int off = (int)(p * W);
                g.DrawImage(a, new Rectangle(-off, 0, W, H));
                g.DrawImage(b, new Rectangle(W - off, 0, W, H));
                break;
            case "shutter":
                // Closes over the old picture, opens on the new one.
                g.DrawImage(p < 0.5f ? a : b, full);
                int bar = (int)((p < 0.5f ? p * 2 : (1 - p) * 2) * H / 2);
                g.FillRectangle(Brushes.Black, 0, 0, W, bar);
                g.FillRectangle(Brushes.Black, 0, H - bar, W, bar);
                break;
            default: // fade
                g.DrawImage(a, full);
                using (var ia = new ImageAttributes())
                {
                    ia.SetColorMatrix(new ColorMatrix { Matrix33 = p });
                    g.DrawImage(b, full, 0, 0, W, H, GraphicsUnit.Pixel, ia);
                }
                break;
        }
    }

    /// <summary>That screen alone at w x h over the last live picture, as a JPEG.</summary>
    public byte[] RenderThumb(ScreenDef s, int w, int h)
    {
        using var frozen = Snapshot(w, h);
        using var bg = Background(s, frozen, w, h);
        using var bmp = new Bitmap(w, h, PixelFormat.Format24bppRgb);
        DrawScreen(bmp, s, bg, frozen, 0);
        return VideoFrame.Jpeg(bmp, 85);
    }
}
