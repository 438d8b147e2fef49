/*
 * Runs the whole output chain end to end. Rig's static constructor paints four capture cards,
 * joins capture, picture source, face, segmentation and screen-share services into one running
 * Compositor, and starts them; the live tests all share that one Compositor C and Settings S. Each
 * live test first calls Live to reset the shared settings and wait for the plain room. It then
 * changes S, polls the viewer bitmap through Wait and Shows until pixel checks pass, and puts its
 * changes back for the tests after it. The last two tests call Compositor's static Pick and
 * TimerText on fresh values, without the running chain.
 */
using System.Drawing;
using System.Windows.Forms;
using BrimeDor;
using BrimeDor.AI;
using BrimeDor.Camera;
using BrimeDor.Capture;
using BrimeDor.Output;
using Xunit;
using static Rig;
using static BrimeDor.Output.Compositor;

// The output joined as Program joins it: capture stand-in cards -> PictureSource -> faces, matte,
// screen share -> Compositor -> the virtual camera stand-in's viewer file. One rig for all.
static class Rig
{
    /// <summary>
    /// The process id in the folder name keeps two test runs at once from writing each other's
    /// cards and viewer file.
    /// </summary>
    public static readonly string Dir = Path.Combine(Path.GetTempPath(), $"melvevo-output-{Environment.ProcessId}");
    /// <summary>
    /// Live points MELVEVO_VCAM_BMP at this path, and Shows reads the compositor's latest frame
    /// back from it.
    /// </summary>
    public static readonly string Viewer = Path.Combine(Dir, "viewer.bmp");
    /// <summary>
    /// Output and capture are both 640x360, so a card pixel lands on the same output pixel when
    /// mirror is off; the pixel checks in the tests rely on that.
    /// </summary>
    public static readonly Settings S = new()
    {
        Screens = Settings.DefaultScreens(), Width = 640, Height = 360, Fps = 25,
        CaptureWidth = 640, CaptureHeight = 360, CaptureFps = 30, CapturePixelFormat = "RGB24",
    };
    /// <summary>
    /// Assigned once in the static constructor; every live test reads and drives this same
    /// instance.
    /// </summary>
    public static readonly Compositor C;

    // "room": grey 70 | 190 halves, a white spot at (480,90), a red marker (a face, a person);
    // "empty": no marker; "dark": a card with nothing plugged in; "two": you and someone else (blue).
    static Rig()
    {
        // Each card is a folder holding one a.png, and a card is chosen by setting S.CaptureId to
        // its folder path through Card.
        foreach (var card in new[] { "room", "empty", "dark", "two" })
        {
            Directory.CreateDirectory(Card(card));
            using var b = new Bitmap(640, 360);
            using (var g = Graphics.FromImage(b))
            {
                // Grey 70 is what the left-half checks expect; the dark card stays all black, so
                // it has no picture.
                g.Clear(card == "dark" ? Color.Black : Color.FromArgb(70, 70, 70));
                // Color.Silver is 192 in each channel, which Near(…,190) accepts within its
                // tolerance of 14. The white square spans 470..490 by 80..100, so it is centred on
                // (480,90).
                if (card != "dark") { g.FillRectangle(Brushes.Silver, 320, 0, 320, 360); g.FillRectangle(Brushes.White, 470, 80, 20, 20); }
                // The red block spans x 280..360 and y 200..300, so it straddles the midline at x
                // 320.
                if (card is "room" or "two") g.FillRectangle(Brushes.Red, 280, 200, 80, 100);
                // The blue block sits in the grey left half, at x 60..140 and y 200..300.
                if (card == "two") g.FillRectangle(Brushes.Blue, 60, 200, 80, 100);
            }
            b.Save(Path.Combine(Card(card), "a.png"));
        }
        // With the camera disabled, the pictures the chain sees come from the capture service
        // reading the card folders.
        var cam = new CameraService { Disabled = true };
        var cap = new CaptureService(S);
        var src = new PictureSource(cam, cap, S);
        var (faces, seg, share) = (new FaceService(src, S), new Segmenter(src, S), new ScreenShare(S));
        C = new Compositor(src, cam, S) { Faces = faces, Segmenter = seg, Sharer = share };
        // The lambda reads C, so it can only be set after the line above assigns it; the segmenter
        // is told the camera is on air only while no screen is shown.
        seg.CameraVisible = () => C.ShownId == "";
        // Capture starts first, so the consumers have frames to read; the compositor starts last.
        cap.Start(); faces.Start(); seg.Start(); share.Start(); C.Start();
    }

