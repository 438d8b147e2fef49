/*
 * Tests the camera lane against the camera that `SonyCamera.ListSony` reports: connecting, live
 * pictures reaching the output, the web API's state and control routes, value stepping, presets,
 * reconnection after failures, and the unreachable and disabled cases. Some tests drive a bare
 * `CameraService` from `Connected`. Others use `Joined`, which wires settings, camera, picture
 * source, AI services, compositor and web app on port 5283, and then talks to them over HTTP.
 * `LiveDir` points `MELVEVO_SONY_DIR` at a temporary folder of two solid-colour JPEGs and restores
 * the variable afterwards. Each test that connects turns the lane off at its end so its thread
 * lets the device go.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Net.Http.Json;
using System.Text.Json;
using BrimeDor;
using BrimeDor.AI;
using BrimeDor.Camera;
using BrimeDor.Capture;
using BrimeDor.Output;
using Microsoft.AspNetCore.Builder;
using Microsoft.Extensions.Hosting;
using Xunit;

// Against the Sony stand-in (stubs/sony-camera) registered in the Wine prefix.
public class CameraTests
{
    /// <summary>
    /// Polls every 50 ms until `ok` holds, or returns false once `ms` have passed; the default
    /// 10000 ms allows about 200 polls. Callers wrap it in `Assert.True`.
    /// </summary>
    static bool WaitFor(Func<bool> ok, int ms = 10000)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!ok()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(50); }
        return true;
    }

    // Two 320x240 pictures for the stand-in's live view, for the length of a test.
    sealed class LiveDir : IDisposable
    {
        /// <summary>
        /// Saved when the instance is built so that `Dispose` can put it back; a null value there
        /// removes the variable again.
        /// </summary>
        readonly string? old = Environment.GetEnvironmentVariable("MELVEVO_SONY_DIR");
        /// <summary>
        /// Each instance gets its own fresh temporary folder, so tests never share pictures.
        /// </summary>
        public readonly string Dir = Directory.CreateTempSubdirectory("camtest").FullName;
        public LiveDir()
        {
            // Two frames, one red and one blue, saved as a.jpg and b.jpg.
            foreach (var (n, c) in new[] { ("a", Color.Red), ("b", Color.Blue) })
            {
                using var b = new Bitmap(320, 240);
                using (var g = Graphics.FromImage(b)) g.Clear(c);
                b.Save(Path.Combine(Dir, n + ".jpg"), ImageFormat.Jpeg);
            }
            // The variable is set only after both files exist.
            Environment.SetEnvironmentVariable("MELVEVO_SONY_DIR", Dir);
        }
        /// <summary>
        /// Restores the variable before deleting the folder and everything in it.
        /// </summary>
        public void Dispose() { Environment.SetEnvironmentVariable("MELVEVO_SONY_DIR", old); Directory.Delete(Dir, true); }
    }

    /// <summary>
    /// `First` throws when no camera is listed, which fails the calling test at once.
    /// </summary>
    static (string id, string name) Sony() => SonyCamera.ListSony(true).First();

    /// <summary>
    /// Returns a lane that is already connected, or fails with the lane's status text as the
    /// message. The caller must call `SetEnabled(false)` when done.
    /// </summary>
    static CameraService Connected()
    {
        var (id, name) = Sony();
        var cam = new CameraService { Enabled = true };
        cam.Choose(id, name, false);
        cam.Start();
        Assert.True(WaitFor(() => cam.Connected), cam.Status);
        return cam;
    }

    // The services joined as Program.Main joins them.
    sealed class Joined : IAsyncDisposable
    {
        /// <summary>
        /// Must match the port in the client's base address below; change both together.
        /// </summary>
        public readonly Settings S = new() { Port = 5283 };
        public readonly CameraService Cam = new();
        public readonly PictureSource Picture;
        readonly WebApplication app;
        readonly HttpClient http = new() { BaseAddress = new Uri("http://localhost:5283") };
        public Joined(string photos)
        {
            S.PhotoFolder = photos;
            // The lane is enabled only when the source setting is "usb".
            Cam.Enabled = S.Source == "usb";
            // The stored choice is applied before `Start`, so the lane starts with it.
            Cam.Choose(S.UsbCameraId, S.UsbCameraName, S.UsbCameraNone);
            Picture = new PictureSource(Cam, new CaptureService(S), S);
            Picture.Start();
            Cam.Start();
            var (faces, seg, share) = (new FaceService(Picture, S), new Segmenter(Picture, S), new ScreenShare(S));
            var comp = new Compositor(Picture, Cam, S) { Faces = faces, Segmenter = seg, Sharer = share };
            app = Web.Build(Cam, comp, S, new List<string>(), faces, Picture, share);
            app.Start();
        }
        /// <summary>
        /// A null body is sent as an empty JSON object; the answer is parsed as JSON whatever its
        /// HTTP status.
        /// </summary>
        public async Task<JsonElement> Post(string route, object? body = null) =>
            await (await http.PostAsJsonAsync(route, body ?? new { })).Content.ReadFromJsonAsync<JsonElement>();
        /// <summary>
        /// Reads the string property "result"; this throws if the answer lacks it.
        /// </summary>
        public async Task<string> Result(string route, object? body = null) => (await Post(route, body)).GetProperty("result").GetString()!;
        public Task<JsonElement> Get(string route) => http.GetFromJsonAsync<JsonElement>(route);
        public async Task Choose()
        {
            // Chooses through the panel's route rather than on the service, then waits up to 10 s
            // for the link.
            Assert.True((await Post("/api/cameras/choose", new { kind = "sony", id = Sony().id })).GetProperty("ok").GetBoolean());
            Assert.True(WaitFor(() => Cam.Connected), Cam.Status);
        }
        public async ValueTask DisposeAsync()
        {
            S.Source = "capture";   // lets the camera go
            // Waits until both the camera link and `MicGuard` are off before stopping the web app.
            Assert.True(WaitFor(() => !Cam.Connected && !MicGuard.Enabled));
            await app.StopAsync();
        }
    }

    // Jobs 10, 19, 26, 29: a Sony chosen on the panel connects, its pictures feed the output, the
    // state carries model, battery (the tray's too) and the headline settings.
    [Fact]
    public async Task ChoosingASonyFeedsTheOutputAndTheState()
    {
        using var live = new LiveDir();
        await using var p = new Joined(live.Dir);
        await p.Choose();
        // A width of 320 shows that the `LiveDir` pictures reach the picture source; the acquired
        // frame may be null and is disposed on each poll.
        Assert.True(WaitFor(() => { using var f = p.Picture.Acquire(); return f?.Width == 320; }));
        var st = await p.Get("/api/state");
        Assert.Equal("ZV-E10", st.GetProperty("model").GetString());
        // The state's battery field must equal the camera's own value for that property code.
        Assert.Equal(p.Cam.Find(53784)!.Value, st.GetProperty("battery").GetInt64());
        // The headline carries one entry per code in `PropNames.Main`.
        Assert.Equal(PropNames.Main.Length, st.GetProperty("headline").GetArrayLength());
        Assert.Equal("ok", st.GetProperty("cameraSource").GetProperty("status").GetString());
        Assert.Equal(JsonValueKind.Array, (await p.Get("/api/mics")).ValueKind);

        // Choosing none empties the lane (state "none"); choosing the id again reconnects it.
        await p.Post("/api/usb/choose", new { none = true });
        Assert.True(WaitFor(() => p.Cam.State == "none"));
        await p.Post("/api/usb/choose", new { id = Sony().id });
        Assert.True(WaitFor(() => p.Cam.Connected));
    }

    // Job 20: the camera routes answer with the camera's results.
    [Fact]
    public async Task CameraRoutesAnswerWithTheCamerasResults()
    {
        using var live = new LiveDir();
        // The photo folder is a subfolder that does not exist yet; the check below needs the photo
        // to land in it.
        await using var p = new Joined(Path.Combine(live.Dir, "photos"));
        await p.Choose();
        var cam = p.Cam;
        // Setting ISO answers with the text of the new value; one step up from 1600 then gives
        // 2000, the next allowed value.
        Assert.Equal("1600", await p.Result("/api/set", new { code = PropNames.Iso, value = 1600 }));
        Assert.Equal("2000", await p.Result($"/api/step/{PropNames.Iso}/1"));
        // The camera refuses a shutter value of 7, and the route passes the refusal on.
        Assert.StartsWith("camera refused", await p.Result("/api/set", new { code = PropNames.Shutter, value = 7 }));

        const ushort recording = 0xD21D, zoomDrive = 0xD2DD, zoomAt = 0xD215;
        Assert.Equal(2000, cam.Find(PropNames.Iso)!.Value);
        // The recording flag is read before the movie button is pressed; the second press toggles
        // it back.
        long was = cam.Find(recording)!.Value;
        Assert.Equal("OK", await p.Result($"/api/press/{PropNames.BtnMovie}"));
        Assert.True(WaitFor(() => cam.Find(recording)!.Value != was));
        await p.Result($"/api/press/{PropNames.BtnMovie}");

        var path = await p.Result("/api/photo");
        Assert.True(File.Exists(path) && Path.GetDirectoryName(path) == p.S.PhotoFolder, path);

        var natural = await p.Result("/api/presets/natural");
        // The preset answers one line per step, joined with newlines.
        Assert.Equal(Presets.All[0].Steps.Length, natural.Split('\n').Length);
        Assert.Contains("Exposure mode: Movie M", natural);

        // The profile is saved under a test name and deleted again, which is checked through the
        // settings' `Profiles`.
        await p.Post("/api/profiles/save", new { name = "cam-test" });
        await p.Post("/api/set", new { code = PropNames.Iso, value = 100 });
        Assert.Contains("ISO: AUTO", await p.Result("/api/profiles/apply", new { name = "cam-test" }));
        await p.Post("/api/profiles/delete", new { name = "cam-test" });
        Assert.DoesNotContain("cam-test", p.S.Profiles.Keys);

        // Zoom: wide at once, then a slow drive that the route stops by itself after 8 s.
        Assert.Equal("OK", await p.Result("/api/control", new { code = zoomDrive, type = 1, value = -100 }));
        // A drive value of -100 sends the zoom all the way to position 0.
        Assert.True(WaitFor(() => cam.Find(zoomAt)!.Value == 0));
        // After a slow drive with value 1, a sample taken after 9 s (past the 8 s stop) and one
        // taken 1.5 s later must match and lie between 50 and 99. That shows the route stopped the
        // drive itself before the far end.
        await p.Result("/api/control", new { code = zoomDrive, type = 1, value = 1 });
        Thread.Sleep(9000);
        long z = cam.Find(zoomAt)!.Value;
        Thread.Sleep(1500);
        Assert.InRange(z, 50, 99);
        Assert.Equal(z, cam.Find(zoomAt)!.Value);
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
            // Steps up unless the current ISO is the last option, in which case it steps down, so
            // `i + dir` stays inside the list.
            int i = iso.Options.IndexOf(iso.Value), dir = i + 1 < iso.Options.Count ? 1 : -1;
            long next = iso.Options[i + dir];
            // `Step` answers with the display text of the value it moved to.
            Assert.Equal(PropNames.Show(PropNames.Iso, next), await cam.Step(PropNames.Iso, dir));
            Assert.True(WaitFor(() => cam.Find(PropNames.Iso)!.Value == next));

            // At the last option a step up answers with the current text, and the value stays
            // where it is.
            await cam.SetValue(PropNames.Iso, iso.Options[^1]);
            Assert.True(WaitFor(() => cam.Find(PropNames.Iso)!.Value == iso.Options[^1]));
            Assert.Equal(cam.Find(PropNames.Iso)!.Text, await cam.Step(PropNames.Iso, 1));

            var ap = cam.Find(PropNames.Aperture)!;
            i = ap.Options.IndexOf(ap.Value); dir = i + 1 < ap.Options.Count ? 1 : -1;
            long want = ap.Options[i + dir];
            // For the aperture, `Step` answers "OK" rather than the value text, but the value
            // still moves one notch.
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
            // Three steps: a code the camera lacks, exposure mode 0x500E, and `ExpComp` at -700,
            // which shows as -0.7 EV.
            var p = new Preset("t", "t", "", "", new[] { new PresetStep(0xD2AB, 1), new PresetStep(0x500E, 0x8053),
                new PresetStep(PropNames.ExpComp, -700) }, false);
            // One line per step in the given order, with the unsupported code reported and
            // skipped.
            Assert.Equal("0xD2AB: not supported, skipped\nExposure mode: Movie M\nExposure comp: -0.7 EV", await cam.ApplyPreset(p));
            Assert.True(WaitFor(() => cam.Find(PropNames.ExpComp)!.Value == -700 && cam.Find(0x500E)!.Value == 0x8053));
        }
        finally { cam.SetEnabled(false); }
    }

    // A failure on the lane (here a frame consumer that throws) drops the link; it comes back by
    // itself, and at once on RetryNow.
    [Fact]
    public Task ReconnectsAfterAFailure() => Task.Run(() =>
    {
        using var live = new LiveDir();
        var cam = Connected();
        bool fail = true;
        // While `fail` is true each live frame throws, which the lane treats as a dropped link.
        cam.LiveFrame += _ => { if (fail) throw new IOException("link dropped"); };
        cam.LiveViewEnabled = true;
        try
        {
            Assert.True(WaitFor(() => cam.State == "error"));
            Assert.Contains("link dropped", cam.Status);
            // An error clears the property list.
            Assert.Empty(cam.Props);
            fail = false;
            // Once frames stop throwing, the lane reconnects without help within 5 s.
            Assert.True(WaitFor(() => cam.Connected, 5000));
            fail = true;
            Assert.True(WaitFor(() => cam.State == "error", 5000));
            fail = false;
            cam.RetryNow();
            // Well inside the 2 s the lane waits by itself.
            Assert.True(WaitFor(() => cam.Connected, 1500), cam.State);
            // A live frame rate above zero shows that frames flow again after the retry.
            Assert.True(WaitFor(() => cam.LiveFps > 0));
        }
        finally { cam.SetEnabled(false); }
    });

    // A chosen camera that cannot be reached (not attached, or no WPD at all under plain Wine):
    // the lane says so, and every command still answers at once.
    [Fact]
    public async Task UnreachableCameraReportsStateAndCommandsAnswer()
    {
        var cam = new CameraService { Enabled = true };
        // The id names a device that is not attached.
        cam.Choose(@"\\?\usb#vid_054c&pid_ffff#gone", "Ghost", false);
        cam.Start();
        Assert.True(WaitFor(() => cam.State is "error" or "unplugged"), cam.State);
        Assert.False(cam.Connected);
        // One call of each command kind, all started together while the lane cannot connect.
        var all = Task.WhenAll(cam.SetValue(PropNames.Iso, 100), cam.Step(PropNames.Aperture, 1),
            cam.Press(PropNames.BtnHalfPress, 10), cam.ControlRaw(0xD2DD, 1, 0),
            cam.TakePhoto(Path.GetTempPath()), cam.ApplyPreset(Presets.All[0]));
        // `WhenAny` against a 5 s delay checks that the commands finish instead of hanging.
        Assert.Same(all, await Task.WhenAny(all, Task.Delay(5000)));
        Assert.All(all.Result, r => Assert.Equal("camera not connected", r));

        // The third argument true chooses no camera, which moves the lane to "none"; disabling it
        // then gives "off".
        cam.Choose("", "", true);
        Assert.True(WaitFor(() => cam.State == "none"));
        cam.SetEnabled(false);
        Assert.True(WaitFor(() => cam.State == "off"));
    }

    // --no-usb: the lane stays off and its commands never reach a device.
    [Fact]
    public async Task DisabledLaneNeverTouchesUsb()
    {
        // `Disabled` wins over `Enabled`: the lane reports "off" straight after `Start`, and
        // commands answer with the --no-usb text.
        var cam = new CameraService { Disabled = true, Enabled = true };
        cam.Choose("x", "x", false);
        cam.Start();
        Assert.Equal("off", cam.State);
        Assert.Equal("Sony USB is off (--no-usb)", await cam.SetValue(PropNames.Iso, 100));
    }
}
