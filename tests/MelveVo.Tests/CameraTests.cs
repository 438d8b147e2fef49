using BrimeDor.Camera;
using BrimeDor.Output;
using Xunit;

public class CameraTests
{
    static bool WaitFor(Func<bool> ok, int ms)
    {
        var until = DateTime.UtcNow.AddMilliseconds(ms);
        while (!ok()) { if (DateTime.UtcNow > until) return false; Thread.Sleep(50); }
        return true;
    }

    // A chosen camera that cannot be reached (no such device, or no WPD at all under plain Wine):
    // the lane says so, and every command still answers at once.
    [Fact]
    public async Task UnreachableCameraReportsStateAndCommandsAnswer()
    {
        var cam = new CameraService { Enabled = true };
        cam.Choose(@"\\?\usb#vid_054c&pid_ffff#nothere#{6ac27878-a6fa-4155-ba85-f98f491d4f33}", "Ghost", false);
        cam.Start();
        Assert.True(WaitFor(() => cam.State is "error" or "unplugged", 10000), cam.State);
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

    // /api/mics: the capture endpoints, an empty list where there are none.
    [Fact]
    public void MicCheckListsEndpoints()
    {
        var list = MicGuard.Check(false);
        Assert.All(list, m => Assert.False(string.IsNullOrEmpty(m.name)));
    }
}