    // Back to the plain live room.
    public static void Live()
    {
        // Other tests may point these elsewhere.
        Environment.SetEnvironmentVariable("MELVEVO_CAPTURE_DIR", Path.Combine(Dir, "cards"));
        // Reset on every call because these variables are process-wide and another test may have
        // changed them.
        Environment.SetEnvironmentVariable("MELVEVO_VCAM_BMP", Viewer);
        // The room card is the baseline that the pixel checks assume.
        S.CaptureId = Card("room");
        // ActiveScreen "" means no manual screen. Mirror, hide areas and the background effect go
        // back to off.
        S.ActiveScreen = ""; S.Mirror = false; S.HideAreas = []; S.Effects.Background = "none";
        // SyncRuleFlags runs after Rules is replaced, so the effect flags follow the cleared
        // rules. Sharing is then turned off and the tint is reset.
        S.Rules = new Rules(); S.SyncRuleFlags(); S.Share.On = false; S.Tint = new Tint();
        // Past the last screen's leaving transition, too: the viewer file may still be older than it.
        Assert.True(Wait(() => C.ShownId == "" && C.ShowingLive && C.ShownSeconds > 0.8 && Shows(b => Near(b.GetPixel(540, 300), 190)), 15000));
    }

    /// <summary>
    /// Live sets MELVEVO_CAPTURE_DIR to Dir/cards, so each card's full folder path under it is also
    /// its capture id.
    /// </summary>
    public static string Card(string name) => Path.Combine(Dir, "cards", name);

    /// <summary>
    /// Polls ok every 50 ms. ok is checked again after the last sleep, so false comes back only
    /// when ok fails after the deadline has passed; the default deadline is 8 s.
    /// </summary>
    public static bool Wait(Func<bool> ok, int ms = 8000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!ok()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(50); }
        return true;
    }

    // The viewer's latest picture passes the check.
    public static bool Shows(Func<Bitmap, bool> ok)
    {
        // Reading the whole file into memory first keeps the Bitmap from holding the file open
        // while the compositor rewrites it. An IOException, or an ArgumentException from a
        // half-written file, counts as "not yet", so Wait simply tries again.
        try { using var b = new Bitmap(new MemoryStream(File.ReadAllBytes(Viewer))); return ok(b); }
        catch (Exception e) when (e is IOException or ArgumentException) { return false; }
    }

    /// <summary>
    /// Each channel must lie within tol of grey. For example, Silver 192 against 190 passes, and
    /// black 0 against 70 fails.
    /// </summary>
    public static bool Near(Color c, int grey, int tol = 14) =>
        Math.Abs(c.R - grey) <= tol && Math.Abs(c.G - grey) <= tol && Math.Abs(c.B - grey) <= tol;
}

public class OutputTests
{
    [Fact] // job 30
    public Task ViewerShowsTheOutputAndMirrorFlipsIt() => Task.Run(() =>
    {
        // (100,50) is in the grey left half and (480,90) is the white spot, as painted on the room
        // card.
        Live();
        Assert.True(Shows(b => b.Width == 640 && b.Height == 360 && Near(b.GetPixel(100, 50), 70) && Near(b.GetPixel(480, 90), 255)));
        Assert.True(C.ViewerConnected);
        S.Mirror = true;
        // A horizontal flip sends output x to 639−x, so (100,50) now shows card x 539 (silver,
        // 190) and (160,90) shows x 479, the white spot.
        Assert.True(Wait(() => Shows(b => Near(b.GetPixel(100, 50), 190) && Near(b.GetPixel(160, 90), 255)), 3000));
        // Turned back off because S is shared with the later tests.
        S.Mirror = false;
    });

