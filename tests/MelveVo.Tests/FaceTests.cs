/*
 * Tests face detection, enrolment, the cover decisions (away, standing up, strangers alone or
 * beside you) and the background matte. The services are fed from a capture-card folder whose
 * single picture each test rewrites. `Rig` makes the folder, points `MELVEVO_CAPTURE_DIR` at it,
 * applies the given effect settings, and starts `CaptureService` and `FaceService`. `Show`
 * replaces the picture with a new set of coloured squares. Tests then poll the face service's
 * faces, cover flag, reason, hide regions and states through `Wait`, which fails on timeout.
 * Marker coordinates are in 640x360 picture pixels, and box checks scale them by 1.5.
 */
using System.Drawing;
using BrimeDor;
using BrimeDor.AI;
using BrimeDor.Camera;
using BrimeDor.Capture;
using BrimeDor.Output;
using Xunit;

// Face AI, its cover rules and the person matte, joined as Program joins them, fed by the capture
// stand-in (MELVEVO_CAPTURE_DIR) showing pictures made here. The stand-in models see a pure-coloured
// square as a face; its colour is who it is.
public class FaceTests
{
    /// <summary>
    /// The two marker colours whose embeddings tell "me" from a stranger.
    /// </summary>
    static readonly Color Me = Color.Red, Other = Color.Lime;

    sealed class Rig : IDisposable
    {
        readonly string dir = Path.Combine(Path.GetTempPath(), "facetests-" + Guid.NewGuid().ToString("N"));
        readonly string? oldDir = Environment.GetEnvironmentVariable("MELVEVO_CAPTURE_DIR");
        public readonly Settings S = new();
        public readonly PictureSource Pic;
        public readonly FaceService Faces;

        /// <summary>
        /// The first picture is written before the variable is set and the services start, so there
        /// is something to read from the start.
        /// </summary>
        public Rig(Action<Effects> fx, params (Color c, int x, int y)[] marks)
        {
            Directory.CreateDirectory(Path.Combine(dir, "card"));
            Show(marks);
            Environment.SetEnvironmentVariable("MELVEVO_CAPTURE_DIR", dir);
            S.Source = "capture"; S.CaptureId = Path.Combine(dir, "card");
            // Effects are applied before the services start, so the first decisions already use
            // them.
            fx(S.Effects);
            var capture = new CaptureService(S);
            Pic = new PictureSource(new CameraService { Disabled = true }, capture, S);
            Faces = new FaceService(Pic, S);
            capture.Start(); Faces.Start();
        }

        // A 640x360 grey striped picture with 60 px markers; analysed at 960 wide, so 1.5 times bigger.
        public void Show(params (Color c, int x, int y)[] marks)
        {
            using var b = new Bitmap(640, 360);
            using (var g = Graphics.FromImage(b))
            {
                g.Clear(Color.Gray);
                for (int x = 0; x < 640; x += 8) g.FillRectangle(Brushes.Black, x, 0, 4, 360);
                foreach (var m in marks) using (var br = new SolidBrush(m.c)) g.FillRectangle(br, m.x, m.y, 60, 60);
            }
            // Written under a temporary name, then moved over the old picture, so the card never
            // reads a half-written file.
            string tmp = Path.Combine(dir, "next.tmp");
            b.Save(tmp, System.Drawing.Imaging.ImageFormat.Png);
            File.Move(tmp, Path.Combine(dir, "card", "pic.png"), true);
        }

        public void Dispose()
        {
            // The services' threads run on; with no source and no effects they idle.
            S.Source = "usb"; S.Effects = new Effects { Others = "off" };
            // Restores the variable; only `IOException` from the deletion is ignored.
            Environment.SetEnvironmentVariable("MELVEVO_CAPTURE_DIR", oldDir);
            Thread.Sleep(500);
            try { Directory.Delete(dir, true); } catch (IOException) { }
        }
    }

