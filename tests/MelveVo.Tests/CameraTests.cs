using System.Drawing;
using System.Drawing.Imaging;
using BrimeDor;
using BrimeDor.Camera;
using BrimeDor.Capture;
using BrimeDor.Output;
using Xunit;

// Runs against the Sony stand-in (stubs/sony-camera, registered in the Wine prefix); its live view
// shows the .jpg files of MELVEVO_SONY_DIR.
public class CameraTests
{
    static bool WaitFor(Func<bool> ok, int ms = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!ok()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(50); }
        return true;
    }

    // Two 320x240 pictures for the stand-in's live view; the old MELVEVO_SONY_DIR comes back on Dispose.
    sealed class LiveDir : IDisposable
    {
        readonly string? old = Environment.GetEnvironmentVariable("MELVEVO_SONY_DIR");
        public readonly string Dir = Directory.CreateTempSubdirectory("camtest").FullName;
        public LiveDir()
        {
            foreach (var (n, c) in new[] { ("a", Color.Red), ("b", Color.Blue) })
            {
                using var b = new Bitmap(320, 240);
                using (var g = Graphics.FromImage(b)) g.Clear(c);
                b.Save(Path.Combine(Dir, n + ".jpg"), ImageFormat.Jpeg);
            }
            Environment.SetEnvironmentVariable("MELVEVO_SONY_DIR", Dir);
        }
        public void Dispose() => Environment.SetEnvironmentVariable("MELVEVO_SONY_DIR", old);
    }

    static (string id, string name) Sony() => SonyCamera.ListSony(true).First();

    static CameraService Connected()
    {
        var (id, name) = Sony();
        var cam = new CameraService { Enabled = true };
        cam.Choose(id, name, false);
        cam.Start();
        Assert.True(WaitFor(() => cam.Connected), cam.Status);
        return cam;
    }

    // Jobs 10, 26, 29: the chosen Sony connects, its pictures reach the output, the page and tray
    // get model, battery and the headline settings.
    [Fact]
    public void ChosenSonyConnectsAndFeedsThePictureSource()
    {
        using var live = new LiveDir();
        var (id, name) = Sony();
        var settings = new Settings { Source = "usb", UsbCameraId = id, UsbCameraName = name };
        var cam = new CameraService { Enabled = true };
        cam.Choose(id, name, false);
        var picture = new PictureSource(cam, new CaptureService(settings), settings);
        picture.Start();
        cam.Start();
        try
        {
            Assert.True(WaitFor(() => { using var f = picture.Acquire(); return f?.Width == 320; }), cam.Status);
            Assert.True(cam.Connected);
            Assert.Equal("connected", cam.State);
            Assert.Equal("ok", picture.CameraStatus());
            Assert.Equal("ZV-E10", cam.Model);
            Assert.NotEqual("", cam.Firmware);
            Assert.Contains(PropNames.BtnShutter, cam.ControlCodes);
            Assert.InRange(cam.Find(53784)!.Value, 0, 100);
            Assert.All(PropNames.Main, c => Assert.True(cam.Supports(c), PropNames.Name(c)));
            Assert.True(WaitFor(() => cam.LiveFps > 0));
        }
        finally
        {
            // The source leaves usb: the lane lets the camera go.
            settings.Source = "capture";
            Assert.True(WaitFor(() => cam.State == "off" && !cam.Connected && !MicGuard.Enabled), cam.State);
        }
    }

    // Job 20: the commands answer with the camera's results.
    [Fact]
    public async Task CommandsAnswerWithTheCamerasResults()
    {
        using var live = new LiveDir();
        var cam = Connected();
        try
        {
            Assert.Equal("1/125", await cam.SetValue(PropNames.Shutter, 0x1007D));
            Assert.True(WaitFor(() => cam.Find(PropNames.Shutter)!.Value == 0x1007D));
            Assert.StartsWith("camera refused", await cam.SetValue(PropNames.Shutter, 0x10007));
            Assert.Equal("not supported by this camera", await cam.SetValue(0xD2AB, 1));

            const ushort recording = 0xD21D;
            long was = cam.Find(recording)!.Value;
            Assert.Equal("OK", await cam.Press(PropNames.BtnMovie, 120));
            Assert.True(WaitFor(() => cam.Find(recording)!.Value != was));
            await cam.Press(PropNames.BtnMovie, 120);

            const ushort zoomDrive = 0xD2DD, zoomAt = 0xD215;
            Assert.Equal("OK", await cam.ControlRaw(zoomDrive, 1, -100));
            Assert.True(WaitFor(() => cam.Find(zoomAt)!.Value == 0));
            Assert.Equal("OK", await cam.ControlRaw(zoomDrive, 1, 5));
            Assert.True(WaitFor(() => cam.Find(zoomAt)!.Value > 0));
            Assert.Equal("OK", await cam.ControlRaw(zoomDrive, 1, 0));

            var folder = Path.Combine(live.Dir, "photos");
            var path = await cam.TakePhoto(folder);
            Assert.Equal(folder, Path.GetDirectoryName(path));
            Assert.Equal(new byte[] { 0xFF, 0xD8 }, File.ReadAllBytes(path)[..2]);
            // The camera numbers its files; a second photo never overwrites the first.
            Assert.NotEqual(path, await cam.TakePhoto(folder));
        }
        finally { cam.SetEnabled(false); }
    }

    // Step: the next or previous allowed value, staying put at either end; the aperture moves a notch.
    [Fact]
    public async Task StepChoosesTheNextAllowedValue()
    {
        using var live = new LiveDir();
        var cam = Connected();
        try
        {
            var iso = cam.Find(PropNames.Iso)!;
            int i = iso.Options.IndexOf(iso.Value), dir = i + 1 < iso.Options.Count ? 1 : -1;
            long next = iso.Options[i + dir];
            Assert.Equal(PropNames.Show(PropNames.Iso, next), await cam.Step(PropNames.Iso, dir));
            Assert.True(WaitFor(() => cam.Find(PropNames.Iso)!.Value == next));

            await cam.SetValue(PropNames.Iso, iso.Options[^1]);
            Assert.True(WaitFor(() => cam.Find(PropNames.Iso)!.Value == iso.Options[^1]));
            Assert.Equal(cam.Find(PropNames.Iso)!.Text, await cam.Step(PropNames.Iso, 1));

            var ap = cam.Find(PropNames.Aperture)!;
            i = ap.Options.IndexOf(ap.Value); dir = i + 1 < ap.Options.Count ? 1 : -1;
            long want = ap.Options[i + dir];
            Assert.Equal("OK", await cam.Step(PropNames.Aperture, dir));
            Assert.True(WaitFor(() => cam.Find(PropNames.Aperture)!.Value == want));
        }
        finally { cam.SetEnabled(false); }
    }

    // ApplyPreset: steps in order, a line each; codes the camera lacks are skipped.
    [Fact]
    public async Task ApplyPresetSkipsUnsupportedCodes()
    {
        using var live = new LiveDir();
        var cam = Connected();
        try
        {
            var p = new Preset("t", "t", "", "", new[] { new PresetStep(0xD2AB, 1), new PresetStep(0x500E, 0x8053),
                new PresetStep(PropNames.ExpComp, -700) }, false);
            Assert.Equal("0xD2AB: not supported, skipped\nExposure mode: Movie M\nExposure comp: -0.7 EV", await cam.ApplyPreset(p));
            Assert.True(WaitFor(() => cam.Find(PropNames.ExpComp)!.Value == -700 && cam.Find(0x500E)!.Value == 0x8053));
            Assert.DoesNotContain("skipped", await cam.ApplyPreset(Presets.All[0]));
        }
        finally { cam.SetEnabled(false); }
    }

    // A failure on the lane (here a frame consumer that throws) drops the link; it comes back by
    // itself, and at once on RetryNow.
    [Fact]
    public void ReconnectsAfterAFailure()
    {
        using var live = new LiveDir();
        var cam = Connected();
        bool fail = true;
        cam.LiveFrame += _ => { if (fail) throw new IOException("link dropped"); };
        cam.LiveViewEnabled = true;
        try
        {
            Assert.True(WaitFor(() => cam.State == "error"));
            Assert.Contains("link dropped", cam.Status);
            Assert.False(cam.Connected);
            Assert.Empty(cam.Props);
            fail = false;
            Assert.True(WaitFor(() => cam.Connected, 5000));
            fail = true;
            Assert.True(WaitFor(() => cam.State == "error", 5000));
            fail = false;
            cam.RetryNow();
            // Well inside the 2 s the lane would wait by itself.
            Assert.True(WaitFor(() => cam.Connected, 1500), cam.State);
            Assert.True(WaitFor(() => cam.LiveFps > 0));
        }
        finally { cam.SetEnabled(false); }
    }

    // A chosen camera that cannot be reached (not attached, or no WPD at all under plain Wine):
    // the lane says so, and every command still answers at once.
    [Fact]
    public async Task UnreachableCameraReportsStateAndCommandsAnswer()
    {
        var cam = new CameraService { Enabled = true };
        cam.Choose(@"\\?\usb#vid_054c&pid_ffff#nothere#{6ac27878-a6fa-4155-ba85-f98f491d4f33}", "Ghost", false);
        cam.Start();
        Assert.True(WaitFor(() => cam.State is "error" or "unplugged"), cam.State);
        Assert.False(cam.Connected);
        Assert.NotEqual("", cam.Status);
        var all = Task.WhenAll(cam.SetValue(PropNames.Iso, 100), cam.Step(PropNames.Aperture, 1),
            cam.Press(PropNames.BtnHalfPress, 10), cam.ControlRaw(0xD2DD, 1, 0),
            cam.TakePhoto(Path.GetTempPath()), cam.ApplyPreset(Presets.All[0]));
        Assert.Same(all, await Task.WhenAny(all, Task.Delay(5000)));
        Assert.All(all.Result, r => Assert.Equal("camera not connected", r));

        cam.Choose("", "", true);
        Assert.True(WaitFor(() => cam.State == "none", 3000), cam.State);
        cam.SetEnabled(false);
        Assert.True(WaitFor(() => cam.State == "off", 3000), cam.State);
    }

    // --no-usb: the lane stays off and its commands never reach a device.
    [Fact]
    public async Task DisabledLaneNeverTouchesUsb()
    {
        var cam = new CameraService { Disabled = true, Enabled = true };
        cam.Choose("x", "x", false);
        cam.Start();
        Assert.Equal("off", cam.State);
        Assert.Equal("Sony USB is off (--no-usb)", await cam.SetValue(PropNames.Iso, 100));
    }

    // Job 19 (/api/mics): the capture endpoints, an empty list where there are none.
    [Fact]
    public void MicCheckListsEndpoints()
    {
        var list = MicGuard.Check(false);
        Assert.All(list, m => Assert.False(string.IsNullOrEmpty(m.name)));
    }
}