    [Fact] // jobs 22, 31: /api/screen/show/brb, then /api/standby/false
    public Task ScreenComesOnWithItsTransitionAndGoesOff() => Task.Run(() =>
    {
        Live();
        var brb = S.FindScreen("brb")!;
        // The minimal look gives a flat colour near 31 at the bottom row, which is what tells the
        // screen apart from the silver room.
        brb.Look = "minimal"; brb.Transition = "wipe";
        S.ShowScreen("brb");
        // Mid-wipe: the plain screen on the left, the room still on the right.
        Assert.True(Wait(() => Shows(b => Near(b.GetPixel(20, 340), 31) && Near(b.GetPixel(620, 340), 190)), 2000));
        Assert.True(Wait(() => Shows(b => Near(b.GetPixel(620, 340), 31)), 2000));
        // A screen shown through ShowScreen carries the reason "manual".
        Assert.Equal(("brb", "manual"), (C.ShownId, C.ShownReason));
        Assert.True(Wait(() => C.ShownSeconds > 1, 3000));
        S.ShowScreen("");
        // Clearing the screen resets ShownId and ShownReason, and ShownSeconds starts counting
        // again from zero.
        Assert.True(Wait(() => C.ShownId == "" && C.ShownReason == "" && C.ShownSeconds < 1, 2000));
        Assert.True(Wait(() => Shows(b => Near(b.GetPixel(620, 340), 190)), 2000));
        // Sets brb back to the picture look with no transition for the later tests.
        brb.Look = "picture"; brb.Transition = "";
    });