    /// <summary>
    /// Polls every 40 ms and fails the test with "timed out:" and `what` once `seconds` pass.
    /// </summary>
    static void Wait(Func<bool> ok, string what, double seconds = 8)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!ok()) { Assert.True(DateTime.UtcNow < end, "timed out: " + what); Thread.Sleep(40); }
    }

    /// <summary>
    /// Boxes may be up to 4 analysis pixels off.
    /// </summary>
    static bool Near(float a, float b) => Math.Abs(a - b) < 4;

    // The box of the one face seen, in 960-wide analysis pixels.
    static bool OneAt(FaceService f, int x, int y) =>
        f.Faces is [var s] && Near(s.Box.X, x * 1.5f) && Near(s.Box.Y, y * 1.5f) && Near(s.Box.Width, 90);

    /// <summary>
    /// Loads the models from the models folder beside the test binaries, draws one marker of colour
    /// `c`, and embeds the single detection. `Single` throws if the detector finds none or several.
    /// </summary>
    internal static float[] EmbeddingOf(Color c)
    {
        using var ai = new FaceAI(Path.Combine(AppContext.BaseDirectory, "models"));
        using var b = new Bitmap(640, 360);
        using (var g = Graphics.FromImage(b)) { g.Clear(Color.Gray); using var br = new SolidBrush(c); g.FillRectangle(br, 200, 100, 60, 60); }
        return ai.Embed(b, ai.Detect(b).Single());
    }

    [Fact]
    public Task Job33_FindsLearnsAndRecognisesTheMarker() => Task.Run(() =>
    {
        using var rig = new Rig(fx => { fx.AwayStandby = true; }, (Me, 100, 100));
        var f = rig.Faces;
        Wait(() => f.Ready, "face AI ready");
        Assert.False(f.Enrolled);
        Wait(() => OneAt(f, 100, 100), "box on the marker");
        rig.Show((Me, 400, 200));
        Wait(() => OneAt(f, 400, 200), "box follows the marker");

        // Enrolment runs while one marker is shown and must end "done".
        f.StartEnroll();
        Wait(() => f.EnrollState != "learning", "enrolment ends");
        Assert.Equal("done", f.EnrollState);
        Assert.True(f.Enrolled);

        rig.S.Effects.RecognizeMe = true; rig.S.Effects.CoverOthersAlone = true;
        rig.Show((Other, 400, 200));
        // With `RecognizeMe` and `CoverOthersAlone`, a stranger alone makes the output cover, with
        // the reason "stranger".
        Wait(() => f.Cover, "a stranger alone covers");
        Assert.Equal("stranger", f.Reason);
        Assert.False(f.Faces.Single().IsMe);

        rig.Show((Me, 100, 100), (Other, 400, 200));
        Wait(() => !f.Cover && f.HideRegions.Count == 1, "me beside a stranger is live, the stranger hidden");
        Assert.True(f.Faces.Single(s => s.Box.X < 300).IsMe);
        var hide = Assert.Single(f.HideRegions);
        // The one hide region holds the stranger's box but not (195,195), the centre of my own box
        // (150 + 45 on each axis).
        Assert.True(hide.Contains(f.Faces.Single(s => !s.IsMe).Box) && !hide.Contains(150 + 45, 150 + 45));
    });

    [Fact]
    public Task Job32_AwayStandUpAndSeat() => Task.Run(() =>
    {
        using var rig = new Rig(fx => { fx.AwayStandby = true; fx.AwayDelay = 1; fx.StandUp = true; }, (Me, 300, 240));
        var f = rig.Faces;
        Wait(() => OneAt(f, 300, 240), "seated");
        Assert.False(f.Cover);

        f.LearnSeat();
        Wait(() => f.SeatState == "done", "seat learned");
        // The marker at (300,240) gives a box at (450,360), 90 square, in 960x540 analysis pixels.
        // The learned seat is 252 by 171 at (450-81, 360-31.5), each value divided by 960 or 540.
        float[] seat = rig.S.SeatBox, want = { (450 - 81) / 960f, (360 - 31.5f) / 540f, 252 / 960f, 171 / 540f };
        for (int i = 0; i < 4; i++) Assert.Equal(want[i], seat[i], 0.01);

        // Raising the marker by 60 px (90 analysis pixels) leaves the seat and gives the reason
        // "standUp".
        rig.Show((Me, 300, 180));
        Wait(() => f.Reason == "standUp", "raised marker stands up");
        Assert.False(f.InSeat);
        rig.Show((Me, 300, 240));
        Wait(() => !f.Cover, "seated again is live");

        rig.Show();
        var gone = DateTime.UtcNow;
        Wait(() => f.Reason == "away", "no marker is away");
        // With `AwayDelay` 1, "away" must come more than 1 s after the marker disappears.
        Assert.True((DateTime.UtcNow - gone).TotalSeconds > 1, "not before AwayDelay");
    });

    // Mean brightness step between neighbours along a row of the output's preview: the stripes' edges.
    static int Edges(Compositor c, int y, int x0, int x1)
    {
        // Average absolute brightness change between neighbouring pixels from x0 to x1 on row y,
        // scaled to 0..255. The 4 px stripes every 8 px give large values when sharp and small
        // ones when blurred.
        using var b = new Bitmap(new MemoryStream(c.PreviewJpeg!));
        return (int)Enumerable.Range(x0, x1 - x0).Average(x => Math.Abs(b.GetPixel(x + 1, y).GetBrightness() - b.GetPixel(x, y).GetBrightness()) * 255);
    }

    [Fact]
    public Task Job34_MatteIsTheMarkedRegion_TheRestBlurs() => Task.Run(() =>
    {
        using var rig = new Rig(fx => { }, (Me, 100, 100));
        // A small 10 fps output keeps the compositor light; it is set before the compositor
        // starts.
        rig.S.Width = 640; rig.S.Height = 360; rig.S.Fps = 10;
        var seg = new Segmenter(rig.Pic, rig.S);
        seg.Start();
        var comp = new Compositor(rig.Pic, new CameraService { Disabled = true }, rig.S) { Faces = rig.Faces, Segmenter = seg };
        // The segmenter is told the camera is visible when the compositor shows no other item.
        seg.CameraVisible = () => comp.ShownId == "";
        comp.Start();
        Wait(() => comp.PreviewJpeg != null && rig.Pic.HasPicture && comp.ShownId == "", "live output");
        Thread.Sleep(300);
        Assert.True(Edges(comp, 300, 300, 340) > 20, "sharp stripes");

        rig.S.Effects.Background = "blur";
        Wait(() => seg.Ready && seg.Current != null, "matte");
        var m = seg.Current!;
        // 640x360 into the default 512x288 matte: the marker covers 80..128.
        Assert.Equal((512, 288), (m.W, m.H));
        // The matte is row-major, y*512 + x. The marker spans 100..160 picture pixels, which is
        // 80..128 in the matte at 0.8 scale, so (104,104) is inside, while (300,200) and (140,104)
        // are outside.
        Assert.True(m.Data[104 * 512 + 104] > 0.99f && m.Data[200 * 512 + 300] < 0.01f && m.Data[104 * 512 + 140] < 0.01f);
        Wait(() => Edges(comp, 300, 300, 340) < 4, "the room blurs");
        using (var b = new Bitmap(new MemoryStream(comp.PreviewJpeg!)))
            Assert.True(b.GetPixel(104, 130) is { R: > 230, G: < 20 }, "the marker stays sharp");
        rig.S.Effects.Background = "none";
        Wait(() => seg.Current == null, "matte dropped when blur is off");
        // Leaves the settings at a "usb" source and 320x180 at 1 fps, then restarts the compositor
        // before the rig disposes.
        rig.S.Source = "usb"; rig.S.Width = 320; rig.S.Height = 180; rig.S.Fps = 1; comp.Restart();
    });

    [Fact]
    public Task OthersBeside_HideCoversOrBoth() => Task.Run(() =>
    {
        using var rig = new Rig(fx => { fx.RecognizeMe = true; fx.Others = "both"; }, (Me, 100, 100), (Other, 400, 200));
        // A stored embedding of the red marker makes it "me" without enrolment.
        rig.S.FaceEmbedding = EmbeddingOf(Me);
        var f = rig.Faces;
        Wait(() => f.HideRegions.Count == 1, "the stranger hidden first");
        var together = DateTime.UtcNow;
        Assert.False(f.Cover);
        Wait(() => f.Cover, "both: covers after a while together");
        // With "both", the stranger is hidden at once and the output covers only after more than
        // 1.2 s together.
        Assert.True((DateTime.UtcNow - together).TotalSeconds > 1.2);
        Assert.Equal("stranger", f.Reason);

        // "hide" keeps one hide region and never covers; "standby" covers within a second and
        // hides nothing.
        rig.S.Effects.Others = "hide";
        Wait(() => !f.Cover, "hide never covers");
        Assert.Single(f.HideRegions);
        rig.S.Effects.Others = "standby";
        Wait(() => f.Cover, "standby covers at once", 1);
        Assert.Empty(f.HideRegions);
    });

    [Fact]
    public Task StrangerAlone_NeedsConsentAndCoverOthersAlone() => Task.Run(() =>
    {
        using var rig = new Rig(fx => { fx.StandUp = true; fx.CoverOthersAlone = true; fx.Others = "off"; }, (Other, 300, 150));
        rig.S.FaceEmbedding = EmbeddingOf(Me);
        var f = rig.Faces;
        // Without RecognizeMe every face counts as you.
        Wait(() => f.Faces.Count == 1, "face");
        Thread.Sleep(1000);
        // With `CoverOthersAlone` on but `RecognizeMe` off, the stranger still counts as present
        // and there is no cover.
        Assert.True(!f.Cover && f.MePresent);
        rig.S.Effects.RecognizeMe = true;
        Wait(() => f.Reason == "stranger", "stranger alone");
        rig.S.Effects.CoverOthersAlone = false;
        Wait(() => !f.Cover, "not covered without CoverOthersAlone");
        // Without `CoverOthersAlone` a stranger alone stays live, yet `MePresent` is false.
        Assert.False(f.MePresent);
    });

    [Fact]
    public Task Enrol_FailsWithTwoFaces_AndEverythingOffIsLive() => Task.Run(() =>
    {
        using var rig = new Rig(fx => { fx.AwayStandby = true; fx.AwayDelay = 0; }, (Me, 100, 100), (Other, 400, 200));
        var f = rig.Faces;
        Wait(() => f.Faces.Count == 2, "two faces");
        f.StartEnroll();
        Wait(() => f.EnrollState != "learning", "enrolment ends");
        // With two faces shown, enrolment fails with this exact text and nothing is enrolled.
        Assert.Equal("failed: no single face seen", f.EnrollState);
        Assert.False(f.Enrolled);

        rig.Show();

        // With `AwayDelay` 0, an empty picture turns to "away" without waiting; turning
        // `AwayStandby` off then gives live output with an empty reason.
        Wait(() => f.Reason == "away", "away");
        rig.S.Effects.AwayStandby = false;
        Wait(() => !f.Cover && f.Reason == "" && f.MePresent, "all off: live");
    });
}