    [Fact] // job 24
    public Task ThumbShowsLookLanguageTimerClockImageTintAndBrand() => Task.Run(() =>
    {
        Live();
        // The thumbnail is 320x180, half the output size, so output pixel (x,y) maps to thumbnail
        // pixel (x/2,y/2); the room's marker at 280..360 × 200..300 becomes 140..180 × 100..150,
        // which contains (160,140).
        var d = new ScreenDef { Id = "t1", TitleAr = "راجع", TitleEn = "BACK" };
        Bitmap T(Action<ScreenDef>? change = null)
        {
            // Each render works on a clone, so a change made for one thumbnail never leaks into d
            // or the next thumbnail.
            var x = d.Clone(); change?.Invoke(x);
            return new Bitmap(new MemoryStream(C.RenderThumb(x, 320, 180)));
        }
        // Pixels of a band that differ clearly.
        int Diff(Bitmap a, Bitmap b, float y0, float y1, float x0 = 0)
        {
            int n = 0;
            for (int y = (int)(y0 * 180); y < y1 * 180; y += 2)
                for (int x = (int)(x0 * 320); x < 320; x += 2)
                    n += Math.Abs(a.GetPixel(x, y).GetBrightness() - b.GetPixel(x, y).GetBrightness()) > 0.25 ? 1 : 0;
            return n;
        }
        using var plain = T();
        // "picture": the frozen room, halves apart, the marker recoloured (mono: grey).
        Assert.True(plain.GetPixel(300, 20).R - plain.GetPixel(20, 20).R > 40);
        var m = plain.GetPixel(160, 140);
        // R close to G shows that the red marker has lost its colour under the default tint.
        Assert.True(Math.Abs(m.R - m.G) < 20);
        S.Tint = new Tint { Mode = "color", Hue = 120, Strength = 1 };
        // A colour tint at hue 120 and full strength turns the marker pixel green.
        using (var green = T()) { var c = green.GetPixel(160, 140); Assert.True(c.G > c.R + 20); }
        // For the screen id "tea", the same pixel stays clearly red while the green tint is still
        // set.
        using (var food = T(x => x.Id = "tea")) { var c = food.GetPixel(160, 140); Assert.True(c.R > c.G + 40); }
        S.Tint = new Tint();
        // Both halves give the same pixel, so the minimal look does not show the room.
        using (var minimal = T(x => x.Look = "minimal")) Assert.Equal(minimal.GetPixel(20, 20), minimal.GetPixel(300, 20));
        // Columns 157 and 163 straddle thumbnail x 160, the grey/silver boundary, so the red jump
        // between them measures how sharp that edge is.
        int Edge(Bitmap b) => Math.Abs(b.GetPixel(157, 20).R - b.GetPixel(163, 20).R);
        // A blurred thumbnail must cut that jump to less than half of the plain one.
        using (var blur = T(x => x.Look = "blur")) Assert.True(Edge(blur) * 2 < Edge(plain));
        S.ScreenLang = "en";
        // Rows 50..86 are where the title is drawn; switching to English must change more than 10
        // sampled pixels there.
        using (var en = T()) Assert.True(Diff(plain, en, 0.28f, 0.48f) > 10);
        S.ScreenLang = "ar";
        using (var up = T(x => x.ShowTimer = true))
        using (var down = T(x => { x.ShowTimer = true; x.TimerMinutes = 5; }))
            Assert.True(Diff(plain, up, 0.6f, 0.72f) > 10 && Diff(up, down, 0.6f, 0.72f) > 3);
        // The clock is looked for at the top right: rows 7..21, from column 192.
        using (var clock = T(x => x.ShowClock = true)) Assert.True(Diff(plain, clock, 0.04f, 0.12f, 0.6f) > 5);
        string img = Path.Combine(Dir, "blue.png"), logo = Path.Combine(Dir, "logo.png");
        using (var b = new Bitmap(40, 30)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Blue); b.Save(img); }
        using (var b = new Bitmap(30, 30)) { using (var g = Graphics.FromImage(b)) g.Clear(Color.Lime); b.Save(logo); }
        // The screen's picture is expected at the bottom right corner of the thumbnail.
        using (var pic = T(x => x.Image = img)) { var c = pic.GetPixel(300, 170); Assert.True(c.B > 200 && c.R < 60); }
        S.Brand = new Brand { Title = "MY BRAND", LogoFile = logo };
        using (var brand = T())
        {
            var c = brand.GetPixel(20, 15);
            // The lime logo is expected at the top left of the thumbnail.
            Assert.True(c.G > 200 && c.R < 60);
            // The brand title is expected near the bottom, in rows 154..169.
            Assert.True(Diff(plain, brand, 0.86f, 0.94f) > 5);
        }
        // Brand is reset so that later thumbnails and live frames carry no branding.
        S.Brand = new Brand();
    });

    [Fact] // job 32
    public Task CoveredFaceShowsTheRuleScreen() => Task.Run(() =>
    {
        Live();
        // The empty card has no marker, so no face is found. After a 0.3 s delay, the away rule
        // puts the away screen on air.
        S.Rules.Away = "away"; S.Effects.AwayDelay = 0.3; S.SyncRuleFlags();
        S.CaptureId = Card("empty");
        Assert.True(Wait(() => (C.ShownId, C.ShownReason) == ("away", "away"), 15000));
        // Live replaces Rules, which also undoes the away rule set above.
        Live();
        // "Standby screen" for someone beside you, the Stranger rule off: privacy goes on air.
        S.FaceEmbedding = FaceTests.EmbeddingOf(Color.Red); S.Effects.RecognizeMe = true; S.Effects.Others = "standby";
        S.CaptureId = Card("two");
        // A B value under 120 at (100,250), inside the blue block, shows that the privacy screen
        // covers the second person.
        Assert.True(Wait(() => (C.ShownId, C.ShownReason) == ("privacy", "stranger") && C.ShownSeconds > 0.8 && Shows(b => b.GetPixel(100, 250).B < 120), 15000));
        // The recognition options go back for later tests; Live below resets the rest.
        S.Effects.RecognizeMe = false; S.Effects.Others = "hide";
        Live();
    });

    [Fact] // job 32
    public Task NoPictureShowsTheNoSignalScreen() => Task.Run(() =>
    {
        Live();
        S.CaptureId = Card("dark");
        // The all-black card counts as no picture, so the no-signal screen goes on air and
        // ShowingLive turns false.
        Assert.True(Wait(() => (C.ShownId, C.ShownReason) == ("nosignal", "noSignal") && !C.ShowingLive, 15000));
        Live();
    });

    [Fact] // job 35
    public Task HideAreaStrokeCleansItsRegion() => Task.Run(() =>
    {
        Live();
        // A stroke of radius 0.03 at the normalised point (0.75,0.25) sits on output pixel
        // (480,90), the centre of the white spot.
        S.HideAreas = [new MaskStroke { R = 0.03f, P = [[0.75f, 0.25f]] }];
        // Once the spot is hidden, the pixel must read as the surrounding silver; the tolerance
        // here is widened to 25.
        Assert.True(Wait(() => Shows(b => Near(b.GetPixel(480, 90), 190, 25)), 3000));
        S.HideAreasOn = false;
        Assert.True(Wait(() => Shows(b => Near(b.GetPixel(480, 90), 255)), 3000));
        // Live does not reset HideAreasOn, so the test sets it back itself.
        S.HideAreasOn = true;
    });

    [Fact] // job 36
    public Task ScreenShareDrawsTheScreenInItsBox() => Task.Run(() =>
    {
        Live();
        Form? f = null;
        using var shown = new ManualResetEventSlim();
        var t = new Thread(() =>
        {
            // A borderless, top-most magenta window over the whole primary screen gives the screen
            // share a colour the room never has.
            f = new Form { BackColor = Color.Magenta, FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual, Bounds = Screen.PrimaryScreen!.Bounds, TopMost = true };
            f.Shown += (_, _) => shown.Set();
            Application.Run(f);
        });
        // Kept (hidden) afterwards: a UI thread ending under Wine can break the GC's thread suspension.
        t.IsBackground = true;
        // WinForms windows need a single-threaded apartment, so the form runs its own message loop
        // on this thread.
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        // Sharing starts only after the form is on screen, so captured frames include the magenta.
        Assert.True(shown.Wait(10000));
        try
        {
            S.Share = new Share { On = true, Place = "top-left", Size = 0.4, Border = false };
            // The point (60,40) lies in the top-left share box and must be magenta, while
            // (600,300), outside the box, still shows the silver room.
            Assert.True(Wait(() => Shows(b => b.GetPixel(60, 40) is { R: > 200, G: < 60, B: > 200 } && Near(b.GetPixel(600, 300), 190)), 10000));
            S.Share.Swap = true;
            // With Swap on, the shared screen fills the frame and the room goes into the box, so
            // (320,300) is magenta and (40,30) shows the room's grey left half.
            Assert.True(Wait(() => Shows(b => b.GetPixel(320, 300) is { R: > 200, G: < 60 } && Near(b.GetPixel(40, 30), 70)), 5000));
        }
        finally { S.Share = new Share(); f!.Invoke(f.Hide); }
    });

    [Fact] // job 27
    public Task PreviewJpegFollowsTheOutput() => Task.Run(() =>
    {
        Live();
        // The counter is a 64-bit field written by the compositor's thread, so Interlocked.Read
        // keeps each read whole.
        long n = Interlocked.Read(ref C.PreviewCounter);
        // Waiting for more than two new previews makes sure the JPEG was made after Live's reset.
        Assert.True(Wait(() => Interlocked.Read(ref C.PreviewCounter) > n + 2, 3000));
        using var b = new Bitmap(new MemoryStream(C.PreviewJpeg!));
        Assert.Equal((640, 360), (b.Width, b.Height));
        // JPEG loss is small enough on flat areas to stay inside Near's tolerance of 14.
        Assert.True(Near(b.GetPixel(100, 300), 70) && Near(b.GetPixel(540, 300), 190));
    });

    [Fact] // jobs 23, 30: /api/output with another size
    public Task RestartTakesTheNewSize() => Task.Run(() =>
    {
        Live();
        S.Width = 1280; S.Height = 720;
        // Restart is needed for the new size to take effect.
        C.Restart();
        // The capture stays 640x360 and is scaled up, so output pixel (1080,600) shows card pixel
        // (540,300) in the silver half.
        Assert.True(Wait(() => C.OutW == 1280 && Shows(b => b.Width == 1280 && Near(b.GetPixel(1080, 600), 190)), 5000));
        S.Width = 640; S.Height = 360;
        // The 640x360 size is restored because the other tests read pixels at those coordinates.
        C.Restart();
        Assert.True(Wait(() => Shows(b => b.Width == 640), 5000));
    });

    [Fact] // job 21: Media Foundation's MP4 writer is missing under Wine
    public Task RecordingTakesTheOutputFrames() => Task.Run(() =>
    {
        Live();
        string r = C.Recorder.Start(Path.Combine(Dir, "rec"), S.Width, S.Height, S.Fps);
        // Start returns "ok" or a message starting "recording failed: ". A failure that comes with
        // that message ends the test without error.
        if (r != "ok") { Assert.StartsWith("recording failed: ", r); return; }
        Thread.Sleep(1500);
        string saved = C.Recorder.Stop();
        // Stop answers "saved:" followed by the file path; the range cut drops that prefix. About
        // 1.5 s of frames must give a file over 1000 bytes.
        Assert.True(new FileInfo(saved["saved:".Length..]).Length > 1000);
    });

    [Fact] // job 15: /api/brand/preview
    public Task PreviewTransitionShowsTheLastScreenAndReturns() => Task.Run(() =>
    {
        Live();
        S.LastScreen = "tea";
        // Shows S.LastScreen with the reason "preview", then goes back to live by itself.
        C.PreviewTransition();
        Assert.True(Wait(() => (C.ShownId, C.ShownReason) == ("tea", "preview"), 2000));
        Assert.True(Wait(() => C.ShownId == "" && C.ShowingLive, 6000));
        // The preview never sets a manual screen.
        Assert.Equal("", S.ActiveScreen);
    });

    [Fact]
    public Task RulePrecedence() => Task.Run(() =>
    {
        var s = new Settings { Screens = Settings.DefaultScreens() };
        s.Rules = new Rules { Away = "away", StandUp = "brb", Stranger = "privacy", LongAwayScreen = "sleep", LongAwayMinutes = 10 };
        // The Pick arguments are: settings, whether there is no picture, the rule event, and the
        // seconds away. No picture outranks a stranger.
        Assert.Equal(("nosignal", "noSignal"), Pick(s, true, "stranger", 0));
        Assert.Equal(("privacy", "stranger"), Pick(s, false, "stranger", 0));
        Assert.Equal(("brb", "standUp"), Pick(s, false, "standUp", 0));
        Assert.Equal(("away", "away"), Pick(s, false, "away", 599));
        // With LongAwayMinutes 10, 599 seconds is still plain away; at 600 seconds the long-away
        // screen takes over.
        Assert.Equal(("sleep", "longAway"), Pick(s, false, "away", 600));
        Assert.Equal(("", ""), Pick(s, false, "", 0));
        s.ActiveScreen = "tea";
        // A manual screen outranks no signal and any event.
        Assert.Equal(("tea", "manual"), Pick(s, true, "away", 9999));
        // A rule off, or naming no screen, leaves the camera on; others covered, the Stranger rule off: privacy.
        s.ActiveScreen = ""; s.Rules.Stranger = ""; s.Rules.NoSignal = "gone"; s.Rules.LongAwayMinutes = 0;
        Assert.Equal(("privacy", "stranger"), Pick(s, false, "stranger", 0));
        // NoSignal names "gone", which matches no screen, so a missing picture still leaves the
        // camera on.
        Assert.Equal(("", ""), Pick(s, true, "", 0));
        // LongAwayMinutes 0 turns the long-away step off, so even 9999 seconds stays plain away.
        Assert.Equal(("away", "away"), Pick(s, false, "away", 9999));
    });

    [Fact]
    public Task TimerCountsUpOrDownToZero() => Task.Run(() =>
    {
        ScreenDef up = new(), down = new() { TimerMinutes = 5 };
        // Seconds are cut down to whole seconds: 0.4 shows 00:00 and 65.9 shows 01:05.
        Assert.Equal("00:00", TimerText(up, 0.4));
        Assert.Equal("01:05", TimerText(up, 65.9));
        // Hours appear only from one hour up: 3725 s is 1 h 2 min 5 s.
        Assert.Equal("1:02:05", TimerText(up, 3725));
        Assert.Equal("05:00", TimerText(down, 0));
        // A countdown shows what is left of 300 s: 300 − 61 = 239 s, which is 03:59.
        Assert.Equal("03:59", TimerText(down, 61));
        // Once the time has run out, the countdown stays at 00:00.
        Assert.Equal("00:00", TimerText(down, 400));
    });
}
